/* Stand-in for the sign-in library ApprovalUsers.dll, whose real service cannot be had here. It
 * reads its own INI file, named by the environment variable APPROVALUSERS_INI:
 *   [USERS] <user>=<password>   [DSM] INFO=<key of private documents' zip files>   [MAIL] <accountId>=<password> */
#include <stdlib.h>
#include "kernel32.c"

static const char *ini_file(void)
{
    const char *file = getenv("APPROVALUSERS_INI");
    return file ? file : "";
}

void GetUserStatus(const char *user, const char *password, char *message, int length)
{
    char stored[1024];
    FILE *f = open_ini(ini_file());
    if (!f) {
        snprintf(message, length, "ApprovalUsers: the users file '%s' cannot be read.", ini_file());
        return;
    }
    fclose(f);
    GetPrivateProfileString("USERS", user, "\n", stored, sizeof stored, ini_file());
    snprintf(message, length, "%s", password && strcmp(stored, password) == 0 ? "OK" : "INVALIDPASSWORD");
}

void GetDsmAcqInfo(char *info, int length)
{
    GetPrivateProfileString("DSM", "INFO", "", info, length, ini_file());
}

void GetMailAuth(int accountId, char *message, int length)
{
    char key[32];
    snprintf(key, sizeof key, "%d", accountId);
    if (GetPrivateProfileString("MAIL", key, "", message, length, ini_file()) == 0)
        snprintf(message, length, "KO|no password for mail account %d", accountId);
}
