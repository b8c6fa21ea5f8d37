/*
 * Registers the service with Windows at install time, running it under the LocalSystem account
 * with automatic start. The constructor builds both installers and hooks AfterInstall, which then
 * writes the start settings straight into the service's registry key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;

namespace HWMonitorService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Its ServiceName also forms the registry path that ProjectInstaller_AfterInstall opens.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller HWMonitorService;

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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.HWMonitorService = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // HWMonitorService
            // 
            this.HWMonitorService.Description = "Hardware Monitor Service";
            this.HWMonitorService.DisplayName = "HWMonitorService";
            this.HWMonitorService.ServiceName = "HWMonitorService";
            this.HWMonitorService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.HWMonitorService});
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_AfterInstall);
        }

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // The key is opened writable, and it exists only once the service installer has
            // created the service, so this runs after installation.
            using (var rkey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + this.HWMonitorService.ServiceName, true))
            {
                // Start value 2 means automatic start, matching StartType above. DelayedAutostart
                // is written only on Windows major version 6 and later, where it holds the start
                // until after other automatic services.
                rkey.SetValue("Start", 2);
                if (Environment.OSVersion.Version.Major >= 6) //Vista/7/8/2008R2/2012/8.1 
                {
                    //設定服務為自動延遲啟動
                    rkey.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
                }
            }
        }
    }
}
