/*
 * Runs the built programs under mono as child processes, reads their redirected output up to a
 * marker line, calls the service over net.tcp, and checks that each program exits on Enter or
 * SIGTERM. The Windows service runs under mono-service with its event log sent to a fresh temp
 * directory, which WaitForLog polls. Two tests start no process and work on the service class and
 * its installer through reflection. Each test kills what it started in a finally block, and Start
 * also schedules a kill after a minute.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built programs as their users do. The hosts share fixed ports, so the tests of
    /// this one class run one at a time, and each kills what it starts.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// TrimEnd then appending one slash yields a single trailing slash whether the base
        /// directory had one or not.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        private static Process Start(string exe)
        {
            // Standard input is redirected so a test can send the Enter that the program waits
            // for.
            ProcessStartInfo info = new ProcessStartInfo("mono", Dir + exe);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Kills it after a minute, so that a test never hangs on a program that waits.
            Task.Delay(60000).ContinueWith(task => Kill(process));
            return process;
        }

        // Reads lines up to the one that holds text, and returns them.
        private static string ReadUntil(Process process, string text)
        {
            string output = "";
            string line;
            // The check comes before each read, so reading stops right after the line holding text
            // is appended. At end of stream it returns what it has, and the callers' assertions
            // catch a missing marker.
            while (!output.Contains(text) && (line = process.StandardOutput.ReadLine()) != null)
            {
                output += line + "\n";
            }
            return output;
        }

        // Starts the Windows service as mono-service does in the foreground, logging into logDir.
        private static Process StartService(string logDir)
        {
            // logDir is a fresh GUID path, so the lock file beside it is unique to each call.
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "--debug -l:" + logDir + ".lock " + Dir + "WindowsService.exe");
            info.UseShellExecute = false;
            // Mono's local event log writes entries as files under this directory, and WaitForLog
            // reads them from its Application folder.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + logDir;
            Process service = Process.Start(info);
            try
            {
                // Returns only once port 8002 is reported as listening, so later Hello calls do
                // not race startup. On failure the process is killed before rethrowing, so it
                // cannot keep holding the port.
                WaitForLog(logDir, "WCFWindowsService_EventLog listening at  net.tcp://localhost:8002/");
            }
            catch
            {
                Kill(service);
                throw;
            }
            return service;
        }

        private static void WaitForLog(string logDir, string text)
        {
            string log = "";
            // There are up to 100 polls 200 ms apart, about 20 seconds in all. Each poll rereads
            // and joins every file, and a missing directory counts as an empty log.
            for (int i = 0; i < 100 && !log.Contains(text); i++)
            {
                Thread.Sleep(200);
                log = Directory.Exists(logDir + "/Application") ? string.Concat(
                    Directory.GetFiles(logDir + "/Application").Select(File.ReadAllText)) : "";
            }
            Assert.Contains(text, log);
        }

        private static void Kill(params Process[] processes)
        {
            // Skipping null and exited processes lets finally blocks pass processes that were
            // never started or have already stopped.
            foreach (Process process in processes.Where(process => process != null && !process.HasExited))
            {
                process.Kill();
            }
        }

        private static string Hello(string address)
        {
            ChannelFactory<FirstWcfService.IService> factory =
                new ChannelFactory<FirstWcfService.IService>(new NetTcpBinding(), address);
            string reply = factory.CreateChannel().Hello();
            // The factory is used for one call and then torn down at once, without a graceful
            // close.
            factory.Abort();
            return reply;
        }

        [Fact]
        public void ConsoleHostAnswersHelloUntilEnter()
        {
            Process host = Start("ConsoleHost.exe");
            try
            {
                // ReadUntil keeps the "Listening at" lines, so the printed base address must carry
                // port 8003.
                Assert.Contains("net.tcp://localhost:8003/FirstWcfService", ReadUntil(host, "Press <Enter>"));
                Assert.Equal("Hello WCF", Hello("net.tcp://localhost:8003/FirstWcfService"));
                // This answers the ReadLine in Program.Main, after which the host closes and
                // exits.
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(10000));
            }
            finally
            {
                Kill(host);
            }
        }

        [Fact]
        public void WindowsServiceLogsStartAnswersAndLogsStopOnSigterm()
        {
            string logDir = Path.GetTempPath() + Guid.NewGuid();
            Process service = StartService(logDir);
            try
            {
                Assert.Equal("Hello WCF", Hello("net.tcp://localhost:8002/FirstWcfService"));
                // SIGTERM is sent from outside, as a system shutdown would, and the service must
                // then log its stop.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(10000));
                WaitForLog(logDir, "WCFWindowsService_EventLog stopped");
            }
            finally
            {
                Kill(service);
            }
        }

        [Fact]
        public void WindowsServiceStopsAHostThatFaultedWhileRunning()
        {
            Windows_Service.WCFWindowsService service = new Windows_Service.WCFWindowsService();
            // The private host field is swapped for a host that has already faulted, which OnStop
            // must then handle.
            FieldInfo field = service.GetType().GetField("m_serviceHost", BindingFlags.NonPublic | BindingFlags.Instance);
            ServiceHost host = new ServiceHost(typeof(FirstWcfService.Service));
            // Faults the host as a broken listener would, then stops the service as SIGTERM does.
            typeof(CommunicationObject).GetMethod("Fault", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, null);
            field.SetValue(service, host);
            // OnStop is protected, so it is invoked through reflection. The asserts require a
            // Closed host, not a Faulted one, and a cleared field.
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

            Assert.Equal(CommunicationState.Closed, host.State);
            Assert.Null(field.GetValue(service));
        }

        [Fact]
        public void InstallUtilFindsInstallerOfManualLocalSystemService()
        {
            // Single throws unless exactly one type carries RunInstaller(true).
            Type type = typeof(Windows_Service.WCFWindowsService).Assembly.GetTypes().Single(t =>
                t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                    .Contains(RunInstallerAttribute.Yes));
            Installer installer = (Installer)Activator.CreateInstance(type);
            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(ServiceAccount.LocalSystem,
                installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal("WCF_WindowsService", serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Manual, serviceInstaller.StartType);
        }

        [Fact]
        public void ClientPrintsHelloOfEachHostInOrderThenWaitsForEnter()
        {
            Process iis = Start("IisHost.exe");
            Process console = Start("ConsoleHost.exe");
            Process service = null;
            Process client = null;
            try
            {
                // The test waits until both hosts are ready before the client starts, because the
                // client calls each host in turn.
                ReadUntil(iis, "Press <Enter>");
                ReadUntil(console, "Press <Enter>");
                service = StartService(Path.GetTempPath() + Guid.NewGuid());
                client = Start("FirstWcfServiceClientConsoleApp.exe");
                // The client must still be running after its prompt until Enter is sent.
                string output = ReadUntil(client, "Press <Enter>");
                Assert.False(client.HasExited);
                client.StandardInput.WriteLine();
                Assert.True(client.WaitForExit(10000));

                string expected = "";
                // This is the order the client calls in. Each host adds a banner, a call line, the
                // reply and a closing banner plus a blank line.
                foreach (string host in new[] { "IIS6", "IIS7 (WAS)", "Windows service application",
                    "Windows Console application" })
                {
                    expected += "=====================\nCall the hosted service inside " + host +
                        "\nHello WCF\n=====================\n\n";
                }
                Assert.Equal(expected + "Press <Enter> to terminate the client application.\n", output);
            }
            finally
            {
                Kill(client, service, console, iis);
            }
        }

        [Fact]
        public void ClientWithNoHostPrintsErrorSkipsLaterHostsAndWaitsForEnter()
        {
            Process client = Start("FirstWcfServiceClientConsoleApp.exe");
            try
            {
                // With no host running, the line after the first call banner is the client's
                // failure output instead of the reply.
                ReadUntil(client, "Call the hosted service inside IIS6");
                Assert.NotEqual("Hello WCF", client.StandardOutput.ReadLine());
                Assert.False(client.HasExited);
                client.StandardInput.WriteLine();
                Assert.True(client.WaitForExit(10000));
                // After Enter, the rest of the output has no further call banners, so later hosts
                // were skipped.
                Assert.DoesNotContain("Call the hosted", client.StandardOutput.ReadToEnd());
            }
            finally
            {
                Kill(client);
            }
        }
    }
}
