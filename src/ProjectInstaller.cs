/*
 * Installs the service under the name mideVel, running as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace mideVel
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
