namespace FileDeleteService
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <summary>
    /// InstallUtil finds this class through the RunInstaller attribute and applies it when
    /// installing.
    /// </summary>
    [RunInstaller(true)]
    public class FileCleanupSvcInstllr : Installer
    {
        public FileCleanupSvcInstllr()
        {
            ServiceProcessInstaller procInstaller = new ServiceProcessInstaller();
            ServiceInstaller servInstaller = new ServiceInstaller();

            // Service will run under system account
            procInstaller.Account = ServiceAccount.LocalSystem;

            // Service will have Start Type of Manual
            servInstaller.DisplayName = "MeldaRix File Cleanup Service";
            servInstaller.Description = "MeldaRix File Cleanup Service";
            // The service must be started manually after installation, and it runs as LocalSystem
            // with full local rights.
            servInstaller.StartType = ServiceStartMode.Manual;

            // ServiceName must equal those on ServiceBase derived classes.
            servInstaller.ServiceName = "SCFileCleanSvc";

            // Add installers to collection.
            Installers.Add(procInstaller);
            Installers.Add(servInstaller);
        }
    }
}
