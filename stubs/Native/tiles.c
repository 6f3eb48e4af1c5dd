/* Stands in for the native map renderer ZalmevelNativeTiles: paints the style's background, a Web-Mercator tile grid, inline GeoJSON and the selection, and asks a provider for the style's resources. */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define WAIT_SECONDS 20 /* how long a draw waits for the provider's answers */

/* ---- a small JSON reader: a tree of nodes, each keeping where its text lies ---- */
typedef struct J { char t; /* o a s n t f z */ char *k, *s; double n; const char *raw; int rawn; struct J *kid, *next; } J;
typedef struct { const char *p; int depth, bad; } P;

static void jfree(J *j) { while (j) { J *next = j->next; jfree(j->kid); free(j->k); free(j->s); free(j); j = next; } }
static void ws(P *p) { while (*p->p == ' ' || *p->p == '\t' || *p->p == '\n' || *p->p == '\r') p->p++; }
static int digit(char c) { return c >= '0' && c <= '9'; }
static int hexv(char c) { return digit(c) ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }
static int hex4(const char *s) { int v = 0; for (int i = 0; i < 4; i++) { int d = hexv(s[i]); if (d < 0) return -1; v = v * 16 + d; } return v; }
/* Numbers are read here rather than by strtod, which follows the process locale. */
static double number(const char **s)
{
    const char *p = *s; int neg = *p == '-'; double v = 0, f = 0.1;
    if (neg || *p == '+') p++;
    while (digit(*p)) v = v * 10 + (*p++ - '0');
    if (*p == '.') for (p++; digit(*p); f /= 10) v += (*p++ - '0') * f;
    if (*p == 'e' || *p == 'E') {
        int sign = 1, e = 0; p++;
        if (*p == '+' || *p == '-') sign = *p++ == '-' ? -1 : 1;
        while (digit(*p)) { if (e < 400) e = e * 10 + (*p - '0'); p++; }
        v *= pow(10, sign * e);
    }
    *s = p; return neg ? -v : v;
}
static void utf8(char **o, int u)
{
    if (u < 0x80) *(*o)++ = (char)u;
    else if (u < 0x800) { *(*o)++ = (char)(0xC0 | u >> 6); *(*o)++ = (char)(0x80 | (u & 63)); }
    else if (u < 0x10000) { *(*o)++ = (char)(0xE0 | u >> 12); *(*o)++ = (char)(0x80 | (u >> 6 & 63)); *(*o)++ = (char)(0x80 | (u & 63)); }
    else { *(*o)++ = (char)(0xF0 | u >> 18); *(*o)++ = (char)(0x80 | (u >> 12 & 63)); *(*o)++ = (char)(0x80 | (u >> 6 & 63)); *(*o)++ = (char)(0x80 | (u & 63)); }
}
static char *jstring(P *p)
{
    const char *s = p->p + 1, *e = s;
    while (*e && *e != '"') { if ((unsigned char)*e < 0x20) { p->bad = 1; return NULL; } e += *e == '\\' && e[1] ? 2 : 1; }
    char *out = *e == '"' ? malloc((size_t)(e - s) + 1) : NULL, *o = out;
    if (!out) { p->bad = 1; return NULL; }
    while (s < e) {
        if (*s != '\\') { *o++ = *s++; continue; }
        char c = s[1]; s += 2;
        if (c != 'u') { *o++ = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c; continue; }
        int u = s + 4 <= e ? hex4(s) : -1;
        if (u < 0) { p->bad = 1; free(out); return NULL; }
        s += 4;
        if (u >= 0xD800 && u < 0xDC00 && s + 6 <= e && s[0] == '\\' && s[1] == 'u') {
            int low = hex4(s + 2);
            if (low >= 0xDC00 && low < 0xE000) { u = 0x10000 + ((u - 0xD800) << 10) + (low - 0xDC00); s += 6; }
        }
        utf8(&o, u);
    }
    *o = 0; p->p = e + 1; return out;
}
static J *node(P *p, char t) { J *j = calloc(1, sizeof *j); if (j) j->t = t; else p->bad = 1; return j; }
static J *jvalue(P *p)
{
    ws(p);
    const char *start = p->p; char c = *p->p; J *j = NULL;
    if (c == '{' || c == '[') {
        char close = c == '{' ? '}' : ']';
        if (++p->depth > 200 || !(j = node(p, c == '{' ? 'o' : 'a'))) { p->bad = 1; return NULL; }
        J **tail = &j->kid;
        p->p++; ws(p);
        if (*p->p == close) p->p++;
        else for (;;) {
            char *key = NULL; J *v;
            if (c == '{') {
                ws(p);
                if (*p->p != '"' || !(key = jstring(p))) { p->bad = 1; break; }
                ws(p);
                if (*p->p != ':') { free(key); p->bad = 1; break; }
                p->p++;
            }
            if (!(v = jvalue(p))) { free(key); p->bad = 1; break; }
            v->k = key; *tail = v; tail = &v->next;
            ws(p);
            if (*p->p == ',') { p->p++; continue; }
            if (*p->p == close) p->p++; else p->bad = 1;
            break;
        }
        p->depth--;
    }
    else if (c == '"') { if ((j = node(p, 's'))) j->s = jstring(p); }
    else if (c == '-' || digit(c)) { if ((j = node(p, 'n'))) j->n = number(&p->p); }
    else if (!strncmp(p->p, "true", 4)) { j = node(p, 't'); p->p += 4; }
    else if (!strncmp(p->p, "false", 5)) { j = node(p, 'f'); p->p += 5; }
    else if (!strncmp(p->p, "null", 4)) { j = node(p, 'z'); p->p += 4; }
    else p->bad = 1;
    if (p->bad) { jfree(j); return NULL; }
    j->raw = start; j->rawn = (int)(p->p - start);
    return j;
}
static J *jparse(const char *text)
{
    P p = { text, 0, 0 };
    J *j = jvalue(&p);
    ws(&p);
    if (j && *p.p) { jfree(j); j = NULL; }
    return j;
}
static J *jg(J *o, const char *k) { if (o && o->t == 'o' && k) for (J *c = o->kid; c; c = c->next) if (!strcmp(c->k, k)) return c; return NULL; }
static const char *js(J *v) { return v && v->t == 's' ? v->s : NULL; }
static double jnum(J *v, double d) { return v && v->t == 'n' ? v->n : d; }
static int is(J *v, const char *s) { return js(v) && !strcmp(v->s, s); }

