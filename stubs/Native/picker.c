/* Stands in for the native photo picker behind NativeMemoryPicker.Pick: answers with the files named by $ZALMEVEL_PICK (':'-separated) as {"paths":[...]}. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static char *answer; /* owned here, valid until the next call */

/* Appends s, JSON-escaped, to the buffer at *at (the caller sized it for the worst case). */
static void escape(char **at, const char *s, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)s[i];
        if (c == '"' || c == '\\') { *(*at)++ = '\\'; *(*at)++ = (char)c; }
        else if (c < 0x20) *at += sprintf(*at, "\\u%04x", c);
        else *(*at)++ = (char)c;
    }
}

__attribute__((visibility("default"))) const char *ZalmevelMemoryPick(void)
{
    const char *set = getenv("ZALMEVEL_PICK");
    char cwd[4096];
    if (!set) set = "";
    if (!getcwd(cwd, sizeof cwd)) strcpy(cwd, "/");
    size_t names = 1; for (const char *p = set; *p; p++) names += *p == ':';
    /* Worst case: every byte escaped to six, each name prefixed by the folder. */
    char *json = malloc(16 + 6 * strlen(set) + names * (6 * strlen(cwd) + 8)), *at = json;
    if (!json) return NULL;
    at += sprintf(at, "{\"paths\":[");
    int first = 1;
    for (const char *p = set; ; ) {
        const char *end = strchr(p, ':'); size_t n = end ? (size_t)(end - p) : strlen(p);
        /* An empty entry (e.g. "a.jpg::b.png") names nothing; relative names are taken from the current folder. */
        if (n) {
            if (!first) *at++ = ',';
            *at++ = '"';
            if (p[0] != '/') { escape(&at, cwd, strlen(cwd)); if (strcmp(cwd, "/")) *at++ = '/'; }
            escape(&at, p, n);
            *at++ = '"'; first = 0;
        }
        if (!end) break;
        p = end + 1;
    }
    strcpy(at, "]}");
    pthread_mutex_lock(&gate);
    free(answer); answer = json;
    pthread_mutex_unlock(&gate);
    return json;
}
