/* Stand-in for the Windows calls RyGT makes (kernel32's resource calls in GameExe, uxtheme's and
 * dwmapi's theme calls in Native), built with gcc as libwinstub.so beside RyGT.exe and mapped there by
 * RyGT.exe.config. Resources written by Begin/Update/EndUpdateResource are kept in FILE.rsrc beside
 * the executable they were written for, so that LoadLibraryEx and FindResource find them later. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Resource { uintptr_t type, name; uint16_t language; uint32_t size; uint8_t *data; struct Resource *next; } Resource;
typedef struct { char path[4096]; Resource *list; } Module;

/* UTF-16 to UTF-8 for the paths Mono hands the W exports. */
static void utf8(const uint16_t *in, char *out, size_t room) {
    size_t n = 0;
    for (; *in && n + 8 < room; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static Resource **find(Module *m, uintptr_t type, uintptr_t name, uint16_t language) {
    Resource **r = &m->list;
    while (*r && !((*r)->type == type && (*r)->name == name && (*r)->language == language)) r = &(*r)->next;
    return r;
}

static void put(Module *m, uintptr_t type, uintptr_t name, uint16_t language, const void *data, uint32_t size) {
    Resource **r = find(m, type, name, language);
    if (!*r) *r = calloc(1, sizeof(Resource));
    free((*r)->data);
    (*r)->type = type; (*r)->name = name; (*r)->language = language; (*r)->size = size;
    (*r)->data = malloc(size ? size : 1);
    memcpy((*r)->data, data, size);
}

/* Each resource in FILE.rsrc: type and name (8 bytes each), language (2), size (4), then the data. */
static void load(Module *m) {
    FILE *f = fopen(m->path, "rb");
    uint64_t type, name; uint16_t language; uint32_t size;
    while (f && fread(&type, 8, 1, f) && fread(&name, 8, 1, f) && fread(&language, 2, 1, f) && fread(&size, 4, 1, f)) {
        uint8_t *data = malloc(size ? size : 1);
        if (fread(data, 1, size, f) == size) put(m, type, name, language, data, size);
        free(data);
    }
    if (f) fclose(f);
}

static void release(Module *m) {
    while (m->list) { Resource *next = m->list->next; free(m->list->data); free(m->list); m->list = next; }
    free(m);
}

void *BeginUpdateResourceW(const uint16_t *file, int deleteExisting) {
    Module *m = calloc(1, sizeof(Module));
    utf8(file, m->path, sizeof m->path - 5);
    FILE *f = fopen(m->path, "rb");
    if (!f) { free(m); return NULL; }
    fclose(f);
    strcat(m->path, ".rsrc");
    if (!deleteExisting) load(m);
    return m;
}

int UpdateResource(Module *m, uintptr_t type, uintptr_t name, uint16_t language, const void *data, uint32_t size) {
    put(m, type, name, language, data, size);
    return 1;
}

/* Writes the resources unless discard is set; nothing is written for a discarded update. */
int EndUpdateResource(Module *m, int discard) {
    int ok = 1;
    if (!discard) {
        FILE *f = fopen(m->path, "wb");
        ok = f != NULL;
        for (Resource *r = m->list; f && r; r = r->next) {
            uint64_t type = r->type, name = r->name;
            fwrite(&type, 8, 1, f); fwrite(&name, 8, 1, f); fwrite(&r->language, 2, 1, f); fwrite(&r->size, 4, 1, f);
            fwrite(r->data, 1, r->size, f);
        }
        if (f) ok = fclose(f) == 0;
    }
    release(m);
    return ok;
}

void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags) {
    return BeginUpdateResourceW(file, 0);
}

void *FindResource(Module *m, uintptr_t name, uintptr_t type) {
    for (Resource *r = m->list; r; r = r->next)
        if (r->type == type && r->name == name) return r;
    return NULL;
}

int FreeLibrary(Module *m) {
    release(m);
    return 1;
}

int SetWindowTheme(void *window, const uint16_t *subApp, const uint16_t *subIdList) { return 0; }

int DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) { return 0; }
