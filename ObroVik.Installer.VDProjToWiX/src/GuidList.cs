using System;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// GUIDs of the package's command set; the "Convert to WiX" command is id 256 in this set.
    /// </summary>
    internal static class GuidList
    {
        public static readonly Guid guidVDProjToWiXPackageCmdSet = new Guid("cdb049e8-df77-4dca-a97f-120c47320b82");
    }
}
