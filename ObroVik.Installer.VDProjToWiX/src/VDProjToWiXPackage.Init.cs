/*
 * Connects the package to the host and sets up its licence and update state. InitPackage gets the
 * DTE object and builds the service provider from it, registers the convert menu command with a
 * status callback, and hooks build begin/done and solution events. It then works out whether the
 * trial has expired. The licence timer runs only in that case. Settings in the user's registry
 * control whether updates are checked and from which address. IsTrialPeriodExpired stores the
 * first-use time on its first call and compares against it on every later call.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Where the package joins the host: both editions' Initialize call InitPackage.
    /// </summary>
    public sealed partial class VDProjToWiXPackage
    {
        // The address of the text that holds the newest version; the "UpdateUrl" value under
        // WiXConsts.ProductSettingsRegKey replaces it.
        private const string DefaultUpdateUrl = "http://www.vendor-downloads.example/downloads/vdproj-wix-converter-version.txt";
        private const int TrialDays = 7;

        private void InitPackage()
        {
            application = GetService(typeof(SDTE)) as _DTE;
            // The service provider wraps the DTE object fetched on the line above, so that call
            // must come first.
            serviceProvider = new ServiceProvider((IOleServiceProvider)application);
            errorListProvider = new ErrorList(this);
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs != null)
            {
                CommandID menuCommandID = new CommandID(GuidList.guidVDProjToWiXPackageCmdSet, (int)PkgCmdIDList.cmdidConvertToWiXProject);
                OleMenuCommand menuItem = new OleMenuCommand(MenuCommand_Callback, menuCommandID);
                menuItem.BeforeQueryStatus += MenuCommand_QueryStatus;
                mcs.AddCommand(menuItem);
            }
            dteBuildEvents = application.Events.BuildEvents;
            dteBuildEvents.OnBuildBegin += DoBeforeBuild;
            dteBuildEvents.OnBuildDone += DoAfterBuild;
            ConnectToSolutionEvents();
            licenseTimer.Tick += licenseTimer_Tick;
            // A missing or empty product bin directory marks the package as installed as a VSIX.
            vsixPackage = string.IsNullOrEmpty(GetProductInstallationBinDirectory());
            trialPeriodExpired = IsTrialPeriodExpired();
            licenseTimer.Enabled = trialPeriodExpired;
            string updateUrl = DefaultUpdateUrl;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WiXConsts.ProductSettingsRegKey, false))
            {
                if (key != null)
                {
                    // The default of 1 means updates are checked unless 0 is stored; without the
                    // key, allowCheckForUpdates keeps its existing value.
                    allowCheckForUpdates = ((int)key.GetValue("CheckForUpdates", 1) != 0);
                    updateUrl = (string)key.GetValue("UpdateUrl", DefaultUpdateUrl);
                }
            }
            if (allowCheckForUpdates)
            {
                CheckForUpdates(updateUrl);
            }
            InitializeLog();
        }

        /// <summary>
        /// The trial runs for TrialDays from the first load, whose date is kept under
        /// WiXConsts.ProductTrialRegKey.
        /// </summary>
        private static bool IsTrialPeriodExpired()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(WiXConsts.ProductTrialRegKey))
            {
                string firstUse = key.GetValue("FirstUse") as string;
                if (string.IsNullOrEmpty(firstUse))
                {
                    // First load: record the current UTC time in round-trip form and report the
                    // trial as still running.
                    key.SetValue("FirstUse", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    return false;
                }
                // RoundtripKind keeps the stored time as UTC, matching UtcNow below; first use at
                // noon on day 0 expires after noon on day 7.
                DateTime firstUseDate = DateTime.Parse(firstUse, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return DateTime.UtcNow > firstUseDate.AddDays(TrialDays);
            }
        }
    }
}
