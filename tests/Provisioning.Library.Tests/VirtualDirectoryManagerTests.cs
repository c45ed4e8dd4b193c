/*
 * Checks VirtualDirectoryManager against an IIS metabase tree that the static constructor builds
 * once: web site 1 and FTP site 1, each with a Root. The tree is shared by all tests, so each test
 * creates entries under names that no other test uses. The root's values differ from what the
 * manager writes, which lets the tests tell set values from inherited ones. After each call, the
 * tests read the entries back by metabase path.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using Provisioning.Library.IIS;
using Xunit;
using VirtualDirectoryType = Provisioning.Library.IIS.VirtualDirectoryManager.VirtualDirectoryType;
using VirtualFolderType = Provisioning.Library.IIS.VirtualDirectoryManager.VirtualFolderType;

namespace Provisioning.Library.Tests
{
    public class VirtualDirectoryManagerTests
    {
        private const string Site = "IIS://localhost/W3SVC/1/Root";
        /// <summary>
        /// The temp folder exists, so it serves as a physical path. The missing-path test appends a
        /// new GUID to it to get a path that does not exist.
        /// </summary>
        private static readonly string Folder = Path.GetTempPath();

        static VirtualDirectoryManagerTests()
        {
            var server = new DirectoryEntry("IIS://localhost");
            // Each level is committed before its child is added, since adding children binds the
            // parent.
            var root = Create(Create(Create(server, "W3SVC", "IIsWebService"), "1", "IIsWebServer"), "Root", "IIsWebVirtualDir");
            root.Properties["AccessRead"].Value = false;
            root.Properties["AppFriendlyName"].Value = "Default Application";
            root.Properties["DefaultDoc"].Value = "index.htm";
            // The test on shop expects the .aspx entry's framework folder to become v2.0.50727 and
            // the .php entry to stay as it is.
            root.Properties["ScriptMaps"].Value = new object[] { @".aspx,C:\WINDOWS\Microsoft.NET\Framework\v1.1.4322\aspnet_isapi.dll,1", @".php,C:\PHP\php5isapi.dll,5" };
            var ftpRoot = Create(Create(Create(server, "MSFTPSVC", "IIsFtpService"), "1", "IIsFtpServer"), "Root", "IIsFtpVirtualDir");
            ftpRoot.Properties["AccessRead"].Value = false;
        }

        [Fact]
        public void CreateVirtualDirectory_Web_MakesApplicationOnAspNet2()
        {
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Folder, "shop", VirtualDirectoryType.Web);

            var shop = new DirectoryEntry(Site + "/shop");
            Assert.Equal("IIsWebVirtualDir", shop.SchemaClassName);
            Assert.Equal(Folder, shop.Properties["Path"].Value);
            // The root has AccessRead false and DefaultDoc index.htm, so these values come from
            // the manager, not from the parent.
            Assert.Equal(true, shop.Properties["AccessRead"].Value);
            // AppRoot is the metabase path under /LM, which shows that an application was created
            // on the new directory.
            Assert.Equal("/LM/W3SVC/1/Root/shop", shop.Properties["AppRoot"].Value);
            Assert.Equal(0, shop.Properties["AppIsolated"].Value);
            // The friendly name is the directory's own name rather than the root's Default
            // Application.
            Assert.Equal("shop", shop.Properties["AppFriendlyName"].Value);
            Assert.Equal("default.htm,default.aspx,default.asp", shop.Properties["DefaultDoc"].Value);
            Assert.Equal(new object[] { @".aspx,C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,1", @".php,C:\PHP\php5isapi.dll,5" }, shop.Properties["ScriptMaps"].Value);
        }

        [Fact]
        public void CreateVirtualDirectory_Ftp_IsNoApplication()
        {
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Folder, "files", VirtualDirectoryType.FTP);

            var files = new DirectoryEntry("IIS://localhost/MSFTPSVC/1/Root/files");
            Assert.Equal(Folder, files.Properties["Path"].Value);
            Assert.Equal(true, files.Properties["AccessRead"].Value);
            // No AppRoot means that no application is created for an FTP directory.
            Assert.Null(files.Properties["AppRoot"].Value);
        }

        [Fact]
        public void CreateVirtualDirectory_UnderParentFolder()
        {
            VirtualDirectoryManager.CreateVirtualFolder("localhost", "1", Folder, "blog", VirtualFolderType.Web);

            // The last argument names a folder under Root, so the directory goes to
            // Root/blog/admin and its AppRoot follows.
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Folder, "admin", VirtualDirectoryType.Web, "blog");

            Assert.Equal("/LM/W3SVC/1/Root/blog/admin", new DirectoryEntry(Site + "/blog/admin").Properties["AppRoot"].Value);
        }

        [Fact]
        public void CreateVirtualDirectory_MissingPhysicalPath_Throws()
        {
            var exception = Assert.Throws<ProvisioningException>(() => VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Path.Combine(Folder, Guid.NewGuid().ToString()), "lost", VirtualDirectoryType.Web));

            Assert.Equal("Virtual directory creation failed.", exception.Message);
            Assert.IsType<DirectoryNotFoundException>(exception.InnerException);
            // A missing physical path surfaces as a DirectoryNotFoundException wrapped in the
            // ProvisioningException.
            Assert.Equal("Specified physical path for vDirectory is not found.", exception.InnerException.Message);
        }

        [Fact]
        public void CreateVirtualFolder_SetsPathWithoutApplication()
        {
            VirtualDirectoryManager.CreateVirtualFolder("localhost", "1", Folder, "images", VirtualFolderType.Web);

            var images = new DirectoryEntry(Site + "/images");
            Assert.Equal(Folder, images.Properties["Path"].Value);
            Assert.Null(images.Properties["AppRoot"].Value);
            // Site 9 does not exist, so the same call fails there and is wrapped.
            var exception = Assert.Throws<ProvisioningException>(() => VirtualDirectoryManager.CreateVirtualFolder("localhost", "9", Folder, "images", VirtualFolderType.Web));
            Assert.Equal("Virtual folder creation failed.", exception.Message);
        }

        [Fact]
        public void DeleteVirtualDirectory_RemovesIt()
        {
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Folder, "old", VirtualDirectoryType.Web);
            VirtualDirectoryManager.CreateVirtualFolder("localhost", "1", Folder, "archive", VirtualFolderType.Web);
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", Folder, "old", VirtualDirectoryType.Web, "archive");

            VirtualDirectoryManager.DeleteVirtualDirectory("localhost", "1", "old", VirtualDirectoryType.Web);
            // The same name at Root and under archive is deleted separately, and the parent folder
            // argument chooses which one.
            VirtualDirectoryManager.DeleteVirtualDirectory("localhost", "1", "old", VirtualDirectoryType.Web, "archive");

            // Reading SchemaClassName binds the entry, so a COMException here shows the entry is
            // gone.
            Assert.Throws<COMException>(() => new DirectoryEntry(Site + "/old").SchemaClassName);
            Assert.Throws<COMException>(() => new DirectoryEntry(Site + "/archive/old").SchemaClassName);
            var exception = Assert.Throws<ProvisioningException>(() => VirtualDirectoryManager.DeleteVirtualDirectory("localhost", "1", "old", VirtualDirectoryType.Web));
            Assert.Equal("Virtual folder deletion failed.", exception.Message);
        }

        /// <summary>
        /// Adds and commits a child, then returns it so the caller can nest the next level under
        /// it.
        /// </summary>
        private static DirectoryEntry Create(DirectoryEntry parent, string name, string schemaClassName)
        {
            var entry = parent.Children.Add(name, schemaClassName);
            entry.CommitChanges();
            return entry;
        }
    }
}
