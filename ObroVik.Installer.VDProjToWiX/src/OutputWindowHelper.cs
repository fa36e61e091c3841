using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Writes the converter's messages into its own pane of the Visual Studio Output window and,
    /// when logging to a file is switched on, into the log file as well.
    /// WriteLine starts a new line; Write continues the current one, so "Searching...found." reads
    /// as one line.
    /// </summary>
    internal static class OutputWindowHelper
    {
        private const string PaneTitle = "VDProj to WiX Converter";
        private static Guid paneGuid = new Guid("5d1c2b7e-8a4f-4c39-9e61-2f0b7a93c4d8");
        private static bool paneLineOpen = false;
        private static bool logLineOpen = false;

        /// <summary>
        /// Greater than 0 when logging is switched on (the EnableLog setting).
        /// </summary>
        public static int EnableLog = 0;

        /// <summary>
        /// Greater than 0 when the log also goes to LogFileLocation (the WriteLogToFile setting).
        /// </summary>
        public static int WriteLogToFile = 0;

        /// <summary>
        /// The full path of the log file.
        /// </summary>
        public static string LogFileLocation = string.Empty;

        /// <summary>
        /// Returns the default log file path: VDProjToWiX.log in the user's temporary folder.
        /// </summary>
        public static string GetLogFilePath()
        {
            return Path.Combine(Path.GetTempPath(), "VDProjToWiX.log");
        }

        /// <summary>
        /// Writes the text on a new line.
        /// </summary>
        public static void WriteLine(string text)
        {
            OutputToPane((paneLineOpen ? Environment.NewLine : string.Empty) + text);
            paneLineOpen = true;
            OutputToLog((logLineOpen ? Environment.NewLine : string.Empty) + text);
        }

        /// <summary>
        /// Appends the text to the current line.
        /// </summary>
        public static void Write(string text)
        {
            OutputToPane(text);
            paneLineOpen = true;
            OutputToLog(text);
        }

        /// <summary>
        /// Clears the converter's pane (the log file is kept).
        /// </summary>
        public static void Clear()
        {
            IVsOutputWindowPane pane = GetPane();
            if (pane != null)
            {
                pane.Clear();
            }
            paneLineOpen = false;
        }

        private static void OutputToPane(string text)
        {
            IVsOutputWindowPane pane = GetPane();
            if (pane != null)
            {
                pane.Activate();
                pane.OutputString(text);
            }
        }

        private static void OutputToLog(string text)
        {
            if ((EnableLog > 0) && (WriteLogToFile > 0) && !string.IsNullOrEmpty(LogFileLocation))
            {
                try
                {
                    File.AppendAllText(LogFileLocation, text);
                    logLineOpen = true;
                }
                catch (Exception)
                {
                }
            }
        }

        private static IVsOutputWindowPane GetPane()
        {
            IVsOutputWindowPane pane = null;
            try
            {
                IVsOutputWindow outputWindow = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
                if (outputWindow == null)
                {
                    return null;
                }
                if ((outputWindow.GetPane(ref paneGuid, out pane) != VSConstants.S_OK) || (pane == null))
                {
                    pane = null;
                    if (outputWindow.CreatePane(ref paneGuid, PaneTitle, 1, 1) == VSConstants.S_OK)
                    {
                        outputWindow.GetPane(ref paneGuid, out pane);
                    }
                }
            }
            catch (Exception)
            {
                // No Output window (the package is not sited): the message goes to the log only.
                pane = null;
            }
            return pane;
        }
    }
}
