/*
 * Stand-in for winspool.drv, Windows' print spooler, which no machine here has. It has only the
 * seven calls that WinspoolPrinterTarget imports. The printers are the ones that the PowerShell
 * stand-in (stubs/powershell.exe) has added: printers.txt in its state folder, $PRINT_STUB_STATE,
 * else print-stub in the user's config folder. OpenPrinterW succeeds only for such a printer;
 * WritePrinter appends the bytes to printed/<printer> in the same folder.
 * Built off Windows into libwinspool.Drv.so beside the exe, where Mono finds it.
 */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_HANDLE 6

typedef struct { char output[PATH_MAX]; FILE *doc; } printer;

static void state_dir(char *dir, size_t size)
{
    const char *state = getenv("PRINT_STUB_STATE"), *config = getenv("XDG_CONFIG_HOME");
    if (state && *state) snprintf(dir, size, "%s", state);
    else if (config && *config) snprintf(dir, size, "%s/print-stub", config);
    else snprintf(dir, size, "%s/.config/print-stub", getenv("HOME") ? getenv("HOME") : ".");
}

/* UTF-16 as Mono hands it over, to UTF-8. */
static void to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults)
{
    char dir[PATH_MAX], file[PATH_MAX], wanted[1024], line[4096];
    (void)defaults;
    *handle = NULL;
    to_utf8(name, wanted, sizeof wanted);
    state_dir(dir, sizeof dir);
    snprintf(file, sizeof file, "%s/printers.txt", dir);
    FILE *list = fopen(file, "r");
    while (list && fgets(line, sizeof line, list)) {
        char *tab = strchr(line, '\t');
        if (!tab) continue;
        *tab = 0;
        /* Windows compares printer names without case. */
        if (strcasecmp(line, wanted) != 0) continue;
        fclose(list);
        printer *p = calloc(1, sizeof *p);
        for (char *c = line; *c; c++) if (*c == '/') *c = '_';
        snprintf(p->output, sizeof p->output, "%s/printed/%s", dir, line);
        *handle = p;
        return 1;
    }
    if (list) fclose(list);
    errno = ERROR_INVALID_PRINTER_NAME;
    return 0;
}

int ClosePrinter(printer *p)
{
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->doc) fclose(p->doc);
    free(p);
    return 1;
}

/* Level 1 DOC_INFO_1W; the document name, output file and data type change nothing here. */
unsigned StartDocPrinterW(printer *p, unsigned level, void *doc_info)
{
    (void)level; (void)doc_info;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    char folder[PATH_MAX];
    snprintf(folder, sizeof folder, "%s", p->output);
    *strrchr(folder, '/') = 0;
    mkdir(folder, 0755);
    p->doc = fopen(p->output, "ab");
    return p->doc ? 1 : 0;
}

int EndDocPrinter(printer *p)
{
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(p->doc);
    p->doc = NULL;
    return 1;
}

int StartPagePrinter(printer *p) { return p && p->doc ? 1 : 0; }

int EndPagePrinter(printer *p) { return p && p->doc ? 1 : 0; }

int WritePrinter(printer *p, const void *buf, unsigned count, unsigned *written)
{
    *written = 0;
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (unsigned)fwrite(buf, 1, count, p->doc);
    return *written == count;
}
