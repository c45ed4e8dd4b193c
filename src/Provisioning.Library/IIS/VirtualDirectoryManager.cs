using System;
using System.Collections;
using Provisioning.Library.Properties;
using System.DirectoryServices;
using System.IO;
using System.Text.RegularExpressions;

namespace Provisioning.Library.IIS
{
    public class VirtualDirectoryManager
    {
        /// <summary>
        /// Chooses the W3SVC branch for Web and the MSFTPSVC branch for FTP when the parent path is
        /// built.
        /// </summary>
        public enum VirtualDirectoryType
        {
            FTP,
            Web
        }

        /// <summary>
        /// Same branch choice as VirtualDirectoryType, used only by CreateVirtualFolder.
        /// </summary>
        public enum VirtualFolderType
        {
            FTP,
            Web
        }

        public static void CreateVirtualDirectory(string iisServerAddress, string websiteId, string websitePhysicalPath, string virtualDirectoryName, VirtualDirectoryType directoryType)
        {
            try
            {
                DirectoryEntry iisParentFolder = (directoryType == VirtualDirectoryType.Web) ? new DirectoryEntry("IIS://" + iisServerAddress + "/W3SVC/" + websiteId + "/Root") : new DirectoryEntry("IIS://" + iisServerAddress + "/MSFTPSVC/" + websiteId + "/Root");
                DirectoryEntries iisVDirOrFolders = iisParentFolder.Children;
                // The child takes the parent's SchemaClassName, so the new node has the same
                // metabase class as the node it is added to.
                DirectoryEntry iisVDirOrFolder = iisVDirOrFolders.Add(virtualDirectoryName, iisParentFolder.SchemaClassName);
                // This first commit creates the node so that the property writes and AppCreate
                // below act on a saved object.
                iisVDirOrFolder.CommitChanges();
                // The physical path is checked only after that commit, so a missing folder raises
                // DirectoryNotFoundException while the node already exists; it is then wrapped
                // like any other failure.
                if (!Directory.Exists(websitePhysicalPath))
                    throw new DirectoryNotFoundException(Constants.VDirPhysicalPathFailed);
                iisVDirOrFolder.Properties["Path"].Value = websitePhysicalPath;
                iisVDirOrFolder.Properties["AccessRead"][0] = true;
                if (directoryType == VirtualDirectoryType.Web)
                {
                    // Creates an application at this node; true is passed as the in-process flag.
                    iisVDirOrFolder.Invoke("AppCreate", true);
                    iisVDirOrFolder.Properties["AppFriendlyName"][0] = virtualDirectoryName;
                    // IIS tries the default documents in this comma-separated order.
                    iisVDirOrFolder.Properties["DefaultDoc"][0] = "default.htm,default.aspx,default.asp";
                }
                iisVDirOrFolder.CommitChanges();
                // Runs for both Web and FTP nodes, after the second commit.
                SwitchVirtualDirectoryAspNetVersion(iisVDirOrFolder);
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(Constants.VirtualDirectoryCreationFailed, exception);
            }
        }

        public static void CreateVirtualDirectory(string iisServerAddress, string websiteId, string websitePhysicalPath, string virtualDirectoryName, VirtualDirectoryType directoryType, string parentFolder)
        {
            try
            {
                DirectoryEntry iisParentFolder = (directoryType == VirtualDirectoryType.Web) ? new DirectoryEntry("IIS://" + iisServerAddress + "/W3SVC/" + websiteId + "/Root/" + parentFolder) : new DirectoryEntry("IIS://" + iisServerAddress + "/MSFTPSVC/" + websiteId + "/Root/" + parentFolder);
                DirectoryEntries iisVDirOrFolders = iisParentFolder.Children;
                DirectoryEntry iisVDirOrFolder = iisVDirOrFolders.Add(virtualDirectoryName, iisParentFolder.SchemaClassName);
                iisVDirOrFolder.CommitChanges();
                if (!Directory.Exists(websitePhysicalPath))
                    throw new DirectoryNotFoundException(Constants.VDirPhysicalPathFailed);
                iisVDirOrFolder.Properties["Path"].Value = websitePhysicalPath;
                iisVDirOrFolder.Properties["AccessRead"][0] = true;
                if (directoryType == VirtualDirectoryType.Web)
                {
                    iisVDirOrFolder.Invoke("AppCreate", true);
                    iisVDirOrFolder.Properties["AppFriendlyName"][0] = virtualDirectoryName;
                    iisVDirOrFolder.Properties["DefaultDoc"][0] = "default.htm,default.aspx,default.asp";
                }
                iisVDirOrFolder.CommitChanges();
                SwitchVirtualDirectoryAspNetVersion(iisVDirOrFolder);
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(Constants.VirtualDirectoryCreationFailed, exception);
            }
        }

