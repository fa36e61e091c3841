/*
 * Gathers the fixed strings and numbers used when writing WiX output and reading settings. These
 * include registry key paths, platform and install-scope attribute values, project-kind and
 * project-type GUIDs, locator-mode GUIDs, XSLT and helper file names, directory and property IDs,
 * and an XML namespace. All members are consts, so the compiler copies their values into each
 * place that uses them, and the class holds no state.
 */
using System;

namespace ObroVik.Installer.VDProjToWiX
{
 internal class WiXConsts
 {
  // VS Registry root key
  public const string VsRegistryRoot = @"Software\Microsoft\VisualStudio";
  // Product Info
  public const string ProductName = @"VDProj to WiX Converter";
  public const string ProductTrialRegKey = @"SOFTWARE\ObroVik\OBDELIX Converter 2 Trial\";
  public const string ProductInstRegKey = @"SOFTWARE\ObroVik\InstalledProducts\VDProj to WiX Converter\";
  public const string ProductSettingsRegKey = @"SOFTWARE\ObroVik\User Settings\VDProj to WiX Converter\";
  public const string HiveRedirect = @"";
  /// <summary>
  /// Read as a major and minor pair, 3 then 6. Comparing the numbers part by part ranks 3.10 above
  /// 3.6, which a plain text comparison would not.
  /// </summary>
  public const int MajorMinimumVersion = 3;
  public const int MinorMinimumVersion = 6;
  // General Constants
  public const string Yes = "yes";
  public const string No = "no";
  public const string Default = "default";
  public const string X86Platform = "x86";
  public const string X64Platform = "x64";
  public const string IA64Platform = "ia64";
  public const string MachineLevel = "perMachine";
  public const string UserLevel = "perUser";
  public const string LimitedPrivileges = "limited";
  public const string ElevatedPrivileges = "elevated";
  // Project Kinds
  public const string CSharpProjectKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
  public const string VBProjectKind = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
  public const string VCProjectKind = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
  public const string JSharpProjectKind = "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}";
  public const string ChromeProjectKind = "{656346D9-4656-40DA-A068-22D5425D4639}";
  /// <summary>
  /// Same GUID as VDProjConsts.VSSetupProjectKind, but the two are separate constants, so editing
  /// one leaves the other unchanged.
  /// </summary>
  public const string DeploymentProjectKind = "{54435603-DBB4-11D2-8724-00A0C9A8B90C}";
  public const string WiXProjectKind = "{930C7802-8A8C-48F9-8165-68863BCCD9DD}";
  public const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
  public const string ProjectFolderKind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}";
  // Project Types
  public const string CSharpProjectType = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
  public const string VBProjectType = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
  public const string VCProjectType = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
  public const string JSharpProjectType = "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}";
  public const string ChromeProjectType = "{656346D9-4656-40DA-A068-22D5425D4639}";
  // Component Search Locator Mode Constants
  public const string ComponentSearchLocator = "{B8A5E33E-1082-4FE2-AC2E-1197791E9409}";
  // Registry Search Locator Mode Constants
  public const string RegistrySearchLocator = "{CF66B7F7-B7DA-4B08-A67A-233430638C9C}";
  // File Search Locator Mode Constants
  public const string FileSearchLocator = "{39E1837C-0DB9-45A2-89C8-438377A77565}";
  // General File Names
  public const string ProjectXSLTDirName = "XSLT";
  public const string XslProjectOutputFileName = "XslProjectOutput.xslt";
  public const string XslCOMFileName = "XslFile.xslt";
  public const string XslRegisterForCOMFileName = "XslRegisterForCOM.xslt";
  public const string XslRegisterForCOMListFileName = "RegisterForCOM.xml";
  public const string XslTransformationTaskFileName = "XslTransformationTask.dll";
  public const string TxtReadMeFileName = "readme.txt";
  // InstallUtil Content ID's
  public const string InstallUtilLibName = "InstallUtil";
  public const string InstallUtilConfigName = "InstallUtilConfig";
  public const string InstallUtilLibFileName = "InstallUtilLib.dll";
  // Special Directory Names
  public const string ResourcesDirName = "Resources";
  public const string BinaryDirName = "Binary";
  // Internal Directory ID's
  public const string InstallDirId = "TARGETDIR";
  public const string IISWebDirId = "IISROOT";
  // Property Names
  public const string WebAppPoolPropertyName = "TARGETAPPPOOL";
  public const string WebAppVDirPropertyName = "TARGETVDIR";
  // [ProductUserProfile]
  public const string UserProfileRegistryKey = @"Software\[Manufacturer]\[ProductName]\Installer";
  // XML Namespaces
  public const string WiXIISNamespaceUri = @"http://schemas.microsoft.com/wix/IIsExtension";
 }

}
