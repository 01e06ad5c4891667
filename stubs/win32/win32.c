/*
 * Stand-in for Windows' user32 and shell32 on this machine (Linux, Mono).
 * VALMELIN calls them through P/Invoke (Win32api in src/Program.cs,
 * ShellFile in src/source/ShellFile.cs); app.config maps user32, user32.dll,
 * shell32 and shell32.dll to this library (libwin32stub.so).
 * It exports only the functions the program calls, with the managed signatures:
 *   - SetProp/GetProp/RemoveProp keep window properties per window handle and name, in
 *     files under /tmp shared by the processes of this user on this display;
 *   - EnumWindows calls back for the windows that carry properties, GetWindowThreadProcessId
 *     gives the id of the process that set them, so a second start finds the first one;
 *   - IsIconic is false, ShowWindowAsync/SetForegroundWindow succeed without effect;
 *   - SHFileOperation with FO_DELETE removes the files listed in pFrom.
 * Win32api's strings come from Mono as UTF-8 (CharSet.Auto is ANSI under Mono on Linux);
 * ShellFile's come as UTF-16 (CharSet.Unicode).
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so win32.c
 */
#define _POSIX_C_SOURCE 200809L	/* kill */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;
typedef int (*WNDENUMPROC)(HWND hWnd, int lParam);

/* window properties: one file per (process, window handle, name) in a folder of this
 * user and display, so that a second start of the program sees the first one's windows.
 * X window ids (Mono's handles) are unique on one display. */
static void prop_folder(char *buf, size_t size)
{
	const char *display = getenv("DISPLAY");
	char *c;
	snprintf(buf, size, "/tmp/win32stub-%u-%s", (unsigned)getuid(), display != NULL ? display : "");
	for (c = buf + 5; *c != '\0'; c++) {
		if (*c == '/')
			*c = '_';
	}
	mkdir(buf, 0700);
}

/* FNV-1a of the property name, for the file name */
static unsigned long long name_hash(const char *name)
{
	unsigned long long h = 14695981039346656037ULL;
	for (; *name != '\0'; name++)
		h = (h ^ (unsigned char)*name) * 1099511628211ULL;
	return h;
}

struct found {
	HWND hwnd;	/* wanted window, NULL for any */
	unsigned long long hash;	/* wanted name, 0 for any */
	int remove;
	int pid;
	int data;
	HWND *list;	/* EnumWindows: the windows found, each once */
	size_t count;
};

/* the property files of living processes that match f; returns the number of matches */
static int find_props(struct found *f)
{
	char folder[256], path[512];
	DIR *dir;
	struct dirent *e;
	int pid, n = 0;
	unsigned long hwnd;
	unsigned long long hash;
	size_t i;

	prop_folder(folder, sizeof(folder));
	if ((dir = opendir(folder)) == NULL)
		return 0;
	while ((e = readdir(dir)) != NULL) {
		if (sscanf(e->d_name, "%d-%lx-%llx", &pid, &hwnd, &hash) != 3)
			continue;
		snprintf(path, sizeof(path), "%s/%s", folder, e->d_name);
		if (kill(pid, 0) != 0 && errno == ESRCH) {
			unlink(path);	/* left by a process that has ended */
			continue;
		}
		if ((f->hwnd != NULL && (HWND)hwnd != f->hwnd) || (f->hash != 0 && hash != f->hash))
			continue;
		n++;
		f->pid = pid;
		if (f->hash != 0) {
			FILE *fp = fopen(path, "r");
			if (fp != NULL) {
				if (fscanf(fp, "%d", &f->data) != 1)
					f->data = 0;
				fclose(fp);
			}
			if (f->remove)
				unlink(path);
		}
		if (f->list != NULL) {
			for (i = 0; i < f->count && f->list[i] != (HWND)hwnd; i++)
				;
			if (i == f->count && f->count < 256)
				f->list[f->count++] = (HWND)hwnd;
		}
	}
	closedir(dir);
	return n;
}

BOOL SetProp(HWND hWnd, const char *lpString, int hData)
{
	char folder[256], path[512];
	FILE *fp;
	prop_folder(folder, sizeof(folder));
	snprintf(path, sizeof(path), "%s/%d-%lx-%llx", folder, (int)getpid(), (unsigned long)hWnd, name_hash(lpString));
	if ((fp = fopen(path, "w")) == NULL)
		return 0;
	fprintf(fp, "%d\n", hData);
	return fclose(fp) == 0;
}

