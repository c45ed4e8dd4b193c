/* Stand-in for advapi32.dll (LogonUser, DuplicateToken) and kernel32.dll (CloseHandle) on systems
 * other than Windows, built into libadvapi32.so for WindowsIdentityImpersonate. A token is the
 * local account's uid, as Mono's WindowsIdentity takes it there. LogonUser checks the password
 * against the account's shadow entry with crypt(); domain, logon type and provider are not checked. */
#include <crypt.h>
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <string.h>

#define ERROR_LOGON_FAILURE 1326

int LogonUser(const char *userName, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
    struct passwd *account = getpwnam(userName);
    struct spwd *shadow = getspnam(userName);
    const char *hash = (account && shadow && password) ? crypt(password, shadow->sp_pwdp) : NULL;

    if (hash == NULL || strcmp(hash, shadow->sp_pwdp) != 0)
    {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t existingToken, int impersonationLevel, intptr_t *duplicateToken)
{
    *duplicateToken = existingToken;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
