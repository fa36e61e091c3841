using System;
using System.Runtime.InteropServices;
using System.Text;
using WindowsInstaller;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// The Windows Installer functions (msi.dll) that read a merge module's ModuleSignature table.
    /// Each returns a Win32 error code, Constants.ERROR_SUCCESS on success. Where msi.dll is absent
    /// the calls throw DllNotFoundException.
    /// </summary>
    internal static class MsiInterop
    {
        /// <summary>
        /// Opens the database at the given path; the persist mode is one of the predefined values,
        /// which msi.dll takes in place of a string pointer.
        /// </summary>
        public static uint MsiOpenDatabase(string databasePath, MsiDbPersistMode persist, out IntPtr database)
        {
            return MsiOpenDatabaseNative(databasePath, new IntPtr((int)persist), out database);
        }

        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabase", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabaseNative(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll")]
        public static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll")]
        public static extern uint MsiViewFetch(IntPtr view, ref IntPtr record);

        /// <summary>
        /// Copies field 'field' of the record into 'value'; 'length' holds the buffer size in
        /// characters on entry and the length of the text on return.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint length);

        /// <summary>
        /// Releases a database, view or record handle.
        /// </summary>
        [DllImport("msi.dll")]
        public static extern uint MsiCloseHandle(IntPtr handle);
    }

    /// <summary>
    /// Win32 error codes the msi.dll calls return.
    /// </summary>
    internal static class Constants
    {
        public const uint ERROR_SUCCESS = 0;
    }
}
