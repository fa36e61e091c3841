// Stands in for Visual Studio: EnvDTE.Project and what hangs from it (properties, configurations, project items,
// and the VSLangProj.VSProject object with its references), for the projects of a solution opened from disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using VSLangProj;

namespace VisualStudioStandIn
{
    public static class ProjectKinds
    {
        public const string CSharp = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string VisualBasic = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
        public const string SetupProject = "{54435603-DBB4-11D2-8724-00A0C9A8B90C}";
        public const string WiX = "{930C7802-8A8C-48F9-8165-68863BCCD9DD}";
        /// <summary>The type of a solution folder in a .sln file.</summary>
        public const string SolutionFolderInSln = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
        /// <summary>EnvDTE's kind of a solution folder (vsProjectKindSolutionItems).</summary>
        public const string SolutionFolder = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        /// <summary>The kind of a project file added by its path, from its extension.</summary>
        public static string FromExtension(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".csproj": return CSharp;
                case ".vbproj": return VisualBasic;
                case ".vdproj": return SetupProject;
                case ".wixproj": return WiX;
                default: return "{" + Guid.Empty.ToString().ToUpperInvariant() + "}";
            }
        }
    }

    /// <summary>A project of the open solution (EnvDTE.Project).</summary>
    [ComVisible(true)]
    public class ProjectStandIn : Project
    {
        private readonly SolutionStandIn solution;
        internal readonly SolutionEntry Entry;
        private readonly VSProjectStandIn vsProject;
        private readonly object folderObject;

        internal ProjectStandIn(SolutionStandIn solution, SolutionEntry entry)
        {
            this.solution = solution;
            Entry = entry;
            Hierarchy = new HierarchyStandIn(this);
            if (IsSolutionFolder)
            {
                folderObject = new SolutionFolderStandIn(this);
            }
            else
            {
                vsProject = new VSProjectStandIn(this);
            }
        }

        public bool IsSolutionFolder => Entry.TypeGuid == ProjectKinds.SolutionFolderInSln;
        public HierarchyStandIn Hierarchy { get; }
        public SolutionStandIn Solution => solution;
        public Guid ProjectGuid => new Guid(Entry.ProjectGuid);

        /// <summary>The project file as it is on disk now, for the active configuration.</summary>
        public ProjectFile ReadFile()
        {
            string cfg = solution.File.ProjectConfiguration(Entry.ProjectGuid);
            string[] parts = cfg.Split('|');
            return new ProjectFile(FullName, parts[0], parts.Length > 1 ? parts[1].Replace(" ", string.Empty) : "AnyCPU");
        }

        public string Name
        {
            get { return Entry.Name; }
            set { solution.RenameProject(this, value); }
        }

        public string Kind => IsSolutionFolder ? ProjectKinds.SolutionFolder : Entry.TypeGuid;

        /// <summary>The path relative to the solution folder (the solution folder's name for a folder).</summary>
        public string UniqueName => IsSolutionFolder ? Entry.Name : ProjectFile.NativePath(Entry.RelativePath);

        public string FullName => IsSolutionFolder ? string.Empty
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(solution.FullName), ProjectFile.NativePath(Entry.RelativePath)));

        public string FileName => FullName;

        public object Object => IsSolutionFolder ? folderObject : vsProject;

        public DTE DTE => solution.Dte;

        public Projects Collection => solution.ProjectsCollection;

        /// <summary>
        /// Built afresh from the project file on each read, with only the keys set below: none for
        /// a solution folder and only the path keys for a setup project. Setting a Value changes
        /// only this copy, not the project, unlike Visual Studio, where it updates the project.
        /// </summary>
        public Properties Properties => new PropertiesStandIn(this, ProjectProperties());

        public ConfigurationManager ConfigurationManager => IsSolutionFolder ? null : new ConfigurationManagerStandIn(this);

        /// <summary>
        /// Lists only the projects the solution nests under this one and never the project's files
        /// and folders, which is what Visual Studio gives for a code project.
        /// </summary>
        public ProjectItems ProjectItems => new ProjectItemsStandIn(this);

        public ProjectItem ParentProjectItem
        {
            get
            {
                ProjectStandIn parent = solution.ParentOf(this);
                return parent == null ? null : new ProjectItemStandIn(parent, this);
            }
        }

        /// <summary>
        /// Always reports saved and not dirty, and ignores what is set, whereas Visual Studio
        /// tracks unsaved changes.
        /// </summary>
        public bool Saved { get { return true; } set { } }
        public bool IsDirty { get { return false; } set { } }

        /// <summary>
        /// Does nothing, while Visual Studio writes the project file.
        /// </summary>
        public void Save(string FileName = "")
        {
        }

        private Dictionary<string, object> ProjectProperties()
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (IsSolutionFolder)
            {
                return result;
            }
            string dir = Path.GetDirectoryName(FullName) + Path.DirectorySeparatorChar;
            result["FullPath"] = dir;
            result["LocalPath"] = dir;
            result["FileName"] = Path.GetFileName(FullName);
            result["FullProjectFileName"] = FullName;
            if (Entry.TypeGuid == ProjectKinds.SetupProject)
            {
                return result;
            }
            ProjectFile file = ReadFile();
            result["AssemblyName"] = file.AssemblyName;
            result["OutputFileName"] = file.OutputFileName;
            result["RootNamespace"] = file.Get("RootNamespace", file.AssemblyName);
            result["DefaultNamespace"] = file.Get("RootNamespace", file.AssemblyName);
            result["OutputType"] = OutputTypeValue(file.OutputType);
            result["TargetFrameworkMoniker"] = file.Get("TargetFrameworkMoniker",
                file.IsSdkStyle ? file.Get("TargetFramework") : ".NETFramework,Version=" + file.Get("TargetFrameworkVersion", "v4.8"));
            return result;
        }

        private static object OutputTypeValue(string outputType)
        {
            switch (outputType.ToLowerInvariant())
            {
                case "winexe": return prjOutputType.prjOutputTypeWinExe;
                case "exe": return prjOutputType.prjOutputTypeExe;
                case "library": return prjOutputType.prjOutputTypeLibrary;
                // An output type not listed above comes back as its string, while Visual Studio
                // gives a prjOutputType value.
                default: return outputType;
            }
        }

        /// <summary>The full path of the project's primary output, as a build would place it.</summary>
        public string PrimaryOutput
        {
            get
            {
                ProjectFile file = ReadFile();
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FullName), file.OutputPath, file.OutputFileName));
            }
        }

        public override string ToString() => Name;

        #region Not used by the package
        /// <summary>
        /// Every member in this region throws NotImplementedException, where Visual Studio returns
        /// a value or does the work.
        /// </summary>
        public object get_Extender(string ExtenderName) { throw new NotImplementedException(); }
        public object ExtenderNames => throw new NotImplementedException();
        public string ExtenderCATID => throw new NotImplementedException();
        public Globals Globals => throw new NotImplementedException();
        public CodeModel CodeModel => throw new NotImplementedException();
        public void SaveAs(string NewFileName) { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
        #endregion
    }

    /// <summary>What EnvDTE80.SolutionFolder gives for a solution folder's Project.Object (not null).</summary>
    public sealed class SolutionFolderStandIn
    {
        internal SolutionFolderStandIn(ProjectStandIn parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Only Parent is offered, and the class does not implement EnvDTE80.SolutionFolder, so a
        /// cast to that interface fails. Visual Studio's object for a solution folder implements
        /// it, with AddFromFile, AddSolutionFolder and its other members.
        /// </summary>
        public Project Parent { get; }
    }

    [ComVisible(true)]
    public sealed class PropertiesStandIn : Properties
    {
        private readonly object parent;
        private readonly List<PropertyStandIn> items;

        internal PropertiesStandIn(object parent, Dictionary<string, object> values)
        {
            this.parent = parent;
            items = values.Select(kv => new PropertyStandIn(this, kv.Key, kv.Value)).ToList();
        }

        public int Count => items.Count;
        public object Parent => parent;

        public Property Item(object index)
        {
            if (index is string name)
            {
                PropertyStandIn p = items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                {
                    throw new ArgumentException("Invalid index: " + name);
                }
                return p;
            }
            int i1 = Convert.ToInt32(index);
            if (i1 < 1 || i1 > items.Count)
            {
                throw new ArgumentException("Invalid index: " + i1);
            }
            return items[i1 - 1];
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        #region Not used by the package
        /// <summary>
        /// Application and DTE throw here, where Visual Studio returns the IDE object.
        /// </summary>
        public object Application => throw new NotImplementedException();
        public DTE DTE => throw new NotImplementedException();
        #endregion
    }

    [ComVisible(true)]
    public sealed class PropertyStandIn : Property
    {
        private readonly PropertiesStandIn collection;

        internal PropertyStandIn(PropertiesStandIn collection, string name, object value)
        {
            this.collection = collection;
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
        public Properties Parent => collection;
        public Properties Collection => collection;

        #region Not used by the package
        public object get_IndexedValue(object Index1, object Index2, object Index3, object Index4) { throw new NotImplementedException(); }
        public void set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object value) { throw new NotImplementedException(); }
        public void let_Value(object lppvReturn) { Value = lppvReturn; }
        public short NumIndices => 0;
        public object Application => throw new NotImplementedException();
        public object Object { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public DTE DTE => throw new NotImplementedException();
        #endregion
    }

    [ComVisible(true)]
    public sealed class ConfigurationManagerStandIn : ConfigurationManager
    {
        private readonly ProjectStandIn project;

        internal ConfigurationManagerStandIn(ProjectStandIn project)
        {
            this.project = project;
        }

        public Configuration ActiveConfiguration => new ConfigurationStandIn(project, this);
        /// <summary>
        /// Only the active configuration from the solution file is offered, so Count is 1 and Item
        /// throws. Visual Studio lists every configuration and platform pair of the project.
        /// </summary>
        public int Count => 1;
        public object Parent => project;
        public DTE DTE => project.DTE;
        public IEnumerator GetEnumerator() => new[] { ActiveConfiguration }.GetEnumerator();

        #region Not used by the package
        public object ConfigurationRowNames => throw new NotImplementedException();
        public object PlatformNames => throw new NotImplementedException();
        public object SupportedPlatforms => throw new NotImplementedException();
        public Configuration Item(object index, string Platform = "") { throw new NotImplementedException(); }
        public Configurations ConfigurationRow(string Name) { throw new NotImplementedException(); }
        public Configurations AddConfigurationRow(string NewName, string ExistingName, bool Propagate) { throw new NotImplementedException(); }
        public void DeleteConfigurationRow(string Name) { throw new NotImplementedException(); }
        public Configurations Platform(string Name) { throw new NotImplementedException(); }
        public Configurations AddPlatform(string NewName, string ExistingName, bool Propagate) { throw new NotImplementedException(); }
        public void DeletePlatform(string Name) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class ConfigurationStandIn : Configuration
    {
        private readonly ProjectStandIn project;
        private readonly ConfigurationManagerStandIn manager;

        internal ConfigurationStandIn(ProjectStandIn project, ConfigurationManagerStandIn manager)
        {
            this.project = project;
            this.manager = manager;
            string[] parts = project.Solution.File.ProjectConfiguration(project.Entry.ProjectGuid).Split('|');
            ConfigurationName = parts[0];
            PlatformName = parts.Length > 1 ? parts[1] : "Any CPU";
        }

        public string ConfigurationName { get; }
        public string PlatformName { get; }
        public ConfigurationManager Collection => manager;
        public object Owner => project;
        public DTE DTE => project.DTE;
        /// <summary>
        /// Always true here, while Visual Studio reports whether the configuration can be built.
        /// </summary>
        public bool IsBuildable => true;

        /// <summary>
        /// Gives only OutputPath, DefineConstants and DebugSymbols, read from the project file on
        /// each access, and nothing for a setup project, whereas Visual Studio offers the full set
        /// of configuration properties.
        /// </summary>
        public Properties Properties
        {
            get
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (project.Entry.TypeGuid != ProjectKinds.SetupProject)
                {
                    ProjectFile file = project.ReadFile();
                    values["OutputPath"] = file.OutputPath;
                    values["DefineConstants"] = file.Get("DefineConstants");
                    values["DebugSymbols"] = file.Get("DebugSymbols", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                return new PropertiesStandIn(this, values);
            }
        }

        #region Not used by the package
        public vsConfigurationType Type => throw new NotImplementedException();
        public bool IsRunable => throw new NotImplementedException();
        public bool IsDeployable => throw new NotImplementedException();
        public object Object => throw new NotImplementedException();
        public object get_Extender(string ExtenderName) { throw new NotImplementedException(); }
        public object ExtenderNames => throw new NotImplementedException();
        public string ExtenderCATID => throw new NotImplementedException();
        public OutputGroups OutputGroups => throw new NotImplementedException();
        #endregion
    }

    /// <summary>A solution folder's items: the projects nested in it (ProjectItem.SubProject).</summary>
    [ComVisible(true)]
    public sealed class ProjectItemsStandIn : ProjectItems
    {
        private readonly ProjectStandIn project;
        private readonly List<ProjectItemStandIn> items;

        internal ProjectItemsStandIn(ProjectStandIn project)
        {
            this.project = project;
            items = project.Solution.Children(project).Select(child => new ProjectItemStandIn(project, child)).ToList();
        }

        public int Count => items.Count;
        public object Parent => project;
        public Project ContainingProject => project;
        public DTE DTE => project.DTE;

        public ProjectItem Item(object index)
        {
            if (index is string name)
            {
                // A missing name throws InvalidOperationException and an index out of range throws
                // ArgumentOutOfRangeException, while Visual Studio throws ArgumentException for
                // both.
                return items.First(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            return items[Convert.ToInt32(index) - 1];
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        #region Not used by the package
        public string Kind => throw new NotImplementedException();
        public ProjectItem AddFromFile(string FileName) { throw new NotImplementedException(); }
        public ProjectItem AddFromTemplate(string FileName, string Name) { throw new NotImplementedException(); }
        public ProjectItem AddFromDirectory(string Directory) { throw new NotImplementedException(); }
        public ProjectItem AddFolder(string Name, string Kind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}") { throw new NotImplementedException(); }
        public ProjectItem AddFromFileCopy(string FilePath) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class ProjectItemStandIn : ProjectItem
    {
        private readonly ProjectStandIn containing;
        private readonly ProjectStandIn sub;

        internal ProjectItemStandIn(ProjectStandIn containing, ProjectStandIn sub)
        {
            this.containing = containing;
            this.sub = sub;
        }

        public string Name { get { return sub.Name; } set { sub.Name = value; } }
        public Project SubProject => sub;
        public Project ContainingProject => containing;
        public ProjectItems Collection => containing.ProjectItems;
        public DTE DTE => containing.DTE;
        public string Kind => "{66A26722-8FB5-11D2-AA7E-00C04F688DDE}"; // vsProjectItemKindSubProject
        public short FileCount => 1;
        /// <summary>
        /// The index is ignored, and the sub-project's full path comes back for any value.
        /// </summary>
        public string get_FileNames(short index) => sub.FullName;

        #region Not used by the package
        /// <summary>
        /// Every member in this region throws NotImplementedException, unlike Visual Studio's
        /// project item.
        /// </summary>
        public bool IsDirty { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Properties Properties => throw new NotImplementedException();
        public ProjectItems ProjectItems => throw new NotImplementedException();
        public bool get_IsOpen(string ViewKind = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}") { throw new NotImplementedException(); }
        public object Object => throw new NotImplementedException();
        public object get_Extender(string ExtenderName) { throw new NotImplementedException(); }
        public object ExtenderNames => throw new NotImplementedException();
        public string ExtenderCATID => throw new NotImplementedException();
        public bool Saved { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public ConfigurationManager ConfigurationManager => throw new NotImplementedException();
        public FileCodeModel FileCodeModel => throw new NotImplementedException();
        public Document Document => throw new NotImplementedException();
        public bool SaveAs(string NewFileName) { throw new NotImplementedException(); }
        public Window Open(string ViewKind = "{00000000-0000-0000-0000-000000000000}") { throw new NotImplementedException(); }
        public void Remove() { throw new NotImplementedException(); }
        public void ExpandView() { throw new NotImplementedException(); }
        public void Save(string FileName = "") { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
        #endregion
    }

    /// <summary>Project.Object of a project: VSLangProj.VSProject with the project's references.</summary>
    [ComVisible(true)]
    public sealed class VSProjectStandIn : VSProject
    {
        private readonly ProjectStandIn project;

        internal VSProjectStandIn(ProjectStandIn project)
        {
            this.project = project;
        }

        public Project Project => project;
        public DTE DTE => project.DTE;
        public References References => new ReferencesStandIn(project, this);

        #region Not used by the package
        public BuildManager BuildManager => throw new NotImplementedException();
        public ProjectItem WebReferencesFolder => throw new NotImplementedException();
        public string TemplatePath => throw new NotImplementedException();
        public bool WorkOffline { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Imports Imports => throw new NotImplementedException();
        public VSProjectEvents Events => throw new NotImplementedException();
        public ProjectItem CreateWebReferencesFolder() { throw new NotImplementedException(); }
        public ProjectItem AddWebReference(string bstrUrl) { throw new NotImplementedException(); }
        public void Refresh() { throw new NotImplementedException(); }
        public void CopyProject(string bstrDestFolder, string bstrDestUNCPath, prjCopyProjectOption copyProjectOption, string bstrUsername, string bstrPassword) { throw new NotImplementedException(); }
        public void Exec(prjExecCommand command, int bSuppressUI, object varIn, out object pVarOut) { throw new NotImplementedException(); }
        public void GenerateKeyPairFiles(string strPublicPrivateFile, string strPublicOnlyFile = "0") { throw new NotImplementedException(); }
        public string GetUniqueFilename(object pDispatch, string bstrRoot, string bstrDesiredExt) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class ReferencesStandIn : References
    {
        private readonly ProjectStandIn project;
        private readonly object parent;
        private readonly List<ReferenceStandIn> items = new List<ReferenceStandIn>();

        internal ReferencesStandIn(ProjectStandIn project, object parent)
        {
            this.project = project;
            this.parent = parent;
            if (project.Entry.TypeGuid == ProjectKinds.SetupProject)
            {
                return;
            }
            ProjectFile file = project.ReadFile();
            string dir = Path.GetDirectoryName(project.FullName);
            foreach (KeyValuePair<string, string> r in file.References)
            {
                string name = r.Key.Split(',')[0].Trim();
                string path = string.Empty;
                if (!string.IsNullOrEmpty(r.Value))
                {
                    path = Path.GetFullPath(Path.Combine(dir, ProjectFile.NativePath(r.Value)));
                }
                else if (r.Key.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || r.Key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    path = Path.GetFullPath(Path.Combine(dir, ProjectFile.NativePath(r.Key)));
                    name = Path.GetFileNameWithoutExtension(path);
                }
                else
                {
                    path = FrameworkAssembly(name);
                }
                items.Add(new ReferenceStandIn(this, name, path, null));
            }
            foreach (KeyValuePair<string, string> r in file.ProjectReferences)
            {
                string full = Path.GetFullPath(Path.Combine(dir, ProjectFile.NativePath(r.Key)));
                ProjectStandIn source = project.Solution.AllProjects.FirstOrDefault(p =>
                    !p.IsSolutionFolder && string.Equals(p.FullName, full, StringComparison.OrdinalIgnoreCase));
                string name;
                string path;
                if (source != null)
                {
                    ProjectFile sourceFile = source.ReadFile();
                    name = sourceFile.AssemblyName;
                    path = source.PrimaryOutput;
                }
                else
                {
                    name = string.IsNullOrEmpty(r.Value) ? Path.GetFileNameWithoutExtension(full) : r.Value;
                    path = string.Empty;
                }
                items.Add(new ReferenceStandIn(this, name, path, source));
            }
        }

        /// <summary>Where the framework's assembly of that name is on this machine, or empty.</summary>
        private static string FrameworkAssembly(string name)
        {
            string path = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), name + ".dll");
            return File.Exists(path) ? path : string.Empty;
        }

        public int Count => items.Count;
        public object Parent => parent;
        public Project ContainingProject => project;
        public DTE DTE => project.DTE;

        public Reference Item(object index)
        {
            if (index is string name)
            {
                // A missing name throws InvalidOperationException here, rather than the
                // ArgumentException Visual Studio gives.
                return items.First(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            return items[Convert.ToInt32(index) - 1];
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public Reference Find(string bstrIdentity) =>
            items.FirstOrDefault(i => i.Name.Equals(bstrIdentity, StringComparison.OrdinalIgnoreCase));

        #region Not used by the package
        /// <summary>
        /// Add, AddActiveX and AddProject throw, so no reference can be added, unlike Visual
        /// Studio.
        /// </summary>
        public Reference Add(string bstrPath) { throw new NotImplementedException(); }
        public Reference AddActiveX(string bstrTypeLibGuid, int lMajorVer = 0, int lMinorVer = 0, int lLocaleId = 0, string bstrWrapperTool = "") { throw new NotImplementedException(); }
        public Reference AddProject(Project pProject) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class ReferenceStandIn : Reference
    {
        private readonly ReferencesStandIn collection;

        internal ReferenceStandIn(ReferencesStandIn collection, string name, string path, ProjectStandIn source)
        {
            this.collection = collection;
            Name = name;
            Path = path ?? string.Empty;
            SourceProject = source;
        }

        public string Name { get; }
        public string Path { get; }
        public string Identity => Name;
        public Project SourceProject { get; }
        public References Collection => collection;
        public Project ContainingProject => collection.ContainingProject;
        public DTE DTE => collection.DTE;
        /// <summary>
        /// Every reference reports the assembly type, even one that Visual Studio would report as
        /// an ActiveX reference.
        /// </summary>
        public prjReferenceType Type => prjReferenceType.prjReferenceTypeAssembly;

        #region Not used by the package
        public string Description => throw new NotImplementedException();
        public string Culture => throw new NotImplementedException();
        public int MajorVersion => throw new NotImplementedException();
        public int MinorVersion => throw new NotImplementedException();
        public int RevisionNumber => throw new NotImplementedException();
        public int BuildNumber => throw new NotImplementedException();
        public bool StrongName => throw new NotImplementedException();
        public bool CopyLocal { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public object get_Extender(string ExtenderName) { throw new NotImplementedException(); }
        public object ExtenderNames => throw new NotImplementedException();
        public string ExtenderCATID => throw new NotImplementedException();
        public string PublicKeyToken => throw new NotImplementedException();
        public string Version => throw new NotImplementedException();
        public void Remove() { throw new NotImplementedException(); }
        #endregion
    }
}
