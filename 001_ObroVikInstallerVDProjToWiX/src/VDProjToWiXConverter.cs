using System;
using System.Collections;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        private VSDialogs _installDialogs;
        private VSDialogs _adminDialogs;
        private bool _isDisposed = false;
        private int _dteMajorVersion;

        private bool supportManagedCustomActions = false;
        private SortedList _solutionProjects = null;
        private XmlDocument xmlContent;
        private WixFiles wsxContent;
        private bool isWebType = false;
        private bool hasWebFolders = false;
        private bool removePreviousVersions = false;
        private XmlElement targetDirElement = null;
        private bool hasSystemFolders = false;
        private int configCounter = 0;
        private static string searchText = String.Empty;
    }
}
