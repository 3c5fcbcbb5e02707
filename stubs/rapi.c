/*
 * Stand-in for ActiveSync's Remote API (rapi.dll) with the Windows CE device behind it, and for
 * Kernel32's WaitForSingleObject, FormatMessage and LocalFree. It is not the real thing: it only
 * lets the program's own code run on this machine. Built into librapi.so, which Mono loads for
 * DllImport("rapi.dll").
 *
 * RAPI_DEVICE_ROOT      folder that plays the device's file system (\Temp\a.txt is ROOT/Temp/a.txt);
 *                       the device is connected while it names an existing folder; without
 *                       one, an init stays pending and waits on it time out
 * RAPI_DEVICE_VERSION   the device's OS major version
 * RAPI_DEVICE_PROCESSOR the device's processor architecture (0 Intel, 1 MIPS, 4 SHx, 5 ARM);
 *                       unset means unknown (0xFFFF)
 *
 * Programs started on the device run on this machine, with no input or output.
 */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR; /* CharSet.Unicode strings arrive as UTF-16 */

#define RAPI_FAILURE ((int32_t)0x80004005) /* E_FAIL */
#define FIND_HANDLE 0x10000                /* the one find handle; it holds nothing open */
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x100

typedef struct
{
    uint32_t cbSize;
    void *heRapiInit;
    int32_t hrRapiInit;
} RAPIINIT;

typedef struct
{
    void *hProcess;
    void *hThread;
    int32_t dwProcessId;
    int32_t dwThreadId;
} PROCESS_INFORMATION;

typedef struct
{
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2];
    uint32_t ftLastAccessTime[2];
    uint32_t ftLastWriteTime[2];
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t dwOID;
    WCHAR cFileName[260];
} CE_FIND_DATA;

typedef struct
{
    uint32_t dwOSVersionInfoSize;
    uint32_t dwMajorVersion;
    uint32_t dwMinorVersion;
    uint32_t dwBuildNumber;
    uint32_t dwPlatformId;
    WCHAR szCSDVersion[128];
} CEOSVERSIONINFO;

typedef struct
{
    uint16_t wProcessorArchitecture;
    uint16_t wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    void *dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors;
    uint32_t dwProcessorType;
    uint32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

static int connected;
static int32_t lastError;
static int initEvent; /* its address is the init's event handle, signaled while connected */

/* Windows error code for errno: 2 file not found, 3 path not found, 5 access denied, 80 file
   exists (183 already exists for folders). */
static int32_t fail(int32_t existsCode)
{
    switch (errno)
    {
    case ENOENT:
        lastError = 2;
        break;
    case ENOTDIR:
        lastError = 3;
        break;
    case EEXIST:
        lastError = existsCode;
        break;
    default:
        lastError = 5;
    }
    return 0;
}

/* UTF-16 to a malloc'ed UTF-8 string, backslashes turned into slashes when asked. */
static char *utf8(const WCHAR *text, int slashes)
{
    size_t length = 0;
    int bytes, i;
    char *result = malloc(1);
    for (; *text; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c == '\\' && slashes)
            c = '/';
        bytes = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        result = realloc(result, length + bytes + 1);
        for (i = bytes - 1; i > 0; i--, c >>= 6)
            result[length + i] = (char)(0x80 | (c & 0x3F));
        result[length] = (char)(bytes == 1 ? c : (0xF00 >> bytes) | c);
        length += bytes;
    }
    result[length] = '\0';
    return result;
}

/* Device path (backslashes or slashes) to a malloc'ed path under RAPI_DEVICE_ROOT. */
static char *hostPath(const WCHAR *devicePath)
{
    const char *root = getenv("RAPI_DEVICE_ROOT");
    char *relative = utf8(devicePath, 1);
    char *path = malloc(strlen(root) + strlen(relative) + 2);
    strcpy(path, root);
    strcat(path, "/");
    strcat(path, relative);
    free(relative);
    return path;
}

