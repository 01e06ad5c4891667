/*
 * Stand-in for Windows' user32 and shell32 on this machine (Linux, Mono).
 * VALMELIN calls them through P/Invoke (Win32api in src/VALMELIN/Program.cs,
 * ShellFile in src/source/ShellFile.cs); app.config maps user32, user32.dll,
 * shell32 and shell32.dll to this library (libwin32stub.so).
 * It exports only the functions the program calls, with the managed signatures:
 *   - SetProp/GetProp/RemoveProp keep window properties per window handle and name;
 *   - EnumWindows calls back for the windows of this process that carry properties,
 *     GetWindowThreadProcessId gives this process's id, so a second instance finds
 *     no other instance's window;
 *   - IsIconic is false, ShowWindowAsync/SetForegroundWindow succeed without effect;
 *   - SHFileOperation with FO_DELETE removes the files listed in pFrom.
 * Win32api's strings come from Mono as UTF-8 (CharSet.Auto is ANSI under Mono on Linux);
 * ShellFile's come as UTF-16 (CharSet.Unicode).
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so win32.c
 */
#define _POSIX_C_SOURCE 200809L	/* strdup */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;
typedef int (*WNDENUMPROC)(HWND hWnd, int lParam);

/* window properties: one node per (window handle, name) */
struct prop {
	struct prop *next;
	HWND hwnd;
	char *name;
	int data;
};

static struct prop *props = NULL;
static pthread_mutex_t props_lock = PTHREAD_MUTEX_INITIALIZER;

static struct prop **find_prop(HWND hwnd, const char *name)
{
	struct prop **p;
	for (p = &props; *p != NULL; p = &(*p)->next) {
		if ((*p)->hwnd == hwnd && strcmp((*p)->name, name) == 0)
			break;
	}
	return p;
}

BOOL SetProp(HWND hWnd, const char *lpString, int hData)
{
	struct prop **p;
	BOOL ok = 1;
	pthread_mutex_lock(&props_lock);
	p = find_prop(hWnd, lpString);
	if (*p != NULL) {
		(*p)->data = hData;
	} else {
		struct prop *n = malloc(sizeof(*n));
		if (n != NULL && (n->name = strdup(lpString)) != NULL) {
			n->hwnd = hWnd;
			n->data = hData;
			n->next = NULL;
			*p = n;
		} else {
			free(n);
			ok = 0;
		}
	}
	pthread_mutex_unlock(&props_lock);
	return ok;
}

int GetProp(HWND hWnd, const char *lpString)
{
	struct prop **p;
	int data = 0;
	pthread_mutex_lock(&props_lock);
	p = find_prop(hWnd, lpString);
	if (*p != NULL)
		data = (*p)->data;
	pthread_mutex_unlock(&props_lock);
	return data;
}

int RemoveProp(HWND hWnd, const char *lpString)
{
	struct prop **p;
	int data = 0;
	pthread_mutex_lock(&props_lock);
	p = find_prop(hWnd, lpString);
	if (*p != NULL) {
		struct prop *n = *p;
		*p = n->next;
		data = n->data;
		free(n->name);
		free(n);
	}
	pthread_mutex_unlock(&props_lock);
	return data;
}

/* the windows of this process: those that carry properties, each once */
int EnumWindows(WNDENUMPROC lpEnumFunc, int lParam)
{
	HWND *list = NULL;
	size_t count = 0, cap = 0, i;
	struct prop *p, *q;
	int result = 1;

	pthread_mutex_lock(&props_lock);
	for (p = props; p != NULL; p = p->next) {
		for (q = props; q != p && q->hwnd != p->hwnd; q = q->next)
			;
		if (q != p)
			continue;	/* handle already listed */
		if (count == cap) {
			size_t ncap = cap ? cap * 2 : 8;
			HWND *nlist = realloc(list, ncap * sizeof(*nlist));
			if (nlist == NULL)
				break;
			list = nlist;
			cap = ncap;
		}
		list[count++] = p->hwnd;
	}
	pthread_mutex_unlock(&props_lock);

	/* called without the lock: the callback may call GetProp */
	for (i = 0; i < count; i++) {
		if (lpEnumFunc(list[i], lParam) == 0) {
			result = 0;
			break;
		}
	}
	free(list);
	return result;
}

/* every window here belongs to this process; its main thread's id is the pid */
unsigned int GetWindowThreadProcessId(HWND hWnd, int *lpdwProcessId)
{
	(void)hWnd;
	if (lpdwProcessId != NULL)
		*lpdwProcessId = (int)getpid();
	return (unsigned int)getpid();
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
