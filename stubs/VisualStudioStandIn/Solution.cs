// Stands in for Visual Studio: EnvDTE.Solution for a solution opened from a .sln on disk, its Projects collection
// and SolutionBuild. Adding, removing and renaming projects changes the .sln on disk and raises the solution
// events to the listeners advised through IVsSolution, as Visual Studio does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioStandIn
{
    [ComVisible(true)]
    public sealed class SolutionStandIn : Solution
    {
        private readonly List<ProjectStandIn> projects = new List<ProjectStandIn>();
        private readonly SolutionBuildStandIn solutionBuild;
        private readonly List<ProjectStandIn> added = new List<ProjectStandIn>();

        internal SolutionStandIn(DteStandIn dte, string path)
        {
            Dte = dte;
            File = new SolutionFile(path);
            foreach (SolutionEntry entry in File.Entries)
            {
                projects.Add(new ProjectStandIn(this, entry));
            }
            ProjectsCollection = new ProjectsStandIn(this);
            solutionBuild = new SolutionBuildStandIn(this);
        }

        internal DteStandIn Dte { get; }
        public SolutionFile File { get; }
        internal ProjectsStandIn ProjectsCollection { get; }

        /// <summary>Every project of the solution, those inside solution folders too.</summary>
        public IReadOnlyList<ProjectStandIn> AllProjects => projects;

        /// <summary>The projects added through AddFromFile since the solution was opened.</summary>
        public IReadOnlyList<ProjectStandIn> Added => added;

        /// <summary>The projects at the top of the solution (Solution.Projects).</summary>
        public IEnumerable<ProjectStandIn> TopLevelProjects => projects.Where(p => p.Entry.ParentGuid == null || ParentOf(p) == null);

        internal IEnumerable<ProjectStandIn> Children(ProjectStandIn folder) =>
            projects.Where(p => p.Entry.ParentGuid == folder.Entry.ProjectGuid);

        internal ProjectStandIn ParentOf(ProjectStandIn project) =>
            project.Entry.ParentGuid == null ? null : projects.FirstOrDefault(p => p.Entry.ProjectGuid == project.Entry.ParentGuid);

        /// <summary>A project by its name, its unique name or its full path.</summary>
        public ProjectStandIn FindProject(string name)
        {
            string native = ProjectFile.NativePath(name);
            return projects.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? projects.FirstOrDefault(p => p.UniqueName.Equals(native, StringComparison.OrdinalIgnoreCase))
                ?? projects.FirstOrDefault(p => !p.IsSolutionFolder && p.FullName.Equals(native, StringComparison.OrdinalIgnoreCase));
        }

        public string FullName => File.FullName;
        public string FileName => File.FullName;
        /// <summary>
        /// IsOpen is fixed at true in this stub, whereas Visual Studio's Solution.IsOpen reports
        /// whether a solution is actually open.
        /// </summary>
        public bool IsOpen => true;
        public int Count => ProjectsCollection.Count;
        public Projects Projects => ProjectsCollection;
        public SolutionBuild SolutionBuild => solutionBuild;
        public SolutionBuildStandIn Build => solutionBuild;
        public DTE DTE => Dte;
        public DTE Parent => Dte;
        /// <summary>
        /// Saved and IsDirty return fixed values in this stub, and setting them does nothing,
        /// whereas Visual Studio's Solution uses them to track unsaved changes.
        /// </summary>
        public bool Saved { get { return true; } set { } }
        public bool IsDirty { get { return false; } set { } }

        public Project Item(object index) => ProjectsCollection.Item(index);
        public IEnumerator GetEnumerator() => ProjectsCollection.GetEnumerator();

        public Project AddFromFile(string FileName, bool Exclusive = false)
        {
            // Visual Studio closes the current solution and opens the project in a new one when
            // Exclusive is true, while this stub throws instead.
            if (Exclusive)
            {
                throw new NotImplementedException("Opening a project as a solution of its own is not served.");
            }
            string full = Path.GetFullPath(FileName);
            if (!System.IO.File.Exists(full))
            {
                throw new FileNotFoundException("The project file does not exist.", full);
            }
            if (projects.Any(p => !p.IsSolutionFolder && p.FullName.Equals(full, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException("The project is already in the solution: " + full, VSConstants.E_FAIL);
            }
            string guid = ProjectGuidOf(full);
            if (string.IsNullOrEmpty(guid) || File.Find(guid) != null)
            {
                guid = Guid.NewGuid().ToString("B").ToUpperInvariant();
            }
            var entry = new SolutionEntry
            {
                TypeGuid = ProjectKinds.FromExtension(full),
                Name = Path.GetFileNameWithoutExtension(full),
                RelativePath = RelativeToSolution(full),
                ProjectGuid = guid,
            };
            File.Add(entry);
            File.Save();
            var project = new ProjectStandIn(this, entry);
            projects.Add(project);
            added.Add(project);
            Dte.VsSolution.Raise<IVsSolutionEvents>(s => s.OnAfterOpenProject(project.Hierarchy, 1));
            return project;
        }

        public void Remove(Project proj)
        {
            var project = proj as ProjectStandIn ?? FindProject(proj.UniqueName);
            if (project == null || !projects.Contains(project))
            {
                throw new ArgumentException("The project is not in the solution.");
            }
            int cancel = 0;
            Dte.VsSolution.Raise<IVsSolutionEvents>(s => s.OnQueryCloseProject(project.Hierarchy, 1, ref cancel));
            if (cancel != 0)
            {
                return;
            }
            Dte.VsSolution.Raise<IVsSolutionEvents>(s => s.OnBeforeCloseProject(project.Hierarchy, 1));
            foreach (ProjectStandIn child in Children(project).ToList())
            {
                Remove(child);
            }
            projects.Remove(project);
            File.Remove(project.Entry);
            File.Save();
            Dte.Selection.Forget(project);
        }

        /// <summary>Renames a project as Solution Explorer does: its file too, then OnAfterRenameProject.</summary>
        internal void RenameProject(ProjectStandIn project, string newName)
        {
            if (string.IsNullOrEmpty(newName) || newName == project.Name)
            {
                return;
            }
            if (!project.IsSolutionFolder)
            {
                string oldFull = project.FullName;
                string newFull = Path.Combine(Path.GetDirectoryName(oldFull), newName + Path.GetExtension(oldFull));
                if (System.IO.File.Exists(oldFull) && !oldFull.Equals(newFull, StringComparison.Ordinal))
                {
                    System.IO.File.Move(oldFull, newFull);
                }
                project.Entry.RelativePath = RelativeToSolution(newFull);
            }
            project.Entry.Name = newName;
            File.Update(project.Entry);
            File.Save();
            Dte.VsSolution.Raise<IVsSolutionEvents4>(s => s.OnAfterRenameProject(project.Hierarchy));
        }

        public void SaveAs(string FileName)
        {
            string oldDir = Path.GetDirectoryName(File.FullName);
            string newFull = Path.GetFullPath(FileName);
            if (!Path.GetDirectoryName(newFull).Equals(oldDir, StringComparison.Ordinal))
            {
                foreach (ProjectStandIn p in projects.Where(p => !p.IsSolutionFolder))
                {
                    string full = p.FullName;
                    p.Entry.RelativePath = RelativePath(Path.GetDirectoryName(newFull), full);
                    File.Update(p.Entry);
                }
            }
            File.SaveAs(newFull);
        }

        private string RelativeToSolution(string full) => RelativePath(Path.GetDirectoryName(File.FullName), full);

        /// <summary>A path relative to a folder, written with backslashes as .sln files hold them.</summary>
        private static string RelativePath(string folder, string full)
        {
            var from = new Uri(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var to = new Uri(full);
            return Uri.UnescapeDataString(from.MakeRelativeUri(to).ToString()).Replace('/', '\\');
        }

        private static string ProjectGuidOf(string full)
        {
            try
            {
                XElement guid = XDocument.Load(full).Descendants().FirstOrDefault(e => e.Name.LocalName == "ProjectGuid");
                return guid == null ? null : SolutionFile.NormalizeGuid(guid.Value.Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region Not used by the package
        /// <summary>
        /// Every member of this region throws NotImplementedException in this stub, whereas Visual
        /// Studio's Solution implements them.
        /// </summary>
        public Properties Properties => throw new NotImplementedException();
        public string get_TemplatePath(string ProjectType) { throw new NotImplementedException(); }
        public Globals Globals => throw new NotImplementedException();
        public AddIns AddIns => throw new NotImplementedException();
        public object get_Extender(string ExtenderName) { throw new NotImplementedException(); }
        public object ExtenderNames => throw new NotImplementedException();
        public string ExtenderCATID => throw new NotImplementedException();
        public Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive = false) { throw new NotImplementedException(); }
        public void Open(string FileName) { throw new NotImplementedException(); }
        public void Close(bool SaveFirst = false) { throw new NotImplementedException(); }
        public void Create(string Destination, string Name) { throw new NotImplementedException(); }
        public ProjectItem FindProjectItem(string FileName) { throw new NotImplementedException(); }
        public string ProjectItemsTemplatePath(string ProjectKind) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class ProjectsStandIn : Projects
    {
        private readonly SolutionStandIn solution;

        internal ProjectsStandIn(SolutionStandIn solution)
        {
            this.solution = solution;
        }

        public int Count => solution.TopLevelProjects.Count();
        public DTE Parent => solution.Dte;
        public DTE DTE => solution.Dte;
        public string Kind => "{96410B9F-3542-4A14-877F-BC7227B51D3B}"; // vsProjectsKindSolution

        public Project Item(object index)
        {
            if (index is string name)
            {
                ProjectStandIn p = solution.FindProject(name);
                if (p == null)
                {
                    throw new ArgumentException("Invalid index: " + name);
                }
                return p;
            }
            int i = Convert.ToInt32(index);
            List<ProjectStandIn> top = solution.TopLevelProjects.ToList();
            if (i < 1 || i > top.Count)
            {
                throw new ArgumentException("Invalid index: " + i);
            }
            return top[i - 1];
        }

        public IEnumerator GetEnumerator() => solution.TopLevelProjects.ToList().GetEnumerator();

        #region Not used by the package
        /// <summary>
        /// Properties throws in this stub, unlike Visual Studio's Projects.Properties.
        /// </summary>
        public Properties Properties => throw new NotImplementedException();
        #endregion
    }

    /// <summary>SolutionBuild: the active configuration, the build state, and builds that only raise BuildEvents.</summary>
    [ComVisible(true)]
    public sealed class SolutionBuildStandIn : SolutionBuild
    {
        private readonly SolutionStandIn solution;

        internal SolutionBuildStandIn(SolutionStandIn solution)
        {
            this.solution = solution;
        }

        public DTE DTE => solution.Dte;
        public Solution Parent => solution;
        public vsBuildState BuildState { get; private set; } = vsBuildState.vsBuildStateNotStarted;
        public int LastBuildInfo { get; private set; }

        /// <summary>
        /// The name here always comes from the first configuration listed in the .sln, or Debug
        /// when none is listed, whereas Visual Studio reports whichever configuration is currently
        /// selected.
        /// </summary>
        public SolutionConfiguration ActiveConfiguration =>
            new SolutionConfigurationStandIn(solution, solution.File.ActiveSolutionConfiguration.Split('|')[0]);

        /// <summary>Starts a build: raises BuildEvents.OnBuildBegin.</summary>
        public void Begin(vsBuildScope scope = vsBuildScope.vsBuildScopeSolution, vsBuildAction action = vsBuildAction.vsBuildActionBuild)
        {
            BuildState = vsBuildState.vsBuildStateInProgress;
            solution.Dte.BuildEventsObject.RaiseBuildBegin(scope, action);
        }

        /// <summary>Ends a build: raises BuildEvents.OnBuildDone.</summary>
        public void End(vsBuildScope scope = vsBuildScope.vsBuildScopeSolution, vsBuildAction action = vsBuildAction.vsBuildActionBuild)
        {
            BuildState = vsBuildState.vsBuildStateDone;
            LastBuildInfo = 0;
            solution.Dte.BuildEventsObject.RaiseBuildDone(scope, action);
        }

        /// <summary>
        /// This stub compiles nothing and ignores WaitForBuildToFinish: it only sets BuildState,
        /// raises OnBuildBegin and then OnBuildDone, and leaves LastBuildInfo at 0. Visual Studio
        /// builds the projects and sets LastBuildInfo to the number of projects that failed.
        /// </summary>
        public void Build(bool WaitForBuildToFinish = false)
        {
            Begin();
            End();
        }

        #region Not used by the package
        /// <summary>
        /// Every member of this region throws in this stub, whereas Visual Studio's SolutionBuild
        /// implements them, for example Clean, Run and BuildProject.
        /// </summary>
        public BuildDependencies BuildDependencies => throw new NotImplementedException();
        public object StartupProjects { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public SolutionConfigurations SolutionConfigurations => throw new NotImplementedException();
        public void Debug() { throw new NotImplementedException(); }
        public void Deploy(bool WaitForDeployToFinish = false) { throw new NotImplementedException(); }
        public void Clean(bool WaitForCleanToFinish = false) { throw new NotImplementedException(); }
        public void Run() { throw new NotImplementedException(); }
        public void BuildProject(string SolutionConfiguration, string ProjectUniqueName, bool WaitForBuildToFinish = false) { throw new NotImplementedException(); }
        #endregion
    }

    [ComVisible(true)]
    public sealed class SolutionConfigurationStandIn : SolutionConfiguration
    {
        private readonly SolutionStandIn solution;

        internal SolutionConfigurationStandIn(SolutionStandIn solution, string name)
        {
            this.solution = solution;
            Name = name;
        }

        public string Name { get; }
        public DTE DTE => solution.Dte;

        #region Not used by the package
        /// <summary>
        /// These members throw in this stub, whereas in Visual Studio Activate makes this
        /// configuration the active one and Delete removes it.
        /// </summary>
        public SolutionConfigurations Collection => throw new NotImplementedException();
        public SolutionContexts SolutionContexts => throw new NotImplementedException();
        public void Delete() { throw new NotImplementedException(); }
        public void Activate() { throw new NotImplementedException(); }
        #endregion
    }
}
