/* Stands in for the Windows credential store calls of Advapi32.dll (CredReadW, CredWriteW, CredDeleteW, CredFree), keeping each credential as a file under $ZALMEVEL_CREDENTIALS. */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
/* Win32 error codes the callers can see through the last-error value (errno on Linux). */
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_LOGON_SESSION 1312

typedef uint16_t wchar16; /* UTF-16LE code unit, as the runtime marshals CharSet.Unicode strings */
typedef struct { uint32_t lo, hi; } FILETIME_;
typedef struct { /* CREDENTIALW, 64-bit layout: 80 bytes */
    uint32_t Flags, Type; wchar16 *TargetName, *Comment; FILETIME_ LastWritten;
    uint32_t CredentialBlobSize; uint8_t *CredentialBlob; uint32_t Persist, AttributeCount;
    void *Attributes; wchar16 *TargetAlias, *UserName;
} CREDENTIALW;

static int fail(int code) { errno = code; return 0; }
static size_t wlen(const wchar16 *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

/* The folder: $ZALMEVEL_CREDENTIALS, else $HOME/.local/share/Zalmevel/credentials; created 0700. */
static int folder(char *out, size_t size)
{
    const char *set = getenv("ZALMEVEL_CREDENTIALS");
    if (set && *set) snprintf(out, size, "%s", set);
    else {
        const char *home = getenv("HOME"); struct passwd *pw;
        if (!home || !*home) home = (pw = getpwuid(getuid())) ? pw->pw_dir : "/tmp";
        snprintf(out, size, "%s/.local/share/Zalmevel/credentials", home);
    }
    for (char *p = out + 1; ; p++) {
        if (*p == '/' || !*p) { char c = *p; *p = 0; if (mkdir(out, 0700) && errno != EEXIST) return 0; *p = c; }
        if (!*p) break;
    }
    return 1;
}

/* The file name: "g<type>-" plus the target's UTF-8, letters folded to lower case (targets compare
 * without case), bytes other than [a-z0-9_-] as %XX; long names end in a 64-bit FNV-1a hash. */
static int filename(const wchar16 *target, uint32_t type, char *out, size_t size)
{
    char dir[4096], name[256]; size_t n = 0; uint64_t hash = 1469598103934665603ULL; int cut = 0;
    if (!folder(dir, sizeof dir)) return 0;
    n = (size_t)snprintf(name, sizeof name, "g%u-", type);
    for (size_t i = 0; target[i]; i++) {
        uint32_t c = target[i]; uint8_t b[4]; int k;
        if (c >= 0xD800 && c < 0xDC00 && target[i + 1] >= 0xDC00 && target[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (target[++i] - 0xDC00);
        if (c >= 'A' && c <= 'Z') c += 32;
        if (c < 0x80) { b[0] = (uint8_t)c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 63); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 63); b[2] = 0x80 | (c & 63); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 63); b[2] = 0x80 | (c >> 6 & 63); b[3] = 0x80 | (c & 63); k = 4; }
        for (int j = 0; j < k; j++) {
            hash = (hash ^ b[j]) * 1099511628211ULL;
            if (n > 180) { cut = 1; continue; }
            if ((b[j] >= 'a' && b[j] <= 'z') || (b[j] >= '0' && b[j] <= '9') || b[j] == '_' || b[j] == '-') name[n++] = (char)b[j];
            else n += (size_t)sprintf(name + n, "%%%02X", b[j]);
        }
    }
    name[n] = 0;
    if (cut) sprintf(name + n, "~%016llx", (unsigned long long)hash);
    return snprintf(out, size, "%s/%s", dir, name) < (int)size;
}

