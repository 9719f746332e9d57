namespace Melvazo.HttpServer
{
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Reflection;
    using System.IO;

    public partial class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            var e = Context.Parameters["path"];
            var contents = new string[]
            {
                "[PATHBOB]",
                "PATH=" + e,
                "[OPTIONS]",
                "DEBUG=0"
            };
            var dirName = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
            if (dirName != null) File.WriteAllLines(Path.Combine(dirName.FullName, "config.ini"), contents);
            base.Install(stateSaver);
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            var serviceInstaller = sender as ServiceInstaller;
            if (serviceInstaller != null && serviceInstaller.StartType == ServiceStartMode.Automatic)
            {
                var controller = new ServiceController(serviceInstaller.ServiceName);
                controller.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.ServiceName = "Sage-approval";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