/* ---- text buffers ---- */
typedef struct { char *s; size_t n, cap; } B;
static void put(B *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) { size_t cap = (b->n + n + 1) * 2; char *t = realloc(b->s, cap); if (!t) return; b->s = t; b->cap = cap; }
    memcpy(b->s + b->n, s, n); b->n += n; b->s[b->n] = 0;
}
static void puts_(B *b, const char *s) { put(b, s, strlen(s)); }
/* Replaces each {key} of a URL template; values in vals[i] belong to keys[i]. */
static char *fill_template(const char *tpl, const char **keys, const char **vals, int n)
{
    B b = { 0 };
    for (const char *p = tpl; *p; ) {
        int i = 0;
        while (i < n && strncmp(p, keys[i], strlen(keys[i]))) i++;
        if (i < n) { puts_(&b, vals[i]); p += strlen(keys[i]); } else put(&b, p++, 1);
    }
    return b.s ? b.s : strdup("");
}
/* Percent-encodes all but the unreserved characters, as Uri.EscapeDataString does. */
static void escape_data(B *b, const char *s)
{
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s; char e[4];
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || digit((char)c) || c == '-' || c == '.' || c == '_' || c == '~') put(b, (char *)&c, 1);
        else { sprintf(e, "%%%02X", c); put(b, e, 3); }
    }
}

/* ---- the last error, per calling thread ---- */
static __thread char error_text[512];
static __thread int error_set;
static void fail(const char *format, ...)
{
    va_list a; va_start(a, format); vsnprintf(error_text, sizeof error_text, format, a); va_end(a); error_set = 1;
}
EXPORT const char *ZalmevelTilesError(void) { return error_set ? error_text : NULL; }

