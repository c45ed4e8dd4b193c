/*
 * Runs code as another Windows account. It logs the account on with LogonUser, duplicates the
 * token, and impersonates the duplicate through WindowsIdentity, keeping the returned context in a
 * field. Undo reverts to the earlier identity through that context, so Impersonate must succeed
 * first; otherwise the field is null and Undo fails with a wrapped exception. Both native token
 * handles are closed in a finally block whether or not impersonation succeeds. Errors from either
 * public method surface as ProvisioningException carrying the original message.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Provisioning.Library.Properties;

namespace Provisioning.Library
{
    public class WindowsIdentityImpersonate
    {
        /// <summary>
        /// Values match the Win32 logon provider constants and are passed to LogonUser as int; only
        /// LOGON32_PROVIDER_DEFAULT is used.
        /// </summary>
        public enum LogonProvider
        {
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT35 = 1,
            LOGON32_PROVIDER_WINNT40 = 2,
            LOGON32_PROVIDER_WINNT50 = 3
        }

        /// <summary>
        /// Win32 logon type values cast to int for LogonUser; only LOGON32_LOGON_INTERACTIVE is
        /// used.
        /// </summary>
        public enum LogonType
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
            LOGON32_LOGON_BATCH = 4,
            LOGON32_LOGON_SERVICE = 5,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
            LOGON32_LOGON_NEW_CREDENTIALS = 9
        } ;

        private class NativeMethods
        {
            /// <summary>
            /// SetLastError = true keeps the Win32 error code so that Marshal.GetLastWin32Error can
            /// read it after a failed logon.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            internal static extern bool LogonUser(
                String lpszUsername,
                String lpszDomain,
                String lpszPassword,
                int dwLogonType,
                int dwLogonProvider,
                ref IntPtr TokenHandle);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            internal static extern bool CloseHandle(IntPtr handle);

            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern bool DuplicateToken(
                IntPtr ExistingTokenHandle,
                int SECURITY_IMPERSONATION_LEVEL,
                ref IntPtr DuplicateTokenHandle);
        }

        /// <summary>
        /// Set by each successful ImpersonateValidUser and read by UndoImpersonation; a later
        /// Impersonate call overwrites it.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Returns true when impersonation starts and false when Impersonate yields no context;
        /// logon and token failures are thrown instead.
        /// </summary>
        public bool Impersonate(String userName, String domain, String password)
        {
            try
            {
                return ImpersonateValidUser(userName, domain, password);
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(exception.Message, exception);
            }
        }

        public void Undo()
        {
            try
            {
                UndoImpersonation();
            }
            catch (Exception exception)
            {
                throw new ProvisioningException(exception.Message, exception);
            }
        }

        private bool ImpersonateValidUser(String userName, String domain, String password)
        {
            var token = IntPtr.Zero;
            var tokenDuplicate = IntPtr.Zero;
            try
            {
                if (NativeMethods.LogonUser(userName, domain, password, (int) LogonType.LOGON32_LOGON_INTERACTIVE, (int) LogonProvider.LOGON32_PROVIDER_DEFAULT, ref token))
                {
                    // Passes 2 as the impersonation level requested for the duplicate token.
                    if (NativeMethods.DuplicateToken(token, 2, ref tokenDuplicate))
                    {
                        impersonationContext = new WindowsIdentity(tokenDuplicate).Impersonate();
                        // If no context comes back, control falls through to the return of false.
                        if (impersonationContext != null)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        throw new ApplicationException(Constants.DuplicateTokenFailed);
                    }
                }
                else
                {
                    // The error code is read right after the failed call, before another native
                    // call can overwrite it, and is formatted into the LogonFailed message.
                    int errorCode = Marshal.GetLastWin32Error();
                    var errorMessage = String.Format(Constants.LogonFailed, errorCode);
                    throw new ApplicationException(errorMessage);
                }
                return false;
            }
            finally
            {
                // Each handle is closed only if it was actually set.
                if (token != IntPtr.Zero)
                    NativeMethods.CloseHandle(token);
                if (tokenDuplicate != IntPtr.Zero)
                    NativeMethods.CloseHandle(tokenDuplicate);
            }
        }

        private void UndoImpersonation()
        {
            // Reverts to the identity that was in effect before Impersonate.
            impersonationContext.Undo();
        }
    }
}
