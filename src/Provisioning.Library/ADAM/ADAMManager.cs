/*
 * Creates directory objects through System.DirectoryServices: an organizational unit under a
 * server path, a nested Users unit, and a user inside it whose password is set through ADSI
 * SetOption and SetPassword calls. CreateTenantUnit chains these steps, passing each committed
 * DirectoryEntry on as the parent of the next. Each object is committed before it is used as a
 * parent or has its password set. AddUserToGroup adds an existing user to a group found by its own
 * LDAP path.
 */
using System;
using System.DirectoryServices;
using System.Security.Cryptography;
using Provisioning.Library.Properties;

namespace Provisioning.Library.ADAM
{
    public class ADAMManager
    {
        #region Private Constants

        /// <summary>
        /// Option codes and values passed to the ADSI SetOption call in CreateUser to pick the
        /// password port and the password encoding.
        /// </summary>
        private const long ADS_OPTION_PASSWORD_PORTNUMBER = 6;
        private const long ADS_OPTION_PASSWORD_METHOD = 7;
        private const int ADS_PASSWORD_ENCODE_REQUIRE_SSL = 0;
        private const int ADS_PASSWORD_ENCODE_CLEAR = 1;

        #endregion

        #region Public Methods

        /// <summary>
        /// Wraps any failure in a ProvisioningException whose message includes the distinguished
        /// name, so callers see a single exception type.
        /// </summary>
        public static void CreateTenantUnit(string ldapPath, string tenantOUDistinguishedName)
        {
            try
            {
                var tenantName = tenantOUDistinguishedName.Split('=')[1].ToLower();
                var ldapServer = new DirectoryEntry(ldapPath);
                var tenantOUEntry = CreateOU(tenantOUDistinguishedName, "No description provided", ldapServer);
                var userOUEntry = CreateOU("OU=Users", "Users", tenantOUEntry);
                // Sixteen random bytes encode in Base64 to a 24-character password string.
                var adminPassword = new byte[16];
                using (var random = new RNGCryptoServiceProvider())
                {
                    random.GetBytes(adminPassword);
                }
                // The port text "60000" goes to CreateUser as instancePort, where it is parsed to
                // an int for SetOption.
                CreateUser("CN=admin", string.Format("admin@{0}", tenantName), Convert.ToBase64String(adminPassword), string.Format("admin@{0}.com", tenantName), "60000", userOUEntry);
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(string.Format(Constants.ADAMTenantUnitCreationFailed, tenantOUDistinguishedName), exception);
            }
        }

        /// <summary>
        /// Creates only the tenant unit, with a caller-supplied description, and has no try/catch,
        /// so failures reach the caller unwrapped.
        /// </summary>
        public static void CreateTenantUnit(string ldapPath, string tenantOUDistinguishedName, string ouDescription)
        {
            DirectoryEntry ldapServer = new DirectoryEntry(ldapPath);
            CreateOU(tenantOUDistinguishedName, ouDescription, ldapServer);
        }

        /// <summary>
        /// Adds the unit as a child of parentDE and commits it; the returned entry exists in the
        /// directory and can serve as a parent for further children.
        /// </summary>
        public static DirectoryEntry CreateOU(string ouDistinguishedName, string ouDescription, DirectoryEntry parentDE)
        {
            var ou = parentDE.Children.Add(ouDistinguishedName, "OrganizationalUnit");

            ou.Properties["description"].Add(ouDescription);

            ou.CommitChanges();

            return ou;
        }

        /// <summary>
        /// Same as the overload above, except that it binds the parent from an LDAP path itself.
        /// </summary>
        public static DirectoryEntry CreateOU(string ouDistinguishedName, string ouDescription, string ldapPath)
        {
            DirectoryEntry ldapServer = new DirectoryEntry(ldapPath);
            var ou = ldapServer.Children.Add(ouDistinguishedName, "OrganizationalUnit");
            
            ou.Properties["description"].Add(ouDescription);

            ou.CommitChanges();
            return ou;
        }

        public static DirectoryEntry CreateUser(string userDistinguishedName, string userPrincipalName, string password, string email, string instancePort, DirectoryEntry parentDE)
        {
            DirectoryEntry user = parentDE.Children.Add(userDistinguishedName, "user");
            // The user is committed before SetPassword so that the password call acts on an object
            // that already exists in the directory.
            user.CommitChanges();
            // int.Parse throws FormatException if instancePort is not numeric, and that happens
            // after the user has already been committed.
            user.Invoke("SetOption", new object[] { ADS_OPTION_PASSWORD_PORTNUMBER, int.Parse(instancePort) });
            user.Invoke("SetOption", new object[] { ADS_OPTION_PASSWORD_METHOD, ADS_PASSWORD_ENCODE_CLEAR });
            user.Invoke("SetPassword", new object[] { password });
            user.Properties["userPrincipalName"].Value = userPrincipalName;
            user.Properties["mail"].Value = email;
            // Writing "FALSE" enables the account; it is saved in the same final commit as the
            // principal name and mail.
            user.Properties["msDS-UserAccountDisabled"].Value = "FALSE";
            user.CommitChanges();

            return user;
        }

        public static void AddUserToGroup(string fullUserDistinguishedName, string groupLDAPPath)
        {
            string userGroupPath = string.Format("LDAP://{0}", fullUserDistinguishedName);

            DirectoryEntry group = new DirectoryEntry(groupLDAPPath);

            if (!(bool) group.Invoke("IsMember", fullUserDistinguishedName))
                group.Invoke("Add", userGroupPath);
        }

        #endregion
    }
}
