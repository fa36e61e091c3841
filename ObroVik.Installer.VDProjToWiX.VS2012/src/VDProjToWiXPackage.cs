/*
 * Adds a Visual Studio command that converts a selected .vdproj deployment project into a WiX
 * project and adds the result to the open solution. Command state comes from QueryStatus or
 * MenuCommand_QueryStatus: the command shows only when exactly one supported project is selected,
 * and it is enabled only when the trial flag is clear (and, in the menu handler, no build is
 * running). Exec and MenuCommand_Callback both run ProcessButtonClick. That method checks the WiX
 * prerequisites, saves the solution, and walks every project through CollectAllProjectReferences
 * into a SortedList keyed by project GUID. It then removes any earlier WiX project with the same
 * name and runs VDProjToWiXConverter. Most members read the DTE object held in application, so it
 * must be set before any handler runs.
 */
using Microsoft.VisualStudio.Setup.Configuration;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Security;
using System.ComponentModel;
using Microsoft.Win32;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Drawing;

namespace ObroVik.Installer.VDProjToWiX
{
    [ADXPackageRegistration(UseManagedResourcesOnly = true), Guid("a942260d-76bc-4952-2012-e3893d15c982")]
    [ADXProvideMenuResource("Menus.ctmenu", 1)]
    [ADXProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
    [ADXInstalledProductRegistration("#110", "#112", "",
        IconResourceID = 400, LanguageIndependentName = "VDProj to WiX Converter")]
    public sealed partial class VDProjToWiXPackage : Package, IWin32Window,  IOleCommandTarget
    {
        /// <summary>
        /// The constructor assigns this, so it always points at the last package constructed in the
        /// process; other code can reach the package statically through it.
        /// </summary>
        internal static VDProjToWiXPackage CurrentInstance = null;
        /// <summary>
        /// Attribute value that GetPathAttribute returns for an existing directory, passed to
        /// PathRelativePathTo as the kind of the from or to path.
        /// </summary>
        private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
        /// <summary>
        /// Attribute value that GetPathAttribute returns for an existing file; a path that is
        /// neither a directory nor a file gets no attribute and throws instead.
        /// </summary>
        private const int FILE_ATTRIBUTE_NORMAL = 0x80;
        private bool disposed = false;
        private _DTE application = null;
        private ErrorList errorListProvider = null;
        private BuildEvents dteBuildEvents = null;
        /// <summary>
        /// Set by DoBeforeBuild and cleared by DoAfterBuild; while it is true,
        /// MenuCommand_QueryStatus keeps the convert command visible but disabled, so a conversion
        /// cannot start in the middle of a build.
        /// </summary>
        private bool buildStarted = false;
        private ServiceProvider serviceProvider = null;
        private SolutionListenerForProjectReferenceUpdate solutionItemsEvents = null;
        /// <summary>
        /// Exposed read-only through IsVSIXPackage; the members here only read it.
        /// </summary>
        private bool vsixPackage = false;
        /// <summary>
        /// Written by QueryStatus on every status query for the convert command: it ends up true
        /// only when that query found a supported project and left the command enabled.
        /// </summary>
        private bool prevVisibilityState = false;
        private static volatile object Mutex = new object();
        /// <summary>
        /// Win32 shell helper that writes the relative path from pszFrom to pszTo into pszPath; the
        /// buffer must hold at least 260 characters, and a return of zero means no relative path
        /// could be built (GetRelativePath turns that into an exception).
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true)]
        static extern int PathRelativePathTo(
            StringBuilder pszPath,
            string pszFrom,
            int dwAttrFrom,
            string pszTo,
            int dwAttrTo);
        /// <summary>
        /// Holds a static flag, so the evaluation notice in ProcessButtonClick appears at most once
        /// per process, even across package instances.
        /// </summary>
        internal class TrialPopup
        {
            public static bool IsTrialPopupShown = false;
        }
        /// <summary>
        /// When true, QueryStatus and MenuCommand_QueryStatus leave the command disabled, and both
        /// Exec and ProcessButtonClick return without converting.
        /// </summary>
        private bool trialPeriodExpired = false;
        /// <summary>
        /// Timer whose Tick handler, licenseTimer_Tick, shows the expiry warning once and then
        /// disables the timer.
        /// </summary>
        private Timer licenseTimer = null;
        private bool allowCheckForUpdates = true;