/* ---- colours: #rrggbb ---- */
typedef struct { double r, g, b; } RGB;
static int colour_of(J *v, RGB *out)
{
    const char *s = js(v); int d[6];
    if (!s || *s != '#') return 0;
    for (int i = 0; i < 6; i++) if ((d[i] = hexv(s[1 + i])) < 0) return 0;
    out->r = d[0] * 16 + d[1]; out->g = d[2] * 16 + d[3]; out->b = d[4] * 16 + d[5];
    return 1;
}
static RGB mix(RGB a, RGB b, double k) { RGB c = { a.r + (b.r - a.r) * k, a.g + (b.g - a.g) * k, a.b + (b.b - a.b) * k }; return c; }
/* A shade of the background: darker, or lighter on a dark background so it still shows. */
static RGB shade(RGB c, double k)
{
    RGB black = { 0, 0, 0 }, white = { 255, 255, 255 };
    return mix(c, 0.299 * c.r + 0.587 * c.g + 0.114 * c.b < 80 ? white : black, k);
}
static uint32_t pack(RGB c)
{
    uint8_t b[4] = { (uint8_t)(c.r + 0.5), (uint8_t)(c.g + 0.5), (uint8_t)(c.b + 0.5), 255 }; uint32_t v;
    memcpy(&v, b, 4); return v;
}

/* ---- the engine ---- */
typedef void (*Callback)(intptr_t context, uint64_t request, const char *url);
typedef struct {
    char *style_text, *selection_text, *query;
    J *style, *selection;
    int ratio, drawn, width, height;
    double lat, lon, zoom;
    Callback callback; intptr_t context;
    atomic_int cancelled;
    char **seen; size_t seen_count, seen_cap; /* resources already answered */
} T;

static uint64_t fnv(const char *s) { uint64_t h = 1469598103934665603ULL; while (*s) h = (h ^ (uint8_t)*s++) * 1099511628211ULL; return h; }
static int seen(T *h, const char *url)
{
    if (h->seen_cap) for (size_t i = fnv(url) & (h->seen_cap - 1); h->seen[i]; i = (i + 1) & (h->seen_cap - 1)) if (!strcmp(h->seen[i], url)) return 1;
    return 0;
}
static void forget(T *h) { for (size_t i = 0; i < h->seen_cap; i++) free(h->seen[i]); free(h->seen); h->seen = NULL; h->seen_count = h->seen_cap = 0; }
static void remember(T *h, const char *url)
{
    if (seen(h, url)) return;
    if (h->seen_count > 50000) forget(h);
    if ((h->seen_count + 1) * 2 > h->seen_cap) {
        size_t cap = h->seen_cap ? h->seen_cap * 2 : 256; char **old = h->seen, **table = calloc(cap, sizeof *table);
        if (!table) return;
        for (size_t i = 0; i < h->seen_cap; i++) if (old[i]) { size_t j = fnv(old[i]) & (cap - 1); while (table[j]) j = (j + 1) & (cap - 1); table[j] = old[i]; }
        free(old); h->seen = table; h->seen_cap = cap;
    }
    size_t j = fnv(url) & (h->seen_cap - 1);
    while (h->seen[j]) j = (j + 1) & (h->seen_cap - 1);
    if ((h->seen[j] = strdup(url))) h->seen_count++;
}

static int set_style(T *h, const char *json)
{
    if (!json || !*json) { fail("The map style is empty."); return 0; }
    char *text = strdup(json); J *style = text ? jparse(text) : NULL;
    if (!style || style->t != 'o') { fail(style ? "The map style is not a JSON object." : "The map style is not valid JSON."); jfree(style); free(text); return 0; }
    jfree(h->style); free(h->style_text); h->style = style; h->style_text = text;
    /* A new style drops the selection. */
    jfree(h->selection); free(h->selection_text); h->selection = NULL; h->selection_text = NULL;
    return 1;
}

