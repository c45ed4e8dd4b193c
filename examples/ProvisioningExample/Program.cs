/*
 * Sets up an LDAP partition and IIS web site 1 with its root virtual directory, then provisions
 * one tenant in both stores and prints what was written. CreateTenantUnit adds the tenant's unit
 * and admin user under O=Tenants, and the admin is read back by its DN. CreateVirtualDirectory
 * then publishes a temp folder of the same name under site 1's Root. Each parent is committed
 * before a child is added to it, so the whole chain exists before the manager calls.
 */
using System;
using System.DirectoryServices;
using System.IO;
using Provisioning.Library.ADAM;
using Provisioning.Library.IIS;

namespace ProvisioningExample
{
    // Provisions a tenant and publishes its site: dotnet run --project examples/ProvisioningExample -- <tenant>
    public class Program
    {
        public static void Main(string[] args)
        {
            // The tenant name serves as the OU, the folder and the virtual directory name.
            var tenant = args.Length > 0 ? args[0] : "Contoso";

            // The partition and site 1, as an administrator sets them up.
            new DirectoryEntry("LDAP://localhost:50000").Children.Add("O=Tenants", "organization").CommitChanges();
            new DirectoryEntry("IIS://localhost").Children.Add("W3SVC", "IIsWebService").CommitChanges();
            new DirectoryEntry("IIS://localhost/W3SVC").Children.Add("1", "IIsWebServer").CommitChanges();
            var root = new DirectoryEntry("IIS://localhost/W3SVC/1").Children.Add("Root", "IIsWebVirtualDir");
            root.Properties["AccessRead"].Value = true;
            root.Properties["AppFriendlyName"].Value = "Default Application";
            root.Properties["DefaultDoc"].Value = "default.htm";
            root.CommitChanges();

            ADAMManager.CreateTenantUnit("LDAP://localhost:50000/O=Tenants", "OU=" + tenant);
            var admin = new DirectoryEntry("LDAP://localhost:50000/CN=admin,OU=Users,OU=" + tenant + ",O=Tenants");
            Console.WriteLine("userPrincipalName: " + admin.Properties["userPrincipalName"].Value);
            Console.WriteLine("mail: " + admin.Properties["mail"].Value);

            // CreateDirectory returns the folder if it already exists, and the virtual directory
            // call fails on a physical path that does not exist.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), tenant)).FullName;
            VirtualDirectoryManager.CreateVirtualDirectory("localhost", "1", folder, tenant, VirtualDirectoryManager.VirtualDirectoryType.Web);
            var site = new DirectoryEntry("IIS://localhost/W3SVC/1/Root/" + tenant);
            Console.WriteLine("Path: " + site.Properties["Path"].Value);
            Console.WriteLine("AppRoot: " + site.Properties["AppRoot"].Value);
        }
    }
}
