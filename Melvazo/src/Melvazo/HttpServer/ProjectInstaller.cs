/*
 * RunInstaller(true) lets install tooling find this installer, and the constructor sets up the
 * service installers in InitializeComponent.
 */
namespace Melvazo.HttpServer
{
    using System.ServiceProcess;
    using System.Configuration.Install;

    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