void CeRapiInitEx(RAPIINIT *init)
{
    const char *root = getenv("RAPI_DEVICE_ROOT");
    struct stat info;
    connected = root != NULL && stat(root, &info) == 0 && S_ISDIR(info.st_mode);
    init->heRapiInit = &initEvent;
    if (connected)
        init->hrRapiInit = 0; /* completes at once; else hrRapiInit is left as it was */
}

int32_t CeRapiUninit(void)
{
    connected = 0;
    return 0;
}

int32_t CeRapiGetError(void)
{
    return connected ? 0 : RAPI_FAILURE;
}

int32_t CeGetLastError(void)
{
    return lastError;
}

int32_t CeFindFirstFile(const WCHAR *fileName, CE_FIND_DATA *data)
{
    struct stat info;
    const WCHAR *name = fileName;
    char *path;
    int found, i;
    if (!connected)
        return -1;
    path = hostPath(fileName);
    found = stat(path, &info) == 0;
    free(path);
    if (!found)
    {
        fail(0);
        return -1;
    }
    memset(data, 0, sizeof(*data));
    data->dwFileAttributes = S_ISDIR(info.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    data->nFileSizeHigh = (uint32_t)((uint64_t)info.st_size >> 32);
    data->nFileSizeLow = (uint32_t)info.st_size;
    for (i = 0; fileName[i]; i++)
        if (fileName[i] == '\\' || fileName[i] == '/')
            name = fileName + i + 1;
    for (i = 0; i < 259 && name[i]; i++)
        data->cFileName[i] = name[i];
    return FIND_HANDLE;
}

int32_t CeFindClose(int32_t findFile)
{
    return connected && findFile == FIND_HANDLE;
}

int32_t CeCreateFile(const WCHAR *fileName, uint32_t desiredAccess, int32_t shareMode,
                     int32_t securityAttributes, int32_t creationDisposition,
                     int32_t flagsAndAttributes, int32_t templateFile)
{
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT };
    int flags, fd;
    char *path;
    if (!connected || creationDisposition < 1 || creationDisposition > 4)
        return -1;
    flags = (desiredAccess & GENERIC_WRITE) ? ((desiredAccess & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    path = hostPath(fileName);
    fd = open(path, flags | dispositions[creationDisposition], 0666);
    free(path);
    if (fd < 0)
        fail(80);
    return fd;
}

int32_t CeReadFile(int32_t file, uint8_t *buffer, int32_t bytesToRead, int32_t *bytesRead,
                   int32_t overlapped)
{
    ssize_t count;
    *bytesRead = 0;
    if (!connected)
        return 0;
    count = read(file, buffer, bytesToRead);
    if (count < 0)
        return fail(0);
    *bytesRead = (int32_t)count;
    return 1;
}

int32_t CeWriteFile(int32_t file, const uint8_t *buffer, int32_t bytesToWrite,
                    int32_t *bytesWritten, int32_t overlapped)
{
    ssize_t count;
    *bytesWritten = 0;
    if (!connected)
        return 0;
    while (*bytesWritten < bytesToWrite)
    {
        count = write(file, buffer + *bytesWritten, bytesToWrite - *bytesWritten);
        if (count < 0)
            return fail(0);
        *bytesWritten += (int32_t)count;
    }
    return 1;
}

int32_t CeCloseHandle(int32_t object)
{
    if (!connected)
        return 0;
    return close(object) == 0 ? 1 : fail(0);
}

int32_t CeCreateDirectory(const WCHAR *pathName, void *securityAttributes)
{
    char *path;
    int made;
    if (!connected)
        return 0;
    path = hostPath(pathName);
    made = mkdir(path, 0777) == 0;
    free(path);
    return made ? 1 : fail(183);
}

int32_t CeDeleteFile(const WCHAR *pathName)
{
    char *path;
    int deleted;
    if (!connected)
        return 0;
    path = hostPath(pathName);
    deleted = unlink(path) == 0;
    free(path);
    return deleted ? 1 : fail(0);
}

/* Runs the program on this machine without waiting; the command line is split on spaces. */
int32_t CeCreateProcess(const WCHAR *imageName, const WCHAR *commandLine, void *processAttributes,
                        void *threadAttributes, int32_t inheritHandles, int32_t creationFlags,
                        void *environment, void *currentDirectory, void *startupInfo,
                        PROCESS_INFORMATION *processInformation)
{
    extern char **environ;
    posix_spawn_file_actions_t actions;
    static const WCHAR empty[1] = { 0 };
    char *path, *line, *argv[64], *word;
    int argc = 1, error;
    pid_t pid;
    if (!connected)
        return 0;
    path = hostPath(imageName);
    line = utf8(commandLine ? commandLine : empty, 0);
    argv[0] = path;
    for (word = strtok(line, " "); word != NULL && argc < 63; word = strtok(NULL, " "))
        argv[argc++] = word;
    argv[argc] = NULL;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
    error = posix_spawn(&pid, path, &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    free(path);
    free(line);
    if (error != 0)
    {
        errno = error;
        return fail(0);
    }
    /* the process and thread handles are pidfds, which CeCloseHandle closes */
    processInformation->hProcess = (void *)(intptr_t)syscall(SYS_pidfd_open, pid, 0);
    processInformation->hThread = (void *)(intptr_t)syscall(SYS_pidfd_open, pid, 0);
    processInformation->dwProcessId = pid;
    return 1;
}

int32_t CeGetVersionEx(CEOSVERSIONINFO *versionInfo)
{
    const char *version = getenv("RAPI_DEVICE_VERSION");
    if (!connected)
        return 0;
    versionInfo->dwMajorVersion = version ? (uint32_t)atoi(version) : 0;
    versionInfo->dwMinorVersion = 0;
    versionInfo->dwBuildNumber = 0;
    versionInfo->dwPlatformId = 3; /* VER_PLATFORM_WIN32_CE */
    versionInfo->szCSDVersion[0] = 0;
    return 1;
}

void CeGetSystemInfo(SYSTEM_INFO *systemInfo)
{
    const char *processor = getenv("RAPI_DEVICE_PROCESSOR");
    if (!connected)
        return;
    memset(systemInfo, 0, sizeof(*systemInfo));
    systemInfo->wProcessorArchitecture = processor ? (uint16_t)atoi(processor) : 0xFFFF;
    systemInfo->dwPageSize = 4096;
    systemInfo->dwNumberOfProcessors = 1;
}

/* Kernel32: only the init's event is ever signaled; other waits last the whole timeout, and
   INFINITE (-1) lasts for good. Returns WAIT_OBJECT_0 or WAIT_TIMEOUT. */
uint32_t WaitForSingleObject(void *handle, int32_t milliseconds)
{
    struct timespec time = { milliseconds / 1000, (milliseconds % 1000) * 1000000L };
    if (handle == &initEvent && connected)
        return 0;
    while (milliseconds < 0)
        pause();
    nanosleep(&time, NULL);
    return 0x102;
}

/* Kernel32: the texts of the codes this stand-in reports, in Windows' wording. */
uint32_t FormatMessage(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId,
                       char **buffer, uint32_t size, void *arguments)
{
    const char *text;
    switch (messageId)
    {
    case 2:
        text = "The system cannot find the file specified.";
        break;
    case 3:
        text = "The system cannot find the path specified.";
        break;
    case 5:
        text = "Access is denied.";
        break;
    case 80:
        text = "The file exists.";
        break;
    case 183:
        text = "Cannot create a file when that file already exists.";
        break;
    case (uint32_t)RAPI_FAILURE:
        text = "Unspecified error";
        break;
    default:
        return 0;
    }
    if (!(flags & FORMAT_MESSAGE_ALLOCATE_BUFFER))
        return 0;
    *buffer = strdup(text);
    return (uint32_t)strlen(text);
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
