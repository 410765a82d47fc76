/*
 * Registers the service with Windows during installation and removal. The constructor sets up a
 * process installer that runs the service as LocalSystem and a service installer with automatic
 * start. Just before install or uninstall, the service names are taken from the install context.
 * As soon as installation finishes, the service is started.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;


namespace MyWindowsService
{
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private ServiceInstaller serviceInstaller;


        public MyWindowsServiceInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
            // Starts the service as soon as its installer has registered it, using the handler at
            // the end of the class.
            serviceInstaller.AfterInstall += new InstallEventHandler(AfterInstall);
        }
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            SetServiceName();
            base.OnBeforeInstall(savedState);
        }



        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            SetServiceName();
            base.OnBeforeUninstall(savedState);
        }


        private void SetServiceName()
        {
            // A ServiceName install argument, e.g. /ServiceName=Collector on the command line,
            // sets both the service name and the display name; without it a fixed default is used,
            // so install and uninstall must get the same argument to address the same service.
            if (this.Context.Parameters.ContainsKey("ServiceName"))
            {
                this.serviceInstaller.DisplayName = Context.Parameters["ServiceName"];
                this.serviceInstaller.ServiceName = Context.Parameters["ServiceName"];
            }
            else
            {
                this.serviceInstaller.DisplayName = "LORRITOR DOM LogCollection Service";
                this.serviceInstaller.ServiceName = "LORRITOR DOM LogCollection Service";
            }
        }
        private void AfterInstall(object sender, InstallEventArgs e)
        {
            // ServiceController accepts a display name; it matches the installed service because
            // both names were set to the same value above.
            ServiceController sc = new ServiceController(serviceInstaller.DisplayName);
            sc.Start();
        }
    }
}
