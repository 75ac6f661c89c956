/*
 * STAND-IN for Windows' shell32.dll SHFileOperationW, as SysaRio's RecycleBin calls it (FO_DELETE
 * with FOF_ALLOWUNDO), built as libshell32.so beside the exe so that Mono finds it. Each file of the
 * double-NUL-ended UTF-16 list is moved into the desktop trash ($XDG_DATA_HOME/Trash, else
 * ~/.local/share/Trash): the file under files/, its .trashinfo under info/. Without FOF_ALLOWUNDO
 * the file is deleted. Returns 0 on success, a shell error code otherwise.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Natural alignment, as RecycleBin's Op64 is laid out on a 64-bit process. */
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define DE_INVALIDFILES 0x7C
#define DE_ACCESSDENIEDSRC 0x78
#define ERROR_INVALID_FUNCTION 1

/* UTF-16 up to its NUL into UTF-8; returns the units read, NUL excluded. */
static size_t utf8_of(const uint16_t *s, char *out, size_t cap)
{
    size_t i = 0, o = 0;
    for (; s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (o + 4 >= cap) break;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return i;
}

static int mkdirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    return mkdir(tmp, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

static int trash(const char *path)
{
    char dir[4096], files[4096], info[4096], dest[4096], meta[4096], when[32];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(dir, sizeof dir, "%s/Trash", data);
    else snprintf(dir, sizeof dir, "%s/.local/share/Trash", home ? home : "");
    snprintf(files, sizeof files, "%s/files", dir);
    snprintf(info, sizeof info, "%s/info", dir);
    if (mkdirs(files) || mkdirs(info)) return DE_ACCESSDENIEDSRC;

    const char *slash = strrchr(path, '/');
    const char *name = slash ? slash + 1 : path;
    /* A free name in the trash: a.xml, then a.xml.2, a.xml.3 ... claimed by creating its info file. */
    FILE *f = NULL;
    for (int n = 1; !f && n < 10000; n++) {
        if (n == 1) snprintf(dest, sizeof dest, "%s", name);
        else snprintf(dest, sizeof dest, "%s.%d", name, n);
        snprintf(meta, sizeof meta, "%s/%s.trashinfo", info, dest);
        int fd = open(meta, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) f = fdopen(fd, "w");
    }
    if (!f) return DE_ACCESSDENIEDSRC;
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(f, "[Trash Info]\nPath=");
    for (const unsigned char *p = (const unsigned char *)path; *p; p++)
        if ((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p))
            fputc(*p, f);
        else
            fprintf(f, "%%%02X", *p);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);

    char target[4096];
    snprintf(target, sizeof target, "%s/%s", files, dest);
    if (rename(path, target) == 0) return 0;
    unlink(meta);
    return errno == ENOENT ? DE_INVALIDFILES : DE_ACCESSDENIEDSRC;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE || !op->pFrom) return ERROR_INVALID_FUNCTION;
    char path[4096];
    for (const uint16_t *p = op->pFrom; *p;) {
        p += utf8_of(p, path, sizeof path) + 1;
        int res;
        if (op->fFlags & FOF_ALLOWUNDO) res = trash(path);
        else res = unlink(path) == 0 ? 0 : (errno == ENOENT ? DE_INVALIDFILES : DE_ACCESSDENIEDSRC);
        if (res) return res;
    }
    return 0;
}