static int same_target(const wchar16 *a, const wchar16 *b)
{
    for (;; a++, b++) {
        wchar16 x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a, y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

/* Record: "ZCR2", then the target (a u32 count of UTF-16 units, then the units), then u32 blob
 * size and blob. */
static void put(uint8_t **p, const void *v, size_t n) { memcpy(*p, v, n); *p += n; }
static void put32(uint8_t **p, uint32_t v) { put(p, &v, 4); }

EXPORT int CredWriteW(const CREDENTIALW *c, uint32_t flags)
{
    char path[4400], temp[4500]; static unsigned counter;
    (void)flags;
    if (!c || !c->TargetName || !*c->TargetName || (c->CredentialBlobSize && !c->CredentialBlob)) return fail(ERROR_INVALID_PARAMETER);
    if (!filename(c->TargetName, c->Type, path, sizeof path)) return fail(ERROR_NO_SUCH_LOGON_SESSION);
    uint32_t n = (uint32_t)wlen(c->TargetName);
    uint8_t *record = malloc(12 + 2 * (size_t)n + c->CredentialBlobSize), *p = record;
    if (!record) return fail(ERROR_NO_SUCH_LOGON_SESSION);
    put(&p, "ZCR2", 4); put32(&p, n); put(&p, c->TargetName, (size_t)n * 2);
    put32(&p, c->CredentialBlobSize); if (c->CredentialBlobSize) put(&p, c->CredentialBlob, c->CredentialBlobSize);
    /* Written to a private temporary file, flushed, then renamed over the old record in one step. */
    char *slash = strrchr(path, '/');
    snprintf(temp, sizeof temp, "%.*s/.tmp-%d-%u-%s", (int)(slash - path), path, (int)getpid(), __sync_add_and_fetch(&counter, 1), slash + 1);
    int fd = open(temp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600), ok = fd >= 0;
    size_t length = (size_t)(p - record), done = 0;
    while (ok && done < length) { ssize_t w = write(fd, record + done, length - done); if (w <= 0) ok = 0; else done += (size_t)w; }
    if (ok && fsync(fd)) ok = 0;
    if (fd >= 0 && close(fd)) ok = 0;
    if (ok && rename(temp, path)) ok = 0;
    if (!ok && fd >= 0) unlink(temp);
    memset(record, 0, length); free(record);
    return ok ? 1 : fail(ERROR_NO_SUCH_LOGON_SESSION);
}

static int take(const uint8_t **p, const uint8_t *end, void *v, size_t n) { if ((size_t)(end - *p) < n) return 0; memcpy(v, *p, n); *p += n; return 1; }
/* One block holds the CREDENTIALW, then the blob; CredFree releases it. */
EXPORT int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    char path[4400]; struct stat st; uint8_t *record; int fd;
    (void)flags;
    if (out) *out = NULL;
    if (!target || !*target || !out) return fail(ERROR_INVALID_PARAMETER);
    if (!filename(target, type, path, sizeof path)) return fail(ERROR_NOT_FOUND);
    if ((fd = open(path, O_RDONLY | O_CLOEXEC)) < 0) return fail(errno == ENOENT ? ERROR_NOT_FOUND : ERROR_NO_SUCH_LOGON_SESSION);
    if (fstat(fd, &st) || st.st_size > 1 << 20 || !(record = malloc((size_t)st.st_size + 1))) { close(fd); return fail(ERROR_INVALID_DATA); }
    ssize_t got = 0, r;
    while (got < st.st_size && (r = read(fd, record + got, (size_t)(st.st_size - got))) > 0) got += r;
    close(fd);
    const uint8_t *p = record, *end = record + got, *units = NULL; char magic[4]; uint32_t n = 0, size = 0;
    int ok = got == st.st_size && take(&p, end, magic, 4) && !memcmp(magic, "ZCR2", 4) && take(&p, end, &n, 4) && (size_t)(end - p) / 2 >= n;
    if (ok) { units = p; p += (size_t)n * 2; }
    ok = ok && take(&p, end, &size, 4) && (size_t)(end - p) >= size;
    if (ok) {
        /* A hashed name may, in theory, be shared: the stored target must match as well. */
        wchar16 *stored = malloc(((size_t)n + 1) * 2);
        if (stored) { memcpy(stored, units, (size_t)n * 2); stored[n] = 0; }
        int match = stored && same_target(stored, target);
        free(stored);
        if (!match) { memset(record, 0, (size_t)got); free(record); return fail(ERROR_NOT_FOUND); }
    }
    CREDENTIALW *c = ok ? calloc(1, sizeof(CREDENTIALW) + size) : NULL;
    if (!c) { memset(record, 0, (size_t)got); free(record); return fail(ok ? ERROR_NO_SUCH_LOGON_SESSION : ERROR_INVALID_DATA); }
    c->CredentialBlobSize = size; c->CredentialBlob = size ? (uint8_t *)(c + 1) : NULL; if (size) memcpy(c + 1, p, size);
    memset(record, 0, (size_t)got); free(record);
    *out = c;
    return 1;
}

EXPORT int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    char path[4400];
    (void)flags;
    if (!target || !*target) return fail(ERROR_INVALID_PARAMETER);
    if (!filename(target, type, path, sizeof path)) return fail(ERROR_NOT_FOUND);
    if (unlink(path)) return fail(errno == ENOENT ? ERROR_NOT_FOUND : ERROR_NO_SUCH_LOGON_SESSION);
    return 1;
}

EXPORT void CredFree(void *p)
{
    /* The block's size is in the record itself, so the blob can be wiped before it is freed. */
    CREDENTIALW *c = p;
    if (!c) return;
    if (c->CredentialBlob) memset(c->CredentialBlob, 0, c->CredentialBlobSize);
    free(c);
}
