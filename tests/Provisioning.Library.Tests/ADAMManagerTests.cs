/*
 * Checks ADAMManager against a directory whose O=Tenants partition the static constructor creates
 * once. The store is shared by every test in the process, so each test works on a tenant, OU, user
 * or group name that no other test uses, because creating one twice throws. Each test calls one
 * manager method and then opens the written entries by DN to check their class and properties.
 */
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Provisioning.Library.ADAM;
using Xunit;

// Impersonation changes the effective user of the whole process: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Provisioning.Library.Tests
{
    public class ADAMManagerTests
    {
        private const string Server = "LDAP://localhost:50000/";
        private const string Partition = Server + "O=Tenants";

        /// <summary>
        /// Runs once before the first test. Every call below creates its entries under this
        /// partition, and a second Add of it would fail as already existing.
        /// </summary>
        static ADAMManagerTests()
        {
            new DirectoryEntry(Server).Children.Add("O=Tenants", "organization").CommitChanges();
        }

        [Fact]
        public void CreateTenantUnit_MakesTenantUsersAndAdmin()
        {
            ADAMManager.CreateTenantUnit(Partition, "OU=Contoso");

            Assert.Equal("No description provided", new DirectoryEntry(Server + "OU=Contoso,O=Tenants").Properties["description"].Value);
            Assert.Equal("Users", new DirectoryEntry(Server + "OU=Users,OU=Contoso,O=Tenants").Properties["description"].Value);
            var admin = new DirectoryEntry(Server + "CN=admin,OU=Users,OU=Contoso,O=Tenants");
            Assert.Equal("user", admin.SchemaClassName);
            Assert.Equal("admin@contoso", admin.Properties["userPrincipalName"].Value);
            Assert.Equal("admin@contoso.com", admin.Properties["mail"].Value);
            Assert.Equal("FALSE", admin.Properties["msDS-UserAccountDisabled"].Value);
            Assert.NotNull(admin.Properties["userPassword"].Value);
        }

        [Fact]
        public void CreateTenantUnit_GivesEachAdminItsOwnPassword()
        {
            ADAMManager.CreateTenantUnit(Partition, "OU=Tailspin");
            ADAMManager.CreateTenantUnit(Partition, "OU=Wingtip");

            // Two tenants created in turn get different passwords, so the password is not a fixed
            // value.
            Assert.NotEqual(new DirectoryEntry(Server + "CN=admin,OU=Users,OU=Tailspin,O=Tenants").Properties["userPassword"].Value,
                new DirectoryEntry(Server + "CN=admin,OU=Users,OU=Wingtip,O=Tenants").Properties["userPassword"].Value);
        }

        [Fact]
        public void CreateTenantUnit_ExistingTenant_ThrowsWithDirectoryError()
        {
            ADAMManager.CreateTenantUnit(Partition, "OU=Northwind");

            // Creating the same tenant again fails in the directory, and the manager wraps that
            // COMException in a ProvisioningException naming the unit.
            var exception = Assert.Throws<ProvisioningException>(() => ADAMManager.CreateTenantUnit(Partition, "OU=Northwind"));

            Assert.Equal("Creation of virtual folder AD/AM tenant unit OU=Northwind failed.", exception.Message);
            Assert.IsType<COMException>(exception.InnerException);
        }

        [Fact]
        public void CreateTenantUnit_WithDescription_StoresIt()
        {
            ADAMManager.CreateTenantUnit(Partition, "OU=Fabrikam", "Fabrikam hosting");

            Assert.Equal("Fabrikam hosting", new DirectoryEntry(Server + "OU=Fabrikam,O=Tenants").Properties["description"].Value);
        }

        [Fact]
        public void CreateOU_UnderLdapPath()
        {
            // The arguments are the new OU's name, its description and the LDAP path of its
            // parent.
            ADAMManager.CreateOU("OU=Sales", "Sales", Partition);

            Assert.Equal("Sales", new DirectoryEntry(Server + "OU=Sales,O=Tenants").Properties["description"].Value);
        }

        [Fact]
        public void CreateUser_UnderEntry_SetsPasswordAndMail()
        {
            ADAMManager.CreateUser("CN=jane", "jane@tenants", "Secret-1", "jane@tenants.com", "50000", new DirectoryEntry(Partition));

            var user = new DirectoryEntry(Server + "CN=jane,O=Tenants");
            Assert.Equal("Secret-1", user.Properties["userPassword"].Value);
            Assert.Equal("jane@tenants", user.Properties["userPrincipalName"].Value);
            Assert.Equal("jane@tenants.com", user.Properties["mail"].Value);
        }

        [Fact]
        public void AddUserToGroup_TwiceAddsOnce()
        {
            new DirectoryEntry(Partition).Children.Add("CN=Operators", "group").CommitChanges();

            ADAMManager.AddUserToGroup("CN=admin,OU=Users,O=Tenants", Server + "CN=Operators,O=Tenants");
            ADAMManager.AddUserToGroup("CN=admin,OU=Users,O=Tenants", Server + "CN=Operators,O=Tenants");

            // A single value comes back as itself and two values as an array, so this equality
            // shows that the second call did not add the DN again.
            Assert.Equal("CN=admin,OU=Users,O=Tenants", new DirectoryEntry(Server + "CN=Operators,O=Tenants").Properties["member"].Value);
        }
    }
}
