/*
 * Stand-in for Windows' winspool.drv, for running the connector under Mono on Linux.
 * It is not the Windows spooler: it exports only what RawPrinter calls and hands each raw job
 * to CUPS (or, when pOutputFile is given, to that file). Built into libwinspool.drv.so by
 * stubs/preparar.sh. A failure sets errno to the Windows error code, which Mono hands to
 * Marshal.GetLastWin32Error. Strings cross as UTF-16.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

typedef struct
{
    wchar16 *pDocName, *pOutputFile, *pDataType;
} DOC_INFO_1W;

typedef struct
{
    wchar16 *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    wchar16 *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct
{
    char nombre[512];
    int trabajo;        /* CUPS job id, 0 when none is open */
    FILE *archivo;      /* pOutputFile, when the job goes to a file */
} Impresora;

static int trabajos_archivo = 0;

static int falla(int codigo) { errno = codigo; return 0; }

/* UTF-16 to UTF-8, surrogate pairs included. */
static void a_utf8(const wchar16 *w, char *s, size_t max)
{
    size_t n = 0;
    for (; w && *w && n + 4 < max; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) s[n++] = (char)c;
        else if (c < 0x800) { s[n++] = 0xC0 | (c >> 6); s[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[n++] = 0xE0 | (c >> 12); s[n++] = 0x80 | ((c >> 6) & 0x3F); s[n++] = 0x80 | (c & 0x3F); }
        else { s[n++] = 0xF0 | (c >> 18); s[n++] = 0x80 | ((c >> 12) & 0x3F); s[n++] = 0x80 | ((c >> 6) & 0x3F); s[n++] = 0x80 | (c & 0x3F); }
    }
    s[n] = 0;
}

/* UTF-8 to UTF-16 into w (may be NULL to count); returns the units written, with the final 0. */
static size_t a_utf16(const char *s, wchar16 *w)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { if (w) { w[n] = 0xD800 + ((c - 0x10000) >> 10); w[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); } n += 2; }
        else { if (w) w[n] = (wchar16)c; n++; }
    }
    if (w) w[n] = 0;
    return n + 1;
}

/* An unknown queue is ERROR_INVALID_PRINTER_NAME (1801), as Windows answers. */
int OpenPrinterW(const wchar16 *pPrinterName, void **phPrinter, void *pDefault)
{
    Impresora *i = calloc(1, sizeof(Impresora));
    a_utf8(pPrinterName, i->nombre, sizeof i->nombre);
    cups_dest_t *d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, i->nombre, NULL);
    if (!i->nombre[0] || !d) { free(i); *phPrinter = NULL; return falla(1801); }
    cupsFreeDests(1, d);
    *phPrinter = i;
    return 1;
}

int ClosePrinter(void *h) { free(h); return 1; }

/* Windows' codes: 1801 for a queue that went away, 1722 when the print service does not answer. */
static int error_cups(void) { return cupsLastError() == IPP_STATUS_ERROR_NOT_FOUND ? 1801 : 1722; }

int StartDocPrinterW(void *h, int level, DOC_INFO_1W *di)
{
    Impresora *i = h;
    char doc[512], ruta[4096];
    a_utf8(di->pDocName, doc, sizeof doc);
    if (di->pOutputFile)
    {
        a_utf8(di->pOutputFile, ruta, sizeof ruta);
        if (!(i->archivo = fopen(ruta, "wb"))) return falla(errno == EACCES ? 5 : 3);
        return ++trabajos_archivo;
    }
    i->trabajo = cupsCreateJob(CUPS_HTTP_DEFAULT, i->nombre, doc, 0, NULL);
    if (!i->trabajo) return falla(error_cups());
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, i->nombre, i->trabajo, doc, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    {
        int e = error_cups();
        cupsCancelJob2(CUPS_HTTP_DEFAULT, i->nombre, i->trabajo, 0);
        i->trabajo = 0;
        return falla(e);
    }
    return i->trabajo;
}

int StartPagePrinter(void *h) { return 1; }

int EndPagePrinter(void *h) { return 1; }

int WritePrinter(void *h, const void *pBuf, uint32_t cbBuf, uint32_t *pcWritten)
{
    Impresora *i = h;
    *pcWritten = 0;
    if (i->archivo)
    {
        *pcWritten = (uint32_t)fwrite(pBuf, 1, cbBuf, i->archivo);
        return *pcWritten == cbBuf ? 1 : falla(112);     /* ERROR_DISK_FULL */
    }
    if (!i->trabajo) return falla(6);                   /* ERROR_INVALID_HANDLE: no document started */
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, pBuf, cbBuf) != HTTP_STATUS_CONTINUE) return falla(error_cups());
    *pcWritten = cbBuf;
    return 1;
}

int EndDocPrinter(void *h)
{
    Impresora *i = h;
    if (i->archivo) { int ok = fclose(i->archivo) == 0; i->archivo = NULL; return ok ? 1 : falla(112); }
    if (!i->trabajo) return falla(6);
    i->trabajo = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, i->nombre) == IPP_STATUS_OK ? 1 : falla(error_cups());
}

/* Level 2 only: pPrinterName, pPortName (the queue's device-uri) and Attributes (0x400 when the
   queue is stopped); the strings follow the structure in the caller's buffer. */
int GetPrinterW(void *h, uint32_t level, unsigned char *pPrinter, uint32_t cbBuf, uint32_t *pcbNeeded)
{
    Impresora *i = h;
    if (level != 2) return falla(124);                  /* ERROR_INVALID_LEVEL */
    cups_dest_t *d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, i->nombre, NULL);
    if (!d) return falla(1801);
    const char *uri = cupsGetOption("device-uri", d->num_options, d->options);
    const char *estado = cupsGetOption("printer-state", d->num_options, d->options);
    if (!uri) uri = "";
    size_t n1 = a_utf16(i->nombre, NULL), n2 = a_utf16(uri, NULL);
    *pcbNeeded = (uint32_t)(sizeof(PRINTER_INFO_2W) + (n1 + n2) * sizeof(wchar16));
    if (!pPrinter || cbBuf < *pcbNeeded) { cupsFreeDests(1, d); return falla(122); }   /* ERROR_INSUFFICIENT_BUFFER */
    PRINTER_INFO_2W *p = (PRINTER_INFO_2W *)pPrinter;
    memset(p, 0, sizeof *p);
    p->pPrinterName = (wchar16 *)(pPrinter + sizeof *p);
    p->pPortName = p->pPrinterName + n1;
    a_utf16(i->nombre, p->pPrinterName);
    a_utf16(uri, p->pPortName);
    if (estado && atoi(estado) == IPP_PSTATE_STOPPED) p->Attributes = 0x400;
    cupsFreeDests(1, d);
    return 1;
}
