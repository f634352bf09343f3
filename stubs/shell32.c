/*
 * Замена shell32.dll для Linux — не настоящая библиотека Windows.
 * Собирается в libshell32.dll.so: под этим именем .NET ищет «shell32.dll».
 * Умеет только то, что зовёт Fixer: SHFileOperation с FO_DELETE переносит каждый
 * путь (файл или папку) в корзину $XDG_DATA_HOME/Trash/files (иначе ~/.local/share/Trash/files),
 * чтобы удаление можно было отменить. 0 — всё перенесено, иначе код ошибки, как у shell32.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define FO_DELETE 3
#define DE_INVALIDFILES 0x7C
#define DE_ACCESSDENIEDSRC 0x78
#define ERROR_SHARING_VIOLATION 32
#define DE_ERROR_UNKNOWN 0x402

/* SHFILEOPSTRUCTW так, как его объявляет Fixer: строки в UTF-16. */
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* Один путь из UTF-16 в UTF-8; возвращает, сколько символов UTF-16 прочитано. */
static size_t to_utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t i = 0, n = 0;
    for (; s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (n + 4 >= cap) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return i;
}

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') {
            *p = 0;
            if (mkdir(path, 0700) != 0 && errno != EEXIST) return -1;
            *p = '/';
        }
    return mkdir(path, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

static int code_of(int err)
{
    switch (err) {
    case ENOENT: case ENOTDIR: case ENAMETOOLONG: return DE_INVALIDFILES;
    case EACCES: case EPERM: case EROFS: return DE_ACCESSDENIEDSRC;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    default: return DE_ERROR_UNKNOWN;
    }
}

static int to_trash(const char *path)
{
    char trash[4096], target[4200];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(trash, sizeof trash, "%s/Trash/files", data);
    else if (home && *home) snprintf(trash, sizeof trash, "%s/.local/share/Trash/files", home);
    else return DE_ERROR_UNKNOWN;

    struct stat st;
    if (lstat(path, &st) != 0) return code_of(errno);
    if (make_dirs(trash) != 0) return code_of(errno);

    const char *slash = strrchr(path, '/');
    const char *name = slash ? slash + 1 : path;
    snprintf(target, sizeof target, "%s/%s", trash, name);
    /* Имя занято — берём свободное: имя.2, имя.3 … */
    for (int i = 2; lstat(target, &st) == 0; i++)
        snprintf(target, sizeof target, "%s/%s.%d", trash, name, i);
    return rename(path, target) == 0 ? 0 : code_of(errno);
}

int SHFileOperation(SHFILEOPSTRUCT *op)
{
    char path[4096];
    int rc = 0;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE || !op->pFrom) return DE_INVALIDFILES;
    /* pFrom — пути подряд, каждый кончается NUL, весь список — двумя NUL. */
    for (const uint16_t *p = op->pFrom; *p; p++) {
        p += to_utf8(p, path, sizeof path);
        size_t len = strlen(path);
        while (len > 1 && path[len - 1] == '/') path[--len] = 0;
        int r = to_trash(path);
        if (r != 0 && rc == 0) rc = r;
    }
    return rc;
}
