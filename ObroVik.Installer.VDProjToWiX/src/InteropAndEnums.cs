/*
 * Declares the interop surface and constant sets the converter works with. The COM interfaces
 * cover the global assembly cache: IAssemblyCache reads and changes it, IAssemblyEnum walks it,
 * and IAssemblyName reads an assembly's identity. The enumerators are
 * pull-style: each call hands back the next item, which then reports its name, version or path.
 * Most cache methods use PreserveSig, so failures come back as HRESULT ints rather than
 * exceptions. The remaining enums mirror Windows Installer bit values and the converter's own
 * option, button and output-group choices, so their numbers matter more than their names.
 */
namespace ObroVik.Installer.VDProjToWiX {
    /// <summary>
    /// Members are reached through the COM vtable in declaration order, so the two Reserved members
    /// hold real slots; removing or reordering any member would send later calls to the wrong
    /// native function.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.GuidAttribute("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    internal interface IAssemblyCache {
        
        /// <summary>
        /// PreserveSig hands back the native HRESULT as the int result instead of throwing, with
        /// zero meaning success; the out disposition reports the uninstall outcome as an
        /// AssemblyCacheUninstallDisposition value.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int UninstallAssembly(
                    int flags, 
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string assemblyName, 
                    InstallReference refData, 
                    out AssemblyCacheUninstallDisposition disposition);
        
        /// <summary>
        /// assemblyInfo is passed by ref, so it is marshaled both ways: the caller's values go in
        /// and the filled result comes back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int QueryAssemblyInfo(
                    int flags, 
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string assemblyName, 
                    ref AssemblyInfo assemblyInfo);
        
        /// <summary>
        /// Occupies a native slot so the members after it keep their vtable positions.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Reserved(
                    int flags, 
                    System.IntPtr pvReserved, 
                    out object ppAsmItem, 
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string assemblyName);
        
        /// <summary>
        /// Second Reserved with a different parameter list, which C# allows under the same name; it
        /// also holds one vtable slot.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Reserved(out object ppAsmScavenger);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int InstallAssembly(
                    int flags, 
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string assemblyFilePath, 
                    InstallReference refData);
    }

    /// <summary>
    /// Marked Flags, so GAC = 2 can be OR-ed with other bits in the int flags parameters.
    /// </summary>
    [System.Flags()]
    internal enum AssemblyCacheFlags {
        
        GAC = 2,
    }

    /// <summary>
    /// Values 0 to 6 correspond to the native disposition codes, so the numbers must not change.
    /// </summary>
    internal enum AssemblyCacheUninstallDisposition {
        
        Unknown = 0,
        
        Uninstalled = 1,
        
        StillInUse = 2,
        
        AlreadyUninstalled = 3,
        
        DeletePending = 4,
        
        HasInstallReference = 5,
        
        ReferenceNotFound = 6,
    }

    internal enum AssemblyCommitFlags {
        
        Default = 0,
        
        Force = 1,
    }

    /// <summary>
    /// Sequential Unicode layout mirrors the native structure field by field, and both strings
    /// marshal as pointers to UTF-16 text, so field order and types must stay as they are.
    /// </summary>
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct FUSION_INSTALL_REFERENCE {
        
        /// <summary>
        /// Byte size of this structure; Marshal.SizeOf on this type gives the value to store.
        /// </summary>
        public uint cbSize;
        
        public uint dwFlags;
        
        public System.Guid guidScheme;
        
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string szIdentifier;
        
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string szNonCannonicalData;
    }
    
    /// <summary>
    /// GetNextAssembly returns the next name through ppName and its status as the int result; Reset
    /// rewinds and Clone yields a second enumerator.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.GuidAttribute("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    internal interface IAssemblyEnum {
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetNextAssembly(
                    System.IntPtr pvReserved, 
                    out IAssemblyName ppName, 
                    int flags);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Reset();
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Clone(out IAssemblyEnum ppEnum);
    }
    
    /// <summary>
    /// Order matters here too: Reserved sits between GetDisplayName and GetName so the later
    /// methods land on their native slots.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.GuidAttribute("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    internal interface IAssemblyName {
        
        /// <summary>
        /// The property value travels as a raw pointer plus byte count, so the caller owns the
        /// memory behind pvProperty for the duration of the call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int SetProperty(
                    int PropertyId, 
                    System.IntPtr pvProperty, 
                    int cbProperty);
        
        /// <summary>
        /// pcbProperty is passed by ref so the native side can read the buffer size and write a
        /// byte count back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetProperty(
                    int PropertyId, 
                    System.IntPtr pvProperty, 
                    ref int pcbProperty);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Finalize();
        
        /// <summary>
        /// The StringBuilder is the output buffer and its capacity should cover pccDisplayName
        /// characters; displayFlags takes AssemblyNameDisplayFlags bits, such as ALL = 167.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetDisplayName(
                    System.Text.StringBuilder pDisplayName, 
                    ref int pccDisplayName, 
                    int displayFlags);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Reserved(
                    ref System.Guid guid, 
                    object o1, 
                    object o2, 
                    string string1, 
                    long llFlags, 
                    System.IntPtr pvReserved, 
                    int cbReserved, 
                    out System.IntPtr ppv);
        
        /// <summary>
        /// Same buffer pattern as GetDisplayName, but with the count first and the buffer second,
        /// matching the native parameter order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetName(
                    ref int pccBuffer, 
                    System.Text.StringBuilder pwzName);
        
        /// <summary>
        /// One 64-bit version number is ((long)versionHi &lt;&lt; 32) | (uint)versionLow.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetVersion(
                    out int versionHi, 
                    out int versionLow);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int IsEqual(IAssemblyName pAsmName, int cmpFlags);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Clone(out IAssemblyName pAsmName);
    }
    
    /// <summary>
    /// ALL = 167 is 1 + 2 + 4 + 32 + 128, every bit listed here, so adding a member means updating
    /// ALL by hand.
    /// </summary>
    [System.Flags()]
    internal enum AssemblyNameDisplayFlags {
        
        VERSION = 1,
        
        CULTURE = 2,
        
        PUBLIC_KEY_TOKEN = 4,
        
        PROCESSORARCHITECTURE = 32,
        
        RETARGETABLE = 128,

        ALL = 167,
    }

    /// <summary>
    /// Not marked Flags, though PARSE_DISPLAY_NAME = 1 and SET_DEFAULT_VALUES = 2 are distinct bits
    /// that OR to 3.
    /// </summary>
    internal enum CreateAssemblyNameObjectFlags {

        CANOF_DEFAULT = 0,
        CANOF_PARSE_DISPLAY_NAME = 1,
        CANOF_SET_DEFAULT_VALUES = 2,
    }
    
    /// <summary>
    /// The reference arrives as a raw IntPtr, so its fields are read by marshaling the pointed-to
    /// memory into a managed structure.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.GuidAttribute("582dac66-e678-449f-aba6-6faaec8a9394")]
    internal interface IInstallReferenceItem {
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetReference(out System.IntPtr pRefData, int flags, System.IntPtr pvReserced);
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.GuidAttribute("56b1a988-7c0c-4aa2-8639-c3eb5a90226f")]
    internal interface IInstallReferenceEnum {
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetNextInstallReferenceItem(
                    out IInstallReferenceItem ppRefItem, 
                    int flags, System.IntPtr pvReserced);
    }
}