int GetProp(HWND hWnd, const char *lpString)
{
	struct found f = { hWnd, name_hash(lpString), 0, 0, 0, NULL, 0 };
	return find_props(&f) > 0 ? f.data : 0;
}

int RemoveProp(HWND hWnd, const char *lpString)
{
	struct found f = { hWnd, name_hash(lpString), 1, 0, 0, NULL, 0 };
	return find_props(&f) > 0 ? f.data : 0;
}

/* the windows of this display that carry properties, each once */
int EnumWindows(WNDENUMPROC lpEnumFunc, int lParam)
{
	HWND list[256];
	struct found f = { NULL, 0, 0, 0, 0, list, 0 };
	size_t i;
	find_props(&f);
	for (i = 0; i < f.count; i++) {
		if (lpEnumFunc(list[i], lParam) == 0)
			return 0;
	}
	return 1;
}

/* the process that set the window's properties; its main thread's id is the pid */
unsigned int GetWindowThreadProcessId(HWND hWnd, int *lpdwProcessId)
{
	struct found f = { hWnd, 0, 0, (int)getpid(), 0, NULL, 0 };
	find_props(&f);
	if (lpdwProcessId != NULL)
		*lpdwProcessId = f.pid;
	return (unsigned int)f.pid;
}

BOOL IsIconic(HWND hWnd)
{
	(void)hWnd;
	return 0;
}

BOOL ShowWindowAsync(HWND hWnd, int nCmdShow)
{
	(void)hWnd;
	(void)nCmdShow;
	return 1;
}

BOOL SetForegroundWindow(HWND hWnd)
{
	(void)hWnd;
	return 1;
}

/* shell32: SHFILEOPSTRUCT with natural alignment, as the managed struct is laid out.
 * ShellFile marshals it with CharSet.Unicode (as SHFileOperationW takes it), so that
 * pFrom keeps its inner NULs: its strings are UTF-16; Linux file names are UTF-8. */
#define FO_DELETE 3
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_OUTOFMEMORY 14

typedef unsigned short WCHAR;

typedef struct {
	HWND hwnd;
	unsigned int wFunc;
	const WCHAR *pFrom;	/* names separated by NUL, ended by an empty name */
	const WCHAR *pTo;
	unsigned short fFlags;
	BOOL fAnyOperationsAborted;
	void *hNameMappings;
	const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* UTF-16 name of n units to a new UTF-8 string */
static char *utf8_name(const WCHAR *s, size_t n)
{
	char *out = malloc(n * 3 + 1), *o = out;
	size_t i;
	if (out == NULL)
		return NULL;
	for (i = 0; i < n; i++) {
		unsigned long c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) {
			*o++ = (char)c;
		} else if (c < 0x800) {
			*o++ = (char)(0xC0 | c >> 6);
			*o++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*o++ = (char)(0xE0 | c >> 12);
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		} else {
			*o++ = (char)(0xF0 | c >> 18);
			*o++ = (char)(0x80 | (c >> 12 & 0x3F));
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*o = '\0';
	return out;
}

int SHFileOperation(SHFILEOPSTRUCT *lpFileOp)
{
	const WCHAR *name;
	size_t n;

	lpFileOp->fAnyOperationsAborted = 0;
	if (lpFileOp->wFunc != FO_DELETE || lpFileOp->pFrom == NULL)
		return ERROR_INVALID_FUNCTION;
	for (name = lpFileOp->pFrom; *name != 0; name += n + 1) {
		char *path;
		int err = 0;
		for (n = 0; name[n] != 0; n++)
			;
		if ((path = utf8_name(name, n)) == NULL)
			return ERROR_OUTOFMEMORY;
		if (remove(path) != 0)
			err = errno;
		free(path);
		switch (err) {
		case 0:
			break;
		case ENOENT:
			return ERROR_FILE_NOT_FOUND;
		case ENOTDIR:
			return ERROR_PATH_NOT_FOUND;
		default:
			return ERROR_ACCESS_DENIED;
		}
	}
	return 0;
}
