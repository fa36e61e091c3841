using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Reports the converter's errors and warnings in the Visual Studio Error List, each one
    /// attached to the setup project being converted (ActiveUniqueProjectName).
    /// </summary>
    internal static class DTEHelperObject
    {
        /// <summary>
        /// The unique name of the setup project being converted; empty when none is active.
        /// </summary>
        public static string ActiveUniqueProjectName = string.Empty;

        /// <summary>
        /// Whether the package has an Error List provider and the environment serves the Error List.
        /// </summary>
        public static bool IsErrorToolWindowAvailable
        {
            get
            {
                ErrorList errorList = GetErrorList();
                return (errorList != null) && errorList.IsAvailable;
            }
        }

        /// <summary>
        /// Adds an error to the Error List.
        /// </summary>
        public static void ReportError(string text)
        {
            Report(text, TaskErrorCategory.Error);
        }

        /// <summary>
        /// Adds a warning to the Error List.
        /// </summary>
        public static void ReportWarning(string text)
        {
            Report(text, TaskErrorCategory.Warning);
        }

        private static void Report(string text, TaskErrorCategory category)
        {
            ErrorList errorList = GetErrorList();
            if (errorList == null)
            {
                // No Error List yet: the message still reaches the Output window.
                OutputWindowHelper.WriteLine((category == TaskErrorCategory.Error ? "Error: " : "Warning: ") + text);
                return;
            }
            ErrorTask task = new ErrorTask();
            task.Category = TaskCategory.BuildCompile;
            task.ErrorCategory = category;
            task.Text = text;
            task.HierarchyItem = GetActiveProjectHierarchy();
            errorList.Tasks.Add(task);
        }

        private static ErrorList GetErrorList()
        {
            VDProjToWiXPackage package = VDProjToWiXPackage.CurrentInstance;
            return (package != null) ? package.PackageErrorList : null;
        }

        private static IVsHierarchy GetActiveProjectHierarchy()
        {
            if (string.IsNullOrEmpty(ActiveUniqueProjectName))
            {
                return null;
            }
            try
            {
                IVsSolution solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
                IVsHierarchy hierarchy = null;
                if ((solution != null) && (solution.GetProjectOfUniqueName(ActiveUniqueProjectName, out hierarchy) == VSConstants.S_OK))
                {
                    return hierarchy;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
