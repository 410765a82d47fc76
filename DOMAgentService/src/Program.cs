using System;
using System.Linq;
using System.ServiceProcess;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Configuration.Install;


namespace DOMAgentService
{
    [System.ComponentModel.RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        public MyWindowsServiceInstaller()
        {

            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "LORRITOR DOMAgent Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // Must equal the name passed to ServiceController in AfterInstall and the name that
            // DOMUpdate stops and restarts, or the start after install and the update fail.
            serviceInstaller.ServiceName = "LORRITOR DOMAgent Service";

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
            this.AfterInstall += new InstallEventHandler(ServiceInstaller_AfterInstall);
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (var sc = new ServiceController("LORRITOR DOMAgent Service"))
            {
                sc.Start();
            }
        }
    }

    public class PatientWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // 600000 ms, ten minutes per request.
            w.Timeout = 600000;
            return w;
        }
    }

    class Program : ServiceBase
    {
        /// <summary>
        /// The service's own folder and a separator, so that DOMAgent.exe beside the service is
        /// started by a path that its runtime also reads its own folder from.
        /// </summary>
        private string exe_path = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar;

        public static void Main(string[] args)
        {
            ServiceBase.Run(new Program());    
        }

        bool serviceStarted;
        Process process;
        Thread workerThread;

        protected override void OnStart(string[] args)
        {
            this.process = Process.Start(exe_path + "DOMAgent.exe");

            ThreadStart workerFunction = new ThreadStart(WorkerFunction);
            this.workerThread = new Thread(workerFunction);

            this.serviceStarted = true;
            this.workerThread.Start();
        }
        private void writeLog(string str)
        {
            string temp = DateTime.Now.ToString("HH:mm:ss.fff") + "::" + str;
            // Appends to one file per day under output, named like 2024-01-31.log.
            StreamWriter w = new StreamWriter(Application.StartupPath + @"\output\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", true);
            w.WriteLine(temp);
            w.Close();
        }
        protected override void OnStop()
        {
            this.serviceStarted = false;
            // Clearing serviceStarted ends the loop only after the current Sleep, so the join may
            // wait up to 10 seconds; the two-minute cap bounds how long stop can block.
            this.workerThread.Join(new TimeSpan(0, 2, 0));
            // Kills only the last instance this service started or restarted; this.process is
            // reassigned on each restart by the worker loop, which has ended by now. It may
            // have exited already.
            try { this.process.Kill(); } catch (InvalidOperationException) { }
        }

        private void WorkerFunction()
        {
            while(this.serviceStarted)
            {
                //loop over processes, looking for one of the DOMAgent
                Process[] listProcess = Process.GetProcessesByName("DOMAgent");
                // Process.GetProcessesByName matches any process named DOMAgent, not only the one
                // this service started, so a copy launched elsewhere also counts as running and no
                // restart happens.
                if(listProcess.Length <= 0)
                {
                    this.process = Process.Start(exe_path + "DOMAgent.exe");
                }
                Thread.Sleep(10000);
            }
        }
    }
}
