// Stands in for Visual Studio: the EnvDTE automation object (DTE) with the solution, the selection in Solution
// Explorer, the main window, the build events and the few commands the package runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudioStandIn
{
    [ComVisible(true)]
    public sealed class DteStandIn : _DTE, IOleServiceProvider
    {
        private readonly StandInHost host;
        private readonly SolutionStandIn solution;
        private readonly EventsStandIn events;
        private readonly MainWindowStandIn mainWindow;

        internal DteStandIn(StandInHost host, string solutionPath, string version, IntPtr mainWindowHandle)
        {
            this.host = host;
            Version = version;
            RegistryRoot = @"Software\Microsoft\VisualStudio\" + version;
            BuildEventsObject = new BuildEventsStandIn();
            events = new EventsStandIn(this);
            mainWindow = new MainWindowStandIn(this, mainWindowHandle);
            Selection = new SelectionStandIn(this);
            solution = new SolutionStandIn(this, solutionPath);
            VsSolution = new VsSolutionStandIn(solution);
        }

        internal SelectionStandIn Selection { get; }
        internal BuildEventsStandIn BuildEventsObject { get; }
        internal VsSolutionStandIn VsSolution { get; }

        /// <summary>The commands run through ExecuteCommand, in order.</summary>
        public List<string> ExecutedCommands { get; } = new List<string>();

        public string Name => "Microsoft Visual Studio";
        public string Version { get; }
        public string RegistryRoot { get; }
        /// <summary>
        /// Edition is fixed here, while Visual Studio reports the edition that is installed.
        /// </summary>
        public string Edition => "Professional";
        public string FullName => System.Reflection.Assembly.GetExecutingAssembly().Location;
        public Solution Solution => solution;
        public SolutionStandIn SolutionObject => solution;
        public SelectedItems SelectedItems => new SelectedItemsStandIn(this, Selection.Projects);
        public object ActiveSolutionProjects => Selection.Projects.Cast<object>().ToArray();
        public Events Events => events;
        public Window MainWindow => mainWindow;
        public Commands Commands => new CommandsStandIn(this);
        public DTE DTE => this;
        public DTE Application => this;
        /// <summary>
        /// The locale is fixed at 1033 here, while Visual Studio reports the locale of its user
        /// interface.
        /// </summary>
        public int LocaleID => 1033;
        /// <summary>
        /// Always design mode here, although Visual Studio reports debug mode while a debugging
        /// session runs.
        /// </summary>
        public vsIDEMode Mode => vsIDEMode.vsIDEModeDesign;
        public bool SuppressUI { get; set; }
        public bool UserControl { get; set; } = true;

        /// <summary>
        /// Only File.SaveAll does anything here, and it only writes the solution file. CommandArgs
        /// is ignored, and every other name is recorded and then throws a COMException with E_FAIL,
        /// whereas Visual Studio runs any available command with its arguments.
        /// </summary>
        public void ExecuteCommand(string CommandName, string CommandArgs = "")
        {
            ExecutedCommands.Add(CommandName);
            if (CommandName.Equals("File.SaveAll", StringComparison.OrdinalIgnoreCase))
            {
                // Everything the stand-in changes is written at once; saving all writes the solution file again.
                solution.File.Save();
                return;
            }
            throw new COMException("Command \"" + CommandName + "\" is not available.", Microsoft.VisualStudio.VSConstants.E_FAIL);
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            return host.Services.QueryService(ref guidService, ref riid, out ppvObject);
        }

        #region Not used by the package
        /// <summary>
        /// Every member in this region throws NotImplementedException, where Visual Studio returns
        /// a value or does the work.
        /// </summary>
        public string FileName => throw new NotImplementedException();
        public object CommandBars => throw new NotImplementedException();
        public EnvDTE.Windows Windows => throw new NotImplementedException();
        public AddIns AddIns => throw new NotImplementedException();
        public Window ActiveWindow => throw new NotImplementedException();
        public vsDisplay DisplayMode { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Properties get_Properties(string Category, string Page) { throw new NotImplementedException(); }
        public string CommandLineArguments => throw new NotImplementedException();
        public bool get_IsOpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
        public WindowConfigurations WindowConfigurations => throw new NotImplementedException();
        public Documents Documents => throw new NotImplementedException();
        public Document ActiveDocument => throw new NotImplementedException();
        public Globals Globals => throw new NotImplementedException();
        public StatusBar StatusBar => throw new NotImplementedException();
        public ObjectExtenders ObjectExtenders => throw new NotImplementedException();
        public Find Find => throw new NotImplementedException();
        public ItemOperations ItemOperations => throw new NotImplementedException();
        public UndoContext UndoContext => throw new NotImplementedException();
        public Macros Macros => throw new NotImplementedException();
        public DTE MacrosIDE => throw new NotImplementedException();
        public ContextAttributes ContextAttributes => throw new NotImplementedException();
        public SourceControl SourceControl => throw new NotImplementedException();
        public Debugger Debugger => throw new NotImplementedException();
        public void Quit() { throw new NotImplementedException(); }
        public object GetObject(string Name) { throw new NotImplementedException(); }
        public Window OpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
        public wizardResult LaunchWizard(string VSZFile, ref object[] ContextParams) { throw new NotImplementedException(); }
        public string SatelliteDllPath(string Path, string Name) { throw new NotImplementedException(); }
        #endregion
    }

    /// <summary>What is selected in Solution Explorer.</summary>
    internal sealed class SelectionStandIn
    {
        private readonly DteStandIn dte;

        internal SelectionStandIn(DteStandIn dte)
        {
            this.dte = dte;
        }

        public List<ProjectStandIn> Projects { get; } = new List<ProjectStandIn>();

        internal void Forget(ProjectStandIn project)
        {
            Projects.Remove(project);
        }
    }

    [ComVisible(true)]
    public sealed class SelectedItemsStandIn : SelectedItems
    {
        private readonly DteStandIn dte;
        private readonly List<SelectedItemStandIn> items;

        internal SelectedItemsStandIn(DteStandIn dte, IEnumerable<ProjectStandIn> projects)
        {
            this.dte = dte;
            items = projects.Select(p => new SelectedItemStandIn(this, p)).ToList();
        }

        public int Count => items.Count;
        public bool MultiSelect => items.Count > 1;
        public DTE Parent => dte;
        public DTE DTE => dte;

        public SelectedItem Item(object index)
        {
            int i = Convert.ToInt32(index);
            if (i < 1 || i > items.Count)
            {
                throw new ArgumentException("Invalid index: " + i);
            }
            return items[i - 1];
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        #region Not used by the package
        public SelectionContainer SelectionContainer => throw new NotImplementedException();
        #endregion
    }

    [ComVisible(true)]
    public sealed class SelectedItemStandIn : SelectedItem
    {
        private readonly SelectedItemsStandIn collection;
        private readonly ProjectStandIn project;

        internal SelectedItemStandIn(SelectedItemsStandIn collection, ProjectStandIn project)
        {
            this.collection = collection;
            this.project = project;
        }

        public Project Project => project;
        public ProjectItem ProjectItem => null;
        public string Name => project.Name;
        public SelectedItems Collection => collection;
        public DTE DTE => collection.DTE;

        #region Not used by the package
        public short InfoCount => throw new NotImplementedException();
        public object get_Info(short index) { throw new NotImplementedException(); }
        #endregion
    }

    /// <summary>The main window: its handle is the handle of the host's hidden form (the owner of message boxes).</summary>
    [ComVisible(true)]
    public sealed class MainWindowStandIn : Window
    {
        private readonly DteStandIn dte;

        internal MainWindowStandIn(DteStandIn dte, IntPtr handle)
        {
            this.dte = dte;
            HWnd = handle;
        }

        public IntPtr HWnd { get; }
        /// <summary>
        /// Caption and Visible only store what is set: no title changes and nothing is shown or
        /// hidden, unlike Visual Studio's main window.
        /// </summary>
        public string Caption { get; set; } = "Microsoft Visual Studio";
        public bool Visible { get; set; } = true;
        public DTE DTE => dte;
        public vsWindowType Type => vsWindowType.vsWindowTypeMainWindow;

        #region Not used by the package
        public EnvDTE.Windows Collection => throw new NotImplementedException();
        public int Left { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int Top { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int Width { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int Height { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public vsWindowState WindowState { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public LinkedWindows LinkedWindows => throw new NotImplementedException();
        public Window LinkedWindowFrame => throw new NotImplementedException();
        public string Kind => throw new NotImplementedException();
        public string ObjectKind => throw new NotImplementedException();
        public object Object => throw new NotImplementedException();
        public object get_DocumentData(string bstrWhichData = "") { throw new NotImplementedException(); }
        public ProjectItem ProjectItem => throw new NotImplementedException();
        public Project Project => throw new NotImplementedException();
        public Document Document => throw new NotImplementedException();
        public object Selection => throw new NotImplementedException();
        public bool Linkable { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool IsFloating { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool AutoHides { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public ContextAttributes ContextAttributes => throw new NotImplementedException();
        public void SetFocus() { throw new NotImplementedException(); }
        public void SetKind(vsWindowType eKind) { throw new NotImplementedException(); }
        public void Detach() { throw new NotImplementedException(); }
        public void Attach(IntPtr lWindowHandle) { throw new NotImplementedException(); }
        public void Activate() { throw new NotImplementedException(); }
        public void Close(vsSaveChanges SaveChanges = vsSaveChanges.vsSaveChangesNo) { throw new NotImplementedException(); }
        public void SetSelectionContainer(ref object[] Objects) { throw new NotImplementedException(); }
        public void SetTabPicture(object Picture) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class EventsStandIn : Events
    {
        private readonly DteStandIn dte;

        internal EventsStandIn(DteStandIn dte)
        {
            this.dte = dte;
        }

        public BuildEvents BuildEvents => dte.BuildEventsObject;

        #region Not used by the package
        /// <summary>
        /// Every event source in this region throws, so only BuildEvents can be read, whereas
        /// Visual Studio offers all of them.
        /// </summary>
        public CommandBarEvents get_CommandBarEvents(object CommandBarControl) { throw new NotImplementedException(); }
        public CommandEvents get_CommandEvents(string Guid = "{00000000-0000-0000-0000-000000000000}", int ID = 0) { throw new NotImplementedException(); }
        public SelectionEvents SelectionEvents => throw new NotImplementedException();
        public SolutionEvents SolutionEvents => throw new NotImplementedException();
        public WindowEvents get_WindowEvents(Window WindowFilter = null) { throw new NotImplementedException(); }
        public OutputWindowEvents get_OutputWindowEvents(string Pane = "") { throw new NotImplementedException(); }
        public FindEvents FindEvents => throw new NotImplementedException();
        public TaskListEvents get_TaskListEvents(string Filter = "") { throw new NotImplementedException(); }
        public DTEEvents DTEEvents => throw new NotImplementedException();
        public DocumentEvents get_DocumentEvents(Document Document = null) { throw new NotImplementedException(); }
        public ProjectItemsEvents SolutionItemsEvents => throw new NotImplementedException();
        public ProjectItemsEvents MiscFilesEvents => throw new NotImplementedException();
        public DebuggerEvents DebuggerEvents => throw new NotImplementedException();
        public TextEditorEvents get_TextEditorEvents(TextDocument TextDocumentFilter = null) { throw new NotImplementedException(); }
        public object GetObject(string Name) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class BuildEventsStandIn : BuildEvents
    {
        public event _dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin;
        public event _dispBuildEvents_OnBuildDoneEventHandler OnBuildDone;
        public event _dispBuildEvents_OnBuildProjConfigBeginEventHandler OnBuildProjConfigBegin;
        public event _dispBuildEvents_OnBuildProjConfigDoneEventHandler OnBuildProjConfigDone;

        /// <summary>
        /// Build begin and done are raised only when the host calls these methods.
        /// OnBuildProjConfigBegin and OnBuildProjConfigDone are never raised, whereas Visual Studio
        /// raises all four while it builds.
        /// </summary>
        internal void RaiseBuildBegin(vsBuildScope scope, vsBuildAction action) => OnBuildBegin?.Invoke(scope, action);
        internal void RaiseBuildDone(vsBuildScope scope, vsBuildAction action) => OnBuildDone?.Invoke(scope, action);
    }

    [ComVisible(true)]
    public sealed class CommandsStandIn : Commands
    {
        /// <summary>
        /// Only File.SaveAll is known, so Count is 1 and enumeration yields one command, where
        /// Visual Studio lists every command it has.
        /// </summary>
        private static readonly string[] Known = { "File.SaveAll" };
        private readonly DteStandIn dte;

        internal CommandsStandIn(DteStandIn dte)
        {
            this.dte = dte;
        }

        public DTE DTE => dte;
        public DTE Parent => dte;
        public int Count => Known.Length;

        /// <summary>
        /// Only a command name is accepted and ID is ignored, so a numeric index or a GUID string
        /// throws ArgumentException. Visual Studio also finds commands by position or by GUID and
        /// ID.
        /// </summary>
        public Command Item(object index, int ID = -1)
        {
            string name = index as string;
            string known = Known.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                throw new ArgumentException("Invalid index: " + index);
            }
            return new CommandStandIn(this, known);
        }

        public IEnumerator GetEnumerator() => Known.Select(k => new CommandStandIn(this, k)).GetEnumerator();

        #region Not used by the package
        public void Add(string Guid, int ID, ref object Control) { throw new NotImplementedException(); }
        public void Raise(string Guid, int ID, ref object CustomIn, ref object CustomOut) { throw new NotImplementedException(); }
        public void CommandInfo(object CommandBarControl, out string Guid, out int ID) { throw new NotImplementedException(); }
        public Command AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue = 16) { throw new NotImplementedException(); }
        public object AddCommandBar(string Name, vsCommandBarType Type, object CommandBarParent = null, int Position = 1) { throw new NotImplementedException(); }
        public void RemoveCommandBar(object CommandBar) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class CommandStandIn : Command
    {
        private readonly CommandsStandIn collection;

        internal CommandStandIn(CommandsStandIn collection, string name)
        {
            this.collection = collection;
            Name = name;
        }

        public string Name { get; }
        public string LocalizedName => Name;
        /// <summary>
        /// Always true here, whereas Visual Studio reports whether the command can run in the
        /// current context.
        /// </summary>
        public bool IsAvailable => true;
        public Commands Collection => collection;
        public DTE DTE => collection.DTE;

        #region Not used by the package
        public string Guid => throw new NotImplementedException();
        public int ID => throw new NotImplementedException();
        public object Bindings { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public object AddControl(object Owner, int Position = 1) { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
        #endregion
    }
}
