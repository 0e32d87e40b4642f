/* Stand-in for the Windows logon and LSA secrets of advapi32.dll, which these machines lack.
   Mono loads it as libadvapi32.so for "advapi32.dll". Its data lives in the folder named by the
   environment variable ADVAPI32_STANDIN: the file `accounts` lists one `DOMAIN\account password` a line,
   and each LSA private data is a file named after its key. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326
#define STATUS_OBJECT_PATH_NOT_FOUND 0xC000003Au
#define ERROR_PATH_NOT_FOUND 3

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } LSA_UNICODE_STRING;

/* UTF-16 (count units, or up to the terminating 0 where count is -1) to UTF-8 */
static void utf8(const uint16_t *s, int count, char *out, size_t size)
{
    size_t n = 0;
    for (int i = 0; (count < 0 ? s[i] != 0 : i < count) && n + 5 < size; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && (count < 0 || i + 1 < count) && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int standin_path(const char *name, char *path, size_t size)
{
    const char *folder = getenv("ADVAPI32_STANDIN");
    return folder != NULL && snprintf(path, size, "%s/%s", folder, name) < (int)size;
}

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
               uint32_t logonType, uint32_t provider, void **token)
{
    char account[512], wanted[512], secret[512], path[4096], line[2048];
    utf8(domain ? domain : (const uint16_t *)u"", -1, account, 256);
    size_t n = strlen(account);
    account[n++] = '\\';
    utf8(user, -1, account + n, sizeof account - n);
    utf8(password ? password : (const uint16_t *)u"", -1, secret, sizeof secret);

    FILE *accounts = standin_path("accounts", path, sizeof path) ? fopen(path, "r") : NULL;
    int found = 0;
    while (accounts != NULL && !found && fgets(line, sizeof line, accounts)) {
        line[strcspn(line, "\r\n")] = 0;
        char *space = strchr(line, ' ');
        if (space == NULL || (size_t)(space - line) >= sizeof wanted) continue;
        memcpy(wanted, line, space - line);
        wanted[space - line] = 0;
        found = strcasecmp(wanted, account) == 0 && strcmp(space + 1, secret) == 0;
    }
    if (accounts != NULL) fclose(accounts);

    if (!found) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = malloc(1);
    return 1;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

uint32_t LsaOpenPolicy(void *systemName, void *objectAttributes, uint32_t desiredAccess, void **policyHandle)
{
    *policyHandle = malloc(1);
    return 0;
}

uint32_t LsaClose(void *policyHandle)
{
    free(policyHandle);
    return 0;
}

/* writes the data to the file named after the key, or deletes that file where the data is null */
uint32_t LsaStorePrivateData(void *policyHandle, const LSA_UNICODE_STRING *keyName, const LSA_UNICODE_STRING *privateData)
{
    char key[512], path[4096], data[4096];
    utf8(keyName->Buffer, keyName->Length / 2, key, sizeof key);
    if (!standin_path(key, path, sizeof path)) return STATUS_OBJECT_PATH_NOT_FOUND;
    if (privateData == NULL || privateData->Buffer == NULL) {
        unlink(path);
        return 0;
    }
    utf8(privateData->Buffer, privateData->Length / 2, data, sizeof data);
    FILE *file = fopen(path, "w");
    if (file == NULL) return STATUS_OBJECT_PATH_NOT_FOUND;
    int failed = fputs(data, file) < 0;
    return fclose(file) != 0 || failed ? STATUS_OBJECT_PATH_NOT_FOUND : 0;
}

uint32_t LsaNtStatusToWinError(uint32_t status)
{
    return status == STATUS_OBJECT_PATH_NOT_FOUND ? ERROR_PATH_NOT_FOUND : 0;
}
