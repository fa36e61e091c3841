// Stands in for Visual Studio: the SVsSolution service (IVsSolution) and the IVsHierarchy of each project, with the
// solution events raised to the listeners advised through AdviseSolutionEvents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioStandIn
{
    /// <summary>
    /// Serves the package's IVsSolution calls from the in-memory SolutionStandIn. Projects are
    /// found by unique name, full path, GUID or hierarchy, and each one is handed out as its
    /// HierarchyStandIn, whose root node reports the project's name, folder, automation object and
    /// GUIDs. Listeners advised through AdviseSolutionEvents are kept by cookie, and Raise fires an
    /// event at each advised sink that implements the requested event interface.
    /// EnumHierarchiesStandIn serves project enumerations over a list built when GetProjectEnum is
    /// called.
    /// </summary>
    [ComVisible(true)]
    public sealed class VsSolutionStandIn : IVsSolution
    {
        private readonly SolutionStandIn solution;
        private readonly Dictionary<uint, IVsSolutionEvents> sinks = new Dictionary<uint, IVsSolutionEvents>();
        private uint nextCookie = 1;

        internal VsSolutionStandIn(SolutionStandIn solution)
        {
            this.solution = solution;
        }

        /// <summary>The listeners advised now.</summary>
        public IReadOnlyCollection<IVsSolutionEvents> Sinks => sinks.Values.ToList();

        /// <summary>Raises an event through every advised sink that implements the interface.</summary>
        public void Raise<T>(Action<T> raise) where T : class
        {
            foreach (IVsSolutionEvents sink in sinks.Values.ToList())
            {
                if (sink is T typed)
                {
                    raise(typed);
                }
            }
        }

        private ProjectStandIn ProjectOf(IVsHierarchy hierarchy) =>
            (hierarchy as HierarchyStandIn)?.Project;

        public int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = nextCookie++;
            sinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseSolutionEvents(uint dwCookie)
        {
            return sinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
        {
            ppHierarchy = null;
            if (string.IsNullOrEmpty(pszUniqueName))
            {
                return VSConstants.E_INVALIDARG;
            }
            string native = ProjectFile.NativePath(pszUniqueName);
            ProjectStandIn p = solution.AllProjects.FirstOrDefault(x => x.UniqueName.Equals(native, StringComparison.OrdinalIgnoreCase))
                ?? solution.AllProjects.FirstOrDefault(x => !x.IsSolutionFolder && x.FullName.Equals(native, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                return VSConstants.E_FAIL;
            }
            ppHierarchy = p.Hierarchy;
            return VSConstants.S_OK;
        }

        public int GetUniqueNameOfProject(IVsHierarchy pHierarchy, out string pbstrUniqueName)
        {
            ProjectStandIn p = ProjectOf(pHierarchy);
            pbstrUniqueName = p?.UniqueName;
            return p == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        public int GetProjectOfGuid(ref Guid rguidProjectID, out IVsHierarchy ppHierarchy)
        {
            Guid id = rguidProjectID;
            ppHierarchy = solution.AllProjects.FirstOrDefault(p => p.ProjectGuid == id)?.Hierarchy;
            return ppHierarchy == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int GetGuidOfProject(IVsHierarchy pHierarchy, out Guid pguidProjectID)
        {
            ProjectStandIn p = ProjectOf(pHierarchy);
            pguidProjectID = p?.ProjectGuid ?? Guid.Empty;
            return p == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        public int GetSolutionInfo(out string pbstrSolutionDirectory, out string pbstrSolutionFile, out string pbstrUserOptsFile)
        {
            pbstrSolutionDirectory = Path.GetDirectoryName(solution.FullName) + Path.DirectorySeparatorChar;
            pbstrSolutionFile = solution.FullName;
            pbstrUserOptsFile = Path.ChangeExtension(solution.FullName, ".suo");
            return VSConstants.S_OK;
        }

        public int GetProjectEnum(uint grfEnumFlags, ref Guid rguidEnumOnlyThisType, out IEnumHierarchies ppenum)
        {
            IEnumerable<ProjectStandIn> projects = solution.AllProjects;
            // Of the enumeration flags, this stub honours only EPF_MATCHTYPE and ignores the
            // loaded, unloaded and all-in-solution flags, whereas Visual Studio filters by them.
            if ((grfEnumFlags & (uint)__VSENUMPROJFLAGS.EPF_MATCHTYPE) != 0)
            {
                Guid type = rguidEnumOnlyThisType;
                projects = projects.Where(p => new Guid(p.Kind) == type);
            }
            ppenum = new EnumHierarchiesStandIn(projects.Select(p => (IVsHierarchy)p.Hierarchy).ToList());
            return VSConstants.S_OK;
        }

        public int GetProperty(int propid, out object pvar)
        {
            switch ((__VSPROPID)propid)
            {
                case __VSPROPID.VSPROPID_SolutionDirectory:
                    pvar = Path.GetDirectoryName(solution.FullName) + Path.DirectorySeparatorChar;
                    return VSConstants.S_OK;
                case __VSPROPID.VSPROPID_SolutionFileName:
                    pvar = solution.FullName;
                    return VSConstants.S_OK;
                case __VSPROPID.VSPROPID_SolutionBaseName:
                    pvar = Path.GetFileNameWithoutExtension(solution.FullName);
                    return VSConstants.S_OK;
                // This stub always reports an open solution, whereas Visual Studio reports whether
                // one is actually open.
                case __VSPROPID.VSPROPID_IsSolutionOpen:
                    pvar = true;
                    return VSConstants.S_OK;
                case __VSPROPID.VSPROPID_ProjectCount:
                    pvar = solution.AllProjects.Count(p => !p.IsSolutionFolder);
                    return VSConstants.S_OK;
            }
            // Any other solution property gives E_NOTIMPL in this stub; Visual Studio answers many
            // more.
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>Removes the project from the solution, as Solution.Remove does.</summary>
        public int RemoveVirtualProject(IVsHierarchy pHierarchy, uint grfRemoveVPFlags)
        {
            ProjectStandIn p = ProjectOf(pHierarchy);
            if (p == null)
            {
                return VSConstants.E_INVALIDARG;
            }
            solution.Remove(p);
            return VSConstants.S_OK;
        }

        #region Not used by the package
        /// <summary>
        /// Each of these members does nothing here: it returns E_NOTIMPL and sets any out values to
        /// their defaults, whereas Visual Studio implements them.
        /// </summary>
        public int CreateProject(ref Guid rguidProjectType, string lpszMoniker, string lpszLocation, string lpszName, uint grfCreateFlags, ref Guid iidProject, out IntPtr ppProject) { ppProject = default; return VSConstants.E_NOTIMPL; }
        public int GenerateUniqueProjectName(string lpszRoot, out string pbstrProjectName) { pbstrProjectName = default; return VSConstants.E_NOTIMPL; }
        public int SaveSolutionElement(uint grfSaveOpts, IVsHierarchy pHier, uint docCookie) { return VSConstants.E_NOTIMPL; }
        public int CloseSolutionElement(uint grfCloseOpts, IVsHierarchy pHier, uint docCookie) { return VSConstants.E_NOTIMPL; }
        public int GetProjectOfProjref(string pszProjref, out IVsHierarchy ppHierarchy, out string pbstrUpdatedProjref, VSUPDATEPROJREFREASON[] puprUpdateReason) { ppHierarchy = default; pbstrUpdatedProjref = default; return VSConstants.E_NOTIMPL; }
        public int GetProjrefOfProject(IVsHierarchy pHierarchy, out string pbstrProjref) { pbstrProjref = default; return VSConstants.E_NOTIMPL; }
        public int GetProjectInfoOfProjref(string pszProjref, int propid, out object pvar) { pvar = default; return VSConstants.E_NOTIMPL; }
        public int AddVirtualProject(IVsHierarchy pHierarchy, uint grfAddVPFlags) { return VSConstants.E_NOTIMPL; }
        public int GetItemOfProjref(string pszProjref, out IVsHierarchy ppHierarchy, out uint pitemid, out string pbstrUpdatedProjref, VSUPDATEPROJREFREASON[] puprUpdateReason) { ppHierarchy = default; pitemid = default; pbstrUpdatedProjref = default; return VSConstants.E_NOTIMPL; }
        public int GetProjrefOfItem(IVsHierarchy pHierarchy, uint itemid, out string pbstrProjref) { pbstrProjref = default; return VSConstants.E_NOTIMPL; }
        public int GetItemInfoOfProjref(string pszProjref, int propid, out object pvar) { pvar = default; return VSConstants.E_NOTIMPL; }
        public int SetProperty(int propid, object var) { return VSConstants.E_NOTIMPL; }
        public int OpenSolutionFile(uint grfOpenOpts, string pszFilename) { return VSConstants.E_NOTIMPL; }
        public int QueryEditSolutionFile(out uint pdwEditResult) { pdwEditResult = default; return VSConstants.E_NOTIMPL; }
        public int CreateSolution(string lpszLocation, string lpszName, uint grfCreateFlags) { return VSConstants.E_NOTIMPL; }
        public int GetProjectFactory(uint dwReserved, Guid[] pguidProjectType, string pszMkProject, out IVsProjectFactory ppProjectFactory) { ppProjectFactory = default; return VSConstants.E_NOTIMPL; }
        public int GetProjectTypeGuid(uint dwReserved, string pszMkProject, out Guid pguidProjectType) { pguidProjectType = default; return VSConstants.E_NOTIMPL; }
        public int OpenSolutionViaDlg(string pszStartDirectory, int fDefaultToAllProjectsFilter) { return VSConstants.E_NOTIMPL; }
        public int AddVirtualProjectEx(IVsHierarchy pHierarchy, uint grfAddVPFlags, ref Guid rguidProjectID) { return VSConstants.E_NOTIMPL; }
        public int QueryRenameProject(IVsProject pProject, string pszMkOldName, string pszMkNewName, uint dwReserved, out int pfRenameCanContinue) { pfRenameCanContinue = default; return VSConstants.E_NOTIMPL; }
        public int OnAfterRenameProject(IVsProject pProject, string pszMkOldName, string pszMkNewName, uint dwReserved) { return VSConstants.E_NOTIMPL; }
        public int CreateNewProjectViaDlg(string pszExpand, string pszSelect, uint dwReserved) { return VSConstants.E_NOTIMPL; }
        public int GetVirtualProjectFlags(IVsHierarchy pHierarchy, out uint pgrfAddVPFlags) { pgrfAddVPFlags = default; return VSConstants.E_NOTIMPL; }
        public int GenerateNextDefaultProjectName(string pszBaseName, string pszLocation, out string pbstrProjectName) { pbstrProjectName = default; return VSConstants.E_NOTIMPL; }
        public int GetProjectFilesInSolution(uint grfGetOpts, uint cProjects, string[] rgbstrProjectNames, out uint pcProjectsFetched) { pcProjectsFetched = default; return VSConstants.E_NOTIMPL; }
        public int CanCreateNewProjectAtLocation(int fCreateNewSolution, string pszFullProjectFilePath, out int pfCanCreate) { pfCanCreate = default; return VSConstants.E_NOTIMPL; }
        #endregion
    }

    [ComVisible(true)]
    public sealed class EnumHierarchiesStandIn : IEnumHierarchies
    {
        private readonly List<IVsHierarchy> items;
        private int position;

        internal EnumHierarchiesStandIn(List<IVsHierarchy> items)
        {
            this.items = items;
        }

        public int Next(uint celt, IVsHierarchy[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && position < items.Count)
            {
                rgelt[pceltFetched++] = items[position++];
            }
            return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Skip(uint celt)
        {
            position = Math.Min(items.Count, position + (int)celt);
            return VSConstants.S_OK;
        }

        public int Reset()
        {
            position = 0;
            return VSConstants.S_OK;
        }

        public int Clone(out IEnumHierarchies ppenum)
        {
            ppenum = new EnumHierarchiesStandIn(items) { position = position };
            return VSConstants.S_OK;
        }
    }

    /// <summary>A project's hierarchy: its root node only (name, folder, automation object, GUIDs).</summary>
    [ComVisible(true)]
    public sealed class HierarchyStandIn : IVsHierarchy
    {
        private const uint Root = VSConstants.VSITEMID_ROOT;

        internal HierarchyStandIn(ProjectStandIn project)
        {
            Project = project;
        }

        public ProjectStandIn Project { get; }

        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            pvar = null;
            // Only the root node exists in this stub, so any other item id gives E_INVALIDARG; a
            // Visual Studio project hierarchy also answers for its child items.
            if (itemid != Root)
            {
                return VSConstants.E_INVALIDARG;
            }
            switch ((__VSHPROPID)propid)
            {
                case __VSHPROPID.VSHPROPID_Name:
                case __VSHPROPID.VSHPROPID_Caption:
                case __VSHPROPID.VSHPROPID_EditLabel:
                    pvar = Project.Name;
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_SaveName:
                    pvar = Project.IsSolutionFolder ? Project.Name : Path.GetFileName(Project.FullName);
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_ProjectDir:
                    pvar = Project.IsSolutionFolder ? Path.GetDirectoryName(Project.Solution.FullName)
                        : Path.GetDirectoryName(Project.FullName) + Path.DirectorySeparatorChar;
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_ExtObject:
                    pvar = Project;
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_TypeName:
                    pvar = Path.GetExtension(Project.FullName).TrimStart('.');
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_Parent:
                    pvar = unchecked((int)VSConstants.VSITEMID_NIL);
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_ParentHierarchy:
                    pvar = Project.Solution.ParentOf(Project)?.Hierarchy;
                    return VSConstants.S_OK;
            }
            // Any other property gives DISP_E_MEMBERNOTFOUND here, where Visual Studio hierarchies
            // support many more.
            return VSConstants.DISP_E_MEMBERNOTFOUND;
        }

        public int GetGuidProperty(uint itemid, int propid, out Guid pguid)
        {
            pguid = Guid.Empty;
            if (itemid != Root)
            {
                return VSConstants.E_INVALIDARG;
            }
            switch ((__VSHPROPID)propid)
            {
                case __VSHPROPID.VSHPROPID_ProjectIDGuid:
                    pguid = Project.ProjectGuid;
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_TypeGuid:
                    pguid = new Guid(Project.Kind);
                    return VSConstants.S_OK;
            }
            return VSConstants.DISP_E_MEMBERNOTFOUND;
        }

        public int GetCanonicalName(uint itemid, out string pbstrName)
        {
            pbstrName = null;
            if (itemid != Root)
            {
                return VSConstants.E_INVALIDARG;
            }
            pbstrName = Project.IsSolutionFolder ? Project.Name : Project.FullName;
            return VSConstants.S_OK;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid)
        {
            pitemid = VSConstants.VSITEMID_NIL;
            if (!string.IsNullOrEmpty(pszName) && pszName.Equals(Project.FullName, StringComparison.OrdinalIgnoreCase))
            {
                pitemid = Root;
                return VSConstants.S_OK;
            }
            return VSConstants.E_FAIL;
        }

        public override string ToString() => Project.Name;

        #region Not used by the package
        /// <summary>
        /// In this stub, hierarchy events cannot be advised, and setting properties or the site
        /// only returns E_NOTIMPL; Visual Studio project hierarchies support these calls.
        /// </summary>
        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp) { return VSConstants.E_NOTIMPL; }
        public int GetSite(out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP) { ppSP = default; return VSConstants.E_NOTIMPL; }
        public int QueryClose(out int pfCanClose) { pfCanClose = 1; return VSConstants.S_OK; }
        public int Close() { return VSConstants.S_OK; }
        public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) { return VSConstants.E_NOTIMPL; }
        public int SetProperty(uint itemid, int propid, object var) { return VSConstants.E_NOTIMPL; }
        public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested) { ppHierarchyNested = IntPtr.Zero; pitemidNested = VSConstants.VSITEMID_NIL; return VSConstants.E_FAIL; }
        public int Unused0() { return VSConstants.E_NOTIMPL; }
        public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie) { pdwCookie = default; return VSConstants.E_NOTIMPL; }
        public int UnadviseHierarchyEvents(uint dwCookie) { return VSConstants.E_NOTIMPL; }
        public int Unused1() { return VSConstants.E_NOTIMPL; }
        public int Unused2() { return VSConstants.E_NOTIMPL; }
        public int Unused3() { return VSConstants.E_NOTIMPL; }
        public int Unused4() { return VSConstants.E_NOTIMPL; }
        #endregion
    }
}
