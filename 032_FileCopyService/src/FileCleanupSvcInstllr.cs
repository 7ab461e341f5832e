/*
 * Registers a Windows service for installation. The constructor builds one process installer and
 * one service installer, sets the account, names and start mode, and adds both to Installers so
 * installation tools find them through the RunInstaller attribute.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace FileCopyService
{
    [System.ComponentModel.RunInstaller(true)]
    public class FileCleanupSvcInstllr : Installer
    {
        public FileCleanupSvcInstllr()
        {
            ServiceProcessInstaller copySvcProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller copySvcInstaller = new ServiceInstaller();

            copySvcProcessInstaller.Account = ServiceAccount.LocalSystem;
            copySvcInstaller.DisplayName = "MeldaRix File Copy Service";
            copySvcInstaller.Description = "MeldaRix File Copy Service";
            // Manual start means the service does not start at boot and has to be started
            // explicitly.
            copySvcInstaller.StartType = ServiceStartMode.Manual;
            copySvcInstaller.ServiceName = "SCFileCopySvc";

            Installers.Add(copySvcProcessInstaller);
            Installers.Add(copySvcInstaller);
        }
    }	
}
