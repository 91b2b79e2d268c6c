/*
 * Hosts a WCF service inside a Windows service process and supplies the installer that registers
 * the process with the service control manager. Main passes one WCFWindowsService to
 * ServiceBase.Run, which blocks and dispatches start and stop requests to it. OnStart creates and
 * opens a ServiceHost stored in a field, and OnStop reads that field to close or abort it. A host
 * is therefore only released if start ran first. Start, stop and fault events go to the service's
 * event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Windows_Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new WCFWindowsService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installation tools find this class and run the two installers added
    /// in its constructor.
    /// </summary>
    [RunInstaller(true)]
    public class WCFWindowsServiceInstaller : Installer
    {
        IContainer components = null;

        public WCFWindowsServiceInstaller()
        {
            InitializeComponent();

            ServiceProcessInstaller serviceProcessInstaller =
               new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The process runs as LocalSystem, and with a Manual start type the service is not
            // started automatically at boot.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "WCF_WindowsService";
            serviceInstaller.Description = "WCF_WindowsService.";
            serviceInstaller.ServiceName = "WCF_WindowsService";
            serviceInstaller.StartType = ServiceStartMode.Manual;

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }

    public class WCFWindowsService : ServiceBase
    {
        ServiceHost m_serviceHost = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        private IContainer components = null;

        public WCFWindowsService()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so it replaces "Service1" as the name shown in
            // every log message.
            this.ServiceName = "WCFWindowsService_EventLog";
        }

        protected override void OnStart(string[] args)
        {
            // start a service
            m_serviceHost = new ServiceHost(typeof(FirstWcfService.Service));
            // The handler is attached before Open so that a fault from the moment the host opens
            // is logged.
            m_serviceHost.Faulted += new EventHandler(m_serviceHost_Faulted);
            m_serviceHost.Open();

            string addresses = "";
            foreach (Uri baseAddr in m_serviceHost.BaseAddresses)
            {
                addresses += " " + baseAddr.AbsoluteUri;
            }
            string msg = string.Format("{0} listening at {1}", this.ServiceName, addresses);
            EventLog.WriteEntry(msg, EventLogEntryType.Information);
        }

        void m_serviceHost_Faulted(object sender, EventArgs e)
        {
            string msg = string.Format("{0} has faulted, notify administrators of this problem", this.ServiceName);
            // This only logs the fault; the host stays faulted until OnStop aborts it.
            EventLog.WriteEntry(msg, EventLogEntryType.Error);
        }

        protected override void OnStop()
        {
            if (m_serviceHost != null)
            {
                // A host that faulted while running throws on Close, so it is aborted instead.
                if (m_serviceHost.State == CommunicationState.Faulted)
                {
                    m_serviceHost.Abort();
                }
                else
                {
                    m_serviceHost.Close();
                }
                string msg = string.Format("{0} stopped", this.ServiceName);
                EventLog.WriteEntry(msg, EventLogEntryType.Information);
            }
            // Clearing the field makes a repeated stop skip the close and the log entry.
            m_serviceHost = null;
        }
    }
}
