using System;
using System.ServiceModel;

namespace ConsoleHost
{
    /// <summary>
    /// Hosts the service at the addresses of its configuration until Enter is pressed.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            ServiceHost serviceHost = new ServiceHost(typeof(FirstWcfService.Service));
            serviceHost.Open();

            foreach (Uri baseAddr in serviceHost.BaseAddresses)
            {
                Console.WriteLine("Listening at " + baseAddr.AbsoluteUri);
            }
            Console.WriteLine("Press <Enter> to terminate the service host.");
            Console.ReadLine();

            serviceHost.Close();
        }
    }
}
