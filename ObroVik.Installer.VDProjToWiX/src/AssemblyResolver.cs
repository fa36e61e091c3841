using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Looks assemblies up in the global assembly cache through the fusion.dll API. Where
    /// fusion.dll is absent the calls throw DllNotFoundException.
    /// </summary>
    internal static class AssemblyResolver
    {
        private const int S_OK = 0;

        private const int PathBufferLength = 1024;

        /// <summary>
        /// Returns the file paths of every assembly in the global assembly cache whose name matches
        /// the given name (a simple name or a display name), in the cache's enumeration order.
        /// </summary>
        public static string[] FindGlobalAssembly(string name)
        {
            List<string> paths = new List<string>();
            IAssemblyName nameFilter;
            Marshal.ThrowExceptionForHR(CreateAssemblyNameObject(out nameFilter, name, (int)CreateAssemblyNameObjectFlags.CANOF_PARSE_DISPLAY_NAME, IntPtr.Zero));
            IAssemblyEnum assemblyEnum;
            Marshal.ThrowExceptionForHR(CreateAssemblyEnum(out assemblyEnum, IntPtr.Zero, nameFilter, (int)AssemblyCacheFlags.GAC, IntPtr.Zero));
            if (assemblyEnum == null)
            {
                // No assembly matches the name.
                return paths.ToArray();
            }
            IAssemblyCache cache;
            Marshal.ThrowExceptionForHR(CreateAssemblyCache(out cache, 0));

            IAssemblyName assemblyName;
            while (assemblyEnum.GetNextAssembly(IntPtr.Zero, out assemblyName, 0) == S_OK && assemblyName != null)
            {
                int length = PathBufferLength;
                StringBuilder displayName = new StringBuilder(length);
                if (assemblyName.GetDisplayName(displayName, ref length, (int)AssemblyNameDisplayFlags.ALL) == S_OK)
                {
                    AssemblyInfo info = new AssemblyInfo();
                    info.cbAssemblyInfo = (uint)Marshal.SizeOf(typeof(AssemblyInfo));
                    info.cchBuf = PathBufferLength;
                    info.pszCurrentAssemblyPathBuf = new string('\0', PathBufferLength);
                    if (cache.QueryAssemblyInfo(0, displayName.ToString(), ref info) == S_OK && !string.IsNullOrEmpty(info.pszCurrentAssemblyPathBuf))
                    {
                        paths.Add(info.pszCurrentAssemblyPathBuf);
                    }
                }
                Marshal.ReleaseComObject(assemblyName);
            }
            Marshal.ReleaseComObject(assemblyEnum);
            Marshal.ReleaseComObject(cache);
            return paths.ToArray();
        }

        [DllImport("fusion.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateAssemblyNameObject(out IAssemblyName assemblyName, string displayName, int flags, IntPtr reserved);

        [DllImport("fusion.dll")]
        private static extern int CreateAssemblyEnum(out IAssemblyEnum assemblyEnum, IntPtr reserved, IAssemblyName nameFilter, int flags, IntPtr reserved2);

        [DllImport("fusion.dll")]
        private static extern int CreateAssemblyCache(out IAssemblyCache assemblyCache, int reserved);
    }

    /// <summary>
    /// FUSION_INSTALL_REFERENCE as a class, so that IAssemblyCache can take null for it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class InstallReference
    {
        public uint cbSize;

        public uint dwFlags;

        public Guid guidScheme;

        public string szIdentifier;

        public string szNonCannonicalData;
    }

    /// <summary>
    /// ASSEMBLY_INFO, which IAssemblyCache.QueryAssemblyInfo fills. The caller sets cchBuf and
    /// gives pszCurrentAssemblyPathBuf a string of that many characters to receive the path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct AssemblyInfo
    {
        public uint cbAssemblyInfo;

        public uint dwAssemblyFlags;

        public ulong uliAssemblySizeInKB;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszCurrentAssemblyPathBuf;

        public uint cchBuf;
    }
}