static intptr_t create(const char *style, int width, int height, int ratio, Callback callback, intptr_t context)
{
    if (width <= 0 || height <= 0 || ratio < 1 || ratio > 4 || width > 8192 || height > 8192) { fail("The map size %dx%d at ratio %d is not supported.", width, height, ratio); return 0; }
    T *h = calloc(1, sizeof *h);
    if (!h) { fail("Out of memory."); return 0; }
    if (!set_style(h, style)) { free(h); return 0; }
    h->ratio = ratio; h->callback = callback; h->context = context;
    return (intptr_t)h;
}
/* The session cookie is not kept: this stand-in draws without the network. */
EXPORT intptr_t ZalmevelTilesCreate(const char *style, const char *cookie, int width, int height, int ratio)
{
    (void)cookie; return create(style, width, height, ratio, NULL, 0);
}
EXPORT intptr_t ZalmevelTilesCreateWithProvider(const char *style, const char *cookie, int width, int height, int ratio, Callback callback, intptr_t context)
{
    (void)cookie; return create(style, width, height, ratio, callback, context);
}
EXPORT int ZalmevelTilesStyle(intptr_t handle, const char *json)
{
    if (!handle) { fail("The map engine is closed."); return 0; }
    return set_style((T *)handle, json);
}
EXPORT int ZalmevelTilesSelect(intptr_t handle, const char *json)
{
    T *h = (T *)handle; char *text = NULL; J *selection = NULL;
    if (!h) { fail("The map engine is closed."); return 0; }
    if (json && *json) {
        if (!(text = strdup(json)) || !(selection = jparse(text)) || selection->t != 'o') { jfree(selection); free(text); fail("The selection is not a JSON object."); return 0; }
    }
    jfree(h->selection); free(h->selection_text); h->selection = selection; h->selection_text = text;
    return 1;
}
EXPORT void ZalmevelTilesDestroy(intptr_t handle)
{
    T *h = (T *)handle;
    if (!h) return;
    jfree(h->style); jfree(h->selection); free(h->style_text); free(h->selection_text); free(h->query); forget(h); free(h);
}

/* ---- the provider: global request ids, answers from any thread ---- */
typedef struct Request { uint64_t id; const void *batch; int done, found; struct Request *next; } Request;
static pthread_mutex_t requests_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t answered = PTHREAD_COND_INITIALIZER;
static Request *waiting;
static _Atomic uint64_t last_request;

EXPORT void ZalmevelTilesCancel(intptr_t handle)
{
    T *h = (T *)handle;
    if (!h) return;
    /* Stops the running draw and any later one: the caller cancels only before destroying. */
    atomic_store(&h->cancelled, 1);
    pthread_mutex_lock(&requests_lock); pthread_cond_broadcast(&answered); pthread_mutex_unlock(&requests_lock);
}
EXPORT void ZalmevelTilesResourceComplete(uint64_t request, const uint8_t *data, int length, int found)
{
    /* Only the outcome is kept: the stand-in does not decode tiles, glyphs or sprites. */
    (void)data;
    pthread_mutex_lock(&requests_lock);
    for (Request *r = waiting; r; r = r->next)
        if (r->id == request) { r->done = 1; r->found = found < 0 ? -1 : found > 0 && length > 0; break; }
    pthread_cond_broadcast(&answered);
    pthread_mutex_unlock(&requests_lock);
}

typedef struct { char **v; int n, cap; } List;
static void add(List *l, char *url)
{
    if (!url) return;
    for (int i = 0; i < l->n; i++) if (!strcmp(l->v[i], url)) { free(url); return; }
    if (l->n == l->cap) {
        int cap = l->cap ? l->cap * 2 : 64; char **v = cap <= 8192 ? realloc(l->v, (size_t)cap * sizeof *v) : NULL;
        if (!v) { free(url); return; }
        l->v = v; l->cap = cap;
    }
    l->v[l->n++] = url;
}
static char *join(const char *a, const char *b) { B s = { 0 }; puts_(&s, a); puts_(&s, b); return s.s; }
static double mx(double lon) { return (lon + 180) / 360; }
static double my(double lat) { double s = sin(fmax(-85.05112878, fmin(85.05112878, lat)) * M_PI / 180); return 0.5 - log((1 + s) / (1 - s)) / (4 * M_PI); }
static int shown(J *layer, double zoom)
{
    return !is(jg(jg(layer, "layout"), "visibility"), "none") && zoom >= jnum(jg(layer, "minzoom"), 0) && zoom < jnum(jg(layer, "maxzoom"), 99);
}

/* What a renderer needs for this view: the sprite, the glyphs of the text layers' fonts, and the
 * tiles of each shown source around the view at the view zoom. */
