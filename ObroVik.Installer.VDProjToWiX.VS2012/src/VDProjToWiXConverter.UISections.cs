/*
 * Turns the converter's VDPROJ user-interface sections into WiX content. ParseUIGroup sorts the
 * dialogs of one dialog group into the InstallDialogs or AdminDialogs lists. ParseUISectionModule
 * injects a language-specific dialog library into the output document by inserting text before
 * "</Product>" and reloading WxsDocument; the library comes from one of the GetVsd* lookups. Each
 * lookup maps a language string to a ResData resource and falls back to its "0" variant. Two
 * helpers turn strings into bool and int values, returning a caller-supplied default when
 * System.Convert throws.
 */
using System.Linq;
namespace ObroVik.Installer.VDProjToWiX {
	/// <summary>
	/// This is the main class for converting an .NET Installer (.VDPROJ) MSI project definition xml
	/// file into a WiX XSD compliant XML definition file.
	/// </summary>
	/// <remarks />
	internal partial class VDProjToWiXConverter : System.IDisposable {
		#region Constructors

		#endregion
		#region Public Methods
		#endregion
		#region Private Methods
		/// <summary>
		/// Returns the number of child nodes under the group's first child, and the caller sums
		/// these counts to decide whether any dialogs exist. Each of those nodes, whatever its node
		/// type, becomes a VSDialog. A Name of "#1900", "#1901" or "#1902" selects the Start,
		/// Progress or End group type; any other name leaves it empty. A Sequence of "1" routes
		/// dialogs to InstallDialogs, while "2", any other value or a missing attribute routes them
		/// to AdminDialogs. If the first child is not an element, nothing is added and 0 is
		/// returned.
		/// </summary>
		private int ParseUIGroup(System.Xml.XmlElement node,string language,System.Xml.XmlElement wsxProductElem) {
			int retVal=0;
			string dlgGroupType=string.Empty;
			if(node.HasAttribute("Name")) {
				if(node.Attributes["Name"].Value=="#1900") dlgGroupType="Start";
				else if(node.Attributes["Name"].Value=="#1901") dlgGroupType="Progress";
				else if(node.Attributes["Name"].Value=="#1902") dlgGroupType="End";
			}
			string parentGroupSequence=string.Empty;
			if(node.HasAttribute("Sequence")) {
				if(node.Attributes["Sequence"].Value=="1") parentGroupSequence="Install";
				else if(node.Attributes["Sequence"].Value=="2") parentGroupSequence="Administrative Install";
			}
			if(node.HasChildNodes) {
				System.Xml.XmlElement childNode=node.ChildNodes[0] as System.Xml.XmlElement;
				if(childNode!=null) {
					if(childNode.HasChildNodes) {
						retVal=childNode.ChildNodes.Count;
						for(int j=0;j<childNode.ChildNodes.Count;j++) {
							if(parentGroupSequence=="Install") this.InstallDialogs.Add(new VSDialog(childNode.ChildNodes[j],language,dlgGroupType,InstallDialogs));
							else this.AdminDialogs.Add(new VSDialog(childNode.ChildNodes[j],language,dlgGroupType,AdminDialogs));
						}
					}
				}
			}
			return retVal;
		}
		/// <summary>
		/// This method inserts a custom WiX UI custom action object definition into the output WiX file, 
		/// which replaces the default dialog definition UI dialogs from the converted VSDProj file.
		/// </summary>
		/// <remarks />
		private void ParseUISectionModule(System.Xml.XmlElement node,string language,System.Xml.XmlElement wsxProductElem) {
			string sourcePath=string.Empty;
			if(node.HasAttribute("SourcePath")) sourcePath=node.Attributes["SourcePath"].Value;
			if(!string.IsNullOrEmpty(sourcePath)) {
				// The source path is matched by case-insensitive substring; a path containing
				// neither module name inserts nothing.
				if(sourcePath.ToLower().Contains("vsdbasicdialogs.wim")) {
					string strContent=this.GetVsdBasicDialog(language);
					if(!string.IsNullOrEmpty(strContent)) {
						// The Resources folder is created on demand because the icons below are
						// written into it and referenced by relative path in the inserted markup.
						if(!System.IO.Directory.Exists(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources"))) System.IO.Directory.CreateDirectory(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources"));
						// FileMode.Create overwrites an icon left by an earlier conversion into
						// the same project directory.
						using(System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources\\WiXUpFolderBtn.ico"), System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
							ResData.WiXUpFolderBtn.Save(fs);
							fs.Close();
						}
						using(System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources\\WiXNewFolderBtn.ico"), System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
							ResData.WiXNewFolderBtn.Save(fs);
							fs.Close();
						}
						strContent=strContent.Replace("{0}","Resources\\WiXNewFolderBtn.ico");
						strContent=strContent.Replace("{1}","Resources\\WiXUpFolderBtn.ico");
						string productXml=this.wsxContent.WxsDocument.OuterXml;
						// The markup is spliced into the serialized document just before the first
						// "</Product>", and the whole document is reparsed. After that, XmlElement
						// references taken earlier no longer belong to WxsDocument. If the closing
						// tag is absent, the document is left unchanged.
						int index=productXml.IndexOf("</Product>");
						if(index>=0) {
							productXml=productXml.Insert(index,strContent);
							this.wsxContent.WxsDocument.LoadXml(productXml);
						}
					}
				} else if(sourcePath.ToLower().Contains("vsduserinterface.wim")) {
					string strContent=this.GetVsdUserInterface(language);
					if(!string.IsNullOrEmpty(strContent)) {
						if(!System.IO.Directory.Exists(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources"))) System.IO.Directory.CreateDirectory(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources"));
						// This module needs only the banner bitmap, saved under the same relative
						// path that replaces {0}.
						ResData.WiXDefBannerBitmap.Save(System.IO.Path.Combine(this.WiXProjectDirectory,"Resources\\WiXDefBannerBitmap.bmp"));
						strContent=strContent.Replace("{0}","Resources\\WiXDefBannerBitmap.bmp");
						string productXml=this.wsxContent.WxsDocument.OuterXml;
						int index=productXml.IndexOf("</Product>");
						if(index>=0) {
							productXml=productXml.Insert(index,strContent);
							this.wsxContent.WxsDocument.LoadXml(productXml);
						}
					}
				}
			}
		}
		/// <summary>
		/// Picks the base UI markup for a language string. Null or any unlisted value falls to
		/// Base0, since a string switch sends null to default.
		/// </summary>
		private string GetVsdBaseDialog(string language) {
			switch(language) {
				case "1028":
					return ResData.Base1028;
				case "1029":
					return ResData.Base1029;
				case "1031":
					return ResData.Base1031;
				case "1033":
					return ResData.Base1033;
				case "1036":
					return ResData.Base1036;
				case "1040":
					return ResData.Base1040;
				case "1041":
					return ResData.Base1041;
				case "1042":
					return ResData.Base1042;
				case "1045":
					return ResData.Base1045;
				case "1046":
					return ResData.Base1046;
				case "1049":
					return ResData.Base1049;
				case "1055":
					return ResData.Base1055;
				case "2052":
					return ResData.Base2052;
				case "3082":
					return ResData.Base3082;
				default:
					return ResData.Base0;
			}
		}
		/// <summary>
		/// Same language mapping as GetVsdBaseDialog, for the library ParseUISectionModule inserts;
		/// unlisted values give BasicDialogs0.
		/// </summary>
		private string GetVsdBasicDialog(string language) {
			switch(language) {
				case "1028":
					return ResData.BasicDialogs1028;
				case "1029":
					return ResData.BasicDialogs1029;
				case "1031":
					return ResData.BasicDialogs1031;
				case "1033":
					return ResData.BasicDialogs1033;
				case "1036":
					return ResData.BasicDialogs1036;
				case "1040":
					return ResData.BasicDialogs1040;
				case "1041":
					return ResData.BasicDialogs1041;
				case "1042":
					return ResData.BasicDialogs1042;
				case "1045":
					return ResData.BasicDialogs1045;
				case "1046":
					return ResData.BasicDialogs1046;
				case "1049":
					return ResData.BasicDialogs1049;
				case "1055":
					return ResData.BasicDialogs1055;
				case "2052":
					return ResData.BasicDialogs2052;
				case "3082":
					return ResData.BasicDialogs3082;
				default:
					return ResData.BasicDialogs0;
			}
		}
		/// <summary>
		/// Same mapping for the user-interface module resources, with UserInterface0 as the
		/// fallback.
		/// </summary>
		private string GetVsdUserInterface(string language) {
			switch(language) {
				case "1028":
					return ResData.UserInterface1028;
				case "1029":
					return ResData.UserInterface1029;
				case "1031":
					return ResData.UserInterface1031;
				case "1033":
					return ResData.UserInterface1033;
				case "1036":
					return ResData.UserInterface1036;
				case "1040":
					return ResData.UserInterface1040;
				case "1041":
					return ResData.UserInterface1041;
				case "1042":
					return ResData.UserInterface1042;
				case "1045":
					return ResData.UserInterface1045;
				case "1046":
					return ResData.UserInterface1046;
				case "1049":
					return ResData.UserInterface1049;
				case "1055":
					return ResData.UserInterface1055;
				case "2052":
					return ResData.UserInterface2052;
				case "3082":
					return ResData.UserInterface3082;
				default:
					return ResData.UserInterface0;
			}
		}
		/// <summary>
		/// Converts a string boolean to a boolean value, ignoring any conversion errors and returning the default
		/// value supplied.
		/// </summary>
		/// <param name="value">The string value to convert.</param>
		/// <param name="defaultValue">The default true/false value to return in case of a conversion error.</param>
		/// <returns>A boolean value.</returns>
		/// <remarks />
		private bool TryConvertToBoolean(string value,bool defaultValue) {
			bool result;
			try {
				// Convert.ToBoolean accepts "True" or "False" in any letter case with surrounding
				// white space; "yes" or "1" throws and yields defaultValue. A null string converts
				// to false, not to defaultValue.
				result=System.Convert.ToBoolean(value);
			} catch {
				return defaultValue;
			}
			return result;
		}
		/// <summary>
		/// Converts a string integer to a numeric value, ignoring any conversion errors and returning the 
		/// default value supplied.
		/// </summary>
		/// <param name="value">The string value to convert.</param>
		/// <param name="defaultValue">The default numeric value to return in case of a conversion error.</param>
		/// <returns>An integer value.</returns>
		/// <remarks />
		private int TryConvertToInt(string value,int defaultValue) {
			int result;
			try {
				// Non-integer or out-of-range text throws and yields defaultValue, e.g. "1.5" or
				// "2147483648". A null string converts to 0, not to defaultValue.
				result=System.Convert.ToInt32(value);
			} catch {
				return defaultValue;
			}
			return result;
		}
		#endregion
	}
}
