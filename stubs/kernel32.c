/*
 * Stand-in for the Windows kernel32 functions that ForeignMigratorCore calls (FileUtils and
 * RemoteHostFileSystemBase), for running under Mono on Linux. Built into libkernel32.so beside the library.
 * Paths come as UTF-16 Windows paths: '\' becomes '/', "\\?\" is stripped and "\\?\UNC\host\rest" becomes
 * "//host/rest"; the work is done on this machine's file system. Errors go back as Win32 codes in errno,
 * which Mono reads for SetLastError. Read-only is the owner's write bit. A symbolic link is a reparse point;
 * deleting the reparse point of a link to a folder leaves an empty folder, as Windows leaves a junction.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MR_MID_NOT_FOUND 317
#define ERROR_NOT_A_REPARSE_POINT 4390

#define FILE_ATTRIBUTE_READONLY 0x01
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define COPY_FILE_FAIL_IF_EXISTS 1
#define MOVEFILE_REPLACE_EXISTING 1
#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x100
#define FSCTL_DELETE_REPARSE_POINT 0x900AC
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct { uint32_t low, high; } FILETIME;

/* WIN32_FIND_DATA as Mono marshals it off Windows: CharSet.Auto strings are UTF-8. */
typedef struct {
	uint32_t attributes;
	FILETIME creation, lastAccess, lastWrite;
	uint32_t sizeHigh, sizeLow, reserved0, reserved1;
	char fileName[260];
	char alternateFileName[14];
} FIND_DATA;

enum { FIND_HANDLE = 0x46494E44, FILE_HANDLE = 0x46494C45 };

typedef struct {
	int kind;
	int count, next;
	char dir[PATH_MAX];
	char **names;
} FIND_STATE;

typedef struct {
	int kind;
	char path[PATH_MAX];
} FILE_STATE;

static int fail(int code) { errno = code; return 0; }