        /// <summary>
        /// Differs from CreateVirtualDirectory in that it makes no AppCreate call, so no
        /// application is created, and in its failure message.
        /// </summary>
        public static void CreateVirtualFolder(string iisServerAddress, string websiteId, string folderPhysicalPath, string virtualFolderName, VirtualFolderType folderType)
        {
            try
            {
                DirectoryEntry iisParentFolder = (folderType == VirtualFolderType.Web) ? new DirectoryEntry("IIS://" + iisServerAddress + "/W3SVC/" + websiteId + "/Root") : new DirectoryEntry("IIS://" + iisServerAddress + "/MSFTPSVC/" + websiteId + "/Root");
                DirectoryEntries iisVDirOrFolders = iisParentFolder.Children;
                DirectoryEntry iisVDirOrFolder = iisVDirOrFolders.Add(virtualFolderName, iisParentFolder.SchemaClassName);
                iisVDirOrFolder.CommitChanges();
                if (!Directory.Exists(folderPhysicalPath))
                    throw new DirectoryNotFoundException(Constants.VDirPhysicalPathFailed);
                iisVDirOrFolder.Properties["Path"].Value = folderPhysicalPath;
                iisVDirOrFolder.Properties["AccessRead"][0] = true;
                if (folderType == VirtualFolderType.Web)
                {
                    iisVDirOrFolder.Properties["AppFriendlyName"][0] = virtualFolderName;
                    iisVDirOrFolder.Properties["DefaultDoc"][0] = "default.htm,default.aspx,default.asp";
                }
                iisVDirOrFolder.CommitChanges();
                SwitchVirtualDirectoryAspNetVersion(iisVDirOrFolder);
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(Constants.VirtualFolderCreationFailed, exception);
            }
        }

        /// <summary>
        /// Finds the child by name and by the parent's schema class; if no such child exists, Find
        /// throws and the error is wrapped.
        /// </summary>
        public static void DeleteVirtualDirectory(string iisServerAddress, string websiteId, string virtualDirectoryName, VirtualDirectoryType directoryType)
        {
            try
            {
                DirectoryEntry iisParentFolder = (directoryType == VirtualDirectoryType.Web) ? new DirectoryEntry("IIS://" + iisServerAddress + "/W3SVC/" + websiteId + "/Root")
                    : new DirectoryEntry("IIS://" + iisServerAddress + "/MSFTPSVC/" + websiteId + "/Root");
                DirectoryEntries iisVDirOrFolders = iisParentFolder.Children;
                iisVDirOrFolders.Remove(iisVDirOrFolders.Find(virtualDirectoryName, iisParentFolder.SchemaClassName));
                // The removal is saved by committing the parent entry.
                iisParentFolder.CommitChanges();
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(Constants.VirtualFolderDeletionFailed, exception);
            }
        }

        /// <summary>
        /// Same removal as the overload above, performed under a nested parent folder below Root.
        /// </summary>
        public static void DeleteVirtualDirectory(string iisServerAddress, string websiteId, string virtualDirectoryName, VirtualDirectoryType directoryType, string parentFolder)
        {
            try
            {
                DirectoryEntry iisParentFolder = (directoryType == VirtualDirectoryType.Web) ? new DirectoryEntry("IIS://" + iisServerAddress + "/W3SVC/" + websiteId + "/Root/" + parentFolder)
                                                     : new DirectoryEntry("IIS://" + iisServerAddress + "/MSFTPSVC/" + websiteId + "/Root/" + parentFolder);
                DirectoryEntries iisVDirOrFolders = iisParentFolder.Children;
                iisVDirOrFolders.Remove(iisVDirOrFolders.Find(virtualDirectoryName, iisParentFolder.SchemaClassName));
                iisParentFolder.CommitChanges();
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(Constants.VirtualFolderDeletionFailed, exception);
            }
        }

        /// <summary>
        /// Rewrites the version in ScriptMaps entries that contain "Framework": in
        /// "...\Framework\v1.1.4322\aspnet_isapi.dll" the regex matches "1.1.4322" between "\v" and
        /// the next "\" and replaces it with "2.0.50727".
        /// </summary>
        private static void SwitchVirtualDirectoryAspNetVersion(DirectoryEntry virtualDirectory)
        {
            PropertyValueCollection propValue = virtualDirectory.Properties["ScriptMaps"];
            ArrayList arrList = new ArrayList();
            string aspNetVersion = "2.0.50727";
            var regEx = new Regex(@"(?<=\\v)\d{1}\.\d{1}\.\d{1,5}(?=\\)");
            // Entries without "Framework" are copied unchanged, and the order of the list is kept.
            foreach (string value in propValue)
            {
                if (value.Contains("Framework"))
                    arrList.Add(regEx.Replace(value, aspNetVersion));
                else
                    arrList.Add(value);
            }
            // Assigning the array replaces the whole multi-valued property, and the commit saves
            // it.
            virtualDirectory.Properties["ScriptMaps"].Value = arrList.ToArray();
            virtualDirectory.CommitChanges();
        }
    }
}