static void resources(T *h, double zoom, double x0, double y0, double x1, double y1, List *out)
{
    J *style = h->style, *layers = jg(style, "layers"), *sources = jg(style, "sources");
    const char *sprite = js(jg(style, "sprite")), *glyphs = js(jg(style, "glyphs"));
    if (sprite) { add(out, join(sprite, h->ratio > 1 ? "@2x.json" : ".json")); add(out, join(sprite, h->ratio > 1 ? "@2x.png" : ".png")); }
    for (J *layer = layers && layers->t == 'a' ? layers->kid : NULL; glyphs && layer; layer = layer->next) {
        J *layout = jg(layer, "layout"), *font = jg(layout, "text-font"), *f;
        if (!shown(layer, zoom) || !jg(layout, "text-field") || !font || font->t != 'a' || !font->kid) continue;
        B stack = { 0 }, encoded = { 0 };
        for (f = font->kid; f && f->t == 's'; f = f->next) { if (f != font->kid) put(&stack, ",", 1); puts_(&stack, f->s); }
        if (!f && stack.s) {
            escape_data(&encoded, stack.s);
            const char *keys[] = { "{fontstack}", "{range}" }, *vals[] = { encoded.s ? encoded.s : "", "0-255" };
            add(out, fill_template(glyphs, keys, vals, 2));
        }
        free(stack.s); free(encoded.s);
    }
    for (J *source = sources && sources->t == 'o' ? sources->kid : NULL; source; source = source->next) {
        int used = 0;
        for (J *layer = layers && layers->t == 'a' ? layers->kid : NULL; layer && !used; layer = layer->next) used = is(jg(layer, "source"), source->k) && shown(layer, zoom);
        if (!used) continue;
        J *tiles = jg(source, "tiles"), *bounds = jg(source, "bounds");
        const char *tpl = tiles && tiles->t == 'a' ? js(tiles->kid) : NULL;
        if (!tpl) continue;
        int z = (int)floor(zoom);
        if (z < jnum(jg(source, "minzoom"), 0)) continue;
        z = (int)fmin(z, fmin(24, jnum(jg(source, "maxzoom"), 22)));
        double a = x0, b = y0, c = x1, d = y1, n = ldexp(1, z);
        if (bounds && bounds->t == 'a' && bounds->kid && bounds->kid->next && bounds->kid->next->next && bounds->kid->next->next->next) {
            J *w = bounds->kid, *s = w->next, *e = s->next, *nn = e->next;
            a = fmax(a, mx(jnum(w, -180))); c = fmin(c, mx(jnum(e, 180))); b = fmax(b, my(jnum(nn, 85.06))); d = fmin(d, my(jnum(s, -85.06)));
        }
        if (a >= c || b >= d) continue;
        int minx = (int)fmax(0, floor(a * n)), maxx = (int)fmin(n - 1, floor(c * n)), miny = (int)fmax(0, floor(b * n)), maxy = (int)fmin(n - 1, floor(d * n));
        for (int x = minx; x <= maxx; x++)
            for (int y = miny; y <= maxy; y++) {
                char zs[16], xs[16], ys[16];
                snprintf(zs, sizeof zs, "%d", z); snprintf(xs, sizeof xs, "%d", x); snprintf(ys, sizeof ys, "%d", y);
                const char *keys[] = { "{z}", "{x}", "{y}" }, *vals[] = { zs, xs, ys };
                add(out, fill_template(tpl, keys, vals, 3));
            }
    }
}

/* Asks the provider for each resource not answered before, then waits for every answer. */
static int fetch(T *h, List *urls)
{
    int n = 0, asked = 0, done = 0, ok = 0;
    char **todo = malloc(((size_t)urls->n + 1) * sizeof *todo);
    Request *r = calloc((size_t)urls->n + 1, sizeof *r);
    if (!todo || !r) { free(todo); free(r); fail("Out of memory."); return 0; }
    for (int i = 0; i < urls->n; i++) if (!seen(h, urls->v[i])) todo[n++] = urls->v[i];
    pthread_mutex_lock(&requests_lock);
    for (int i = 0; i < n; i++) { r[i].id = atomic_fetch_add(&last_request, 1) + 1; r[i].batch = r; r[i].next = waiting; waiting = &r[i]; }
    pthread_mutex_unlock(&requests_lock);
    for (; asked < n && !atomic_load(&h->cancelled); asked++) h->callback(h->context, r[asked].id, todo[asked]);
    struct timespec end, now;
    clock_gettime(CLOCK_REALTIME, &end); end.tv_sec += WAIT_SECONDS;
    pthread_mutex_lock(&requests_lock);
    for (;;) {
        done = 0;
        for (int i = 0; i < n; i++) done += r[i].done;
        if (done == n) { ok = 1; break; }
        clock_gettime(CLOCK_REALTIME, &now);
        if (atomic_load(&h->cancelled) || now.tv_sec > end.tv_sec || (now.tv_sec == end.tv_sec && now.tv_nsec >= end.tv_nsec)) break;
        pthread_cond_timedwait(&answered, &requests_lock, &end);
    }
    for (Request **p = &waiting; *p; ) if ((*p)->batch == r) *p = (*p)->next; else p = &(*p)->next;
    pthread_mutex_unlock(&requests_lock);
    /* Found and missing answers are kept; a failed read is asked again next time. */
    for (int i = 0; i < n; i++) if (r[i].done && r[i].found >= 0) remember(h, todo[i]);
    if (!ok) {
        if (atomic_load(&h->cancelled)) fail("Map rendering was cancelled.");
        else fail("Timed out waiting for %d of %d map resources.", n - done, n);
    }
    free(todo); free(r);
    return ok;
}

