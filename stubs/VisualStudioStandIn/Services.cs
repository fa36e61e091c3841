// Stands in for Visual Studio: the OLE service provider a package is sited with, and the services it serves
// besides DTE and SVsSolution: SVsOutputWindow, SVsTaskList (the Error List's providers) and SVsActivityLog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudioStandIn
{
    /// <summary>The service provider passed to IVsPackage.SetSite.</summary>
    [ComVisible(true)]
    public sealed class HostServiceProvider : IOleServiceProvider
    {
        private readonly Dictionary<Guid, object> services = new Dictionary<Guid, object>();

        /// <summary>Service GUIDs asked for and not served (each once), for the developer's eye.</summary>
        public List<Guid> Unserved { get; } = new List<Guid>();

        /// <summary>Whether requests for services not served are told on standard error.</summary>
        public bool LogUnserved { get; set; } = Environment.GetEnvironmentVariable("VS_STANDIN_TRACE") == "1";

        public void Add(Guid service, object instance)
        {
            services[service] = instance;
        }

        public void Add(Type service, object instance)
        {
            Add(service.GUID, instance);
        }

        public object Get(Guid service)
        {
            return services.TryGetValue(service, out object o) ? o : null;
        }

        /// <summary>The name of a service type with that GUID among the loaded interop assemblies, for the trace.</summary>
        private static string ServiceName(Guid service)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetName().Name.StartsWith("Microsoft.VisualStudio", StringComparison.Ordinal))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                Type match = types.FirstOrDefault(t => t.IsInterface && t.Name.StartsWith("S", StringComparison.Ordinal) && t.GUID == service);
                if (match != null)
                {
                    return match.FullName;
                }
            }
            return "unknown";
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (!services.TryGetValue(guidService, out object instance))
            {
                if (!Unserved.Contains(guidService))
                {
                    Unserved.Add(guidService);
                    if (LogUnserved)
                    {
                        Console.Error.WriteLine("stand-in: service {0:B} ({1}) not served", guidService, ServiceName(guidService));
                    }
                }
                return VSConstants.E_NOINTERFACE;
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(instance);
            if (riid == VSConstants.IID_IUnknown)
            {
                ppvObject = unknown;
                return VSConstants.S_OK;
            }
            int hr = Marshal.QueryInterface(unknown, ref riid, out ppvObject);
            Marshal.Release(unknown);
            return hr;
        }
    }

    /// <summary>SVsOutputWindow: panes that keep what is written to them.</summary>
    [ComVisible(true)]
    public sealed class OutputWindowStandIn : IVsOutputWindow
    {
        private readonly List<OutputWindowPaneStandIn> panes = new List<OutputWindowPaneStandIn>();

        public OutputWindowStandIn()
        {
            panes.Add(new OutputWindowPaneStandIn(VSConstants.GUID_BuildOutputWindowPane, "Build"));
            panes.Add(new OutputWindowPaneStandIn(VSConstants.GUID_OutWindowDebugPane, "Debug"));
        }

        public IReadOnlyList<OutputWindowPaneStandIn> Panes => panes;

        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
        {
            Guid id = rguidPane;
            ppPane = panes.FirstOrDefault(p => p.Id == id);
            return ppPane == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        /// <summary>
        /// fInitVisible and fClearWithSolution are ignored, so no pane here is cleared when a
        /// solution closes. Visual Studio does clear panes created with that flag.
        /// </summary>
        public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution)
        {
            Guid id = rguidPane;
            OutputWindowPaneStandIn pane = panes.FirstOrDefault(p => p.Id == id);
            if (pane == null)
            {
                panes.Add(new OutputWindowPaneStandIn(id, pszPaneName));
            }
            else
            {
                pane.SetName(pszPaneName);
            }
            return VSConstants.S_OK;
        }

        public int DeletePane(ref Guid rguidPane)
        {
            Guid id = rguidPane;
            return panes.RemoveAll(p => p.Id == id) > 0 ? VSConstants.S_OK : VSConstants.E_FAIL;
        }
    }

    [ComVisible(true)]
    public sealed class OutputWindowPaneStandIn : IVsOutputWindowPane
    {
        private readonly StringBuilder text = new StringBuilder();
        private readonly object gate = new object();

        internal OutputWindowPaneStandIn(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }
        public string Name { get; private set; }
        public bool Activated { get; private set; }

        public string Text
        {
            get
            {
                lock (gate)
                {
                    return text.ToString();
                }
            }
        }

        /// <summary>
        /// Both this and OutputStringThreadSafe append under the lock from any thread. In Visual
        /// Studio, OutputString is meant for the UI thread only.
        /// </summary>
        public int OutputString(string pszOutputString)
        {
            lock (gate)
            {
                text.Append(pszOutputString);
            }
            return VSConstants.S_OK;
        }

        public int OutputStringThreadSafe(string pszOutputString) => OutputString(pszOutputString);

        /// <summary>
        /// Activate and Hide only flip Activated; no window is shown or brought to the front as in
        /// Visual Studio.
        /// </summary>
        public int Activate()
        {
            Activated = true;
            return VSConstants.S_OK;
        }

        public int Hide()
        {
            Activated = false;
            return VSConstants.S_OK;
        }

        public int Clear()
        {
            lock (gate)
            {
                text.Clear();
            }
            return VSConstants.S_OK;
        }

        public int GetName(ref string pbstrPaneName)
        {
            pbstrPaneName = Name;
            return VSConstants.S_OK;
        }

        public int SetName(string pszPaneName)
        {
            Name = pszPaneName;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// This does nothing, and the task item methods below return E_NOTIMPL, so nothing written
        /// to a pane reaches the Error List. In Visual Studio these add task items from the pane.
        /// </summary>
        public int FlushToTaskList() => VSConstants.S_OK;

        #region Not used by the package
        public int OutputTaskItemString(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText) { return VSConstants.E_NOTIMPL; }
        public int OutputTaskItemStringEx(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText, string pszLookupKwd) { return VSConstants.E_NOTIMPL; }
        #endregion
    }

    /// <summary>One line of the Error List: its text and category as the task provider gives them.</summary>
    public sealed class ErrorListItem
    {
        /// <summary>"Error", "Warning" or "Message" for error items; the task category otherwise.</summary>
        public string Category { get; set; }
        public string Text { get; set; }
        public string Document { get; set; }
        public int Line { get; set; }
        public string Project { get; set; }

        public override string ToString()
        {
            string where = string.IsNullOrEmpty(Document) ? string.Empty : string.Format(" [{0}:{1}]", Document, Line + 1);
            string project = string.IsNullOrEmpty(Project) ? string.Empty : " (" + Project + ")";
            return Category + ": " + Text + project + where;
        }
    }

    /// <summary>SVsTaskList: keeps the registered task providers, whose tasks make the Error List.</summary>
    [ComVisible(true)]
    public sealed class TaskListStandIn : IVsTaskList
    {
        private readonly Dictionary<uint, IVsTaskProvider> providers = new Dictionary<uint, IVsTaskProvider>();
        private uint nextCookie = 1;

        public int RefreshCount { get; private set; }

        public int RegisterTaskProvider(IVsTaskProvider pProvider, out uint pdwProviderCookie)
        {
            pdwProviderCookie = nextCookie++;
            providers[pdwProviderCookie] = pProvider;
            return VSConstants.S_OK;
        }

        public int UnregisterTaskProvider(uint dwProviderCookie)
        {
            return providers.Remove(dwProviderCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        /// <summary>
        /// This only counts the call. EnumTaskItems and ReadItems read the providers' tasks afresh
        /// each time, whereas Visual Studio re-reads a provider's tasks when this is called.
        /// </summary>
        public int RefreshTasks(uint dwProviderCookie)
        {
            RefreshCount++;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Ignored here, whereas Visual Studio re-queries the provider's information, such as its
        /// name and image list.
        /// </summary>
        public int UpdateProviderInfo(uint dwProviderCookie) => VSConstants.S_OK;

        public int EnumTaskItems(out IVsEnumTaskItems ppenum)
        {
            var all = new List<IVsTaskItem>();
            foreach (IVsTaskProvider provider in providers.Values.ToList())
            {
                all.AddRange(Items(provider));
            }
            ppenum = new EnumTaskItemsStandIn(all);
            return VSConstants.S_OK;
        }

        private static IEnumerable<IVsTaskItem> Items(IVsTaskProvider provider)
        {
            if (provider.EnumTaskItems(out IVsEnumTaskItems items) != VSConstants.S_OK || items == null)
            {
                yield break;
            }
            var one = new IVsTaskItem[1];
            var fetched = new uint[1];
            while (items.Next(1, one, fetched) == VSConstants.S_OK && fetched[0] == 1)
            {
                yield return one[0];
            }
        }

        /// <summary>The Error List as a user reads it: every task of every provider.</summary>
        public List<ErrorListItem> ReadItems()
        {
            var result = new List<ErrorListItem>();
            foreach (IVsTaskProvider provider in providers.Values.ToList())
            {
                foreach (IVsTaskItem item in Items(provider))
                {
                    var line = new ErrorListItem();
                    item.get_Text(out string text);
                    line.Text = text;
                    var category = new VSTASKCATEGORY[1];
                    item.Category(category);
                    line.Category = category[0].ToString();
                    if (item is IVsErrorItem errorItem && errorItem.GetCategory(out uint errorCategory) == VSConstants.S_OK)
                    {
                        switch ((__VSERRORCATEGORY)errorCategory)
                        {
                            case __VSERRORCATEGORY.EC_ERROR: line.Category = "Error"; break;
                            case __VSERRORCATEGORY.EC_WARNING: line.Category = "Warning"; break;
                            case __VSERRORCATEGORY.EC_MESSAGE: line.Category = "Message"; break;
                        }
                        if (errorItem.GetHierarchy(out IVsHierarchy hierarchy) == VSConstants.S_OK && hierarchy is HierarchyStandIn h)
                        {
                            line.Project = h.Project.Name;
                        }
                    }
                    if (item.Document(out string document) == VSConstants.S_OK)
                    {
                        line.Document = document;
                    }
                    if (item.Line(out int lineNumber) == VSConstants.S_OK)
                    {
                        line.Line = lineNumber;
                    }
                    result.Add(line);
                }
            }
            return result;
        }

        #region Not used by the package
        /// <summary>
        /// AutoFilter and AutoFilter2 report success but filter nothing. DumpOutput and custom
        /// categories are not implemented.
        /// </summary>
        public int AutoFilter(VSTASKCATEGORY cat) { return VSConstants.S_OK; }
        public int SetSilentOutputMode(int fSilent) { return VSConstants.S_OK; }
        public int DumpOutput(uint dwReserved, VSTASKCATEGORY cat, IStream pstmOutput, out int pfOutputWritten) { pfOutputWritten = default; return VSConstants.E_NOTIMPL; }
        public int RegisterCustomCategory(ref Guid guidCat, uint dwSortOrder, VSTASKCATEGORY[] pCat) { return VSConstants.E_NOTIMPL; }
        public int UnregisterCustomCategory(VSTASKCATEGORY catAssigned) { return VSConstants.E_NOTIMPL; }
        public int AutoFilter2(ref Guid guidCustomView) { return VSConstants.S_OK; }
        #endregion
    }

    [ComVisible(true)]
    public sealed class EnumTaskItemsStandIn : IVsEnumTaskItems
    {
        private readonly List<IVsTaskItem> items;
        private int position;

        internal EnumTaskItemsStandIn(List<IVsTaskItem> items)
        {
            this.items = items;
        }

        public int Next(uint celt, IVsTaskItem[] rgelt, uint[] pceltFetched)
        {
            uint fetched = 0;
            while (fetched < celt && position < items.Count)
            {
                rgelt[fetched++] = items[position++];
            }
            if (pceltFetched != null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = fetched;
            }
            return fetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        /// <summary>
        /// Returns S_OK even when fewer than celt items were left to skip, where the COM enumerator
        /// convention returns S_FALSE.
        /// </summary>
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

        public int Clone(out IVsEnumTaskItems ppenum)
        {
            ppenum = new EnumTaskItemsStandIn(items) { position = position };
            return VSConstants.S_OK;
        }
    }

    /// <summary>SVsActivityLog: keeps the entries (Shell.14.0's Package needs it to be sited).</summary>
    [ComVisible(true)]
    public sealed class ActivityLogStandIn : IVsActivityLog
    {
        public List<string> Entries { get; } = new List<string>();

        /// <summary>
        /// Entries are kept in memory, one formatted line each, rather than written to Visual
        /// Studio's activity log file.
        /// </summary>
        private int Log(uint actType, string source, string description)
        {
            lock (Entries)
            {
                Entries.Add(string.Format("{0} {1}: {2}", (__ACTIVITYLOG_ENTRYTYPE)actType, source, description));
            }
            return VSConstants.S_OK;
        }

        public int LogEntry(uint actType, string pszSource, string pszDescription) => Log(actType, pszSource, pszDescription);
        public int LogEntryGuid(uint actType, string pszSource, string pszDescription, Guid guid) => Log(actType, pszSource, pszDescription + " " + guid.ToString("B"));
        public int LogEntryHr(uint actType, string pszSource, string pszDescription, int hr) => Log(actType, pszSource, pszDescription + " hr=0x" + hr.ToString("X8"));
        public int LogEntryGuidHr(uint actType, string pszSource, string pszDescription, Guid guid, int hr) => Log(actType, pszSource, pszDescription + " " + guid.ToString("B") + " hr=0x" + hr.ToString("X8"));
        public int LogEntryPath(uint actType, string pszSource, string pszDescription, string pszPath) => Log(actType, pszSource, pszDescription + " " + pszPath);
        public int LogEntryGuidPath(uint actType, string pszSource, string pszDescription, Guid guid, string pszPath) => Log(actType, pszSource, pszDescription + " " + guid.ToString("B") + " " + pszPath);
        public int LogEntryHrPath(uint actType, string pszSource, string pszDescription, int hr, string pszPath) => Log(actType, pszSource, pszDescription + " hr=0x" + hr.ToString("X8") + " " + pszPath);
        public int LogEntryGuidHrPath(uint actType, string pszSource, string pszDescription, Guid guid, int hr, string pszPath) => Log(actType, pszSource, pszDescription + " " + guid.ToString("B") + " hr=0x" + hr.ToString("X8") + " " + pszPath);
    }
}
