/*
 * Holds string constants for recognising parts of a setup project file. These are project-kind and
 * project-type GUIDs in braces, value-type tags ending in a colon, and folder-kind GUIDs. Every
 * member is a const, so the class keeps no state and needs no instance.
 */
using System;

namespace ObroVik.Installer.VDProjToWiX
{
 internal class VDProjConsts
 {
  // Project Type GUIDs
  public const string VSSetupProjectKind = "{54435603-DBB4-11D2-8724-00A0C9A8B90C}";
  /// <summary>
  /// This has the same value as VDProjMergeModuleProjectType, and VSCabProjectKind has the same
  /// value as VDProjCabProjectType. C# rejects two case labels with equal constant values in one
  /// switch, so only one of each pair can appear there.
  /// </summary>
  public const string VSMergeModuleProjectKind = "{06A35CCD-C46D-44D5-987B-CF40FF872267}";
  public const string VSCabProjectKind = "{3EA9E505-35AC-4774-B492-AD1749C4943A}";
  public const string VSStubProjectKind = "{67294A52-A4F0-11D2-AA88-00C04F688DDE}";
  // Property Value Types
  public const string vtEnum = "2:";
  public const string vtInt = "3:";
  public const string vtString = "8:";
  public const string vtBool = "11:";
  // File System Folder Types
  public const string VDProjGeneralFolderKind = "{9EF0B969-E518-4E46-987F-47570745A589}";
  public const string VDProjPredefinedFolderKind = "{1525181F-901A-416C-8A58-119130FE478E}";
  public const string VDProjApplicationFolderKind = "{3C67513D-01DD-4637-8A68-80971EB9504F}";
  public const string VDProjCustomFolderKind = "{994432C3-9487-495D-8656-3E829A8DBDDE}";
  public const string VDProjRetargetableFolderKind = "{F4FE1E22-A4D2-4EE8-9259-29A1CE8BB2FF}";
  public const string VDProjWebCustomFolderKind = "{B217119D-EFCE-4DB2-B977-4E6C310987BC}";
  public const string VDProjWebSubFolderKind = "{4C6F2762-250E-4E7D-82DC-65B304135C98}";
  public const string VDProjWebApplicationFolderKind = "{80453C8E-1031-40EC-8E7A-9762B297303A}";
  // Project Types
  public const string VDProjSetupProjectType = "{978C614F-708E-4E1A-B201-565925725DBA}";
  public const string VDProjMergeModuleProjectType = "{06A35CCD-C46D-44D5-987B-CF40FF872267}";
  public const string VDProjCabProjectType = "{3EA9E505-35AC-4774-B492-AD1749C4943A}";
 }
}
