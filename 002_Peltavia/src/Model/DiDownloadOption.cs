/*
 * Holds the user's transfer destination settings: a parent folder, a subfolder naming scheme and
 * two checkbox flags. Load starts from GetDefault, which builds a "Transferred" folder under
 * Pictures and creates it on disk. It then overrides those values from an XML settings file if one
 * exists. VerifyDownloadOption checks the chosen folder in a fixed order and returns the first
 * failing result: existence and a defined enum, then prohibited location, then access rules, then
 * path length. Clone gives a field-by-field copy.
 */
#region

using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;

using Peltavia.Constants;
using System;

#endregion

namespace Peltavia.Model
{
    [Serializable]
    public class DiDownloadOption
    {
        /// <summary>
        /// Gets or sets the parent folder.
        /// </summary>
        /// <value>
        /// The parent folder.
        /// </value>
        public string ParentFolder { get; set; }
        /// <summary>
        /// Gets or sets the child forler.
        /// </summary>
        /// <value>
        /// The child forler.
        /// </value>
        public DiApplicationConstants.DiSaveSubfolderType ChildForler { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [create sub folder is checked].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [create sub folder is checked]; otherwise, <c>false</c>.
        /// </value>
        public bool CreateSubFolderIsChecked { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [download metadata is checked].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [download metadata is checked]; otherwise, <c>false</c>.
        /// </value>
        public bool DownloadMetadataIsChecked { get; set; }
        /// <summary>
        /// Loads this instance.
        /// </summary>
        /// <returns></returns>
        public static DiDownloadOption Load()
        {
            // GetDefault runs even when a settings file exists, so the default folder is created
            // on disk on every Load. Its ParentFolder survives only when the file gives no
            // non-empty value.
            var result = GetDefault();
            var parentFolder = "";
            result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd;
            // Raw text values start as "True", so a flag missing from the file ends up true,
            // matching GetDefault.
            var createSubFolderIsChecked = "True";
            var downloadMetadataIsChecked = "True";

            if (File.Exists(DiApplicationConstants.DownloadSettingFilePath))
            {
                // Expects root/section/data elements, each with a name attribute. A missing
                // element or attribute makes Element or Attribute return null and the access
                // throws. Malformed XML makes XDocument.Load throw, and neither case is caught
                // here.
                var root = XDocument.Load(DiApplicationConstants.DownloadSettingFilePath);
                foreach (var setting in root.Element("root").Element("section").Elements("data"))
                {
                    if (setting.Attribute("name").Value == "ParentFolder")
                    {
                        parentFolder = setting.Value;
                    }
                    else if (setting.Attribute("name").Value == "ChildForler")
                    {
                        // Matching is exact and case-sensitive. Any other text, such as
                        // "yyyymmdd", falls to the default and gives yyyyMMdd.
                        switch (setting.Value)
                        {
                            case "yyyyMMdd":
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd;
                                break;
                            case "yyyy_MM":
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyy_MM;
                                break;
                            case "yyyy_yyyyMMdd":
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyy_yyyyMMdd;
                                break;
                            case "yyyy_MM_yyyyMMdd":
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyy_MM_yyyyMMdd;
                                break;
                            case "None":
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.None;
                                break;
                            default:
                                result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd;
                                break;
                        }
                    }
                    else if (setting.Attribute("name").Value == "CreateSubFolderIsChecked")
                    {
                        createSubFolderIsChecked = setting.Value;
                    }
                    else if (setting.Attribute("name").Value == "DownloadMetadataIsChecked")
                    {
                        downloadMetadataIsChecked = setting.Value;
                    }
                }
            }

            // An empty ParentFolder entry in the file keeps the default Pictures\Transferred path.
            if (!string.IsNullOrEmpty(parentFolder))
            {
                result.ParentFolder = parentFolder;
            }

            // Only the exact text "True" sets the flag. "true", "1" or an empty value all give
            // false.
            if (createSubFolderIsChecked != null && createSubFolderIsChecked == "True")
            {
                result.CreateSubFolderIsChecked = true;
            }
            else
            {
                result.CreateSubFolderIsChecked = false;
            }

            if (downloadMetadataIsChecked != null && downloadMetadataIsChecked == "True")
            {
                result.DownloadMetadataIsChecked = true;
            }
            else
            {
                result.DownloadMetadataIsChecked = false;
            }

            return result;
        }
        /// <summary>
        /// Gets the default.
        /// </summary>
        /// <returns></returns>
        public static DiDownloadOption GetDefault()
        {
            // SpecialFolderOption.Create makes Pictures itself if it is absent, so CreateDirectory
            // below has an existing parent to work under.
            var result = new DiDownloadOption
                                 {// Set Pictures as default download location.
                                     ParentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create), "Transferred")
                                 };

            // Create "Transferred" folder if not exists
            Directory.CreateDirectory(result.ParentFolder);

            // These defaults match the fallbacks Load uses when the file omits a setting.
            result.ChildForler = DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd;
            result.CreateSubFolderIsChecked = true;
            result.DownloadMetadataIsChecked = true;

            return result;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public DiDownloadOption Clone()
        {
            // Every field is a string, enum or bool, so this copy shares no mutable state with the
            // original.
            return new DiDownloadOption
                   {
                       ParentFolder = ParentFolder,
                       ChildForler = ChildForler,
                       CreateSubFolderIsChecked = CreateSubFolderIsChecked,
                       DownloadMetadataIsChecked = DownloadMetadataIsChecked
                   };
        }

        /// <summary>
        /// Verifies the download option.
        /// </summary>
        /// <returns></returns>
        public DiApplicationConstants.DiProcessingResult VerifyDownloadOption()
        {
            // Existence is checked first so the later checks run against a real folder; DriveInfo,
            // DirectoryInfo attributes and the ACL read all touch it. A null ParentFolder makes
            // Directory.Exists return false and yields TransFolderNotAccess. Enum.IsDefined
            // rejects a value cast from an undefined number.
            if (!Directory.Exists(ParentFolder) ||
                !Enum.IsDefined(typeof (DiApplicationConstants.DiSaveSubfolderType), ChildForler))
            {
                return DiApplicationConstants.DiProcessingResult.TransFolderNotAccess;
            }

            if (isProhibitedFolder())
            {
                return DiApplicationConstants.DiProcessingResult.TransFolderNotSupport;
            }

            // TransFolderNotAccess can come from here or from the first check, so the result alone
            // does not tell the two causes apart.
            if (!hasAccessPermit())
            {
                return DiApplicationConstants.DiProcessingResult.TransFolderNotAccess;
            }

            // Length is checked last, so only a folder that passed all earlier checks can yield
            // TransFolderTooLong.
            if (ParentFolder.Length > DiApplicationConstants.MaxFolderPathLength)
            {
                return DiApplicationConstants.DiProcessingResult.TransFolderTooLong;
            }

            return DiApplicationConstants.DiProcessingResult.Success;
        }

        /// <summary>
        /// True for any non-fixed drive, a network share (\\server\share), a path starting with a
        /// listed folder (case-insensitive), or a hidden folder that is not a drive root.
        /// </summary>
        private bool isProhibitedFolder()
        {
            // A UNC root such as \\server\share is rejected before DriveInfo is built, because
            // DriveInfo does not accept UNC paths.
            if (Path.GetPathRoot(ParentFolder).StartsWith(@"\\")) return true;
            var driveInfo = new DriveInfo(ParentFolder);
            if (driveInfo.DriveType != DriveType.Fixed) return true;
            // Both sides are lowercased, so the prefix match ignores case.
            if(DiApplicationConstants.ProhibitedFolders.Any(x => ParentFolder.ToLower().StartsWith(x.ToLower()))) return true;
            var dirInfo = new DirectoryInfo(ParentFolder);
            // Parent is null only for a drive root, so a root's Hidden attribute is ignored while
            // any hidden subfolder is rejected.
            if (dirInfo.Parent != null && dirInfo.Attributes.HasFlag(FileAttributes.Hidden)) return true;
            return false;
        }

        /// <summary>
        /// Returns true as soon as the folder's ACL holds any Allow rule, whatever identity or
        /// right it names; Deny rules are not weighed. Any exception while reading the ACL, such as
        /// UnauthorizedAccessException, yields false.
        /// </summary>
        private bool hasAccessPermit()
        {
            var hasAccess = false;
            try
            {
                var accessControlList = Directory.GetAccessControl(ParentFolder);
                // The two true arguments include both explicit and inherited rules, with
                // identities resolved to NTAccount names.
                var accessRules = accessControlList.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule rule in accessRules)
                {
                    if (rule.AccessControlType == AccessControlType.Allow)
                    {
                        hasAccess = true;
                        break;
                    }
                }
            }
            catch
            {
                hasAccess = false;
            }
            return hasAccess;
        }
    }
}
