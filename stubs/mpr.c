/*
 * Stand-in for the Windows Mpr functions that ForeignMigratorCore calls (RemoteHostFileSystemBase and
 * RemoteWinConnection), for running under Mono on Linux; a plain stand-in for a remote host's share
 * service, built into libMpr.so beside the library. A connection to "\\host\share" succeeds when the
 * folder "//host/share" exists on this machine and is remembered; otherwise it answers 53 (bad network
 * path). Cancelling a connection that was not made answers 2250. Credentials are not checked.
 * Codes also go back in errno, which Mono reads for SetLastError.
 */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_CONNECTED 2250
#define MAX_CONNECTIONS 64

typedef struct {
	uint32_t dwScope, dwType, dwDisplayType, dwUsage;
	const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

static char *connections[MAX_CONNECTIONS];

static uint32_t answer(uint32_t code) { errno = (int)code; return code; }

uint32_t WNetAddConnection2A(NETRESOURCE *netResource, const char *password, const char *userName, int flags)
{
	char path[PATH_MAX];
	struct stat st;
	if (!netResource || !netResource->lpRemoteName || strlen(netResource->lpRemoteName) >= PATH_MAX)
		return answer(ERROR_INVALID_PARAMETER);
	size_t i;
	for (i = 0; netResource->lpRemoteName[i]; i++)
		path[i] = netResource->lpRemoteName[i] == '\\' ? '/' : netResource->lpRemoteName[i];
	path[i] = 0;
	if (strncmp(path, "//", 2) != 0 || stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
		return answer(ERROR_BAD_NETPATH);

	int free_slot = -1;
	for (int c = 0; c < MAX_CONNECTIONS; c++) {
		if (connections[c] && strcasecmp(connections[c], netResource->lpRemoteName) == 0) return answer(NO_ERROR);
		if (!connections[c] && free_slot < 0) free_slot = c;
	}
	if (free_slot < 0) return answer(ERROR_BAD_NETPATH);
	connections[free_slot] = strdup(netResource->lpRemoteName);
	return answer(NO_ERROR);
}

uint32_t WNetCancelConnection2A(const char *name, uint32_t flags, int force)
{
	for (int c = 0; name && c < MAX_CONNECTIONS; c++) {
		if (connections[c] && strcasecmp(connections[c], name) == 0) {
			free(connections[c]);
			connections[c] = NULL;
			return answer(NO_ERROR);
		}
	}
	return answer(ERROR_NOT_CONNECTED);
}
