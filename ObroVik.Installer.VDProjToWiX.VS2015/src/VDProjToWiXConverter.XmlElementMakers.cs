/*
 * Turns the setup project's merge module entries into WiX Merge elements or, for one project type,
 * into Dependency elements whose id, language and version are read from each module's
 * ModuleSignature table. File type associations are written as FileTypes/ProgId/Extension/Verb XML
 * in two forms: streamed through an XmlTextWriter or built as a detached XmlElement.
 * CreateProjectOutputXml writes one description file per project reference into the XSLT directory
 * and returns the MSBuild Content line that lists it. For COM-registered binaries it calls
 * AddCOMentry, which loads RegisterForCOM.xml, appends an entry and rewrites the file, so that
 * file must exist first. GetIISExtensionSupportText supplies the IIS extension reference only when
 * web folders are present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Xml;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using System.Reflection;
using System.Xml.Xsl;

using WindowsInstaller;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = System.IServiceProvider;
using Process = System.Diagnostics.Process;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace ObroVik.Installer.VDProjToWiX
{
	/// <summary>
	/// VDProjToWiX conversion engine
	/// </summary>
	partial class VDProjToWiXConverter : IDisposable
	{
		#region XmlElementMakers

		/// <summary>
		/// Parses the Merge module list of a Visual Studio Installer project
		/// </summary>
		/// <param name="targetDirElem">The parent WiX XML node</param>
		/// <param name="mergeList">The list of the added Merge modules</param>
		private void ParseMergeModules(XmlNode targetDirElem, List<string> mergeList)
		{

			// Reads the Deployable element under the setup project's root; a project without it,
			// or without a MergeModule child that has children, adds nothing and leaves mergeList
			// unchanged.
			XmlElement deployableNode = this.xmlContent.DocumentElement["Deployable"];
			if (deployableNode != null)
			{
				XmlElement mergeModuleListNode = deployableNode["MergeModule"];

				if (mergeModuleListNode != null && mergeModuleListNode.HasChildNodes)
				{
					// The foreach casts every child to XmlElement. An entry is processed only when
					// its Exclude attribute is present and equals FALSE in any case, so an entry
					// with no Exclude attribute is skipped as well.
					foreach (XmlElement childElementMerge in mergeModuleListNode.ChildNodes)
					{
						XmlAttribute exclude = childElementMerge.Attributes["Exclude"];
						if (exclude != null)
						{
							if (exclude.Value.Equals("FALSE", StringComparison.InvariantCultureIgnoreCase))
							{
								// An entry with a missing or empty SourcePath is skipped without a
								// warning.
								XmlAttribute xmlAttrib = childElementMerge.Attributes["SourcePath"];
								if (xmlAttrib != null && !string.IsNullOrEmpty(xmlAttrib.Value))
								{
									string file = xmlAttrib.Value;
									// name is the bare file name, e.g. a SourcePath of
									// "..\mods\vc.msm" gives "vc.msm". It becomes the Merge Id,
									// appears in warnings and is added to mergeList. A path ending
									// in a separator yields an empty name, and the entry is
									// skipped.
									string name = Path.GetFileName(file);
									if (!string.IsNullOrEmpty(name))
									{
										// A relative path is first resolved against
										// WiXProjectDirectory. If nothing is there, the same file
										// name is looked up in the "Merge Modules" subfolder of
										// the Common Files folder. file is replaced only when that
										// fallback exists; otherwise it keeps the original
										// relative text.
										if (!Path.IsPathRooted(file))
										{
											string fullFileName = Path.GetFullPath(Path.Combine(this.WiXProjectDirectory, file));
											if (!File.Exists(fullFileName))
											{
												string mergeFileFromVDir = Path.GetFileName(fullFileName);
												fullFileName = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
												fullFileName = Path.Combine(fullFileName, @"Merge Modules\" + mergeFileFromVDir);
												if (File.Exists(fullFileName))
												{
													file = fullFileName;
												}
											}
										}

										// Language defaults to "0" when the entry has no
										// LanguageId attribute; the xmlAttrib variable is reused
										// to hold that attribute.
										string lang = "0";
										xmlAttrib = childElementMerge.Attributes["LanguageId"];
										if (xmlAttrib != null)
										{
											lang = xmlAttrib.Value;
										}

										// Merge ASAP
										if (this.projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
										{
											// For every project type except the one identified by
											// that GUID, the module is merged directly. A missing
											// file only raises a warning, and the Merge element is
											// still written with the unresolved path.
											if (!File.Exists(Path.Combine(this.WiXProjectDirectory, file)))
											{
												DTEHelperObject.ReportWarning("Could not find the '" + name + "' merge module.");
											}

											// The Merge element is created in the WiX namespace
											// and inserted under targetDirElem with DiskId always
											// 1. Its name is added to mergeList for the caller.
											XmlElement newMergeNode = this.wsxContent.WxsDocument.CreateElement("Merge", WixFiles.WixNamespaceUri);
											AddXmlAttribute(newMergeNode, "Id", name, this.wsxContent);
											AddXmlAttribute(newMergeNode, "SourceFile", file, this.wsxContent);
											AddXmlAttribute(newMergeNode, "DiskId", "1", this.wsxContent);
											AddXmlAttribute(newMergeNode, "Language", lang, this.wsxContent);
											InsertNewXmlNode(targetDirElem, newMergeNode, this.wsxContent);
											mergeList.Add(name);
										}
										else
										{
											// For the remaining project type a Dependency is
											// emitted instead of a Merge. The path is made
											// absolute again because file may still be relative
											// when the Common Files fallback did not apply.
											string mergeFullFileName = file;
											if (!Path.IsPathRooted(mergeFullFileName))
											{
												mergeFullFileName = Path.GetFullPath(Path.Combine(this.WiXProjectDirectory, mergeFullFileName));
											}

											string mergeId, mergeVersion, mergeLanguage;
											if (!GetMergeModuleSignature(name, mergeFullFileName, out mergeId, out mergeVersion, out mergeLanguage))
											{
												DTEHelperObject.ReportWarning("Could not extract the module signature from the '" + name + "' merge module.");
											}

											XmlElement newDependencyNode = this.wsxContent.WxsDocument.CreateElement("Dependency", WixFiles.WixNamespaceUri);
											AddXmlAttribute(newDependencyNode, "RequiredId", mergeId, this.wsxContent);
											AddXmlAttribute(newDependencyNode, "RequiredLanguage", mergeLanguage, this.wsxContent);
											AddXmlAttribute(newDependencyNode, "RequiredVersion", mergeVersion, this.wsxContent);

											// The Dependency is placed as a sibling before
											// targetDirElem rather than inside it, and a comment
											// naming the module is attached to it.
											InsertBeforeNewXmlNode(targetDirElem.ParentNode, targetDirElem, newDependencyNode, this.wsxContent);
											InsertCommentXmlNode(" The '" + name + "' merge module reference. ", newDependencyNode, this.wsxContent);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Extracts the signature of the merge module
		/// </summary>
		/// <param name="sourceFile">The merge module file</param>
		/// <returns>True if successful otherwise false</returns>
		private bool GetMergeModuleSignature(string defaultId, string sourceFile, out string mergeId, out string mergeVersion, out string mergeLanguage)
		{
			bool returnResult = false;

			mergeId = defaultId;
			mergeVersion = "1.0.0.0";
			mergeLanguage = "0";

			if (File.Exists(sourceFile))
			{
				// Any exception from the interop calls is swallowed, and the method returns the
				// defaults or whatever values were read before the failure.
				try
				{
					uint length = 0;
					IntPtr pDB = IntPtr.Zero, pView = IntPtr.Zero, pRecord = IntPtr.Zero;
					StringBuilder buffer = new StringBuilder(1024);

					// The chained conditions short-circuit, so each MSI call must return 0
					// (success) before the next one runs. Only the first record of the
					// ModuleSignature table is read. Its fields 1, 2 and 3 are ModuleID, Language
					// and Version.
					if (MsiInterop.MsiOpenDatabase(sourceFile, MsiDbPersistMode.ReadOnly, out pDB) == Constants.ERROR_SUCCESS &&
						MsiInterop.MsiDatabaseOpenView(pDB, "SELECT * FROM `ModuleSignature`", out pView) == Constants.ERROR_SUCCESS &&
						MsiInterop.MsiViewExecute(pView, IntPtr.Zero) == Constants.ERROR_SUCCESS &&
						MsiInterop.MsiViewFetch(pView, ref pRecord) == Constants.ERROR_SUCCESS && pRecord != IntPtr.Zero)
					{
						// The size argument is in and out. It is reset before each
						// MsiRecordGetString call because the call replaces it with the length
						// actually copied. A field that fails to read leaves its default
						// untouched.
						length = (uint)(1024 / Marshal.SizeOf(typeof(char)));
						if (MsiInterop.MsiRecordGetString(pRecord, 1, buffer, ref length) == Constants.ERROR_SUCCESS && buffer.Length > 0)
						{
							mergeId = buffer.ToString();
							returnResult = true;
						}

						length = (uint)(1024 / Marshal.SizeOf(typeof(char)));
						if (MsiInterop.MsiRecordGetString(pRecord, 2, buffer, ref length) == Constants.ERROR_SUCCESS && buffer.Length > 0)
						{
							mergeLanguage = buffer.ToString();
						}

						length = (uint)(1024 / Marshal.SizeOf(typeof(char)));
						if (MsiInterop.MsiRecordGetString(pRecord, 3, buffer, ref length) == Constants.ERROR_SUCCESS && buffer.Length > 0)
						{
							mergeVersion = buffer.ToString();
						}

						MsiInterop.MsiCloseHandle(pRecord);
						pRecord = IntPtr.Zero;
						MsiInterop.MsiViewFetch(pView, ref pRecord);
					}

					MsiInterop.MsiCloseHandle(pRecord);
					MsiInterop.MsiCloseHandle(pView);
					MsiInterop.MsiCloseHandle(pDB);
				}
				catch (Exception)
				{
					// Not interested at this time ...
				}
			}

			return returnResult;
		}

		#region FileTypes

		/// <summary>
		/// Writes the FileTypes element
		/// </summary>
		/// <param name="txtWriter">The parent registration script writer</param>
		/// <param name="fileTypes">The list of file types either global or extracted from File or Project Output elements</param>
		private void AddFileTypesXml(XmlTextWriter txtWriter, List<FileTypeProperties> fileTypes)
		{
			// Streams one FileTypes element with an advertised ProgId per file type. The ProgId,
			// Extension and Verb elements each carry an explicit xmlns attribute set to the WiX v3
			// namespace. An empty list still produces an empty FileTypes element.
			txtWriter.WriteStartElement("FileTypes");

			foreach (FileTypeProperties fileType in fileTypes)
			{
				txtWriter.WriteStartElement("ProgId");
				txtWriter.WriteAttributeString("Id", fileType.Name);
				if (!string.IsNullOrEmpty(fileType.Description))
				{
					txtWriter.WriteAttributeString("Description", fileType.Description);
				}

				if (!string.IsNullOrEmpty(fileType.IconId))
				{
					txtWriter.WriteAttributeString("Icon", fileType.IconId);
				}

				txtWriter.WriteAttributeString("Advertise", "yes");
				txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);

				if (!string.IsNullOrEmpty(fileType.Extension))
				{
					// Extension holds a semicolon-separated list. Each part is trimmed and empty
					// parts are dropped, so "txt; log;" yields Extension elements "txt" and "log".
					// Every extension gets the same MIME type and its own copy of the full verb
					// list.
					string[] extensions = fileType.Extension.Split(';');
					string newValue;
					foreach (string extension in extensions)
					{
						newValue = extension.Trim();
						if (!string.IsNullOrEmpty(newValue))
						{
							txtWriter.WriteStartElement("Extension");
							txtWriter.WriteAttributeString("Id", newValue);
							if (!string.IsNullOrEmpty(fileType.MIME))
							{
								txtWriter.WriteAttributeString("ContentType", fileType.MIME);
							}

							txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);

							// Verb attributes are copied as given, with Sequence taken from Order.
							// VerbList must not be null whenever a non-empty extension exists.
							foreach (VerbProperties item in fileType.VerbList)
							{
								txtWriter.WriteStartElement("Verb");
								txtWriter.WriteAttributeString("Id", item.Verb);
								txtWriter.WriteAttributeString("Command", item.Command);
								txtWriter.WriteAttributeString("Argument", item.Argument);
								txtWriter.WriteAttributeString("Sequence", item.Order);
								txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);
								txtWriter.WriteEndElement();
							}

							txtWriter.WriteEndElement();
						}
					}
				}

				txtWriter.WriteEndElement();
			}

			txtWriter.WriteEndElement();
		}

		/// <summary>
		/// Creates the FileTypes element
		/// </summary>
		/// <param name="doc">The document that owns the new element</param>
		/// <param name="fileTypes">The list of file types either global or extracted from File or Project Output elements</param>
		private XmlElement AddFileTypesXml(XmlDocument doc, List<FileTypeProperties> fileTypes)
		{
			// Builds the same tree as the writer overload, but as a detached element owned by doc.
			// The caller appends the result, so the method can be used while editing a loaded
			// document.
			XmlAttribute newAttribute;
			XmlElement extensionElement, verbElement;

			XmlElement fileTypesElement = doc.CreateElement("FileTypes");

			foreach (FileTypeProperties fileType in fileTypes)
			{
				XmlElement progIdElement = doc.CreateElement("ProgId");
				newAttribute = doc.CreateAttribute("Id");
				newAttribute.Value = fileType.Name;
				progIdElement.Attributes.Append(newAttribute);
				if (!string.IsNullOrEmpty(fileType.Description))
				{
					newAttribute = doc.CreateAttribute("Description");
					newAttribute.Value = fileType.Description;
					progIdElement.Attributes.Append(newAttribute);
				}

				if (!string.IsNullOrEmpty(fileType.IconId))
				{
					newAttribute = doc.CreateAttribute("Icon");
					newAttribute.Value = fileType.IconId;
					progIdElement.Attributes.Append(newAttribute);
				}

				newAttribute = doc.CreateAttribute("Advertise");
				newAttribute.Value = "yes";
				progIdElement.Attributes.Append(newAttribute);

				newAttribute = doc.CreateAttribute("xmlns");
				newAttribute.Value = WixFiles.WixNamespaceUri_V3;
				progIdElement.Attributes.Append(newAttribute);

				if (!string.IsNullOrEmpty(fileType.Extension))
				{
					// Extension splitting and trimming follow the same rules as the writer
					// overload, e.g. "txt; log;" again gives two Extension elements.
					string[] extensions = fileType.Extension.Split(';');
					string newValue;
					foreach (string extension in extensions)
					{
						newValue = extension.Trim();
						if (!string.IsNullOrEmpty(newValue))
						{
							extensionElement = doc.CreateElement("Extension");

							newAttribute = doc.CreateAttribute("Id");
							newAttribute.Value = newValue;
							extensionElement.Attributes.Append(newAttribute);
							if (!string.IsNullOrEmpty(fileType.MIME))
							{
								newAttribute = doc.CreateAttribute("ContentType");
								newAttribute.Value = fileType.MIME;
								extensionElement.Attributes.Append(newAttribute);
							}

							newAttribute = doc.CreateAttribute("xmlns");
							newAttribute.Value = WixFiles.WixNamespaceUri_V3;
							extensionElement.Attributes.Append(newAttribute);

							foreach (VerbProperties item in fileType.VerbList)
							{
								verbElement = doc.CreateElement("Verb");

								newAttribute = doc.CreateAttribute("Id");
								newAttribute.Value = item.Verb;
								verbElement.Attributes.Append(newAttribute);
								newAttribute = doc.CreateAttribute("Command");
								newAttribute.Value = item.Command;
								verbElement.Attributes.Append(newAttribute);
								newAttribute = doc.CreateAttribute("Argument");
								newAttribute.Value = item.Argument;
								verbElement.Attributes.Append(newAttribute);
								newAttribute = doc.CreateAttribute("Sequence");
								newAttribute.Value = item.Order;
								verbElement.Attributes.Append(newAttribute);

								newAttribute = doc.CreateAttribute("xmlns");
								newAttribute.Value = WixFiles.WixNamespaceUri_V3;
								verbElement.Attributes.Append(newAttribute);

								extensionElement.AppendChild(verbElement);
							}

							progIdElement.AppendChild(extensionElement);
						}
					}
				}

				fileTypesElement.AppendChild(progIdElement);
			}

			return fileTypesElement;
		}

		#endregion FileTypes

		/// <summary>
		/// Adds a COM entry to the RegisterForCOM.xml file
		/// </summary>
		/// <param name="file">The File or Project Output element</param>
		/// <param name="xsltDir">The directory that holds RegisterForCOM.xml</param>
		private void AddCOMentry(FileProperties file, string xsltDir)
		{
			XmlTextWriter outputWriter = null;
			try
			{
				XmlDocument doc = new XmlDocument();
				// RegisterForCOM.xml must already exist in xsltDir with a root element. It is
				// loaded, one COMEntry is appended under the root, and the whole file is
				// rewritten, so each call adds exactly one entry.
				var outputFileName = Path.Combine(xsltDir, "RegisterForCOM.xml");
				doc.Load(outputFileName);
				var registerElement = doc.DocumentElement;


				XmlElement com = doc.CreateElement("COMEntry");
				registerElement.AppendChild(com);
				// An entry is treated as project output only when both the output group name and
				// the project reference name are set. Otherwise it is described as a plain file
				// together with its attribute flags.
				if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName) && !string.IsNullOrEmpty(file.ProjectReferenceName))
				{
					XmlAttribute newAttribute = doc.CreateAttribute("Type");
					newAttribute.Value = "ProjectOutput";
					com.Attributes.Append(newAttribute);

					newAttribute = doc.CreateAttribute("Name");
					newAttribute.Value = file.ProjectReferenceName;
					com.Attributes.Append(newAttribute);

					// Id is "_" plus the target file name without its extension, taken from
					// ProjectOutputTargetFile when that is set, e.g. "bin\Lib.dll" gives "_Lib".
					string targetFileName = file.TargetName;
					if (!string.IsNullOrEmpty(file.ProjectOutputTargetFile))
					{
						targetFileName = Path.GetFileName(file.ProjectOutputTargetFile);
					}

					newAttribute = doc.CreateAttribute("Id");
					newAttribute.Value = "_" + Path.GetFileNameWithoutExtension(targetFileName);
					com.Attributes.Append(newAttribute);

					if (!string.IsNullOrEmpty(file.SharedFileId))
					{
						newAttribute = doc.CreateAttribute("SharedFileId");
						newAttribute.Value = file.SharedFileId;
						com.Attributes.Append(newAttribute);
					}

					newAttribute = doc.CreateAttribute("DirectoryId");
					// For project output, the directory id is the reference name plus ".Binaries",
					// e.g. "Core.Binaries". Source uses the project output target file when set,
					// and SourcePath otherwise.
					newAttribute.Value = file.ProjectReferenceName + ".Binaries";
					com.Attributes.Append(newAttribute);

					newAttribute = doc.CreateAttribute("Source");
					if (!string.IsNullOrEmpty(file.ProjectOutputTargetFile))
					{
						newAttribute.Value = file.ProjectOutputTargetFile;
					}
					else
					{
						newAttribute.Value = file.SourcePath;
					}
					com.Attributes.Append(newAttribute);
				}
				else
				{
					XmlAttribute newAttribute = doc.CreateAttribute("Type");
					newAttribute.Value = "File";
					com.Attributes.Append(newAttribute);

					newAttribute = doc.CreateAttribute("Id");
					newAttribute.Value = "_" + Path.GetFileNameWithoutExtension(file.TargetName);
					com.Attributes.Append(newAttribute);

					if (!string.IsNullOrEmpty(file.SharedFileId))
					{
						newAttribute = doc.CreateAttribute("SharedFileId");
						newAttribute.Value = file.SharedFileId;
						com.Attributes.Append(newAttribute);
					}

					newAttribute = doc.CreateAttribute("DirectoryId");
					// For a plain file, DirectoryId is "dir" plus SharedFileId when one exists.
					// Otherwise it is "dir_" plus the target name with spaces replaced, e.g. "My
					// Lib.dll" gives "dir_My_Lib.dll".
					if (!string.IsNullOrEmpty(file.SharedFileId))
					{
						newAttribute.Value = "dir" + file.SharedFileId;
					}
					else
					{
						newAttribute.Value = "dir_" + file.TargetName.Replace(" ", "_");
					}
					com.Attributes.Append(newAttribute);

					newAttribute = doc.CreateAttribute("Source");
					newAttribute.Value = file.SourcePath;
					com.Attributes.Append(newAttribute);

					// Each flag becomes a child element holding "yes" or "no". KeyPath is "no" for
					// user-profile files, which get an HKCUKey element at the end.
					XmlElement newElement = doc.CreateElement("Hidden");
					newElement.InnerText = file.Hidden ? "yes" : "no";
					com.AppendChild(newElement);

					// FolderProperty must not be null. A GAC folder, compared in any case, marks
					// the file as a .NET assembly.
					if (file.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
					{
						newElement = doc.CreateElement("Assembly");
						newElement.InnerText = ".net";
						com.AppendChild(newElement);
					}

					newElement = doc.CreateElement("KeyPath");
					newElement.InnerText = file.IsInUserProfile ? "no" : "yes";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("ReadOnly");
					newElement.InnerText = file.ReadOnly ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("System");
					newElement.InnerText = file.System ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("TrueType");
					// TrueType is "yes" only when Register is exactly "Font"; the comparison is
					// case-sensitive.
					newElement.InnerText = file.Register.Equals("Font") ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("Vital");
					newElement.InnerText = file.Vital ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("Permanent");
					newElement.InnerText = file.Permanent ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("SharedDllRefCount");
					newElement.InnerText = file.SharedLegacy ? "yes" : "no";
					com.AppendChild(newElement);

					newElement = doc.CreateElement("Transitive");
					newElement.InnerText = file.Transitive ? "yes" : "no";
					com.AppendChild(newElement);

					if (!string.IsNullOrEmpty(file.Condition))
					{
						newElement = doc.CreateElement("Condition");
						// The condition is wrapped in CDATA so characters such as < and & in
						// installer conditions are kept as written.
						newElement.AppendChild(doc.CreateCDataSection(file.Condition));
						com.AppendChild(newElement);
					}

					if (file.FileTypes != null && file.FileTypes.Count > 0)
					{
						com.AppendChild(AddFileTypesXml(doc, file.FileTypes));
					}

					// Check if this component is tied to the current user.
					if (file.IsInUserProfile)
					{
						//HKCUKey
						newElement = doc.CreateElement("HKCUKey");

						// The key text keeps [Manufacturer] and [ProductName] as installer
						// property references, which are resolved at install time.
						newElement.AppendChild(doc.CreateCDataSection(@"Software\[Manufacturer]\[ProductName]\" + "Installer"));
						com.AppendChild(newElement);
					}
				}

				// The file is rewritten only after the whole document has been built. If loading
				// or building throws, the file on disk is left as it was, and the writer is closed
				// in finally only if it was created.
				outputWriter = new XmlTextWriter(outputFileName, Encoding.UTF8);
				outputWriter.Formatting = Formatting.Indented;

				doc.WriteTo(outputWriter);
				outputWriter.Flush();
			}
			finally
			{
				if (outputWriter != null)
				{
					outputWriter.Close();
				}
			}
		}

		/// <summary>
		/// Create the project output xml data for the Merge task
		/// </summary>
		/// <param name="_ref">The Project Output element</param>
		/// <returns>The xml document with the project output elements</returns>
		private string CreateProjectOutputXml(ReferenceProperties _ref, string xsltDir)
		{
			// Create a place to hold our outputted XML
			string outputFileName = "_" + _ref.ProjectReferenceName + ".xml";

			// Output goes to "_" plus the reference name plus ".xml" in xsltDir, e.g. "_Core.xml",
			// replacing any earlier file for the same reference. The returned Content line refers
			// to that name under XSLT\.
			using (XmlTextWriter outputWriter = new XmlTextWriter(Path.Combine(xsltDir, outputFileName), Encoding.UTF8))
			{
				outputWriter.Formatting = Formatting.Indented;

				outputWriter.WriteStartDocument();

				outputWriter.WriteStartElement("ProjectOutput");
				outputWriter.WriteAttributeString("Name", _ref.ProjectReferenceName);
				// These are WiX preprocessor variable references, e.g. a ProjectVariableName of
				// "Core" gives "$(var.Core.ProjectDir)" and "$(var.Core.TargetDir)".
				outputWriter.WriteAttributeString("ProjectDirVar", "$(var." + _ref.fileRef.ProjectVariableName + ".ProjectDir)");
				outputWriter.WriteAttributeString("TargetDirVar", "$(var." + _ref.fileRef.ProjectVariableName + ".TargetDir)");
				if (!string.IsNullOrEmpty(_ref.fileRef.SharedFileId))
				{
					outputWriter.WriteAttributeString("SharedFileId", _ref.fileRef.SharedFileId);
				}
				if (!string.IsNullOrEmpty(_ref.fileRef.ProjectReferenceTag))
				{
					outputWriter.WriteAttributeString("Tag", _ref.fileRef.ProjectReferenceTag);
				}

				// The child element is named after the output group enum value, so every flag
				// written below sits inside a group element such as Binaries.
				outputWriter.WriteStartElement(_ref.fileRef.ProjectOutputGroupValue.ToString());

				outputWriter.WriteStartElement("DiskId");
				outputWriter.WriteString("1");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("Compressed");
				// Compressed is "no" only when PackageAs is "Loose"; in every other case the
				// element is written empty.
				outputWriter.WriteString(_ref.fileRef.PackageAs == "Loose" ? "no" : string.Empty);
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("Hidden");
				outputWriter.WriteString(_ref.fileRef.Hidden ? "yes" : "no");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("KeyPath");
				outputWriter.WriteString(_ref.fileRef.IsInUserProfile ? "no" : "yes");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("ReadOnly");
				outputWriter.WriteString(_ref.fileRef.ReadOnly ? "yes" : "no");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("System");
				outputWriter.WriteString(_ref.fileRef.System ? "yes" : "no");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("Vital");
				outputWriter.WriteString(_ref.fileRef.Vital ? "yes" : "no");
				outputWriter.WriteEndElement();

				if (!string.IsNullOrEmpty(_ref.fileRef.Condition))
				{
					outputWriter.WriteStartElement("Condition");
					outputWriter.WriteCData(_ref.fileRef.Condition);
					outputWriter.WriteEndElement();
				}

				// Registration settings apply only to the Binaries group. COMSelfReg adds
				// SelfRegCost 0 and Font adds TrueType. COM and COMRelativePath both record the
				// file in RegisterForCOM.xml through AddCOMentry rather than writing an element
				// here. Any other Register value adds nothing.
				if (_ref.fileRef.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
				{
					if (_ref.fileRef.Register == "COMSelfReg")
					{
						outputWriter.WriteStartElement("SelfRegCost");
						outputWriter.WriteString("0");
						outputWriter.WriteEndElement();


					}
					else if (_ref.fileRef.Register == "Font")
					{
						outputWriter.WriteStartElement("TrueType");
						outputWriter.WriteString("yes");
						outputWriter.WriteEndElement();

					}
					else if (_ref.fileRef.Register == "COM")
					{
						AddCOMentry(_ref.fileRef, xsltDir);
					}
					else if (_ref.fileRef.Register == "COMRelativePath")
					{
						AddCOMentry(_ref.fileRef, xsltDir);
					}
				}

				outputWriter.WriteStartElement("Permanent");
				outputWriter.WriteString(_ref.fileRef.Permanent ? "yes" : "no");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("SharedDllRefCount");
				outputWriter.WriteString(_ref.fileRef.SharedLegacy ? "yes" : "no");
				outputWriter.WriteEndElement();

				outputWriter.WriteStartElement("Transitive");
				outputWriter.WriteString(_ref.fileRef.Transitive ? "yes" : "no");
				outputWriter.WriteEndElement();

				// FolderProperty must not be null. A GAC folder, compared in any case, marks the
				// output as a .NET assembly.
				if (_ref.fileRef.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
				{
					outputWriter.WriteStartElement("Assembly");
					outputWriter.WriteString(".net");
					outputWriter.WriteEndElement();
				}

				// The FileTypes element is streamed into the open group element only when at least
				// one file type exists.
				if (_ref.fileRef.FileTypes != null && _ref.fileRef.FileTypes.Count > 0)
				{
					AddFileTypesXml(outputWriter, _ref.fileRef.FileTypes);
				}

				// Check if this component is tied to the current user.
				if (_ref.fileRef.IsInUserProfile)
				{
					outputWriter.WriteStartElement("HKCUKey");
					outputWriter.WriteCData(@"Software\[Manufacturer]\[ProductName]\" + "Installer");
					outputWriter.WriteEndElement();
				}

				// These two calls close the group element and then ProjectOutput; disposing the
				// writer ends the document.
				outputWriter.WriteEndElement();
				outputWriter.WriteEndElement();

				outputWriter.Flush();
			}

			// The returned string is an indented MSBuild Content item, so the caller can list the
			// generated file in the WiX project.
			return "    <Content Include=\"XSLT\\" + outputFileName + "\" />";
		}

		private string GetIISExtensionSupportText()
		{
			// When the project has web folders, returns a WixExtension item referencing
			// WixIIsExtension.dll from $(WixExtDir) for the WiX project file. Otherwise returns an
			// empty string, so nothing is inserted.
			if (hasWebFolders)
			{
				return "<WixExtension Include=\"WixIIsExtension\">\r\n      <HintPath>$(WixExtDir)\\WixIIsExtension.dll</HintPath>\r\n      <Name>WixIIsExtension</Name>\r\n    </WixExtension>";
			}
			else
			{
				return string.Empty;
			}
		}
		#endregion
	}
}
