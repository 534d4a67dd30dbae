/* Stand-in for winspool.drv, the Windows print spooler, which Mono does not have. It holds only the
   calls that ZebraPrint declares and hands each RAW job to CUPS through libcups: the queue is the
   printer name, the document name is the job title, and the CUPS job id is the document id. */
#include <cups/cups.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *name; int job; } Printer;
typedef struct { const uint16_t *name, *output, *type; } DocInfo;

/* Strings from CharSet.Unicode arrive as UTF-16. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    if (text == NULL) return strdup("");
    while (text[length]) length++;
    size_t in = length * 2, out = length * 3 + 1;
    char *result = calloc(out, 1), *to = result, *from = (char *)text;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &from, &in, &to, &out);
    iconv_close(convert);
    return result;
}

int OpenPrinter(const uint16_t *name, Printer **handle, void *defaults)
{
    char *queue = utf8(name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, queue, NULL);
    if (dest == NULL) { free(queue); errno = 1801; return 0; } /* ERROR_INVALID_PRINTER_NAME */
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(Printer));
    (*handle)->name = queue;
    return 1;
}

int StartDocPrinter(Printer *printer, int level, const DocInfo *info)
{
    char *title = utf8(info->name);
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    if (printer->job > 0 && cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title,
            CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    {
        cupsCancelJob(printer->name, printer->job);
        printer->job = 0;
    }
    free(title);
    return printer->job;
}

int StartPagePrinter(Printer *printer) { return printer->job > 0; }

int WritePrinter(Printer *printer, const char *data, int size, int *written)
{
    *written = 0;
    if (printer->job <= 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, data, size) != HTTP_STATUS_CONTINUE) return 0;
    *written = size;
    return 1;
}

int EndPagePrinter(Printer *printer) { return printer->job > 0; }

int EndDocPrinter(Printer *printer)
{
    int done = printer->job > 0 && cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
    if (done) printer->job = 0;
    return done;
}

int AbortPrinter(Printer *printer)
{
    int done = printer->job > 0 && cupsCancelJob(printer->name, printer->job);
    printer->job = 0;
    return done;
}

int ClosePrinter(Printer *printer)
{
    free(printer->name);
    free(printer);
    return 1;
}