        /// <summary>
        /// The package instance becomes reachable through CurrentInstance before anything else
        /// runs. The timer only gets its 5000 ms interval here; the constructor neither starts it
        /// nor attaches licenseTimer_Tick.
        /// </summary>
        public VDProjToWiXPackage()
        {
            CurrentInstance = this;
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));
            licenseTimer = new Timer();
            licenseTimer.Interval = 5000;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~VDProjToWiXPackage()
        {
            Dispose(true);
        }

        protected override void Initialize()
        {
            // The base Package initialization must run first so that GetService and the package's
            // service lookups work inside InitPackage.
            base.Initialize();
            InitPackage();
        }

        /// <summary>
        /// Menu-command handler; it forwards the convert command id, although ProcessButtonClick
        /// does not branch on the id it receives.
        /// </summary>
        private void MenuCommand_Callback(object sender, EventArgs e)
        {
            ProcessButtonClick(PkgCmdIDList.cmdidConvertToWiXProject);
        }

        private void licenseTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped before the modal box opens, because the box keeps pumping
            // messages and further ticks would otherwise stack up more copies of the same warning.
            licenseTimer.Enabled = false;
            MessageBox.Show(this, "Your trial period has expired. You can either purchase a license or uninstall the VDProj to WiX Converter product.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void DoBeforeBuild(vsBuildScope scope, vsBuildAction action)
        {
            // Build-start hook; only the flag changes, and the next menu status query turns it
            // into a disabled command.
            buildStarted = true;
        }

        private void DoAfterBuild(vsBuildScope scope, vsBuildAction action)
        {
            // Build-finish hook; clearing the flag lets the next status query enable the command
            // again.
            buildStarted = false;
        }

        /// <summary>
        /// Status handler for the menu command. The command is visible only when exactly one item
        /// is selected and IsSupportedProject accepts it. It is enabled only when it is visible, no
        /// build is running and the trial flag is clear.
        /// </summary>
        private void MenuCommand_QueryStatus(object sender, EventArgs e)
        {
            bool enabled = false;
            bool visible = false;
            // Zero or several selected items leave both flags false, so the command is hidden.
            if (application.SelectedItems.Count == 1)
            {
                SelectedItem item = application.SelectedItems.Item(1);
                if (IsSupportedProject(item, null))
                {
                    visible = true;
                    if ((!buildStarted) && (!trialPeriodExpired))
                    {
                        enabled = true;
                    }
                }
            }
            // Every failure while looking up the command is swallowed: a missing
            // OleMenuCommandService raises a NullReferenceException here, and the menu item then
            // keeps its previous state instead of the query throwing.
            try
            {
                OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
                MenuCommand menuItem = mcs.FindCommand(new CommandID(GuidList.guidVDProjToWiXPackageCmdSet, (int)PkgCmdIDList.cmdidConvertToWiXProject));
                if (menuItem != null)
                {
                    menuItem.Visible = visible;
                    menuItem.Enabled = enabled;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the solution listener with this package and the stored service provider, then
        /// calls its Init. Any exception is formatted by ExceptionToMore and reported through
        /// DTEHelperObject rather than thrown.
        /// </summary>
        private void ConnectToSolutionEvents()
        {
            // Handle all solution events.
            try
            {
                solutionItemsEvents = new SolutionListenerForProjectReferenceUpdate(this, serviceProvider);
                solutionItemsEvents.Init();
            }
            catch (Exception ex)
            {
                DTEHelperObject.ReportError(ExceptionToMore(ex));
            }
        }

        /// <summary>
        /// Compares the project Kind, ignoring case, against three project-type GUIDs. Any
        /// exception while reading Kind yields false, so CollectAllProjectReferences treats such a
        /// project as a regular project whenever its Object is not null.
        /// </summary>
        private bool IsVSDeploymentProject(Project project)
        {
            try
            {
                // setup project
                if (project.Kind.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}", StringComparison.InvariantCultureIgnoreCase)
                    || project.Kind.Equals("{54435603-DBB4-11D2-8724-00A0C9A8B90C}", StringComparison.InvariantCultureIgnoreCase)
                    || project.Kind.Equals("{930C7802-8A8C-48F9-8165-68863BCCD9DD}", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive Kind check used by CollectAllProjectReferences to recurse into nested
        /// projects instead of recording the folder itself; any exception counts as not a folder.
        /// </summary>
        private bool IsSolutionFolder(Project project)
        {
            try
            {
                // solution folder
                return project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Accepts either an explicit project or a selected item; prj wins when both are given. Two
        /// Kind GUIDs are accepted outright. A third is accepted only when its UniqueName resolves
        /// to an existing file with a .vdproj extension. These Kind checks use exact,
        /// case-sensitive string equality, unlike IsVSDeploymentProject.
        /// </summary>
        private bool IsSupportedProject(SelectedItem item, Project prj)
        {
            Project project = prj;
            if ((project == null) && (item != null))
            {
                project = item.Project;
            }

            if (project != null)
            {
                if (project.Kind == "{06A35CCD-C46D-44D5-987B-CF40FF872267}" || project.Kind == "{54435603-DBB4-11D2-8724-00A0C9A8B90C}")
                {
                    return true;
                }
                else if(project.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")
                {
                    string projectFullName = project.UniqueName;
                    // A relative UniqueName is resolved against the solution directory: for
                    // solution C:\Src\App.sln and UniqueName Setup\Setup.vdproj the result is
                    // C:\Src\Setup\Setup.vdproj.
                    if (!Path.IsPathRooted(projectFullName))
                    {
                        projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                    }
                    if (File.Exists(projectFullName) && Path.GetExtension(projectFullName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            else
            {
                // No project came with the selection (for example, the selected node is not itself
                // a project). In that case the single active solution project is tested instead,
                // and only for the third Kind GUID backed by a .vdproj file.
                bool supported = false;
                try
                {
                    // Reading Solution or ActiveSolutionProjects can throw when no solution is
                    // loaded; the catch leaves supported false, so the method returns false.
                    supported = ((application.Solution != null) && application.Solution.IsOpen && (application.ActiveSolutionProjects != null));
                }
                catch (Exception)
                {
                }
                if (supported)
                {
                    // ActiveSolutionProjects is cast to an object array; only a single active
                    // project is considered, so a multi-project selection is rejected.
                    object[] activeProjects = (object[])application.ActiveSolutionProjects;
                    if (activeProjects.Length == 1)
                    {
                        Project activeProject = activeProjects[0] as Project;
                        if (activeProject != null)
                        {
                            if (activeProject.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")
                            {
                                string projectFullName = activeProject.UniqueName;
                                if (!Path.IsPathRooted(projectFullName))
                                {
                                    projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                                }
                                if (File.Exists(projectFullName) && Path.GetExtension(projectFullName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers Project.FullName when that file exists on disk. Otherwise it resolves UniqueName
        /// against the solution directory, and that fallback is returned whether or not the file
        /// exists.
        /// </summary>
        private string GetProjectFilePath(Project project)
        {
            string projectFullName = project.FullName;
            if (!File.Exists(projectFullName))
            {
                projectFullName = project.UniqueName;
                if (!Path.IsPathRooted(projectFullName))
                {
                    projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                }
            }
            return projectFullName;
        }

        /// <summary>
        /// Resolves the .vdproj path for ProcessButtonClick and records the project's UniqueName in
        /// DTEHelperObject.ActiveUniqueProjectName. The catch in ProcessButtonClick reads that
        /// value to choose between a plain message box and an Error List report. It returns an
        /// empty string when no supported project is found.
        /// </summary>
        private string GetProjectFilePath(SelectedItem item)
        {
            if (item.Project != null)
            {
                if (item.Project.Kind == "{06A35CCD-C46D-44D5-987B-CF40FF872267}" || item.Project.Kind == "{54435603-DBB4-11D2-8724-00A0C9A8B90C}" || item.Project.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")
                {
                    string projectFullName = item.Project.FullName;
                    DTEHelperObject.ActiveUniqueProjectName = item.Project.UniqueName;
                    if (!File.Exists(projectFullName))
                    {
                        projectFullName = item.Project.UniqueName;
                        if (!Path.IsPathRooted(projectFullName))
                        {
                            projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                        }
                    }
                    return projectFullName;
                }
            }
            else if ((application.Solution != null) && application.Solution.IsOpen && (application.ActiveSolutionProjects != null))
            {
                object[] activeProjects = (object[])application.ActiveSolutionProjects;
                if (activeProjects.Length == 1)
                {
                    Project prj = activeProjects[0] as Project;
                    if (prj != null)
                    {
                        if (prj.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")
                        {
                            string projectFullName = prj.UniqueName;
                            DTEHelperObject.ActiveUniqueProjectName = prj.UniqueName;
                            if (!Path.IsPathRooted(projectFullName))
                            {
                                projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                            }
                            if (Path.GetExtension(projectFullName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
                            {
                                return projectFullName;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the active configuration label, for example Debug|x86 when a platform name is
        /// present or just Debug when it is empty. GetPrimaryOutput searches configuration names
        /// for this text as a substring.
        /// </summary>
        private string GetProjectConfigurationName(Project proj)
        {
            if (string.IsNullOrEmpty(proj.ConfigurationManager.ActiveConfiguration.PlatformName))
            {
                return proj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
            }
            else
            {
                return proj.ConfigurationManager.ActiveConfiguration.ConfigurationName + "|" + proj.ConfigurationManager.ActiveConfiguration.PlatformName;
            }
        }

        /// <summary>
        /// Streams the project file as XML and returns the text of the first non-empty OutputPath
        /// element met while the most recent PropertyGroup has a Condition containing the given
        /// configuration. Any read or parse error, or no match, gives an empty string.
        /// </summary>
        private string GetChromeOutputPath(string fullPath, string configuration)
        {
            bool isRequiredPropertyGroup = false;
            XmlTextReader txtReader = null;
            try
            {
                txtReader = new XmlTextReader(fullPath);
                // With no resolver, the reader does not fetch external DTDs or entities referenced
                // by the project file.
                txtReader.XmlResolver = null;
                txtReader.MoveToContent();
                txtReader.Read();
                while (!txtReader.EOF)
                {
                    txtReader.Read();
                    txtReader.MoveToContent();
                    if (txtReader.NodeType == XmlNodeType.Element)
                    {
                        if (txtReader.Name.Equals("PropertyGroup", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The match flag is reset at every PropertyGroup start, so each
                            // group's Condition decides on its own whether the OutputPath elements
                            // that follow are taken.
                            isRequiredPropertyGroup = false;
                            if (txtReader.HasAttributes)
                            {
                                string condition = txtReader.GetAttribute("Condition");
                                // The configuration must appear after the first character of the
                                // Condition. For example, in ' $(Configuration)|$(Platform)' ==
                                // 'Debug|AnyCPU' the text Debug is found at an index above zero.
                                if (condition != null && condition.IndexOf(configuration, StringComparison.InvariantCultureIgnoreCase) > 0)
                                {
                                    isRequiredPropertyGroup = true;
                                }
                            }
                            continue;
                        }
                        else if (isRequiredPropertyGroup && txtReader.Name.Equals("OutputPath", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // An empty OutputPath element is skipped and the scan goes on, so a
                            // later matching OutputPath can still be returned.
                            if (!txtReader.IsEmptyElement)
                            {
                                return txtReader.ReadElementString();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The finally block closes the reader on every path, including the early return
                // from inside the loop and the swallowed exception.
                if (txtReader != null)
                {
                    txtReader.Close();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the full path of a project's built output, chosen by project Kind; any Kind not
        /// listed yields an empty string. The first three kinds combine FullPath, the active
        /// configuration's OutputPath and OutputFileName. The next kind reads PrimaryOutput
        /// late-bound from a matching configuration. The last kind derives a .dll path from the
        /// project file's own OutputPath.
        /// </summary>
        private string GetPrimaryOutput(Project project)
        {
            string result = string.Empty;
            SolutionBuild sb = project.DTE.Solution.SolutionBuild;
            switch(project.Kind)
            {
                case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
                case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
                case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}":
                    Property p = null;
                    string fullPath = string.Empty;
                    string outputFileName = string.Empty;
                    // The automation Properties collection is 1-based, so the loop runs from 1 to
                    // Count inclusive; the last FullPath and OutputFileName seen win.
                    for (int property = 1; property <= project.Properties.Count; property++)
                    {
                        p = project.Properties.Item(property);
                        if (!string.IsNullOrEmpty(p.Name))
                        {
                            if (p.Name.Equals("FullPath", StringComparison.InvariantCultureIgnoreCase))
                            {
                                fullPath = (string)p.Value;
                            }
                            else if (p.Name.Equals("OutputFileName", StringComparison.InvariantCultureIgnoreCase))
                            {
                                outputFileName = (string)p.Value;
                            }
                        }
                    }
                    Configuration activeConfiguration = project.ConfigurationManager.ActiveConfiguration;
                    string outputPath = Convert.ToString(activeConfiguration.Properties.Item("OutputPath").Value);
                    // Three cases: no OutputPath puts the file directly in the project folder, a
                    // rooted OutputPath is used as is, and a relative one is resolved against
                    // FullPath.
                    if (outputPath == string.Empty)
                    {
                        result = Path.Combine(fullPath, outputFileName);
                    }
                    else if (Path.IsPathRooted(outputPath))
                    {
                        result = Path.Combine(outputPath, outputFileName);
                    }
                    else
                    {
                        // GetFullPath collapses parent references: FullPath C:\Src\Lib\ with
                        // OutputPath ..\out\ gives C:\Src\out\, and output file Lib.dll then gives
                        // C:\Src\out\Lib.dll.
                        result = Path.GetFullPath(Path.Combine(fullPath, outputPath));
                        result = Path.Combine(result, outputFileName);
                    }
                    break;
                case "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}":
                    object refs = project.Object;
                    // project.Object is reached only through reflection, so Configurations, Count,
                    // Item and Name are all late-bound; Item is called with a 1-based index.
                    object configs = refs.GetType().InvokeMember("Configurations", BindingFlags.GetProperty, null, refs, null);
                    int configurationsCount = Convert.ToInt32(configs.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, configs, null));
                    object config = null;
                    string configName;
                    for (int i = 1; i <= configurationsCount; i++)
                    {
                        config = configs.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, configs, new object[] { i });
                        configName = Convert.ToString(config.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, config, null));
                        // A configuration matches when its name contains the active label from
                        // GetProjectConfigurationName, ignoring case. With active Debug|Win32, a
                        // configuration named Debug|Win32 matches, and the first match ends the
                        // search.
                        if (configName.IndexOf(GetProjectConfigurationName(project), StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            result = Convert.ToString(config.GetType().InvokeMember("PrimaryOutput", BindingFlags.GetProperty, null, config, null));
                            break;
                        }
                    }
                    break;
                case "{656346D9-4656-40DA-A068-22D5425D4639}":
                    // Saving first makes the project file on disk current, because
                    // GetChromeOutputPath reads OutputPath from the file rather than from the
                    // in-memory project.
                    SaveSolution(project);
                        
                    Property pr = null;
                    string full = string.Empty;
                    string assemblyName = string.Empty;
                    for (int prop = 1; prop <= project.Properties.Count; prop++)
                    {
                        pr = project.Properties.Item(prop);
                        if (!string.IsNullOrEmpty(pr.Name))
                        {
                            if (pr.Name.Equals("FullPath", StringComparison.InvariantCultureIgnoreCase))
                            {
                                full = (string)pr.Value;
                            }
                            else if (pr.Name.Equals("AssemblyName", StringComparison.InvariantCultureIgnoreCase))
                            {
                                assemblyName = (string)pr.Value;
                            }
                        }
                    }
                    Configuration config2 = null;
                    // Reading ActiveConfiguration may throw for this Kind; the fallback then takes
                    // the solution's active configuration name to match PropertyGroup conditions.
                    try
                    {
                        config2 = project.ConfigurationManager.ActiveConfiguration;
                    }
                    catch
                    {
                    }
                    string outputPath2 = string.Empty;
                    if (config2 == null)
                    {
                        outputPath2 = GetChromeOutputPath(project.FullName, project.DTE.Solution.SolutionBuild.ActiveConfiguration.Name);
                    }
                    else
                    {
                        outputPath2 = GetChromeOutputPath(project.FullName, config2.ConfigurationName);
                    }
                    if (outputPath2 != string.Empty)
                    {
                        if (Path.IsPathRooted(outputPath2))
                        {
                            // Any extension in AssemblyName is replaced with .dll: AssemblyName
                            // Core gives Core.dll, and Core.exe also gives Core.dll.
                            result = Path.Combine(outputPath2, Path.GetFileNameWithoutExtension(assemblyName) + ".dll");
                        }
                        else
                        {
                            result = Path.GetFullPath(Path.Combine(full, outputPath2));
                            result = Path.Combine(result, Path.GetFileNameWithoutExtension(assemblyName) + ".dll");
                        }
                    }
                    else
                    {
                        // Without an OutputPath, AssemblyName is appended to the project folder
                        // unchanged, with no .dll added.
                        result = Path.Combine(full, assemblyName);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Saves all open documents through the File.SaveAll command. A failed command lookup is
        /// swallowed, and the command runs only when it reports itself available; exceptions from
        /// running it reach the caller.
        /// </summary>
        private void SaveSolution(Project project)
        {
            Command command = null;
            try
            {
                command = project.DTE.Commands.Item("File.SaveAll", -1);
            }
            catch
            {
            }
            if ((command != null) && command.IsAvailable)
            {
                project.DTE.ExecuteCommand("File.SaveAll", "");
            }
        }

        /// <summary>
        /// The Showdialog overloads fill in defaults and pass everything to the full overload:
        /// centered on screen, no application icon, and Ok as the default button unless one is
        /// given.
        /// </summary>
        private static string Showdialog(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
        {
            return Showdialog(parent, FormStartPosition.CenterScreen, null, false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
        }

        private static string Showdialog(IWin32Window parent, FormStartPosition startPosition, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
        {
            return Showdialog(parent, startPosition, null, false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
        }

        private static string Showdialog(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton)
        {
            return Showdialog(parent, FormStartPosition.CenterScreen, null, false, text, caption, buttons, icon, defaultButton);
        }

        private static string Showdialog(IWin32Window parent, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
        {
            return Showdialog(parent, FormStartPosition.CenterScreen, appIcon, showAppIcon, text, caption, buttons, icon, MessageBoxExButtons.Ok);
        }

        /// <summary>
        /// Creates a message box registered under a fixed name and picks its buttons from the
        /// requested flag combination. The first branch that matches wins, so Abort, Retry and
        /// Ignore together are handled before Retry with Cancel. It returns the string that Show
        /// produces and unregisters the box in the finally block, so the name can be used again.
        /// </summary>
        private static string Showdialog(IWin32Window parent, FormStartPosition startPosition, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton)
        {
            MessageBoxEx msgBox = null;
            string response = string.Empty;
            try
            {
                msgBox = MessageBoxExManager.CreateMessageBox("VDProj to WiX Converter");
                msgBox.Caption = caption;
                msgBox.Font = SystemFonts.MessageBoxFont;
                if (appIcon != null)
                {
                    msgBox.AppIcon = appIcon;
                }
                msgBox.ShowAppIcon = showAppIcon;
                msgBox.StartPosition = startPosition;
                if (((buttons & MessageBoxExButtons.Abort) == MessageBoxExButtons.Abort) && ((buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry) && ((buttons & MessageBoxExButtons.Ignore) == MessageBoxExButtons.Ignore))
                {
                    // When the caller asks for no default button, Abort is made the default so the
                    // box always has one.
                    if (defaultButton == MessageBoxExButtons.None)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Abort, true);
                    }
                    else
                    {
                        msgBox.AddButton(MessageBoxExButtons.Abort, (defaultButton == MessageBoxExButtons.Abort));
                    }
                    msgBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));
                    // The last button of this group is stored as the form's CustomCancelButton, as
                    // is done for the other fixed layouts below.
                    msgBox.NativeForm.CustomCancelButton = msgBox.AddButton(MessageBoxExButtons.Ignore, (defaultButton == MessageBoxExButtons.Ignore));
                }
                else if (buttons == MessageBoxExButtons.OkCancel)
                {
                    msgBox.AddButton(MessageBoxExButtons.None, (defaultButton == MessageBoxExButtons.None));
                    msgBox.NativeForm.CustomCancelButton = msgBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
                }
                else if (((buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry) && ((buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel))
                {
                    if (defaultButton == MessageBoxExButtons.None)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Retry, true);
                    }
                    else
                    {
                        msgBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));
                    }
                    msgBox.NativeForm.CustomCancelButton = msgBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
                }
                else if (((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes) && ((buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No) && ((buttons & MessageBoxExButtons.Cancel) != MessageBoxExButtons.Cancel))
                {
                    if (defaultButton == MessageBoxExButtons.None)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Yes, true);
                    }
                    else
                    {
                        msgBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
                    }
                    msgBox.NativeForm.CustomCancelButton = msgBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));
                }
                else if (((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes) && ((buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No) && ((buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel))
                {
                    if (defaultButton == MessageBoxExButtons.None)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Yes, true);
                    }
                    else
                    {
                        msgBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
                    }
                    msgBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));
                    msgBox.NativeForm.CustomCancelButton = msgBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
                }
                else
                {
                    // Fallback for any other combination: one button per set flag is added in a
                    // fixed order (Cancel, Abort, Retry, Ignore, Yes, No), and none is made the
                    // cancel button.
                    msgBox.AddButton(MessageBoxExButtons.None, (defaultButton == MessageBoxExButtons.None));
                    if ((buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
                    }
                    if ((buttons & MessageBoxExButtons.Abort) == MessageBoxExButtons.Abort)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Abort, (defaultButton == MessageBoxExButtons.Abort));
                    }
                    if ((buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));
                    }
                    if ((buttons & MessageBoxExButtons.Ignore) == MessageBoxExButtons.Ignore)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Ignore, (defaultButton == MessageBoxExButtons.Ignore));
                    }
                    if ((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes)
                    {
                        msgBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
                    }
                    if ((buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No)
                    {
                        msgBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));
                    }
                }
                msgBox.Icon = icon;
                msgBox.Text = text;
                response = msgBox.Show(parent);
            }
            finally
            {
                // The box is unregistered only when it was created; if CreateMessageBox threw,
                // there is nothing to delete and the exception propagates.
                if (msgBox != null)
                {
                    MessageBoxExManager.DeleteMessageBox("VDProj to WiX Converter");
                }
            }
            return response;
        }

        /// <summary>
        /// Runs File.SaveAll whenever the command is found, without checking IsAvailable, and
        /// swallows every failure so the conversion can go on with whatever is already on disk.
        /// </summary>
        private void SaveSolution()
        {
            try
            {
                Command command = application.Commands.Item("File.SaveAll", -1);
                if (command != null)
                {
                    application.ExecuteCommand("File.SaveAll", "");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks one project recursively. For a non-deployment project with a non-null Object, it
        /// stores "name;path;primaryOutput;references;web|desktop" in projectPathList under the
        /// project GUID; solution folders recurse instead. For any other project, it checks whether
        /// a project named wixProjectName already exists. A false result means the user declined
        /// replacement, and every caller stops at once.
        /// </summary>
        private bool CollectAllProjectReferences(Project project, SortedList projectPathList, string wixProjectName, ref Project previousWiXProject)
        {
            // A null project contributes nothing and does not stop the walk.
            if (project == null)
            {
                return true;
            }
            object obj = project.Object;
            bool webProject = false;
            if ((obj != null) && !IsVSDeploymentProject(project))
            {
                string projectName = project.Name;
                string projectPath = string.Empty;
                string primaryOutput = string.Empty;
                OutputWindowHelper.WriteLine(string.Format("The '{0}' project item found.", projectName));
                if (IsSolutionFolder(project))
                {
                    for (int sup = 1; sup <= project.ProjectItems.Count; sup++)
                    {
                        ProjectItem prjItem = project.ProjectItems.Item(sup);
                        if (prjItem.SubProject != null)
                        {
                            // A false result from any nested level bubbles straight up, so one
                            // refusal ends the walk for the whole solution.
                            if (!CollectAllProjectReferences(prjItem.SubProject, projectPathList, wixProjectName, ref previousWiXProject))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    string title = string.Format("Start processing the project: {0} ----------", projectName);
                    OutputWindowHelper.WriteLine(title);
                    // The outer try/finally always writes the dashed underline under the title,
                    // even when a step throws.
                    try
                    {
                        // Each step has its own catch: a failed path or output lookup is reported
                        // to the Error List, and the step's value stays empty while the remaining
                        // steps still run.
                        try
                        {
                            projectPath = GetProjectFilePath(project);
                            OutputWindowHelper.WriteLine(string.Format("The path to the '{0}' project: {1}", projectName, projectPath));
                            if (string.IsNullOrEmpty(projectPath))
                            {
                                DTEHelperObject.ReportWarning("Could not get the path to the '" + projectName + "' project.");
                            }
                        }
                        catch (Exception ex1)
                        {
                            DTEHelperObject.ReportError(ExceptionToMore("The 'GetProjectFilePath' function failed (Project: " + projectName + ").", ex1));
                        }
                        try
                        {
                            primaryOutput = GetPrimaryOutput(project);
                            if (string.IsNullOrEmpty(primaryOutput))
                            {
                                OutputWindowHelper.WriteLine("Could not get the primary output path of the '" + projectName + "' project.");
                            }
                            else
                            {
                                OutputWindowHelper.WriteLine(string.Format("The primary output of the '{0}' project: {1}", projectName, primaryOutput));
                            }
                        }
                        catch (Exception ex2)
                        {
                            DTEHelperObject.ReportError(ExceptionToMore("The 'GetPrimaryOutput' function failed (Project: " + projectName + ").", ex2));
                        }
                        string projectReferences = string.Empty;
                        try
                        {
                            object refs = null;
                            try
                            {
                                // References is read late-bound; a project object without it
                                // throws, refs stays null and the reference section is skipped.
                                refs = obj.GetType().InvokeMember("References", BindingFlags.GetProperty, null, obj, null);
                            }
                            catch (Exception)
                            {
                            }
                            if (refs != null)
                            {
                                bool firstLine = true;
                                bool atLeastOneRefFound = false;
                                object currentRef = null;
                                OutputWindowHelper.WriteLine("Getting the project references...");
                                // The enumerator is also obtained late-bound; only entries whose
                                // Path resolves to an existing file go into the stored reference
                                // list.
                                IEnumerator enumerator = refs.GetType().InvokeMember("GetEnumerator", BindingFlags.InvokeMethod, null, refs, null) as IEnumerator;
                                while (enumerator.MoveNext())
                                {
                                    currentRef = enumerator.Current;
                                    if (currentRef != null)
                                    {
                                        bool exists = false;
                                        string refName = string.Empty;
                                        try
                                        {
                                            refName = (string)currentRef.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, currentRef, null);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        try
                                        {
                                            string refFullPath = (string)currentRef.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, currentRef, null);
                                            if (!string.IsNullOrEmpty(refFullPath))
                                            {
                                                if (!Path.IsPathRooted(refFullPath))
                                                {
                                                    // Relative reference paths are resolved against the
                                                    // project folder. If projectPath is empty,
                                                    // GetDirectoryName throws, the catch leaves exists
                                                    // false, and the reference is then logged as NOT
                                                    // FOUND under its name.
                                                    refFullPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath), refFullPath));
                                                }
                                                if (File.Exists(refFullPath))
                                                {
                                                    exists = true;
                                                    atLeastOneRefFound = true;
                                                    // "found." is written once, on the same output line
                                                    // as "Getting the project references...", before the
                                                    // first listed reference.
                                                    if (firstLine)
                                                    {
                                                        firstLine = false;
                                                        OutputWindowHelper.Write("found.");
                                                    }
                                                    OutputWindowHelper.WriteLine(string.Format("--> {0}", refFullPath));
                                                    // References are joined with CRLF: two resolved
                                                    // files give C:\Lib\a.dll followed by a line break
                                                    // and C:\Lib\b.dll, all inside the fourth
                                                    // semicolon-separated field.
                                                    if (!string.IsNullOrEmpty(projectReferences))
                                                    {
                                                        projectReferences += "\r\n";
                                                    }
                                                    projectReferences += refFullPath;
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        if ((!exists) && (!string.IsNullOrEmpty(refName)))
                                        {
                                            atLeastOneRefFound = true;
                                            if (firstLine)
                                            {
                                                firstLine = false;
                                                OutputWindowHelper.Write("found.");
                                            }
                                            OutputWindowHelper.WriteLine(string.Format("--> {0}: NOT FOUND.", refName));
                                        }
                                    }
                                }
                                if (!atLeastOneRefFound)
                                {
                                    // Written when no reference was listed at all, either resolved
                                    // or missing, so the earlier output line ends with "not
                                    // found.".
                                    OutputWindowHelper.Write("not found.");
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The GUID comes from the project file itself, and webProject is set when
                        // that file contains WebProjectProperties. Assigning through the indexer
                        // means a repeated GUID overwrites the earlier entry instead of throwing.
                        string projectGuid = GetProjectGuid(projectPath, out webProject);
                        OutputWindowHelper.WriteLine(string.Format("The GUID of the '{0}' project: {1}", projectName, projectGuid));
                        if (!string.IsNullOrEmpty(projectGuid))
                        {
                            // Example entry:
                            // Lib;C:\Src\Lib\Lib.csproj;C:\Src\Lib\bin\Debug\Lib.dll;C:\Ext\a.dll;desktop.
                            // A project without a GUID gets no entry.
                            projectPathList[projectGuid] = projectName + ";" + projectPath + ";" + primaryOutput + ";" + projectReferences + ";" + (webProject ? "web" : "desktop");
                        }
                        else
                        {
                            OutputWindowHelper.WriteLine("Could not find the guid of the '" + projectName + "' project.");
                        }
                    }
                    finally
                    {
                        string underline = string.Empty;
                        // The underline has one dash per character of the title line, so it
                        // matches the title's width in the output.
                        for (int tl = 0; tl < title.Length; tl++)
                        {
                            underline += "-";
                        }
                        OutputWindowHelper.WriteLine(underline);
                    }
                }
            }
            else if (previousWiXProject == null)
            {
                // Deployment projects and projects with a null Object reach this branch only while
                // no earlier WiX project has been picked, so at most one is ever chosen.
                string projName = string.Empty;
                try
                {
                    projName = project.UniqueName;
                }
                catch (Exception)
                {
                }
                // Compares the file name without extension, ignoring case. For Setup.vdproj the
                // target name is Setup_wix, so an existing Setup_wix.wixproj matches and the user
                // is asked about replacing it.
                if (IsValidPath(projName) && Path.GetFileNameWithoutExtension(projName).Equals(wixProjectName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (MessageBox.Show(this, "The solution already contains a setup project with the '" + wixProjectName + "' name. Do you want to replace it?", "VDProj to WiX Converter", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.No)
                    {
                        return false;
                    }
                    else
                    {
                        // The matched project is handed back through the ref parameter;
                        // ProcessButtonClick removes it from the solution before converting.
                        previousWiXProject = project;
                    }
                }
            }
            return true;
        }

        private bool IsValidPath(string path)
        {
            // A path is accepted when it is non-empty and contains none of the platform's invalid
            // path characters; whether it exists is not checked.
            return !string.IsNullOrEmpty(path) && (path.IndexOfAny(Path.GetInvalidPathChars()) < 0);
        }

        /// <summary>
        /// Removes every character that is invalid in a file name: a:b?c becomes abc. An empty
        /// input comes back empty.
        /// </summary>
        private string RemoveInvalidFileNameChars(string fileName)
        {
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char item in invalidFileNameChars)
            {
                fileName = fileName.Replace(item.ToString(), string.Empty);
            }
            return fileName;
        }

        private static void CheckValidPath(string pathFile)
        {
        }

        /// <summary>
        /// Builds a relative path through Uri, so both arguments must be absolute paths or the Uri
        /// constructor throws. From C:\Src\App\ to C:\Src\Lib\x.dll gives ..\Lib\x.dll. Without the
        /// trailing separator on fromPath, App is treated as a file name and the result is
        /// Lib\x.dll.
        /// </summary>
        private static string MakeRelativePath(string fromPath, string toPath)
        {
            if (string.IsNullOrEmpty(fromPath))
            {
                throw new ArgumentNullException("fromPath");
            }
            if (string.IsNullOrEmpty(toPath))
            {
                throw new ArgumentNullException("toPath");
            }
            var fromUri = new Uri(fromPath);
            var toUri = new Uri(toPath);
            var relativeUri = fromUri.MakeRelativeUri(toUri);
            // Unescaping turns %20 and other escapes produced by Uri back into plain characters
            // before the separators are converted to backslashes.
            string relativePath = Uri.UnescapeDataString(relativeUri.ToString());
            return relativePath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Both paths must exist, because GetPathAttribute throws FileNotFoundException otherwise.
        /// A zero return from PathRelativePathTo, for example for paths on different drives,
        /// becomes an ArgumentException.
        /// </summary>
        private string GetRelativePath(string fromPath, string toPath)
        {
            int fromAttr = GetPathAttribute(fromPath);
            int toAttr = GetPathAttribute(toPath);

            StringBuilder path = new StringBuilder(260);
            if (PathRelativePathTo(path,
                                   fromPath,
                                   fromAttr,
                                   toPath,
                                   toAttr) == 0)
            {
                throw new ArgumentException("Paths must have a common prefix");
            }
            return path.ToString();
        }

        /// <summary>
        /// Checks for a directory first, then a file, and returns the matching attribute constant;
        /// a path that is neither throws FileNotFoundException.
        /// </summary>
        private int GetPathAttribute(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
            {
                return FILE_ATTRIBUTE_DIRECTORY;
            }
            FileInfo fi = new FileInfo(path);
            if (fi.Exists)
            {
                return FILE_ATTRIBUTE_NORMAL;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Loads the logging settings from the product's machine-wide registry key. When both
        /// logging and file output are on, it makes sure the log file's folder exists. If the
        /// folder cannot be created, or no location is configured, the location falls back to
        /// OutputWindowHelper.GetLogFilePath.
        /// </summary>
        private void InitializeLog()
        {
            // The key is opened read-only; when it is missing, the OutputWindowHelper settings
            // keep the values they already had.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\ObroVik\InstalledProducts\VDProj to WiX Converter\"), false))
            {
                if (key != null)
                {
                    OutputWindowHelper.EnableLog = (int)key.GetValue("EnableLog", 0);
                    OutputWindowHelper.WriteLogToFile = (int)key.GetValue("WriteLogToFile", 0);
                    OutputWindowHelper.LogFileLocation = (string)key.GetValue("LogFileLocation", string.Empty);
                }
            }
            if ((OutputWindowHelper.EnableLog > 0) && (OutputWindowHelper.WriteLogToFile > 0))
            {
                if (!string.IsNullOrEmpty(OutputWindowHelper.LogFileLocation))
                {
                    try
                    {
                        string logFileDir = Path.GetDirectoryName(OutputWindowHelper.LogFileLocation);
                        if (!Directory.Exists(logFileDir))
                        {
                            Directory.CreateDirectory(logFileDir);
                        }
                    }
                    catch (Exception)
                    {
                        // Clearing the location on failure sends control into the default-path
                        // branch just below.
                        OutputWindowHelper.LogFileLocation = string.Empty;
                    }
                }
                if (string.IsNullOrEmpty(OutputWindowHelper.LogFileLocation))
                {
                    OutputWindowHelper.LogFileLocation = OutputWindowHelper.GetLogFilePath();
                }
            }
        }
        
        /// <summary>
        /// Runs one conversion. The output and Error List are cleared before the trial check, so
        /// even a blocked attempt starts with a fresh log. It proceeds only with exactly one
        /// selected item. WiX installation, supported version and schema are checked in that order,
        /// and each failure shows a dialog and stops. After that it resolves the .vdproj path,
        /// saves, collects project data, removes an older output project, converts and adds the
        /// result to the solution.
        /// </summary>
        private void ProcessButtonClick(uint button)
        {
            InitializeLog();
            OutputWindowHelper.Clear();
            OutputWindowHelper.WriteLine("Start converting...");
            // Cleared first so that the catch below can tell whether GetProjectFilePath reached a
            // supported project during this run.
            DTEHelperObject.ActiveUniqueProjectName = string.Empty;
            if (errorListProvider != null)
            {
                errorListProvider.RemoveAllTasks();
            }
            if (trialPeriodExpired)
            {
                return;
            }
            if (application.SelectedItems.Count == 1)
            {
                try
                {
                    // The major version chooses which WiX Visual Studio integration must be
                    // present and is passed on to the converter.
                    int vsVersion = GetVSVersion();
                    OutputWindowHelper.WriteLine(string.Format("Visual Studio major version: {0}", vsVersion));
                    if (!WixFiles.IsWixInstalled || !WixFiles.IsWixVSPackageInstalled(vsVersion))
                    {
                        Showdialog(this, "Windows Installer Xml (WiX) is not installed.\r\nYou can download it here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
                        return;
                    }
                    if (!WixFiles.IsWixSupportedVersion)
                    {
                        Showdialog(this, "Windows Installer Xml (WiX) version " + ((uint)3).ToString() + "." + ((uint)6).ToString() + " and higher is supported.\r\nYou can download the latest version here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
                        return;
                    }

                    if (!WixFiles.CheckForXsd())
                    {
                        Showdialog(this, "Cannot find 'wix.xsd'. Please reinstall Windows Installer Xml (WiX).\r\nYou can download the latest version of WiX here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
                        return;
                    }

                    OutputWindowHelper.WriteLine("Getting the path to the selected setup project...");
                    SelectedItem item = application.SelectedItems.Item(1);
                    string projectFullName = GetProjectFilePath(item);
                    if (!string.IsNullOrEmpty(projectFullName) && File.Exists(projectFullName))
                    {
                        OutputWindowHelper.WriteLine(string.Format("Saving the setup project: {0}", projectFullName));
                        // Saving before the project walk and the conversion puts unsaved edits of
                        // the setup project on disk, since the converter receives the file path.
                        SaveSolution();

                        // The static flag limits the evaluation notice to the first successful
                        // path lookup in the process.
                        if (!TrialPopup.IsTrialPopupShown)
                        {
                            TrialPopup.IsTrialPopupShown = true;
                            MessageBox.Show(this, "You are using a 7-day trial version of VDProj to WiX Converter.\r\nThis version is for evaluation purposes only.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }

                        Project previousWiXProject = null;
                        SortedList projectList = new SortedList();
                        Solution solution = application.Solution;
                        // The output name is the setup file name plus _wix:
                        // C:\Src\Setup\Setup.vdproj gives Setup_wix.
                        string outputProjectName = Path.GetFileNameWithoutExtension(projectFullName) + "_wix";
                        OutputWindowHelper.WriteLine(string.Format("The name of the WiX output project: {0}", outputProjectName));
                        // Solution.Projects is 1-based and lists only top-level entries; nested
                        // projects are reached through the recursion into solution folders.
                        for (int i = 1; i <= solution.Projects.Count; i++)
                        {
                            if (i == 1)
                            {
                                OutputWindowHelper.WriteLine("Populating the list of solution projects and references...");
                            }
                            Project project = solution.Projects.Item(i);
                            // A false result means the user kept the existing project of the same
                            // name, so nothing has been converted and the method ends (the finally
                            // block still logs the finish).
                            if (!CollectAllProjectReferences(project, projectList, outputProjectName, ref previousWiXProject))
                            {
                                return;
                            }
                        }
                        if (previousWiXProject != null)
                        {
                            OutputWindowHelper.WriteLine("The old WiX project with the same name was detected.");
                            try
                            {
                                // A project with an automation Object is removed through DTE. One
                                // without it is looked up by UniqueName in IVsSolution and removed
                                // as a virtual project with the flag value shown. Failures are
                                // reported and the conversion continues.
                                if (previousWiXProject.Object != null)
                                {
                                    solution.Remove(previousWiXProject);
                                }
                                else
                                {
                                    IVsSolution ivsSolution = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;
                                    IVsHierarchy pHierarchy = null;
                                    if (ivsSolution.GetProjectOfUniqueName(previousWiXProject.UniqueName, out pHierarchy) == VSConstants.S_OK)
                                    {
                                        ivsSolution.RemoveVirtualProject(pHierarchy, 2);
                                    }
                                }
                            }
                            catch (Exception rEx)
                            {
                                DTEHelperObject.ReportError(ExceptionToMore(rEx));
                            }
                        }

                        OutputWindowHelper.WriteLine("Creating an instance of the 'VDProjToWiXConverter' class...");
                        // The converter is disposed when the block ends; Convert returns the path
                        // of the new project file, and a missing or empty path stops with a
                        // warning.
                        using (VDProjToWiXConverter converter = new VDProjToWiXConverter(projectFullName, outputProjectName, projectList, vsVersion))
                        {
                            OutputWindowHelper.WriteLine("Calling the 'Convert' method of the 'VDProjToWiXConverter' class...");
                            string newProject = converter.Convert();
                            OutputWindowHelper.WriteLine(string.Format("The WiX output project path: {0}", newProject));
                            if (string.IsNullOrEmpty(newProject) || !File.Exists(newProject))
                            {
                                DTEHelperObject.ReportWarning("Could not find the output project file: " + newProject + ".");
                                return;
                            }
                            OutputWindowHelper.WriteLine("Adding the WiX project to the solution...");
                            // Passing false for the exclusive argument adds the project to the
                            // open solution instead of replacing it. The final message depends on
                            // whether the Error List holds any tasks after conversion.
                            if (solution.AddFromFile(newProject, false) != null)
                            {
                                OutputWindowHelper.WriteLine("Success.");
                                if ((errorListProvider != null) && (errorListProvider.ErrorTaskList != null) && (errorListProvider.ErrorTaskList.Count > 0))
                                {
                                    MessageBox.Show(this, "The Visual Studio setup project has been converted with errors or warning messages. See the Error List for full details.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                else
                                {
                                    MessageBox.Show(this, "The Visual Studio setup project has been converted successfully.\r\nA new WiX setup project was added to the current solution.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // With no recorded project name, or no Error List window, the raw exception
                    // message is shown directly. Otherwise the user gets a summary box, and the
                    // formatted details go to the Error List.
                    if (string.IsNullOrEmpty(DTEHelperObject.ActiveUniqueProjectName) || !DTEHelperObject.IsErrorToolWindowAvailable)
                    {
                        MessageBox.Show(this, ex1.Message, "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(this, "Some errors occurred during conversion.\r\nFor more information, see the Error List.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DTEHelperObject.ReportError(ExceptionToMore(ex1));
                    }
                }
                finally
                {
                    OutputWindowHelper.WriteLine("Finish converting.");
                }
            }
        }

        /// <summary>
        /// Downloads the text at url on a background thread. When the worker finishes,
        /// WorkerRunWorkerCompleted passes the result to CompareVersions, so the version prompt
        /// appears only after the download completes and never blocks the caller.
        /// </summary>
        private void CheckForUpdates(string url)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(WorkerDoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerRunWorkerCompleted);
            worker.RunWorkerAsync(url);
        }

        private void CompareVersions(string versionInfo)
        {
            if (string.IsNullOrEmpty(versionInfo))
            {
                return;
            }
            System.Version newVersion;
            if (!System.Version.TryParse(versionInfo, out newVersion))
            {
                return;
            }
            System.Version oldVersion = this.GetType().Assembly.GetName().Version;
            if (oldVersion < newVersion)
            {
                MessageBoxEx msgBox = null;
                // The result starts as Yes, so any button value other than "No" counts as
                // accepting the download.
                DialogResult result = DialogResult.Yes;
                try
                {
                    msgBox = MessageBoxExManager.CreateMessageBox("CheckForUpdatesMessageBox");
                    msgBox.Caption = "VDProj to WiX Converter";
                    msgBox.Text = "A newer version of 'VDProj to WiX Converter' is available.\r\nDo you want to download it now?";
                    msgBox.StartPosition = FormStartPosition.Manual;
                    // Manual start position with the Visual Studio main window handle as
                    // MainWindowHandle, so the box is placed against that window rather than
                    // centered on screen.
                    msgBox.MainWindowHandle = this.Handle;
                    MessageBoxExButton buttonYes = new MessageBoxExButton();
                    buttonYes.Text = "Yes";
                    buttonYes.Value = "Yes";
                    buttonYes.HelpText = "";
                    MessageBoxExButton buttonNo = new MessageBoxExButton();
                    buttonNo.Text = "Remind me later";
                    buttonNo.Value = "No";
                    buttonNo.HelpText = "";
                    buttonNo.IsCancelButton = true;
                    msgBox.AddButton(buttonYes);
                    msgBox.AddButton(buttonNo);
                    msgBox.Icon = MessageBoxExIcon.Question;
                    msgBox.SaveResponseText = "Don’t show this dialog";
                    msgBox.AllowSaveResponse = true;
                    msgBox.UseSavedResponse = false;
                    msgBox.Font = SystemFonts.MessageBoxFont;
                    string buttonPressed = msgBox.Show(this);
                    if (buttonPressed == "No")
                    {
                        result = DialogResult.No;
                    }
                    // The "don't show" choice is saved whichever button was pressed, by writing
                    // CheckForUpdates = 0 under the user's own product key.
                    if (msgBox.SaveResponse)
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(string.Format(@"SOFTWARE\ObroVik\User Settings\VDProj to WiX Converter\")))
                        {
                            if (key != null)
                            {
                                key.SetValue("CheckForUpdates", 0);
                            }
                        }
                    }
                }
                finally
                {
                    if (msgBox != null)
                    {
                        MessageBoxExManager.DeleteMessageBox("CheckForUpdatesMessageBox");
                    }
                }
                if (result == DialogResult.Yes)
                {
                    System.Diagnostics.Process pr = null;
                    try
                    {
                        // Starting a process whose FileName is a web address opens it with the
                        // shell's default handler; any failure is swallowed and the process object
                        // is disposed.
                        pr = new System.Diagnostics.Process();
                        pr.StartInfo.FileName = "http://www.vendor-downloads.example/downloads/vdproj-wix-converter.php";
                        pr.Start();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (pr != null)
                        {
                            pr.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It waits three seconds, then downloads the text at the URL
        /// passed as the argument. Any failure leaves an empty result, which CompareVersions
        /// ignores.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = string.Empty;
            using (WebClient client = new WebClient())
            {
                try
                {
                    System.Threading.Thread.Sleep(3000);
                    e.Result = client.DownloadString(new Uri((string)e.Argument));
                }
                catch
                {
                }
            }
        }

        // the method have completed - let's display the result:
        private void WorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled or failed worker is ignored; otherwise the downloaded string, possibly
            // empty, is compared.
            if (!e.Cancelled && e.Error == null)
            {
                CompareVersions((string)e.Result);
            }
        }

        /// <summary>
        /// Reads a project file's GUID. The first ProjectGuid element is used when present, and
        /// webProject becomes true only in that case, if WebProjectProperties also exists.
        /// Otherwise the ProjectGUID attribute of a VisualStudioProject element is used. Braces are
        /// stripped, and any load failure, empty element or missing GUID gives an empty string.
        /// </summary>
        internal static string GetProjectGuid(string filePath, out bool webProject)
        {
            webProject = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filePath);
                XmlNodeList nodes = doc.GetElementsByTagName("ProjectGuid");
                XmlNode node;
                if (nodes.Count > 0)
                {
                    webProject = doc.GetElementsByTagName("WebProjectProperties").Count > 0;
                    node = nodes[0];
                    // An empty ProjectGuid element has no FirstChild; the resulting exception is
                    // caught and the method returns an empty string.
                    return GetGuidInSafeFormat(node.FirstChild.Value);
                }
                else
                {
                    nodes = doc.GetElementsByTagName("VisualStudioProject");
                    XmlNode vsProjectNode;
                    XmlAttribute guidAttr;
                    if ((nodes != null) && (nodes.Count > 0))
                    {
                        vsProjectNode = nodes[0];
                        guidAttr = vsProjectNode.Attributes["ProjectGUID"];
                        if (guidAttr != null)
                        {
                            return GetGuidInSafeFormat(guidAttr.Value);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Strips one pair of braces only when both are present: {1A2B} becomes 1A2B, while {1A2B
        /// stays unchanged. A null argument throws.
        /// </summary>
        internal static string GetGuidInSafeFormat(string guid)
        {
            if (guid.StartsWith("{") && guid.EndsWith("}"))
            {
                guid = guid.Substring(1);
                guid = guid.Substring(0, guid.Length - 1);
            }
            return guid;
        }

        internal static string ExceptionToMore(Exception objException)
        {
            return ExceptionToMore(string.Empty, objException);
        }

        /// <summary>
        /// Formats an exception for the Error List. The title line is the product error prefix, the
        /// optional source plus a space, and the exception message. When ExceptionManager supplies
        /// details, a dashed underline as long as the title and those details follow.
        /// </summary>
        internal static string ExceptionToMore(string source, Exception objException)
        {
            StringBuilder sb = new StringBuilder();
            string title = "VDProj to WiX Converter error: " + (string.IsNullOrEmpty(source) ? string.Empty : (source + " ")) + objException.Message;
            sb.Append(title + Environment.NewLine);
            string errDetails = ExceptionManager.GetErrorText(objException);
            if (!string.IsNullOrEmpty(errDetails))
            {
                string underline = string.Empty;
                for (int tl = 0; tl < title.Length; tl++)
                {
                    underline += "-";
                }
                sb.Append(underline + Environment.NewLine);
                sb.Append(errDetails);
            }
            return sb.ToString();
        }
        #region Properties

        /// <summary>
        /// Implements IWin32Window, so MessageBox.Show(this, ...) and the custom dialogs are
        /// parented to the Visual Studio main window; without a DTE the handle is zero and no owner
        /// is set.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                if (application != null)
                {
                    return application.MainWindow.HWnd;
                }
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Takes the last segment of the DTE registry root after removing "Exp". For example,
        /// Software\Microsoft\VisualStudio\11.0Exp gives 11.0. Without a DTE it is empty.
        /// </summary>
        public string VSVersion
        {
            get
            {
                if (application != null)
                {
                    return Path.GetFileName(application.RegistryRoot.Replace("Exp", string.Empty).Replace('\\', Path.DirectorySeparatorChar));
                }
                return string.Empty;
            }
        }

        public object GetServiceObject(Type serviceType)
        {
            return GetService(serviceType);
        }

        internal bool IsVSIXPackage
        {
            get
            {
                return vsixPackage;
            }
        }

        #endregion

        internal string GetLocation()
        {
            Uri uri = new Uri(GetType().Assembly.Location);
            return Path.GetDirectoryName(uri.LocalPath);
        }

        /// <summary>
        /// Parses the part before the first dot of VSVersion: 11.0 gives 11. It returns 0 when
        /// there is no DTE or the text does not parse.
        /// </summary>
        public  int GetVSVersion()
        {
            if (application != null)
            {
                string[] parts = VSVersion.Split('.');
                int vsVersion = 0;
                if ((parts.Length > 0) && (int.TryParse(parts[0], out vsVersion)))
                {
                    return vsVersion;
                }
            }
            return 0;
        }

        /// <summary>
        /// Enumerates installed instances one at a time through the setup configuration API. It
        /// keeps each installation path whose major version equals vsVersion, for example 15 from
        /// 15.9.1, with any trailing separator removed. Any exception ends the scan and returns the
        /// paths collected so far.
        /// </summary>
        internal static List<string> GetVSInstallDir(int vsVersion)
        {
            List<string> result = new List<string> { };
            try
            {
                SetupConfiguration setupConfiguration = new SetupConfiguration();
                IEnumSetupInstances enumerator = setupConfiguration.EnumInstances();
                enumerator.Reset();

                // One reused slot: the loop stops when Next fetches fewer than one instance, and
                // resetting the slot to null after releasing it keeps a stale instance from being
                // read again.
                ISetupInstance[] rgelt = new ISetupInstance[1] { null };
                int pceltFetched = 1;
                int version;
                while (pceltFetched == 1)
                {
                    enumerator.Next(1, rgelt, out pceltFetched);
                    if ((rgelt.Length > 0) && (rgelt[0] != null))
                    {
                        string installationPath = rgelt[0].GetInstallationPath();
                        string installationVersion = rgelt[0].GetInstallationVersion();
                        string[] parts = installationVersion.Split('.');
                        if ((parts.Length > 0) && (int.TryParse(parts[0], out version)))
                        {
                            if (vsVersion == version)
                            {
                                if (installationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                {
                                    result.Add(installationPath.TrimEnd(Path.DirectorySeparatorChar));
                                }
                                else
                                {
                                    result.Add(installationPath);
                                }
                            }
                         }
                        // Each instance's COM wrapper is released as soon as its data has been
                        // read, so the loop does not hold references to every instance.
                        Marshal.ReleaseComObject(rgelt[0]);
                        rgelt[0] = null;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// For version 15 or later, returns the instance id of every installed instance, whatever
        /// its own version. Below 15, or on any exception, the list is empty or partly filled.
        /// </summary>
        internal static List<string> GetVSInstanceID(int vsVersion)
        {
            List<string> result = new List<string> { };
            if (vsVersion >= 15)
            {
                try
                {
                    SetupConfiguration setupConfiguration = new SetupConfiguration();
                    IEnumSetupInstances enumerator = setupConfiguration.EnumInstances();
                    enumerator.Reset();

                    ISetupInstance[] rgelt = new ISetupInstance[1] { null };
                    int pceltFetched = 1;
                    while (pceltFetched == 1)
                    {
                        enumerator.Next(1, rgelt, out pceltFetched);
                        if ((rgelt.Length > 0) && (rgelt[0] != null))
                        {
                            result.Add(rgelt[0].GetInstanceId());
                            Marshal.ReleaseComObject(rgelt[0]);
                            rgelt[0] = null;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns true with the install folders when at least one instance of that major version
        /// exists; otherwise installDirs stays null and the result is false.
        /// </summary>
        internal static bool CheckInstalledVSVersion2(int version, out List<string> installDirs)
        {
            installDirs = null;
            if (version >= 15)
            {
                try
                {
                    List<string> fromDirs = GetVSInstallDir(version);
                    if (fromDirs.Count > 0)
                    {
                        installDirs = fromDirs;
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one privateregistry.bin path per instance id. For version 16 and id 1a2b it is
        /// the local application data folder plus
        /// Microsoft\VisualStudio\16.0_1a2b\privateregistry.bin, and only existing files are kept.
        /// The result is true whenever any instance id exists, even when both lists end up empty.
        /// </summary>
        internal static bool GetVSRegistryFile(int version, out List<string> files, out List<string> instances)
        {
            files = null;
            instances = null;
            if (version >= 15)
            {
                // %LocalAppData%\Microsoft\VisualStudio\15.0_<InstanceId>\privateregistry.bin
                try
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    List<string> instanceIds = GetVSInstanceID(15);
                    if (instanceIds.Count > 0)
                    {
                        files = new List<string> { };
                        instances = new List<string> { };
                        foreach (string instanceId in instanceIds)
                        {
                            string path = Path.Combine(localAppData, string.Format(@"Microsoft\VisualStudio\{0}.0_{1}\privateregistry.bin", version.ToString(), instanceId));
                            if (File.Exists(path))
                            {
                                files.Add(path);
                                instances.Add(instanceId);
                            }
                        }
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Creates or overwrites fileName with text in the given encoding. The finally block closes
        /// the writer, which flushes the text, before the stream; an exception from opening the
        /// file propagates to the caller.
        /// </summary>
        public static void SaveItem(string fileName, string text, Encoding encoding)
        {
            FileStream stream = null;
            StreamWriter writer = null;
            try
            {
                stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(stream, encoding);
                writer.Write(text);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Returns the default value of the product's AssemblyFolders registry entry, or an empty
        /// string when the key or value is missing.
        /// </summary>
        internal static string GetProductInstallationBinDirectory()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\VDProj to WiX Converter", false))
            {
                if (key != null)
                {
                    return (string)key.GetValue(string.Empty, string.Empty);
                }
            }
            return string.Empty;
        }

        #region IOleCommandTarget Members

        /// <summary>
        /// IOleCommandTarget status query. Only the package's command group and the standard
        /// command set are handled, and only the first entry of prgCmds is examined. The convert
        /// command starts as supported but invisible. It becomes visible when the single active
        /// project passes IsSupportedProject, and enabled when the trial flag is also clear. The
        /// build flag is not checked here.
        /// </summary>
        public int QueryStatus(ref Guid guidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (prgCmds == null)
            {
                return VSConstants.E_INVALIDARG;
            }
            if ((guidCmdGroup != GuidList.guidVDProjToWiXPackageCmdSet) && (guidCmdGroup != VSConstants.GUID_VSStandardCommandSet97))
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            OLECMDF cmdf = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE;
            uint cmdID = prgCmds[0].cmdID;
            if (cmdID == PkgCmdIDList.cmdidConvertToWiXProject)
            {
                Array activeProjects = null;
                prevVisibilityState = false;
                try
                {
                    // ActiveSolutionProjects can throw when no solution is open; activeProjects
                    // then stays null and the command stays invisible.
                    activeProjects = application.ActiveSolutionProjects as Array;
                }
                catch
                {
                }
                if ((activeProjects != null) && (activeProjects.Length == 1))
                {
                    Project project = (Project)activeProjects.GetValue(0);
                    if (IsSupportedProject(null, project))
                    {
                        cmdf = OLECMDF.OLECMDF_SUPPORTED;
                        if (!trialPeriodExpired)
                        {
                            prevVisibilityState = true;
                            cmdf |= OLECMDF.OLECMDF_ENABLED;
                        }
                    }
                }
            }
            else
            {
                // Any other command id in a handled group is reported as not supported, and
                // prgCmds is left untouched.
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            prgCmds[0].cmdf = (uint)cmdf;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// IOleCommandTarget execution. The convert command returns S_OK in a handled group, even
        /// when the trial flag makes it a no-op. Every other id, and any other group, returns the
        /// unknown-group error.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            int hrResult = (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;

            if ((pguidCmdGroup == GuidList.guidVDProjToWiXPackageCmdSet) || (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97))
            {
                switch (nCmdID)
                {
                    case PkgCmdIDList.cmdidConvertToWiXProject:
                        if (!trialPeriodExpired)
                        {
                            ProcessButtonClick(nCmdID);
                        }
                        hrResult = VSConstants.S_OK;
                        break;
                }
            }
            return hrResult;
        }

        #endregion

        /// <summary>
        /// COM registration hook. When the product's machine-wide key has VS11 set to 1, every
        /// RegistrationAttribute on the class is applied to the Visual Studio 11.0 registry hive,
        /// using code-base registration. CreateSubKey creates the product key if it is missing, so
        /// this needs write access to the machine hive.
        /// </summary>
        [ComRegisterFunction]
        public static void PackageRegister(Type t)
        {
            bool vs11 = false;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ObroVik\InstalledProducts\VDProj to WiX Converter\"))
            {
                if (key != null)
                {
                    vs11 = ((int)key.GetValue("VS11", 0) == 1);
                }
            }
            if (vs11)
            {
                List<RegistrationAttribute> regAttributes = new List<RegistrationAttribute>();
                foreach (object attr in t.GetCustomAttributes(false))
                {
                    RegistrationAttribute reg = attr as RegistrationAttribute;
                    if (reg != null)
                    {
                        regAttributes.Add(reg);
                    }
                }
                if (regAttributes.Count > 0)
                {
                    using (RegPkgContext regKey = new RegPkgContext(t, new RegHive(string.Format("Software\\Microsoft\\VisualStudio\\{0}.0", "11")), RegistrationMethod.CodeBase))
                    {
                        foreach (RegistrationAttribute reg in regAttributes)
                        {
                            reg.Register(regKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// COM unregistration hook, the mirror of PackageRegister: under the same VS11 condition it
        /// calls Unregister for every RegistrationAttribute against the Visual Studio 11.0 hive.
        /// </summary>
        [ComUnregisterFunction]
        public static void PackageUnregister(Type t)
        {
            bool vs11 = false;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ObroVik\InstalledProducts\VDProj to WiX Converter\"))
            {
                if (key != null)
                {
                    vs11 = ((int)key.GetValue("VS11", 0) == 1);
                }
            }
            if (vs11)
            {
                List<RegistrationAttribute> regAttributes = new List<RegistrationAttribute>();
                foreach (object attr in t.GetCustomAttributes(false))
                {
                    RegistrationAttribute reg = attr as RegistrationAttribute;
                    if (reg != null)
                    {
                        regAttributes.Add(reg);
                    }
                }
                if (regAttributes.Count > 0)
                {
                    using (RegPkgContext regKey = new RegPkgContext(t, new RegHive(string.Format("Software\\Microsoft\\VisualStudio\\{0}.0", "11")), RegistrationMethod.CodeBase))
                    {
                        foreach (RegistrationAttribute reg in regAttributes)
                        {
                            reg.Unregister(regKey);
                        }
                    }
                }
            }
        }
    }
}
