using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Hybrid
{
  public sealed class PluginManager
    {
        public PluginManager()
        {
        }

        /* Check whether IE plugin need to be downloaded and installed
         *
         * return
         *   True : plugin is not installed or older version
         *   False : plugin is already installed
         */
        public bool CheckInternetExplore()
        {
            DebugPrint("CheckInternetExplore");
            PluginInternetExplore plugin = new PluginInternetExplore();
            return plugin.CheckInstallRequirement() != PluginStatus.Satisfied;
        }

        /*
		 * Check whether Firefox plugin need to be installed
		 *
		 * return 
		 *    False : plugin is already installed
		 *    True : plugin is not installed or older version
		 */

        public bool CheckFirefox()
        {
            DebugPrint("CheckFirefox");
            PluginFirefox plugin = new PluginFirefox();
            return (plugin.CheckInstallRequirement() != PluginStatus.Satisfied);
        }

        /*
		 * Check Chrome plugin install
		 *
		 * return 
		 *    False : plugin is already installed
		 *    True : plugin is not installed or older version
		*/
        public bool CheckChrome()
        {
            DebugPrint("CheckChrome");
            PluginChrome plugin = new PluginChrome();
            return (plugin.CheckInstallRequirement() != PluginStatus.Satisfied);
        }

        public bool IsIERunning()
        {
            DebugPrint("IsIERunning");
            return Utility.CheckProcess("iexplore");
        }

        public bool IsFirefoxRunning()
        {
            DebugPrint("IsFirefoxRunning");
            return Utility.CheckProcess("firefox");
        }

        public bool IsChromeRunning()
        {
            DebugPrint("IsChromeRunning");
            return Utility.CheckProcess("chrome");
        }

        /*
		 * Install Plugin of Firefox
		 *
		 * FAILED : Installation failed
		 * SUCCEEDED : Installation succeed
		 * CANCELLED : Installer could not be started
		*/
        public PluginStatus InstallFirefoxPlugin()
        {
            DebugPrint("InstallFirefoxPlugin");

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.UseShellExecute = false;
            startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "InstallPlugin.exe";
            DebugPrint("path " + startInfo.FileName);
            startInfo.Arguments = "firefox";

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return (process.ExitCode == 0 ? PluginStatus.SUCCEEDED : PluginStatus.FAILED);
                }
            }

            catch (Exception e)
            {
                DebugPrint("InstallFirefoxPlugin exception " + e.Message);
                return PluginStatus.CANCELLED;
            }
        }

        public PluginStatus InstallChromePlugin()
        {
            DebugPrint("InstallChromePlugin");

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.UseShellExecute = false;
            startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "InstallPlugin.exe";
            DebugPrint("path " + startInfo.FileName);
            startInfo.Arguments = "chrome";

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return (process.ExitCode == 0 ? PluginStatus.SUCCEEDED : PluginStatus.FAILED);
                }
            }

            catch (Exception e)
            {
                DebugPrint("InstallChromePlugin exception " + e.Message);
                return PluginStatus.CANCELLED;
            }
        }

        public PluginStatus InstallInternetExplorerPlugin()
        {
            DebugPrint("InstallInternetExplorerPlugin");

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.UseShellExecute = true;
            startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory
                + "InstallPluginA.exe";
            DebugPrint("path " + startInfo.FileName);
            startInfo.Arguments = "iexplore";

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();

                    return (process.ExitCode == 0 ? PluginStatus.SUCCEEDED : PluginStatus.FAILED);
                }
            }

            catch (Exception e)
            {
                DebugPrint("InstallInternetExplorerPlugin exception "
                    + e.Message);

                return PluginStatus.CANCELLED;
            }
        }

        private void DebugPrint(string msg) 
        {
          Utility.DebugPrint("PluginManager " + msg);
        }
    }

    internal interface IPluginInfo
    {
        string Version();
        bool IsPluginRegistered();
        bool IsPluginFileExisting();
    }

    public interface IPluginInstaller
    {
        PluginStatus CheckInstallRequirement();
        PluginStatus Install();
        PluginStatus Uninstall();
    }

    public enum PluginStatus
    {
        SUCCEEDED,		// Plugin installation succeed
        FAILED,		// Plugin installation failed
        CANCELLED,		// User cancelled plugin installation
        Satisfied,		// No need to install plugin
        Unsatisfied,	// Need to install or update plugin to newer version
    }
}