/* UTF-16 Windows path to a UTF-8 Linux path. */
static void to_path(const uint16_t *w, char *out)
{
	char buf[PATH_MAX * 2];
	size_t n = 0;
	for (; *w && n + 4 < sizeof buf; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
			w++;
		}
		if (c < 0x80) buf[n++] = (char)c;
		else if (c < 0x800) { buf[n++] = 0xC0 | (c >> 6); buf[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { buf[n++] = 0xE0 | (c >> 12); buf[n++] = 0x80 | ((c >> 6) & 0x3F); buf[n++] = 0x80 | (c & 0x3F); }
		else { buf[n++] = 0xF0 | (c >> 18); buf[n++] = 0x80 | ((c >> 12) & 0x3F); buf[n++] = 0x80 | ((c >> 6) & 0x3F); buf[n++] = 0x80 | (c & 0x3F); }
	}
	buf[n] = 0;

	/* Under MONO_IOMAP '\\' is the alternative separator, so FileUtils may hand "//?/" as well, even twice,
	   and its createDirectory splits and joins that into a "/?" folder; '?' is no Windows name, so it is dropped. */
	char *p = buf;
	size_t o = 0;
	for (char *c = buf; *c; c++) if (*c == '\\') *c = '/';
	while (strncmp(p, "//?/", 4) == 0) {
		p += 4;
		if (strncmp(p, "UNC/", 4) == 0) { p += 4; out[o++] = '/'; out[o++] = '/'; }
	}
	while (strncmp(p, "/?/", 3) == 0) p += 2;
	for (; *p && o + 1 < PATH_MAX; p++) out[o++] = *p;
	out[o] = 0;
}

/* A missing entry is "file not found" when its folder exists, else "path not found". */
static int missing_code(const char *path)
{
	char dir[PATH_MAX];
	struct stat st;
	strcpy(dir, path);
	char *slash = strrchr(dir, '/');
	if (!slash) return ERROR_FILE_NOT_FOUND;
	if (slash == dir) slash[1] = 0; else *slash = 0;
	return stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
}

static int win32_code(int err, const char *path)
{
	switch (err) {
	case ENOENT: return missing_code(path);
	case ENOTDIR: case ENAMETOOLONG: return ERROR_PATH_NOT_FOUND;
	case EACCES: case EPERM: case EROFS: case EISDIR: return ERROR_ACCESS_DENIED;
	case EEXIST: return ERROR_ALREADY_EXISTS;
	case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
	case EXDEV: return ERROR_NOT_SAME_DEVICE;
	default: return ERROR_GEN_FAILURE;
	}
}

static int fail_errno(const char *path) { return fail(win32_code(errno, path)); }

static int is_read_only(const struct stat *st) { return !S_ISLNK(st->st_mode) && !(st->st_mode & S_IWUSR); }

static uint32_t attributes(const char *path, const struct stat *lst)
{
	struct stat st;
	uint32_t attrs = 0;
	if (S_ISLNK(lst->st_mode)) {
		attrs |= FILE_ATTRIBUTE_REPARSE_POINT;
		if (stat(path, &st) == 0 && S_ISDIR(st.st_mode)) attrs |= FILE_ATTRIBUTE_DIRECTORY;
	} else if (S_ISDIR(lst->st_mode)) {
		attrs |= FILE_ATTRIBUTE_DIRECTORY;
	}
	if (is_read_only(lst)) attrs |= FILE_ATTRIBUTE_READONLY;
	return attrs ? attrs : FILE_ATTRIBUTE_NORMAL;
}

static FILETIME file_time(struct timespec t)
{
	uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
	FILETIME ft = { (uint32_t)v, (uint32_t)(v >> 32) };
	return ft;
}

static int fill_find_data(const char *dir, const char *name, FIND_DATA *data)
{
	char path[PATH_MAX];
	struct stat st;
	snprintf(path, sizeof path, "%s/%s", dir, name);
	if (lstat(path, &st) != 0) return 0;
	memset(data, 0, sizeof *data);
	data->attributes = attributes(path, &st);
	data->creation = file_time(st.st_ctim);
	data->lastAccess = file_time(st.st_atim);
	data->lastWrite = file_time(st.st_mtim);
	data->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
	data->sizeLow = (uint32_t)st.st_size;
	strncpy(data->fileName, name, sizeof data->fileName - 1);
	return 1;
}

/* '*' and '?' wildcards, as FindFirstFile takes them: case is ignored, and a final ".*" also matches no extension. */
static int wildcard_match(const char *pattern, const char *name)
{
	for (; *pattern; pattern++, name++) {
		if (!*name && strcmp(pattern, ".*") == 0) return 1;
		if (*pattern == '*') {
			for (;; name++) {
				if (wildcard_match(pattern + 1, name)) return 1;
				if (!*name) return 0;
			}
		}
		if (!*name || (*pattern != '?' && tolower((unsigned char)*pattern) != tolower((unsigned char)*name))) return 0;
	}
	return !*name;
}

static int compare_names(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

static void free_find(FIND_STATE *state)
{
	for (int i = 0; i < state->count; i++) free(state->names[i]);
	free(state->names);
	free(state);
}

void *FindFirstFileW(const uint16_t *fileName, FIND_DATA *data)
{
	char path[PATH_MAX];
	struct stat st;
	to_path(fileName, path);

	FIND_STATE *state = calloc(1, sizeof *state);
	char *slash = strrchr(path, '/');
	const char *pattern = slash ? slash + 1 : path;
	if (!slash) strcpy(state->dir, ".");
	else if (slash == path) strcpy(state->dir, "/");
	else { *slash = 0; strcpy(state->dir, path); }

	if (stat(state->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
		free_find(state);
		fail(ERROR_PATH_NOT_FOUND);
		return INVALID_HANDLE_VALUE;
	}

	int capacity = 16;
	state->names = malloc(capacity * sizeof(char *));
	if (*pattern && !strpbrk(pattern, "*?")) {
		char full[PATH_MAX];
		snprintf(full, sizeof full, "%s/%s", state->dir, pattern);
		if (lstat(full, &st) == 0) state->names[state->count++] = strdup(pattern);
	} else if (*pattern) {
		DIR *d = opendir(state->dir);
		struct dirent *entry;
		while (d && (entry = readdir(d)) != NULL) {
			if (!wildcard_match(pattern, entry->d_name)) continue;
			if (state->count == capacity) state->names = realloc(state->names, (capacity *= 2) * sizeof(char *));
			state->names[state->count++] = strdup(entry->d_name);
		}
		if (d) closedir(d);
		qsort(state->names, state->count, sizeof(char *), compare_names);
	}

	while (state->next < state->count)
		if (fill_find_data(state->dir, state->names[state->next++], data)) {
			state->kind = FIND_HANDLE;
			errno = 0;
			return state;
		}
	free_find(state);
	fail(ERROR_FILE_NOT_FOUND);
	return INVALID_HANDLE_VALUE;
}

int FindNextFileW(FIND_STATE *state, FIND_DATA *data)
{
	if (!state || state == INVALID_HANDLE_VALUE || state->kind != FIND_HANDLE) return fail(ERROR_INVALID_HANDLE);
	while (state->next < state->count)
		if (fill_find_data(state->dir, state->names[state->next++], data)) return 1;
	return fail(ERROR_NO_MORE_FILES);
}

int FindClose(FIND_STATE *state)
{
	if (!state || state == INVALID_HANDLE_VALUE || state->kind != FIND_HANDLE) return fail(ERROR_INVALID_HANDLE);
	state->kind = 0;
	free_find(state);
	return 1;
}

uint32_t GetFileAttributesW(const uint16_t *fileName)
{
	char path[PATH_MAX];
	struct stat st;
	to_path(fileName, path);
	if (lstat(path, &st) != 0) {
		fail_errno(path);
		return INVALID_FILE_ATTRIBUTES;
	}
	return attributes(path, &st);
}

int SetFileAttributesW(const uint16_t *fileName, uint32_t attrs)
{
	char path[PATH_MAX];
	struct stat st;
	to_path(fileName, path);
	if (lstat(path, &st) != 0) return fail_errno(path);
	if (S_ISLNK(st.st_mode)) return 1;
	mode_t mode = attrs & FILE_ATTRIBUTE_READONLY ? st.st_mode & ~S_IWUSR : st.st_mode | S_IWUSR;
	return chmod(path, mode & 07777) == 0 ? 1 : fail_errno(path);
}

int DeleteFileW(const uint16_t *fileName)
{
	char path[PATH_MAX];
	struct stat st;
	to_path(fileName, path);
	if (lstat(path, &st) != 0) return fail_errno(path);
	if (S_ISDIR(st.st_mode) || is_read_only(&st)) return fail(ERROR_ACCESS_DENIED);
	return unlink(path) == 0 ? 1 : fail_errno(path);
}

int CreateDirectoryW(const uint16_t *pathName, void *securityAttributes)
{
	char path[PATH_MAX];
	to_path(pathName, path);
	return mkdir(path, 0777) == 0 ? 1 : fail_errno(path);
}

int RemoveDirectoryW(const uint16_t *pathName)
{
	char path[PATH_MAX];
	struct stat st;
	to_path(pathName, path);
	if (lstat(path, &st) != 0) return fail_errno(path);
	if (S_ISLNK(st.st_mode)) return unlink(path) == 0 ? 1 : fail_errno(path);
	if (is_read_only(&st)) return fail(ERROR_ACCESS_DENIED);
	return rmdir(path) == 0 ? 1 : fail_errno(path);
}

int CopyFileExW(const uint16_t *existingFileName, const uint16_t *newFileName, void *progressRoutine,
	void *data, int *cancel, int copyFlags)
{
	char source[PATH_MAX], destination[PATH_MAX], buf[65536];
	struct stat st, dst;
	to_path(existingFileName, source);
	to_path(newFileName, destination);
	if (stat(source, &st) != 0) return fail_errno(source);
	if (S_ISDIR(st.st_mode)) return fail(ERROR_ACCESS_DENIED);
	if (stat(destination, &dst) == 0) {
		if (copyFlags & COPY_FILE_FAIL_IF_EXISTS) return fail(ERROR_FILE_EXISTS);
		if (S_ISDIR(dst.st_mode) || is_read_only(&dst)) return fail(ERROR_ACCESS_DENIED);
	}

	int in = open(source, O_RDONLY);
	if (in < 0) return fail_errno(source);
	int out = open(destination, O_WRONLY | O_CREAT | O_TRUNC, 0600);
	if (out < 0) {
		int code = win32_code(errno, destination);
		close(in);
		return fail(code);
	}
	ssize_t n;
	int ok = 1;
	while (ok && (n = read(in, buf, sizeof buf)) != 0) {
		if (n < 0 || write(out, buf, n) != n) ok = 0;
	}
	int code = ok ? 0 : win32_code(errno, destination);
	if (ok) fchmod(out, st.st_mode & 07777);
	close(in);
	close(out);
	return ok ? 1 : fail(code);
}

int MoveFileExW(const uint16_t *existingFileName, const uint16_t *newFileName, int flags)
{
	char source[PATH_MAX], destination[PATH_MAX];
	struct stat st, dst;
	to_path(existingFileName, source);
	to_path(newFileName, destination);
	if (lstat(source, &st) != 0) return fail_errno(source);
	if (lstat(destination, &dst) == 0) {
		if (!(flags & MOVEFILE_REPLACE_EXISTING)) return fail(ERROR_ALREADY_EXISTS);
		if (S_ISDIR(st.st_mode) || S_ISDIR(dst.st_mode)) return fail(ERROR_ACCESS_DENIED);
	}
	return rename(source, destination) == 0 ? 1 : fail_errno(destination);
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
	uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
	FILE_STATE *state = calloc(1, sizeof *state);
	struct stat st;
	to_path(fileName, state->path);
	if (lstat(state->path, &st) != 0) {
		int code = win32_code(errno, state->path);
		free(state);
		fail(code);
		return INVALID_HANDLE_VALUE;
	}
	state->kind = FILE_HANDLE;
	return state;
}

/* Only FSCTL_DELETE_REPARSE_POINT: the link goes, an empty folder (or file) stands in its place. */
int DeviceIoControl(FILE_STATE *state, uint32_t ioControlCode, void *inBuffer, uint32_t inBufferSize,
	void *outBuffer, uint32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
	struct stat st;
	if (!state || state == INVALID_HANDLE_VALUE || state->kind != FILE_HANDLE) return fail(ERROR_INVALID_HANDLE);
	if (ioControlCode != FSCTL_DELETE_REPARSE_POINT) return fail(ERROR_INVALID_PARAMETER);
	if (lstat(state->path, &st) != 0) return fail_errno(state->path);
	if (!S_ISLNK(st.st_mode)) return fail(ERROR_NOT_A_REPARSE_POINT);
	int directory = stat(state->path, &st) == 0 && S_ISDIR(st.st_mode);
	if (unlink(state->path) != 0) return fail_errno(state->path);
	if (directory ? mkdir(state->path, 0777) != 0 : close(open(state->path, O_WRONLY | O_CREAT, 0666)) != 0)
		return fail_errno(state->path);
	if (bytesReturned) *bytesReturned = 0;
	return 1;
}

int CloseHandle(FILE_STATE *state)
{
	if (!state || state == INVALID_HANDLE_VALUE || state->kind != FILE_HANDLE) return fail(ERROR_INVALID_HANDLE);
	state->kind = 0;
	free(state);
	return 1;
}

uint32_t GetLastError(void)
{
	return (uint32_t)errno;
}

static const struct { uint32_t code; const char *text; } messages[] = {
	{ ERROR_FILE_NOT_FOUND, "The system cannot find the file specified." },
	{ ERROR_PATH_NOT_FOUND, "The system cannot find the path specified." },
	{ ERROR_ACCESS_DENIED, "Access is denied." },
	{ ERROR_NOT_SAME_DEVICE, "The system cannot move the file to a different disk drive." },
	{ 53, "The network path was not found." },
	{ ERROR_FILE_EXISTS, "The file exists." },
	{ ERROR_DIR_NOT_EMPTY, "The directory is not empty." },
	{ ERROR_ALREADY_EXISTS, "Cannot create a file when that file already exists." },
	{ 2250, "This network connection does not exist." },
	{ ERROR_NOT_A_REPARSE_POINT, "The file or directory is not a reparse point." },
};

/* Only FORMAT_MESSAGE_FROM_SYSTEM: the message goes into the caller's buffer of size chars. */
uint32_t FormatMessageA(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId,
	char *buffer, uint32_t size, void *arguments)
{
	if ((flags & FORMAT_MESSAGE_ALLOCATE_BUFFER) || !buffer) return fail(ERROR_INVALID_PARAMETER);
	for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++) {
		if (messages[i].code == messageId) {
			if (strlen(messages[i].text) >= size) return fail(ERROR_INSUFFICIENT_BUFFER);
			strcpy(buffer, messages[i].text);
			return (uint32_t)strlen(buffer);
		}
	}
	return fail(ERROR_MR_MID_NOT_FOUND);
}