/* ---- painting and hit testing in device pixels ---- */
typedef struct { uint32_t *px; int w, h; double cx, cy, scale; } F;
typedef struct { F *f; int hit_mode, width, hit, area; uint32_t colour; double qx, qy, tolerance; } G;

static void rect(F *f, int x0, int y0, int x1, int y1, uint32_t c)
{
    if (x0 < 0) x0 = 0;
    if (y0 < 0) y0 = 0;
    if (x1 > f->w) x1 = f->w;
    if (y1 > f->h) y1 = f->h;
    for (int y = y0; y < y1; y++) for (int x = x0; x < x1; x++) f->px[(size_t)y * f->w + x] = c;
}
static void line(F *f, double x0, double y0, double x1, double y1, int t, uint32_t c)
{
    if (!isfinite(x0) || !isfinite(y0) || !isfinite(x1) || !isfinite(y1)) return;
    /* Liang-Barsky clipping to the frame, widened by the line width. */
    double lo = 0, hi = 1, dx = x1 - x0, dy = y1 - y0, p[4] = { -dx, dx, -dy, dy }, q[4] = { x0 + t, f->w + t - x0, y0 + t, f->h + t - y0 };
    for (int i = 0; i < 4; i++) {
        if (p[i] == 0) { if (q[i] < 0) return; continue; }
        double k = q[i] / p[i];
        if (p[i] < 0) { if (k > hi) return; if (k > lo) lo = k; }
        else { if (k < lo) return; if (k < hi) hi = k; }
    }
    double ax = x0 + lo * dx, ay = y0 + lo * dy, bx = x0 + hi * dx, by = y0 + hi * dy;
    int steps = (int)fmax(fabs(bx - ax), fabs(by - ay)) + 1;
    for (int i = 0; i <= steps; i++) {
        int x = (int)floor(ax + (bx - ax) * i / steps) - t / 2, y = (int)floor(ay + (by - ay) * i / steps) - t / 2;
        rect(f, x, y, x + t, y + t, c);
    }
}
static int position(F *f, J *c, double *x, double *y)
{
    if (!c || c->t != 'a' || !c->kid || c->kid->t != 'n' || !c->kid->next || c->kid->next->t != 'n') return 0;
    *x = (mx(c->kid->n) - f->cx) * f->scale + f->w / 2.0; *y = (my(c->kid->next->n) - f->cy) * f->scale + f->h / 2.0;
    return 1;
}
static double distance(double px, double py, double ax, double ay, double bx, double by)
{
    double dx = bx - ax, dy = by - ay, len = dx * dx + dy * dy, t = len > 0 ? ((px - ax) * dx + (py - ay) * dy) / len : 0;
    t = fmax(0, fmin(1, t));
    return hypot(px - ax - t * dx, py - ay - t * dy);
}
/* Draws or tests one list of positions; a ring is closed and returns its even-odd crossing parity. */
static int path(G *g, J *list, int ring)
{
    double fx = 0, fy = 0, px = 0, py = 0, x, y; int have = 0, inside = 0;
    for (J *c = list && list->t == 'a' ? list->kid : NULL; ; c = c->next) {
        int last = !c;
        if (last) { if (!ring || !have) break; x = fx; y = fy; }
        else if (!position(g->f, c, &x, &y)) continue;
        if (!have) { fx = x; fy = y; }
        else if (!g->hit_mode) line(g->f, px, py, x, y, g->width, g->colour);
        else {
            if (distance(g->qx, g->qy, px, py, x, y) <= g->tolerance) g->hit = 1;
            if ((py > g->qy) != (y > g->qy) && g->qx < (x - px) * (g->qy - py) / (y - py) + px) inside ^= 1;
        }
        px = x; py = y; have = 1;
        if (last) break;
    }
    return inside;
}
static void geometry(G *g, J *geo)
{
    const char *type = js(jg(geo, "type")); J *c = jg(geo, "coordinates");
    if (!type || !c || c->t != 'a') return;
    if (!strcmp(type, "LineString")) path(g, c, 0);
    else if (!strcmp(type, "Polygon")) { int in = 0; for (J *ring = c->kid; ring; ring = ring->next) in ^= path(g, ring, 1); if (in && g->area) g->hit = 1; }
}
/* Lists a FeatureCollection's features, or the object itself (a Feature). */
static J *geometry_of(J *f) { return jg(f, "geometry"); }
static int features(J *data, J **out, int max)
{
    int n = 0;
    if (is(jg(data, "type"), "FeatureCollection")) { J *all = jg(data, "features"); for (J *f = all && all->t == 'a' ? all->kid : NULL; f && n < max; f = f->next) out[n++] = f; }
    else if (data && data->t == 'o' && max > 0) out[n++] = data;
    return n;
}
/* The inline GeoJSON of a shown layer, with the layer's colour and width. */
static J *inline_data(T *h, J *layer, double zoom, RGB background, G *g)
{
    J *source = jg(jg(h->style, "sources"), js(jg(layer, "source"))), *paint = jg(layer, "paint"), *data = jg(source, "data");
    const char *type = js(jg(layer, "type"));
    if (!type || !shown(layer, zoom) || !is(jg(source, "type"), "geojson") || !data || data->t != 'o') return NULL;
    static const char *keys[] = { "line-color", "fill-color" };
    RGB colour = shade(background, 0.55); char opacity[64];
    for (int i = 0; i < 2; i++) if (colour_of(jg(paint, keys[i]), &colour)) break;
    snprintf(opacity, sizeof opacity, "%s-opacity", type);
    double o = jnum(jg(paint, opacity), 1), width = jnum(jg(paint, "line-width"), 1.5);
    g->colour = pack(mix(background, colour, fmax(0.25, fmin(1, o))));
    g->width = (int)fmax(1, fmin(12, round((strcmp(type, "line") ? 1 : width) * h->ratio)));
    /* Only a filled layer is hit inside its polygons; other layers only along the lines they draw. */
    g->area = !strncmp(type, "fill", 4);
    return data;
}

