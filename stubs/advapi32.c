/*
 * Stand-in for the Windows registry API (advapi32.dll) on Linux: the four functions that
 * src/Win32.cs calls, built by advapi32.targets as advapi32.dll.so.
 *
 * The registry is folders under $REGISTRY_ROOT (default "registry" in the working directory):
 * a base key is a folder named as in Win32.GetBaseKey, and "\" separates the subkeys inside it.
 * A key exists when its folder does. A value is a file in its key's folder, named after the
 * value ("@" for the default value), holding the 4-byte type and then the data.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND	2
#define ERROR_ACCESS_DENIED		5
#define ERROR_INVALID_HANDLE	6
#define ERROR_MORE_DATA			234

#define KEY_QUERY_VALUE			0x0001
#define KEY_SET_VALUE			0x0002

/* A key handle is pointer-sized, and the base keys are sign-extended to it, as on Windows. */
typedef intptr_t HKEY;
#define HKEY_CLASSES_ROOT		((HKEY)(int32_t)0x80000000)

static const char *baseKeyNames[] =
{
	"HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS",
	"HKEY_PERFORMANCE_DATA", "HKEY_CURRENT_CONFIG", "HKEY_DYN_DATA"
};

/* An open key: its folder and the access it was opened with. Handle n is keys[n - 1]. */
typedef struct
{
	char		*path;
	uint32_t	access;
} Key;

static Key		*keys;
static uint32_t	keyCount;

static Key *FindKey(HKEY hKey)
{
	return hKey >= 1 && hKey <= (HKEY)keyCount && keys[hKey - 1].path ? &keys[hKey - 1] : NULL;
}

static void ValuePath(char *path, size_t size, const Key *key, const char *valueName)
{
	snprintf(path, size, "%s/%s", key->path, valueName && *valueName ? valueName : "@");
}

int RegOpenKeyEx(HKEY hKey, const char *lpSubKey, uint32_t ulOptions, uint32_t samDesired, HKEY *phKey)
{
	char path[4096];
	struct stat info;
	const char *root = getenv("REGISTRY_ROOT");
	Key *parent = FindKey(hKey);

	if ((uintptr_t)(hKey - HKEY_CLASSES_ROOT) < sizeof(baseKeyNames) / sizeof(baseKeyNames[0]))
		snprintf(path, sizeof(path), "%s/%s", root ? root : "registry", baseKeyNames[hKey - HKEY_CLASSES_ROOT]);
	else if (parent)
		snprintf(path, sizeof(path), "%s", parent->path);
	else
		return ERROR_INVALID_HANDLE;

	if (lpSubKey && *lpSubKey)
	{
		size_t length = strlen(path);
		snprintf(path + length, sizeof(path) - length, "/%s", lpSubKey);
		for (char *c = path + length; *c; c++)
			if (*c == '\\')
				*c = '/';
	}

	if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode))
		return ERROR_FILE_NOT_FOUND;

	uint32_t handle = 1;
	while (handle <= keyCount && keys[handle - 1].path)
		handle++;
	if (handle > keyCount)
	{
		keys = realloc(keys, handle * sizeof(Key));
		keyCount = handle;
	}

	keys[handle - 1].path = strdup(path);
	keys[handle - 1].access = samDesired;
	*phKey = handle;
	return 0;
}

int RegCloseKey(HKEY hKey)
{
	Key *key = FindKey(hKey);

	if (!key)
		return ERROR_INVALID_HANDLE;

	free(key->path);
	key->path = NULL;
	return 0;
}

int RegSetValueEx(HKEY hKey, const char *lpValueName, uint32_t Reserved, uint32_t dwType, const uint8_t *lpData, uint32_t cbData)
{
	char path[4096];
	Key *key = FindKey(hKey);

	if (!key)
		return ERROR_INVALID_HANDLE;
	if (!(key->access & KEY_SET_VALUE))
		return ERROR_ACCESS_DENIED;

	ValuePath(path, sizeof(path), key, lpValueName);
	FILE *file = fopen(path, "wb");
	if (!file)
		return ERROR_ACCESS_DENIED;

	fwrite(&dwType, sizeof(dwType), 1, file);
	fwrite(lpData, 1, cbData, file);
	fclose(file);
	return 0;
}

int RegQueryValueEx(HKEY hKey, const char *lpValueName, uint32_t *lpReserved, uint32_t *lpType, uint8_t *lpData, uint32_t *lpcbData)
{
	char path[4096];
	Key *key = FindKey(hKey);

	if (!key)
		return ERROR_INVALID_HANDLE;
	if (!(key->access & KEY_QUERY_VALUE))
		return ERROR_ACCESS_DENIED;

	ValuePath(path, sizeof(path), key, lpValueName);
	FILE *file = fopen(path, "rb");
	if (!file)
		return ERROR_FILE_NOT_FOUND;

	fseek(file, 0, SEEK_END);
	uint32_t size = (uint32_t)ftell(file) - sizeof(uint32_t);
	fseek(file, 0, SEEK_SET);
	fread(lpType, sizeof(uint32_t), 1, file);

	int result = 0;
	if (lpData && *lpcbData < size)
		result = ERROR_MORE_DATA;
	else if (lpData)
		fread(lpData, 1, size, file);

	*lpcbData = size;
	fclose(file);
	return result;
}
