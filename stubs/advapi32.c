/* Stand-in for Windows' advapi32.dll: the two registry calls that OPMRegistryOperations makes.
   The registry is a folder tree under the folder that REGISTRY_ROOT names: the hive's name, then
   the sub key's parts, each a folder. A value is a file in its key's folder, its text the data.
   Strings arrive as UTF-8; the 32- and 64-bit view flags are ignored. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1

static const char *HiveName(uintptr_t hive)
{
    switch (hive)
    {
        case 0x80000000u: return "HKEY_CLASSES_ROOT";
        case 0x80000001u: return "HKEY_CURRENT_USER";
        case 0x80000002u: return "HKEY_LOCAL_MACHINE";
        case 0x80000003u: return "HKEY_USERS";
        case 0x80000004u: return "HKEY_PERFORMANCE_DATA";
        case 0x80000005u: return "HKEY_CURRENT_CONFIG";
        case 0x80000006u: return "HKEY_DYN_DATA";
        default: return NULL;
    }
}

/* The handle of an open key is its folder's path. */
int RegOpenKeyEx(uintptr_t hKey, const char *subKey, int options, int samDesired, uintptr_t *hkResult)
{
    const char *root = getenv("REGISTRY_ROOT");
    const char *hive = HiveName(hKey);
    struct stat info;
    char *path;
    char *c;

    if (root == NULL || hive == NULL)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    path = malloc(strlen(root) + strlen(hive) + strlen(subKey) + 3);
    sprintf(path, "%s/%s/%s", root, hive, subKey);
    for (c = path; *c != '\0'; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode))
    {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    *hkResult = (uintptr_t)path;
    return ERROR_SUCCESS;
}

int RegQueryValueEx(uintptr_t hKey, const char *valueName, int reserved, uint32_t *type, char *data, int *cbData)
{
    const char *key = (const char *)hKey;
    char *path = malloc(strlen(key) + strlen(valueName) + 2);
    FILE *file;
    long size;
    int fits;

    sprintf(path, "%s/%s", key, valueName);
    file = fopen(path, "rb");
    free(path);
    if (file == NULL)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    fits = size + 1 <= *cbData;
    if (fits)
    {
        data[fread(data, 1, size, file)] = '\0';
    }
    fclose(file);
    *type = REG_SZ;
    *cbData = (int)size + 1;
    return fits ? ERROR_SUCCESS : ERROR_MORE_DATA;
}
