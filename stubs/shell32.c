/* Stand-in for Windows' shell32.dll (SHFileOperationW only), so that Wic.Recycle in
 * src/logic.cs runs on Linux under Mono. Built into libshell32.so, which Mono loads for
 * "shell32.dll". For wFunc 3 (delete to the recycle bin) it moves the file named in pFrom into
 * the user's trash folder, ~/.local/share/Trash/files, and returns 0; it returns non-zero when
 * it can't. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const unsigned short *pFrom, *pTo;
    unsigned short fFlags;
    int fAborted;
    void *hNameMappings;
    const unsigned short *title;
} SHFILEOPSTRUCTW;

/* The first path of a double-NUL-ended UTF-16 list, as UTF-8. */
static void utf8(const unsigned short *s, char *o, size_t n)
{
    size_t k = 0;
    for (; *s && k + 4 < n; s++) {
        unsigned long c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) o[k++] = (char)c;
        else if (c < 0x800) { o[k++] = (char)(0xC0 | c >> 6); o[k++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { o[k++] = (char)(0xE0 | c >> 12); o[k++] = (char)(0x80 | (c >> 6 & 0x3F)); o[k++] = (char)(0x80 | (c & 0x3F)); }
        else { o[k++] = (char)(0xF0 | c >> 18); o[k++] = (char)(0x80 | (c >> 12 & 0x3F)); o[k++] = (char)(0x80 | (c >> 6 & 0x3F)); o[k++] = (char)(0x80 | (c & 0x3F)); }
    }
    o[k] = 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    char from[4096], dir[4096], to[8192];
    const char *home = getenv("HOME");
    if (op->wFunc != 3 || !op->pFrom || !home) return 1;
    utf8(op->pFrom, from, sizeof from);
    snprintf(dir, sizeof dir, "%s/.local/share/Trash/files", home);
    /* Make the folder and its parents when missing. */
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
    mkdir(dir, 0700);
    /* A name already in the trash gets " (2)", " (3)" and so on, so nothing there is lost. */
    const char *name = strrchr(from, '/') ? strrchr(from, '/') + 1 : from;
    snprintf(to, sizeof to, "%s/%s", dir, name);
    for (int i = 2; access(to, F_OK) == 0; i++) snprintf(to, sizeof to, "%s/%s (%d)", dir, name, i);
    return rename(from, to) == 0 ? 0 : 1;
}