namespace ObroVik.Installer.VDProjToWiX {
    using System.Windows.Forms;
    
    /// <summary>
    /// ParentWindowHandle is a Windows Forms IWin32Window, so it can be passed as the owner of a
    /// form or message box.
    /// </summary>
    internal interface IApplicationContext {
        
        string ProductName { get;}
        
        string ModuleName { get;}
        
        string TypeName { get;}
        
        System.Windows.Forms.IWin32Window ParentWindowHandle { get;}
    }
    
    /// <summary>
    /// Not Flags: exactly one strategy applies, and zero, the default of the type, is
    /// UseRelativePathsWhenPossible.
    /// </summary>
    internal enum PathHandling {
        
        UseRelativePathsWhenPossible = 0,
        
        ForceRelativePaths = 1,
        
        ForceAbolutePaths = 2,
    }
    
    /// <summary>
    /// Zero, AskForEachFile, is what an unset field of this type holds.
    /// </summary>
    internal enum IncludeChangesHandling {
        
        AskForEachFile = 0,
        
        Allow = 1,
        
        Disallow = 2,
    }
    
    internal enum TimeoutResult {
        
        Default = 0,
        
        Cancel = 1,
        
        Timeout = 2,
    }
    
    /// <summary>
    /// Groups combine bitwise, e.g. Binaries | Symbols = 17; All is 0, so a value with no group
    /// bits is All, and a bitwise test against All succeeds for every value.
    /// </summary>
    [System.Flags()]
    internal enum WiXProjectOutputGroups {
        
        All = 0,
        
        Binaries = 1,
        
        Satellites = 2,
        
        Content = 4,
        
        Sources = 8,
        
        Symbols = 16,
        
        Documents = 32,
    }

