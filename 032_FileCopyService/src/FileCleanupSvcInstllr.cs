using System.ServiceProcess;
using System.Configuration.Install;

namespace FileCopyService
{
    /// <summary>
    /// RunInsaller(true) lets installutil find this class and register the service it describes.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class FileCleanupSvcInstllr : Installer
    {
        public FileCleanupSvcInstllr()
        {
            ServiceProcessInstaller cleanupSvcProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller cleanupSvcInstaller = new ServiceInstaller();

            // The service runs as LocalSystem and has to be started manually.
            cleanupSvcProcessInstaller.Account = ServiceAccount.LocalSystem;
            cleanupSvcInstaller.DisplayName = "MeldaRix File Copy Service";
            cleanupSvcInstaller.Description = "MeldaRix File Copy Service";
            cleanupSvcInstaller.StartType = ServiceStartMode.Manual;
            // ServiceName is the key the service control manager uses, so changing it registers a
            // separate service.
            cleanupSvcInstaller.ServiceName = "SCFileCopySvc";

            Installers.Add(cleanupSvcProcessInstaller);
            Installers.Add(cleanupSvcInstaller);
        }
    }	
}
