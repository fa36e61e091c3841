// Stands in for Visual Studio: the host that opens a solution, loads one edition's package assembly, creates and
// sites VDProjToWiXPackage, selects a project in Solution Explorer and runs the package's command. Use one
// StandInHost from one thread (the one that created it): its dialogs and timers live on that thread.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioStandIn
{
    public sealed class StandInHost : IDisposable
    {
        public const string PackageTypeName = "ObroVik.Installer.VDProjToWiX.VDProjToWiXPackage";
        public const string GuidListTypeName = "ObroVik.Installer.VDProjToWiX.GuidList";
        public const string CommandSetMemberName = "guidVDProjToWiXPackageCmdSet";
        public const uint ConvertCommandId = 256;

        private readonly Form mainForm;
        private bool disposed;

        /// <param name="edition">"2012" (Visual Studio 11.0) or "2015" (Visual Studio 14.0).</param>
        /// <param name="solutionPath">The .sln to open.</param>
        /// <param name="packageAssemblyPath">The package assembly; by default the edition's, beside this host.</param>
        /// <param name="wixInstalled">Whether WiX is installed: the WiX project type is registered for this version
        /// and, unless WIX is set already, WIX names the restored toolset. With false nothing is changed.</param>
        public StandInHost(string edition, string solutionPath, string packageAssemblyPath = null, bool wixInstalled = true)
        {
            switch (edition)
            {
                case "2012":
                    VsVersion = "11.0";
                    break;
                case "2015":
                    VsVersion = "14.0";
                    break;
                default:
                    throw new ArgumentException("The edition is 2012 or 2015.", nameof(edition));
            }
            Edition = edition;
            PackageAssemblyPath = packageAssemblyPath ?? Path.Combine(
                Path.GetDirectoryName(typeof(StandInHost).Assembly.Location),
                "ObroVik.Installer.VDProjToWiX.VS" + edition + ".dll");
            if (wixInstalled)
            {
                WixProjectType.Register(VsVersion);
                WixToolset.SetEnvironment();
            }
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }

            // The main window: hidden, its handle owns the message boxes.
            mainForm = new Form { Text = "Microsoft Visual Studio", ShowInTaskbar = false };
            IntPtr handle = mainForm.Handle;

            Services = new HostServiceProvider();
            Dte = new DteStandIn(this, solutionPath, VsVersion, handle);
            OutputWindow = new OutputWindowStandIn();
            TaskList = new TaskListStandIn();
            ActivityLog = new ActivityLogStandIn();
            Services.Add(typeof(SDTE), Dte);
            Services.Add(typeof(_DTE), Dte);
            Services.Add(typeof(SVsSolution), Dte.VsSolution);
            Services.Add(typeof(SVsOutputWindow), OutputWindow);
            Services.Add(typeof(SVsTaskList), TaskList);
            Services.Add(typeof(SVsActivityLog), ActivityLog);
            DialogAnswerer = new DialogAnswerer(mainForm);
        }

        public string Edition { get; }
        /// <summary>"11.0" or "14.0".</summary>
        public string VsVersion { get; }
        public string PackageAssemblyPath { get; }

        public HostServiceProvider Services { get; }
        public DteStandIn Dte { get; }
        public SolutionStandIn Solution => Dte.SolutionObject;
        public VsSolutionStandIn VsSolution => Dte.VsSolution;
        public OutputWindowStandIn OutputWindow { get; }
        public TaskListStandIn TaskList { get; }
        public ActivityLogStandIn ActivityLog { get; }
        public DialogAnswerer DialogAnswerer { get; }

        public Assembly PackageAssembly { get; private set; }
        /// <summary>The package object (a Microsoft.VisualStudio.Shell.Package).</summary>
        public object Package { get; private set; }

        /// <summary>Loads the package assembly, creates VDProjToWiXPackage and sites it (which initializes it).</summary>
        public void LoadPackage()
        {
            ResetGlobalProvider();
            PackageAssembly = Assembly.LoadFrom(PackageAssemblyPath);
            Type type = PackageAssembly.GetType(PackageTypeName, true);
            Package = Activator.CreateInstance(type);
            ErrorHandler.ThrowOnFailure(((IVsPackage)Package).SetSite(Services));
        }

        /// <summary>
        /// MPF keeps the first sited package's service provider as its global one (Package.GetGlobalService) for
        /// the life of the process, as in an IDE that is started once. A host that is opened after another one in
        /// the same process (tests do so) starts without it, so that its package is given this host's services.
        /// </summary>
        private static void ResetGlobalProvider()
        {
            FieldInfo field = typeof(Microsoft.VisualStudio.Shell.ServiceProvider).GetField("globalProvider", BindingFlags.Static | BindingFlags.NonPublic);
            if (field?.GetValue(null) is Microsoft.VisualStudio.Shell.ServiceProvider previous)
            {
                field.SetValue(null, null);
                previous.Dispose();
            }
        }

        /// <summary>The package's command set: GuidList.guidVDProjToWiXPackageCmdSet of the package assembly.</summary>
        public Guid CommandSet
        {
            get
            {
                Assembly assembly = PackageAssembly ?? Assembly.LoadFrom(PackageAssemblyPath);
                Type guidList = assembly.GetType(GuidListTypeName, true);
                const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                object value = guidList.GetField(CommandSetMemberName, flags)?.GetValue(null)
                    ?? guidList.GetProperty(CommandSetMemberName, flags)?.GetValue(null);
                if (value == null)
                {
                    throw new MissingMemberException(GuidListTypeName, CommandSetMemberName);
                }
                return value is Guid g ? g : new Guid(value.ToString());
            }
        }

        /// <summary>Selects these projects in Solution Explorer (none: nothing selected).</summary>
        public void Select(params string[] projectNames)
        {
            var projects = new List<ProjectStandIn>();
            foreach (string name in projectNames)
            {
                ProjectStandIn p = Solution.FindProject(name);
                if (p == null)
                {
                    throw new ArgumentException("The solution has no project " + name + ".");
                }
                projects.Add(p);
            }
            Dte.Selection.Projects.Clear();
            Dte.Selection.Projects.AddRange(projects);
        }

        private IOleCommandTarget CommandTarget =>
            Package as IOleCommandTarget ?? throw new InvalidOperationException("The package is not loaded or is no IOleCommandTarget.");

        /// <summary>Runs the command through the package's IOleCommandTarget.Exec and returns its HRESULT.</summary>
        public int Exec(uint commandId = ConvertCommandId)
        {
            Guid group = CommandSet;
            int hr = CommandTarget.Exec(ref group, commandId, 0, IntPtr.Zero, IntPtr.Zero);
            DialogAnswerer.AnswerOpenDialogs();
            return hr;
        }

        /// <summary>The OLECMDF flags the package's IOleCommandTarget.QueryStatus gives for the command.</summary>
        public uint QueryStatus(uint commandId = ConvertCommandId)
        {
            Guid group = CommandSet;
            var commands = new[] { new OLECMD { cmdID = commandId } };
            int hr = CommandTarget.QueryStatus(ref group, 1, commands, IntPtr.Zero);
            return hr == VSConstants.S_OK ? commands[0].cmdf : 0u;
        }

        /// <summary>The package's menu command service (it asks its menu commands for their state).</summary>
        public OleMenuCommandServiceAccess Menu => new OleMenuCommandServiceAccess(this);

        /// <summary>All that was written to the Output window, pane after pane.</summary>
        public string OutputText => string.Concat(OutputWindow.Panes.Select(p => p.Text));

        /// <summary>The text of one Output window pane by its name, or null.</summary>
        public string OutputPaneText(string paneName) =>
            OutputWindow.Panes.FirstOrDefault(p => p.Name == paneName)?.Text;

        /// <summary>The Error List: the tasks of the task providers registered with SVsTaskList.</summary>
        public List<ErrorListItem> ErrorListItems => TaskList.ReadItems();

        /// <summary>The dialogs shown so far, with their answers.</summary>
        public IReadOnlyList<RecordedDialog> Dialogs => DialogAnswerer.Dialogs;

        /// <summary>Renames a project as Solution Explorer does (raises IVsSolutionEvents4.OnAfterRenameProject).</summary>
        public void RenameProject(string projectName, string newName)
        {
            ProjectStandIn p = Solution.FindProject(projectName) ?? throw new ArgumentException("The solution has no project " + projectName + ".");
            p.Name = newName;
        }

        /// <summary>Removes a project from the solution (raises OnQueryCloseProject and OnBeforeCloseProject).</summary>
        public void RemoveProject(string projectName)
        {
            ProjectStandIn p = Solution.FindProject(projectName) ?? throw new ArgumentException("The solution has no project " + projectName + ".");
            Solution.Remove(p);
        }

        /// <summary>Adds a project file to the solution (raises OnAfterOpenProject).</summary>
        public Project AddProject(string projectFile) => Solution.AddFromFile(projectFile, false);

        /// <summary>Starts a solution build: BuildEvents.OnBuildBegin.</summary>
        public void BeginBuild() => Solution.Build.Begin();

        /// <summary>Ends the solution build: BuildEvents.OnBuildDone.</summary>
        public void EndBuild() => Solution.Build.End();

        /// <summary>Lets the message loop run for a while (timers, background work, dialogs), as an idle IDE does.</summary>
        public void Pump(TimeSpan duration)
        {
            DateTime end = DateTime.UtcNow + duration;
            do
            {
                Application.DoEvents();
                DialogAnswerer.AnswerOpenDialogs();
                System.Threading.Thread.Sleep(20);
            }
            while (DateTime.UtcNow < end);
        }

        /// <summary>Runs the message loop until the condition holds or the time is up; tells whether it held.</summary>
        public bool PumpUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow >= end)
                {
                    return false;
                }
                Pump(TimeSpan.FromMilliseconds(50));
            }
            return true;
        }

        /// <summary>The Output window, the Error List and the dialogs as the host program prints them.</summary>
        public string Report()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Output window ==");
            foreach (OutputWindowPaneStandIn pane in OutputWindow.Panes.Where(p => p.Text.Length > 0))
            {
                sb.AppendLine("--- " + pane.Name + " ---");
                sb.Append(pane.Text);
                if (!pane.Text.EndsWith("\n"))
                {
                    sb.AppendLine();
                }
            }
            List<ErrorListItem> errors = ErrorListItems;
            sb.AppendLine("== Error List (" + errors.Count + ") ==");
            foreach (ErrorListItem item in errors)
            {
                sb.AppendLine(item.ToString());
            }
            IReadOnlyList<RecordedDialog> dialogs = Dialogs;
            sb.AppendLine("== Dialogs (" + dialogs.Count + ") ==");
            foreach (RecordedDialog d in dialogs)
            {
                sb.AppendLine(d.ToString());
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (Package is IVsPackage package)
            {
                try
                {
                    package.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("stand-in: closing the package failed: " + ex.Message);
                }
            }
            if (Package != null)
            {
                ResetGlobalProvider();
            }
            DialogAnswerer.Dispose();
            mainForm.Dispose();
        }
    }

    /// <summary>The package's OleMenuCommandService, as the IDE's menus reach it.</summary>
    public sealed class OleMenuCommandServiceAccess
    {
        private readonly StandInHost host;

        internal OleMenuCommandServiceAccess(StandInHost host)
        {
            this.host = host;
        }

        private Microsoft.VisualStudio.Shell.OleMenuCommandService Service =>
            (Microsoft.VisualStudio.Shell.OleMenuCommandService)((System.IServiceProvider)host.Package).GetService(typeof(IMenuCommandService));

        /// <summary>The menu command after the IDE asked for its state (its BeforeQueryStatus runs), or null.</summary>
        public MenuCommand QueryCommand(uint commandId = StandInHost.ConvertCommandId)
        {
            Guid group = host.CommandSet;
            var commands = new[] { new OLECMD { cmdID = commandId } };
            ((IOleCommandTarget)Service).QueryStatus(ref group, 1, commands, IntPtr.Zero);
            return Service.FindCommand(new CommandID(group, (int)commandId));
        }

        /// <summary>Invokes the menu command as a click on the menu item does.</summary>
        public int Invoke(uint commandId = StandInHost.ConvertCommandId)
        {
            Guid group = host.CommandSet;
            int hr = ((IOleCommandTarget)Service).Exec(ref group, commandId, 0, IntPtr.Zero, IntPtr.Zero);
            host.DialogAnswerer.AnswerOpenDialogs();
            return hr;
        }
    }
}