EXPORT int ZalmevelTilesDraw(intptr_t handle, int width, int height, double lat, double lon, double zoom, uint8_t *pixels, int capacity)
{
    T *h = (T *)handle;
    if (!h) { fail("The map engine is closed."); return 0; }
    long long need = (long long)width * height * h->ratio * h->ratio * 4;
    if (width <= 0 || height <= 0 || width > 8192 || height > 8192 || !pixels || capacity != need) { fail("The pixel buffer holds %d bytes; a %dx%d frame at ratio %d needs %lld.", capacity, width, height, h->ratio, need); return 0; }
    if (!isfinite(lat) || !isfinite(lon) || !isfinite(zoom)) { fail("The map view is not a valid position."); return 0; }
    if (atomic_load(&h->cancelled)) { fail("Map rendering was cancelled."); return 0; }
    zoom = fmax(0, fmin(24, zoom));
    double cx = mx(lon), cy = my(lat), world = 512 * pow(2, zoom);
    if (h->callback) {
        List urls = { 0 };
        resources(h, zoom, cx - width / 2.0 / world, cy - height / 2.0 / world, cx + width / 2.0 / world, cy + height / 2.0 / world, &urls);
        int ok = fetch(h, &urls);
        for (int i = 0; i < urls.n; i++) free(urls.v[i]);
        free(urls.v);
        if (!ok) return 0;
    }
    F f = { (uint32_t *)pixels, width * h->ratio, height * h->ratio, cx, cy, world * h->ratio };
    /* The background layer's colour, grey when the style has none. */
    RGB background = { 154, 154, 154 };
    J *layers = jg(h->style, "layers");
    for (J *layer = layers && layers->t == 'a' ? layers->kid : NULL; layer; layer = layer->next)
        if (is(jg(layer, "type"), "background") && shown(layer, zoom)) { colour_of(jg(jg(layer, "paint"), "background-color"), &background); break; }
    uint32_t fill = pack(background);
    for (size_t i = 0, all = (size_t)f.w * f.h; i < all; i++) f.px[i] = fill;
    /* The tile grid of the view zoom (and a finer one two levels down) where Web Mercator puts it. */
    for (int level = 1; level >= 0; level--) {
        double n = ldexp(1, (int)floor(zoom) + 2 * level); uint32_t c = pack(shade(background, level ? 0.07 : 0.16));
        for (double k = floor((cx - f.w / 2.0 / f.scale) * n); k <= ceil((cx + f.w / 2.0 / f.scale) * n); k++) {
            int x = (int)floor((k / n - cx) * f.scale + f.w / 2.0); rect(&f, x, 0, x + h->ratio, f.h, c);
        }
        for (double k = fmax(0, floor((cy - f.h / 2.0 / f.scale) * n)); k <= fmin(n, ceil((cy + f.h / 2.0 / f.scale) * n)); k++) {
            int y = (int)floor((k / n - cy) * f.scale + f.h / 2.0); rect(&f, 0, y, f.w, y + h->ratio, c);
        }
    }
    /* Inline GeoJSON layers (coverage, saved-region edge) in style order, then the selection on top. */
    for (J *layer = layers && layers->t == 'a' ? layers->kid : NULL; layer && !atomic_load(&h->cancelled); layer = layer->next) {
        G g = { &f, 0, 1, 0, 0, 0, 0, 0, 0 }; J *list[4096], *data = inline_data(h, layer, zoom, background, &g);
        for (int i = 0, n = features(data, list, 4096); i < n; i++) geometry(&g, geometry_of(list[i]));
    }
    if (h->selection) {
        RGB orange = { 255, 106, 26 }; J *list[4096];
        G g = { &f, 0, 3 * h->ratio, 0, 0, pack(orange), 0, 0, 0 };
        for (int i = 0, n = features(h->selection, list, 4096); i < n; i++) geometry(&g, geometry_of(list[i]));
    }
    if (atomic_load(&h->cancelled)) { fail("Map rendering was cancelled."); return 0; }
    h->drawn = 1; h->width = width; h->height = height; h->lat = lat; h->lon = lon; h->zoom = zoom;
    return capacity;
}

