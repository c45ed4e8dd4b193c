/*
 * Checks impersonation on Linux by reading the process's effective user id before, during and
 * after Impersonate. It then compares that id with the test account's entry in /etc/passwd.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Provisioning.Library.Tests
{
    // Needs the local account that .ci/run creates.
    public class WindowsIdentityImpersonateTests
    {
        private const string Account = "provisioningtest";
        private const string Password = "Provisioning-Test-1";

        [Fact]
        public void Impersonate_SwitchesEffectiveUserUntilUndo()
        {
            var originalUid = EffectiveUid();
            var impersonation = new WindowsIdentityImpersonate();

            Assert.True(impersonation.Impersonate(Account, ".", Password));
            var impersonatedUid = EffectiveUid();
            impersonation.Undo();

            // The third colon-separated field of a passwd line is the numeric user id.
            Assert.Equal(File.ReadAllLines("/etc/passwd").First(line => line.StartsWith(Account + ":")).Split(':')[2], impersonatedUid);
            Assert.Equal(originalUid, EffectiveUid());
        }

        [Fact]
        public void Impersonate_WrongPassword_ThrowsLogonFailure()
        {
            var exception = Assert.Throws<ProvisioningException>(() => new WindowsIdentityImpersonate().Impersonate(Account, ".", "wrong"));

            Assert.Equal("Local logon failed, error code 1326", exception.Message);
        }

        private static string EffectiveUid()
        {
            // The Uid line lists the real, effective, saved and filesystem ids, each after a tab.
            // For Uid:\t1000\t1001\t1001\t1001, index 2 gives 1001, the effective id.
            return File.ReadAllLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t')[2];
        }
    }
}