    /// <summary>
    /// Combinations are bitwise ORs: YesNoCancel = 2 | 4 | 1 = 7 and AbortRetryIgnore = 8 | 16 | 32
    /// = 56; Ok is 0, so OkCancel equals 1.
    /// </summary>
    internal enum MessageBoxExButtons {
        None = 0,
        Ok = 0,
        Cancel = 1,
        Yes = 2,
        No = 4,
        Abort = 8,
        Retry = 16,
        Ignore = 32,
        AbortRetryIgnore = Abort | Retry | Ignore,
        OkCancel = Ok | Cancel,
        RetryCancel = Retry | Cancel,
        YesNo = Yes | No,
        YesNoCancel = Yes | No | Cancel
    }
    
    internal static class PkgCmdIDList {
        
        /// <summary>
        /// Numeric command identifier 0x100 = 256; as a const it is fixed at build time wherever it
        /// is read.
        /// </summary>
        public const uint cmdidConvertToWiXProject = 0x100;
    }
}

namespace WindowsInstaller {
    using System;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// The full 64-bit value is ((ulong)HighDateTime &lt;&lt; 32) | LowDateTime; High = 1 and Low =
    /// 5 give 4294967301.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FILETIME {
        
        public uint LowDateTime;
        
        public uint HighDateTime;
    }
    
    [Flags()]
    internal enum MsiInstallFeatureAttribute {
        
        FavorLocal = 1,
        
        FavorSource = 2,
        
        FollowParent = 4,
        
        FavorAdvertise = 8,
        
        DisallowAdvertise = 16,
        
        NounSupportedAdvertise = 32,

        /// <summary>
        /// All = 1 + 2 + 4 + 8 + 16 = 31, leaving out NounSupportedAdvertise = 32.
        /// </summary>
        All = FavorLocal | FavorSource | FollowParent | FavorAdvertise | DisallowAdvertise,
    }

    internal enum MsiInstallLevel {
        
        Default = 0,
        Minimum = 1,
        /// <summary>
        /// 0xFFFF = 65535.
        /// </summary>
        Maximum = 0xFFFF,
    }

    internal enum MsiDbState {
        Error = -1,
        Read = 0,
        Write = 1,
    }

    /// <summary>
    /// Bits start at 2, so a value of 0 or 1 names none of the listed states.
    /// </summary>
    [Flags()]
    internal enum MsiFeatureInstallState {
        
        Advertised = 2,
        Absent = 4,
        Local = 8,
        Source = 0x10,
        Default = 0x20,
    }

    internal enum MsiDbPersistMode {

        ReadOnly = 0,
        Transact = 1,
        Direct = 2,
        Create = 3,
        CreateDirect = 4,
        /// <summary>
        /// PatchFile = 16 (the value for the Unicode MsiOpenDatabase) lies above the 0 to 4 modes,
        /// so OR-ing it onto one keeps both readable, e.g. Transact | PatchFile = 17.
        /// </summary>
        PatchFile = 16,
    }

    /// <summary>
    /// Bits up to 0x80 apply to every control, while bits from 16 up are reused with different
    /// meanings per control type, which is why Transparent, MultiLine, Progress95, RemovableVolume,
    /// Sorted and ImageHandle all equal 1 &lt;&lt; 16 = 65536; Enum.ToString on such a value prints only one name.
    /// </summary>
    [Flags()]
    internal enum MsiControlAttribute {
        
        Visible = 0x1,
        
        Enabled = 0x2,
        
        Sunken = 0x4,
        
        Indirect = 0x8,
        
        Integer = 0x10,
        
        RTLRO = 0x20,
        
        RightAligned = 0x40,
        
        LeftScroll = 0x80,
        
        /// <summary>
        /// BiDi = 0x20 | 0x40 | 0x80 = 0xE0 = 224.
        /// </summary>
        BiDi = RTLRO | RightAligned | LeftScroll,
        
        Transparent = 1 << 16,
        
        NoPrefix = 1 << 17,
        
        NoWrap = 1 << 18,
        
        FormatSize = 1 << 19,
        
        UsersLanguage = 1 << 20,
        
        MultiLine = (1 << 16),
        
        PasswordInput = (1 << 21),
        
        /// <summary>
        /// Same bit as MultiLine, 1 &lt;&lt; 16 = 65536; the control type decides which meaning
        /// applies.
        /// </summary>
        Progress95 = (1 << 16),
        
        RemovableVolume = 1 << 16,
        
        FixedVolume = 1 << 17,
        
        RemoteVolume = 1 << 18,
        
        CDRomVolume = 1 << 19,
        
        RAMDiskVolume = 1 << 20,
        
        FloppyVolume = 1 << 21,
        
        ShowRollbackCost = 1 << 22,
        
        Sorted = (1 << 16),
        
        ComboList = (1 << 17),
        
        ImageHandle = 1 << 16,
        
        PushLike = 1 << 17,
        
        Bitmap = 1 << 18,
        
        Icon = 1 << 19,
        
        FixedSize = 1 << 20,
        
        IconSize16 = 1 << 21,
        
        IconSize32 = 1 << 22,
        
        /// <summary>
        /// (1 &lt;&lt; 21) | (1 &lt;&lt; 22) = 6291456, both size bits set.
        /// </summary>
        IconSize48 = IconSize16 | IconSize32,
        
        HasBorder = 1 << 24
    }
    
    internal enum MsiAdvertismentOptions : uint {
        
        None = 0,
        
        Instance = 1,
    }

    internal enum MsiCostTree {
        
        SelfOnly = 0,
        
        Children = 1,
        
        Parents = 2,
        
        Reserved = 3
    }
    
    /// <summary>
    /// Several names share bits: PropertyDump and Progress are 1 &lt;&lt; 10, Verbose and
    /// Initialize 1 &lt;&lt; 12, ExtraDebug and Terminate 1 &lt;&lt; 13, so a bit's meaning depends
    /// on where the mask is used.
    /// </summary>
    [Flags()]
    internal enum MsiInstallLogMode : uint {
        None = 0,
        FatalExit = 1,
        Error = 2,
        Warning = 4,
        User = 8,
        Info = 16,
        ResolveSource = 64,
        OutOfDiskSpace = 128,
        ActionStart = 256,
        ActionData = 512,
        CommonData = 1 << 11,
        PropertyDump = 1 << 10,
        Verbose = 1 << 12,
        ExtraDebug = 1 << 13,
        Progress = 1 << 10,
        Initialize = 1 << 12,
        Terminate = 1 << 13,
        ShowDialog = (1 << 14),
        /// <summary>
        /// 1 + 2 + 4 + 8 + 256 + 512 + 1024 + 2048 + 16384 = 20239 (0x4F0F); Info and ResolveSource
        /// are left out.
        /// </summary>
        ExternalUI = FatalExit | Error | Warning | User | ActionStart | ActionData | Progress | CommonData | ShowDialog
    }
    
    /// <summary>
    /// Each type is its number shifted into the top byte, e.g. Progress = 10 &lt;&lt; 24 =
    /// 0x0A000000, so masking a combined value with 0xFF000000 recovers the type.
    /// </summary>
    internal enum MsiInstallMessage : long {
        FatalExit = 0x0L,
        Error = 0x01000000L,
        Warning = 0x02000000L,
        User = 0x03000000L,
        Info = 0x04000000L,
        ResolveSource = 0x06000000L,
        OutOfDiskSpace = 0x07000000L,
        ActionStart = 0x08000000L,
        ActionData = 0x09000000L,
        Progress = 0x0A000000L,
        CommonData = 0x0B000000L,
        Initialize = 0x0C000000L,
        Terminate = 0x0D000000L,
        ShowDialog = 0x0E000000L,

        /// <summary>
        /// 5 &lt;&lt; 24, filling the gap between Info (4) and ResolveSource (6).
        /// </summary>
        FilesInUse  = 0x05000000L,
    }
    
    internal enum MsiCondition {
        False = 0,
        True = 1,
        None = 2,
        Error = 3,
    }
    
    internal enum MsiColInfoType {

        Names = 0,
        Types = 1,
    }

    /// <summary>
    /// Low three bits pick the code kind, bits 0x10 to 0x30 pick its source and higher bits add
    /// options, e.g. Exe | Directory = 2 | 0x20 = 34; Rollback shares 0x100 with FirstSequence and
    /// Commit shares 0x200 with OncePerProcess, so InScript decides which meaning applies.
    /// </summary>
    internal enum MsiCustomActionType {

        Dll = 1,
        Exe = 2,
        TextData = 3,
        JScript = 5,
        VBScript = 6,
        Install = 7,
        BinaryData = 0,
        SourceFile = 0x00000010,
        Directory = 0x00000020,
        Property = 0x00000030,
        Continue = 0x00000040,
        Async = 0x00000080,
        FirstSequence = 0x00000100,
        OncePerProcess = 0x00000200,
        ClientRepeat = 0x00000300,
        InScript = 0x00000400,
        Rollback = 0x00000100,
        Commit = 0x00000200,
        NoImpersonate = 0x00000800,
        TSAware = 0x00004000,
        Type64BitScript = 0x00001000,
        HideTarget = 0x00002000
    }

    internal enum MsiAssemblyInfo : uint {
        NetAssembly = 0,
        Win32Assembly = 1,
    }
}
