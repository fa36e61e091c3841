/*
 * Subscribes to the solution's event stream and, when a project is removed or renamed, rewrites
 * the project references held in every WiX project file of the solution. Init must run before any
 * event arrives, since the IVsSolution it stores is used by every handler path, and Dispose undoes
 * the subscription. An event resolves the project's full path and guid, enumerates the .wixproj
 * files through DTE, loads each as whitespace-preserving XML, edits the matching ProjectReference
 * elements, and saves only files that changed, keeping their encoding and newline style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Listens to the solution's events and keeps the project references that the converter wrote
    /// into the WiX projects (ProjectReference items marked ImportedFromVDProj) up to date:
    /// when a referenced project is renamed, the reference's Include points at the project's new
    /// file; when it is removed from the solution, the reference is removed.
    /// A reference is matched by its Project guid, or by its Include path.
    /// The reference's Name stays: the WiX sources use it in $(var.Name.*) and in their ids.
    /// </summary>
    internal sealed class SolutionListenerForProjectReferenceUpdate : IVsSolutionEvents, IVsSolutionEvents4, IDisposable
    {
        /// <summary>
        /// Used only to obtain the DTE service when enumerating WiX projects.
        /// </summary>
        private readonly VDProjToWiXPackage package;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Null until Init; events only arrive after AdviseSolutionEvents succeeds, so handlers can
        /// use it without a null check.
        /// </summary>
        private IVsSolution solution = null;
        /// <summary>
        /// Zero means not advised; Dispose relies on this.
        /// </summary>
        private uint eventsCookie = 0;

        public SolutionListenerForProjectReferenceUpdate(VDProjToWiXPackage package, IServiceProvider serviceProvider)
        {
            this.package = package;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Starts listening to the solution's events.
        /// </summary>
        public void Init()
        {
            solution = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;
            if (solution != null)
            {
                // A failing HRESULT becomes an exception; the cookie is kept for
                // UnadviseSolutionEvents in Dispose.
                ErrorHandler.ThrowOnFailure(solution.AdviseSolutionEvents(this, out eventsCookie));
            }
        }

        /// <summary>
        /// Stops listening to the solution's events.
        /// </summary>
        public void Dispose()
        {
            // Does nothing before Init or when no solution service was found; resetting the cookie
            // makes a second Dispose a no-op.
            if ((solution != null) && (eventsCookie != 0))
            {
                solution.UnadviseSolutionEvents(eventsCookie);
                eventsCookie = 0;
            }
        }

        #region IVsSolutionEvents Members

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A project that is removed from the solution (not one closed with it) loses its
        /// references in the WiX projects.
        /// </summary>
        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            // Closing the whole solution also closes its projects with fRemoved 0, so those
            // references are left alone.
            if (fRemoved != 0)
            {
                UpdateReferences(pHierarchy, true);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsSolutionEvents4 Members

        /// <summary>
        /// A renamed project's references in the WiX projects point at its new file.
        /// </summary>
        public int OnAfterRenameProject(IVsHierarchy pHierarchy)
        {
            // After a rename the hierarchy reports the new path, so old references are found by
            // their Project guid; a reference without a guid matches only if its Include already
            // points at the new file.
            UpdateReferences(pHierarchy, false);
            return VSConstants.S_OK;
        }

        public int OnQueryChangeProjectParent(IVsHierarchy pHierarchy, IVsHierarchy pNewParentHier, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterChangeProjectParent(IVsHierarchy pHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterAsynchOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK;
        }

        #endregion

        private void UpdateReferences(IVsHierarchy hierarchy, bool removed)
        {
            try
            {
                string projectPath = GetProjectPath(hierarchy);
                // An empty path means the solution could not name the project, and nothing is
                // changed.
                if (string.IsNullOrEmpty(projectPath))
                {
                    return;
                }
                Guid projectGuid;
                // When the solution has no guid for the project, it is read from the project file;
                // if that fails to parse, projectGuid stays Guid.Empty and references are matched
                // by path only.
                if ((solution.GetGuidOfProject(hierarchy, out projectGuid) != VSConstants.S_OK) || (projectGuid == Guid.Empty))
                {
                    bool webProject;
                    Guid.TryParse(VDProjToWiXPackage.GetProjectGuid(projectPath, out webProject), out projectGuid);
                }
                foreach (string wixProjectPath in GetWiXProjectFiles())
                {
                    // The event's own project is skipped when it is itself a WiX project.
                    if (!wixProjectPath.Equals(projectPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        UpdateWiXProject(wixProjectPath, projectPath, projectGuid, removed);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported, not rethrown, so the handler still returns S_OK; an
                // exception in one WiX project stops the remaining ones.
                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(ex));
            }
        }

        private void UpdateWiXProject(string wixProjectPath, string projectPath, Guid projectGuid, bool removed)
        {
            string text;
            Encoding encoding;
            // The raw bytes are kept so the first byte can be checked for a UTF-8 byte order mark
            // after the reader has detected the encoding.
            byte[] bytes = File.ReadAllBytes(wixProjectPath);
            using (StreamReader reader = new StreamReader(new MemoryStream(bytes), true))
            {
                text = reader.ReadToEnd();
                // CurrentEncoding reflects the detected encoding only after the reader has read,
                // hence after ReadToEnd.
                encoding = reader.CurrentEncoding;
            }
            if ((encoding is UTF8Encoding) && ((bytes.Length == 0) || (bytes[0] != 0xEF)))
            {
                // a file without a byte order mark is saved without one
                encoding = new UTF8Encoding(false);
            }
            XmlDocument doc = new XmlDocument();
            // Keeps indentation so the saved file differs only where edited; the whitespace-node
            // removals below depend on these nodes existing.
            doc.PreserveWhitespace = true;
            // External references such as DTDs are not resolved while loading.
            doc.XmlResolver = null;
            doc.LoadXml(text);
            string wixProjectDir = Path.GetDirectoryName(wixProjectPath);
            bool changed = false;
            // Matches are collected first because removing elements while iterating the live node
            // list would disturb the enumeration.
            List<XmlElement> references = new List<XmlElement>();
            foreach (XmlNode node in doc.GetElementsByTagName("ProjectReference"))
            {
                XmlElement reference = node as XmlElement;
                if ((reference != null) && IsReferenceTo(reference, wixProjectDir, projectPath, projectGuid))
                {
                    references.Add(reference);
                }
            }
            foreach (XmlElement reference in references)
            {
                string name = GetChildText(reference, "Name");
                if (removed)
                {
                    XmlNode itemGroup = reference.ParentNode;
                    // Drops the indentation before the element so no blank line remains.
                    if ((reference.PreviousSibling != null) && (reference.PreviousSibling.NodeType == XmlNodeType.Whitespace))
                    {
                        itemGroup.RemoveChild(reference.PreviousSibling);
                    }
                    itemGroup.RemoveChild(reference);
                    // An ItemGroup left with no element children, whitespace only, is removed
                    // along with its own indentation.
                    if ((itemGroup.SelectSingleNode("*") == null) && (itemGroup.ParentNode != null))
                    {
                        if ((itemGroup.PreviousSibling != null) && (itemGroup.PreviousSibling.NodeType == XmlNodeType.Whitespace))
                        {
                            itemGroup.ParentNode.RemoveChild(itemGroup.PreviousSibling);
                        }
                        itemGroup.ParentNode.RemoveChild(itemGroup);
                    }
                    changed = true;
                    OutputWindowHelper.WriteLine(string.Format("The reference to the '{0}' project was removed from {1}.", name, wixProjectPath));
                }
                else
                {
                    // Example: WiX folder C:\S\Setup and project C:\S\App\App.csproj give
                    // ..\App\App.csproj.
                    string include = MakeRelativePath(wixProjectDir, projectPath);
                    // Keeps backslashes when the existing Include already uses them, whatever this
                    // system's separator is.
                    if (reference.GetAttribute("Include").IndexOf('\\') >= 0)
                    {
                        include = include.Replace(Path.DirectorySeparatorChar, '\\');
                    }
                    // Ordinal comparison, so a change of letter case alone also rewrites the
                    // attribute.
                    if (!include.Equals(reference.GetAttribute("Include")))
                    {
                        reference.SetAttribute("Include", include);
                        changed = true;
                        OutputWindowHelper.WriteLine(string.Format("The reference to the '{0}' project was updated in {1}: {2}.", name, wixProjectPath, include));
                    }
                }
            }
            // Files with no match or already current Includes are not rewritten at all.
            if (changed)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = encoding;
                // One CRLF anywhere in the original makes every newline CRLF; Replace converts all
                // newlines the writer emits to this choice.
                settings.NewLineChars = text.Contains("\r\n") ? "\r\n" : "\n";
                settings.NewLineHandling = NewLineHandling.Replace;
                using (XmlWriter writer = XmlWriter.Create(wixProjectPath, settings))
                {
                    doc.Save(writer);
                }
            }
        }

        /// <summary>
        /// True for a ProjectReference that the converter wrote (ImportedFromVDProj) and that
        /// names the project by its guid or by its path.
        /// </summary>
        private static bool IsReferenceTo(XmlElement reference, string wixProjectDir, string projectPath, Guid projectGuid)
        {
            // References without this child, or with any other value, are never touched.
            if (!GetChildText(reference, "ImportedFromVDProj").Equals("True", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            Guid referenceGuid;
            // When both sides have a guid, the guid alone decides, even if Include differs; the
            // path is compared only when either guid is missing or unparseable.
            if ((projectGuid != Guid.Empty) && Guid.TryParse(GetChildText(reference, "Project"), out referenceGuid))
            {
                return referenceGuid == projectGuid;
            }
            string include = reference.GetAttribute("Include");
            // Include is resolved against the WiX project's folder and compared as a full path,
            // ignoring case.
            return !string.IsNullOrEmpty(include)
                && Path.GetFullPath(Path.Combine(wixProjectDir, NormalizePath(include))).Equals(projectPath, StringComparison.InvariantCultureIgnoreCase);
        }

        private static string GetChildText(XmlElement element, string name)
        {
            // Looks up the first child with this local name in the reference's own namespace, so
            // project files using the MSBuild namespace still match.
            XmlElement child = element[name, element.NamespaceURI];
            return (child == null) ? string.Empty : child.InnerText.Trim();
        }

        /// <summary>
        /// The full path of the project's file, from its unique name in the solution.
        /// </summary>
        private string GetProjectPath(IVsHierarchy hierarchy)
        {
            string uniqueName;
            if ((solution.GetUniqueNameOfProject(hierarchy, out uniqueName) != VSConstants.S_OK) || string.IsNullOrEmpty(uniqueName))
            {
                return string.Empty;
            }
            // The unique name is normally relative to the solution folder.
            string path = NormalizePath(uniqueName);
            if (!Path.IsPathRooted(path))
            {
                string solutionDir, solutionFile, userOptsFile;
                // Only the solution folder is used; the returned HRESULT is not checked.
                solution.GetSolutionInfo(out solutionDir, out solutionFile, out userOptsFile);
                path = Path.Combine(NormalizePath(solutionDir), path);
            }
            // GetFullPath collapses ".." segments so the result compares equal to resolved Include
            // paths.
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The project files of the solution's WiX projects, solution folders included.
        /// </summary>
        private List<string> GetWiXProjectFiles()
        {
            List<string> result = new List<string>();
            _DTE dte = package.GetServiceObject(typeof(SDTE)) as _DTE;
            if ((dte != null) && (dte.Solution != null))
            {
                string solutionDir = Path.GetDirectoryName(NormalizePath(dte.Solution.FullName));
                // DTE collections are indexed from 1.
                for (int i = 1; i <= dte.Solution.Projects.Count; i++)
                {
                    CollectWiXProjectFiles(dte.Solution.Projects.Item(i), solutionDir, result);
                }
            }
            return result;
        }

        private static void CollectWiXProjectFiles(Project project, string solutionDir, List<string> result)
        {
            if (project == null)
            {
                return;
            }
            // Solution folders are walked through their items' SubProject; items that are not
            // projects give null and return at the check above.
            if (project.Kind.Equals(WiXConsts.SolutionFolderKind, StringComparison.InvariantCultureIgnoreCase))
            {
                for (int i = 1; i <= project.ProjectItems.Count; i++)
                {
                    CollectWiXProjectFiles(project.ProjectItems.Item(i).SubProject, solutionDir, result);
                }
                return;
            }
            string path = string.Empty;
            // If FullName throws, path stays empty, File.Exists fails, and UniqueName is tried
            // instead.
            try
            {
                path = NormalizePath(project.FullName);
            }
            catch (Exception)
            {
            }
            if (!File.Exists(path))
            {
                path = NormalizePath(project.UniqueName);
                if (!Path.IsPathRooted(path))
                {
                    path = Path.GetFullPath(Path.Combine(solutionDir, path));
                }
            }
            // Only existing files with a .wixproj extension are collected.
            if (Path.GetExtension(path).Equals(".wixproj", StringComparison.InvariantCultureIgnoreCase) && File.Exists(path))
            {
                result.Add(path);
            }
        }

        private static string MakeRelativePath(string fromDir, string toPath)
        {
            // The trailing separator makes the Uri a directory; without it the last folder would
            // be treated as a file and left out of the relative path.
            Uri fromUri = new Uri(fromDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            Uri toUri = new Uri(toPath);
            Uri relativeUri = fromUri.MakeRelativeUri(toUri);
            // An absolute result, for example when the paths are on different drives, means no
            // relative form exists, so the full path is used.
            if (relativeUri.IsAbsoluteUri)
            {
                return toPath;
            }
            // MakeRelativeUri escapes characters such as spaces to %20; unescaping restores them.
            return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Paths in the solution and the project files use '\'; this system may not.
        /// </summary>
        private static string NormalizePath(string path)
        {
            // Null becomes an empty string, so callers never see null.
            return (path ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