/* The named features of the last frame's inline GeoJSON under a point (view pixels from the top
 * left), topmost layer first, as a JSON array of the features as the style holds them. */
EXPORT const char *ZalmevelTilesQuery(intptr_t handle, double x, double y)
{
    T *h = (T *)handle;
    if (!h) { fail("The map engine is closed."); return NULL; }
    free(h->query); h->query = NULL;
    B out = { 0 }; put(&out, "[", 1);
    J *layers = jg(h->style, "layers"), *stack[1024], *found[64]; int depth = 0, count = 0;
    for (J *layer = layers && layers->t == 'a' ? layers->kid : NULL; layer && depth < 1024; layer = layer->next) stack[depth++] = layer;
    F f = { NULL, h->width * h->ratio, h->height * h->ratio, mx(h->lon), my(h->lat), 512 * pow(2, h->zoom) * h->ratio };
    RGB grey = { 154, 154, 154 };
    while (h->drawn && depth > 0 && count < 64) {
        G g = { &f, 1, 1, 0, 0, 0, x * h->ratio, y * h->ratio, 0 }; J *list[4096], *data = inline_data(h, stack[--depth], h->zoom, grey, &g);
        g.tolerance = g.width / 2.0 + 4 * h->ratio;
        for (int i = 0, n = features(data, list, 4096); i < n && count < 64; i++) {
            int known = 0;
            if (!is(jg(list[i], "type"), "Feature")) continue;
            for (int k = 0; k < count; k++) known |= found[k] == list[i];
            g.hit = 0; geometry(&g, geometry_of(list[i]));
            if (!g.hit || known) continue;
            if (count) put(&out, ",", 1);
            put(&out, list[i]->raw, (size_t)list[i]->rawn);
            found[count++] = list[i];
        }
    }
    put(&out, "]", 1);
    h->query = out.s;
    return h->query ? h->query : "[]";
}
