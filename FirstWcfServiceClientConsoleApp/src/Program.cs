using System;

namespace FirstWcfServiceClientConsoleApp
{
    /// <summary>
    /// Calls the same Hello operation through four hosts in a fixed order and prints each reply
    /// between separator lines.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Each proxy is built from a named client endpoint; each name must match an endpoint entry
        /// in the client configuration or construction throws and later hosts are skipped.
        /// </summary>
        private static void Main(string[] args)
        {
            // One try covers all four calls, so the first failing call skips every later host and
            // the closing prompt; only its exception message is printed, with no host name.
            try
            {
                // Call WCF service hosted inside IIS6
                localhost.ServiceClient iisProxy =
                new localhost.ServiceClient
                ("IIS_Host_HttpBinding");

                Console.WriteLine("=====================");
                Console.WriteLine("Call the hosted service inside IIS6");

                // Use the 'proxy' client to call the operation of the service.
                Console.WriteLine(iisProxy.Hello());
                iisProxy.Close();

                Console.WriteLine("=====================");
                Console.WriteLine();

                // Call WCF service hosted inside IIS7 which uses WAS
                localhost.ServiceClient wasProxy =
                new localhost.ServiceClient
                ("II7_WAS_Host_TcpBinding");

                Console.WriteLine("=====================");
                Console.WriteLine("Call the hosted service inside IIS7 (WAS)");

                // Use the 'proxy' client to call the operation of the service.
                Console.WriteLine(wasProxy.Hello());
                wasProxy.Close();

                Console.WriteLine("=====================");
                Console.WriteLine();

                // Call WCF service hosted inside Windows services application.
                localhost.ServiceClient windowsServiceProxy =
                new localhost.ServiceClient
                ("Windows_Services_Host_TcpBinding");

                Console.WriteLine("=====================");
                Console.WriteLine("Call the hosted service inside Windows service application");

                // Use the 'proxy' client to call the operation of the service.
                Console.WriteLine(windowsServiceProxy.Hello());
                windowsServiceProxy.Close();

                Console.WriteLine("=====================");
                Console.WriteLine();

                // Call WCF service hosted inside Windows Console application.
                localhost.ServiceClient consoleProxy =
                new localhost.ServiceClient
                ("Windows_Console_Host_TcpBinding");

                Console.WriteLine("=====================");
                Console.WriteLine("Call the hosted service inside Windows Console application");

                // Use the 'proxy' client to call the operation of the service.
                Console.WriteLine(consoleProxy.Hello());
                consoleProxy.Close();

                Console.WriteLine("=====================");
                Console.WriteLine();

                Console.WriteLine("Press <Enter> to terminate the client application.");
                // Waits for Enter so the replies stay visible before the process exits.
                Console.ReadLine();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                // Keeps the console window open after an error so the message can be read before
                // the process exits.
                Console.ReadLine();
            }
        }
    }
}
