using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// The package's provider of Error List entries.
    /// </summary>
    internal class ErrorList : ErrorListProvider
    {
        public ErrorList(IServiceProvider provider)
            : base(provider)
        {
        }

        /// <summary>
        /// The errors and warnings reported so far.
        /// </summary>
        public TaskCollection ErrorTaskList
        {
            get
            {
                return Tasks;
            }
        }

        /// <summary>
        /// Whether the environment serves the Error List that shows these entries.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return (GetService(typeof(SVsErrorList)) != null) || (GetService(typeof(SVsTaskList)) != null);
            }
        }

        /// <summary>
        /// Removes every entry of this provider from the Error List.
        /// </summary>
        public void RemoveAllTasks()
        {
            Tasks.Clear();
        }
    }

    /// <summary>
    /// Gives the common helpers the Error List provider the package creates in InitPackage.
    /// </summary>
    public sealed partial class VDProjToWiXPackage
    {
        internal ErrorList PackageErrorList
        {
            get
            {
                return errorListProvider;
            }
        }
    }
}
