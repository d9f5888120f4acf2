/*
 * Eztwain4.c - stand-in for the native Eztwain4.dll (EZTwain, TWAIN scanning), written for this
 * project. 033_PluginScanner P/Invokes "Eztwain4.dll"; Mono finds this library as
 * libEztwain4.so beside Scanner.dll. It exports the entry points that the plug-in calls, cdecl,
 * with the C# "bool" as a 4-byte Win32 BOOL (int) and strings as UTF-8:
 *
 *   sources:  TWAIN_GetSourceList, TWAIN_GetNextSourceName, TWAIN_OpenSource, TWAIN_HasFeeder,
 *             TWAIN_CloseSource, TWAIN_UnloadSourceManager, TWAIN_LastErrorCode
 *   scanning: TWAIN_Acquire, TWAIN_AcquireToArray
 *   pages:    DIB_Size, DIB_WriteToBuffer (BMP), DIB_WriteToFilename (.jpg/.jpeg/.bmp),
 *             DIB_ScaleToGray, DIB_Free
 *   PDF:      TWAIN_SetFileAppendFlag, TWAIN_BeginMultipageFile, TWAIN_DibWritePage,
 *             TWAIN_EndMultipageFile
 *   setup:    TWAIN_UniversalLicense, TWAIN_SetLogFolder, TWAIN_LogFile
 *
 * The device: one TWAIN source, SOURCE_NAME, a flatbed (no feeder) that is SANE's test backend:
 * each acquisition runs `scanimage -d test` (Debian sane-utils) for one colour page of its test
 * pattern at SCAN_DPI and returns it as a DIB. Without scanimage the acquisition fails and
 * TWAIN_LastErrorCode says so.
 *
 * A DIB handle points to a packed DIB as on Windows: BITMAPINFOHEADER, a 256-grey palette for
 * 8-bit pages, then the rows bottom-up, each padded to 4 bytes. Pages are 24-bit colour, or 8-bit
 * grey from DIB_ScaleToGray. File results follow EZTwain: 0 for success, below 0 for failure.
 * JPEG goes through libjpeg; a PDF has one page per DIB, each page a JPEG image (DCTDecode)
 * filling a page of the scan's size. The stand-in needs no licence and keeps no log.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <setjmp.h>
#include <jpeglib.h>

#define SOURCE_NAME "SANE test scanner"
#define SCAN_DPI "100"
#define SCAN_COMMAND "scanimage -d test --mode Color --test-picture 'Color pattern' --resolution " SCAN_DPI " --format=pnm 2>/dev/null"
#define TWFF_BMP 2
#define JPEG_QUALITY 75

/* Error codes for TWAIN_LastErrorCode: 0 is no error. */
enum { ERR_NONE = 0, ERR_NO_SOURCE = 1, ERR_SCAN_FAILED = 2 };

typedef struct {
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} dib_t;

static int last_error;
static int next_source;
static int append_flag;
static FILE *pdf;
static long *pdf_offsets;
static int pdf_objects, pdf_pages;

static int dib_stride(const dib_t *d) { return ((d->biWidth * d->biBitCount + 31) / 32) * 4; }
static int dib_palette(const dib_t *d) { return d->biBitCount == 8 ? 256 * 4 : 0; }
static int dib_dpi(const dib_t *d) { return d->biXPelsPerMeter > 0 ? (d->biXPelsPerMeter * 254 + 5000) / 10000 : 72; }

/* Row y counted from the top. */
static uint8_t *dib_row(dib_t *d, int y)
{
    return (uint8_t *)d + d->biSize + dib_palette(d) + (size_t)(d->biHeight - 1 - y) * dib_stride(d);
}

static dib_t *dib_new(int width, int height, int bits, int dpi)
{
    dib_t h = { sizeof(dib_t), width, height, 1, bits, 0, 0, 0, 0, 0, 0 };
    h.biSizeImage = dib_stride(&h) * height;
    h.biXPelsPerMeter = h.biYPelsPerMeter = (dpi * 10000 + 127) / 254;
    dib_t *d = calloc(1, h.biSize + dib_palette(&h) + h.biSizeImage);
    if (!d)
        return NULL;
    *d = h;
    uint8_t *palette = (uint8_t *)d + d->biSize;
    for (int i = 0; i < dib_palette(d) / 4; i++)
        palette[i * 4] = palette[i * 4 + 1] = palette[i * 4 + 2] = i;
    return d;
}

/* --- sources ------------------------------------------------------------------------------ */

int TWAIN_GetSourceList(void)
{
    next_source = 0;
    return 1;
}

/* Fills name (room for 34 bytes, TWAIN's TW_STR32) with the next source's name. */
int TWAIN_GetNextSourceName(char *name)
{
    if (next_source > 0)
    {
        name[0] = 0;
        return 0;
    }
    next_source++;
    strcpy(name, SOURCE_NAME);
    return 1;
}

int TWAIN_OpenSource(const char *name)
{
    last_error = name && strcmp(name, SOURCE_NAME) == 0 ? ERR_NONE : ERR_NO_SOURCE;
    return last_error == ERR_NONE;
}

int TWAIN_HasFeeder(void) { return 0; }
int TWAIN_CloseSource(void) { return 1; }
int TWAIN_UnloadSourceManager(void) { return 1; }
int TWAIN_LastErrorCode(void) { return last_error; }
void TWAIN_UniversalLicense(const char *vendor, unsigned int key) { }
void TWAIN_SetLogFolder(const char *folder) { }
void TWAIN_LogFile(int level) { }

/* --- scanning ----------------------------------------------------------------------------- */

static int pnm_number(FILE *f)
{
    int c, n = 0;
    while ((c = fgetc(f)) != EOF && (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '#'))
        if (c == '#')
            while ((c = fgetc(f)) != EOF && c != '\n')
                ;
    if (c < '0' || c > '9')
        return -1;
    for (; c >= '0' && c <= '9'; c = fgetc(f))
        n = n * 10 + c - '0';
    return n;
}

/* One page from the flatbed: scanimage's PNM (P6 colour or P5 grey, 8 bits) as a 24-bit DIB. */
void *TWAIN_Acquire(void *hwndApp)
{
    FILE *f = popen(SCAN_COMMAND, "r");
    dib_t *d = NULL;
    if (f)
    {
        char magic[3] = { 0 };
        int comps = fread(magic, 1, 2, f) == 2 && magic[0] == 'P' ? (magic[1] == '6' ? 3 : magic[1] == '5' ? 1 : 0) : 0;
        int width = pnm_number(f), height = pnm_number(f), maxval = pnm_number(f);
        if (comps && width > 0 && height > 0 && maxval == 255 && (d = dib_new(width, height, 24, atoi(SCAN_DPI))))
        {
            uint8_t *line = malloc((size_t)width * comps);
            for (int y = 0; y < height; y++)
            {
                if (fread(line, comps, width, f) != (size_t)width)
                {
                    free(d);
                    d = NULL;
                    break;
                }
                uint8_t *row = dib_row(d, y);
                for (int x = 0; x < width; x++)
                {
                    row[x * 3] = line[x * comps + comps - 1];
                    row[x * 3 + 1] = line[x * comps + (comps > 1)];
                    row[x * 3 + 2] = line[x * comps];
                }
            }
            free(line);
        }
        pclose(f);
    }
    last_error = d ? ERR_NONE : ERR_SCAN_FAILED;
    return d;
}

/* A flatbed holds one sheet: the array gets one page. */
int TWAIN_AcquireToArray(void *hwndApp, void **ahdib, int nMax)
{
    if (nMax < 1 || !(ahdib[0] = TWAIN_Acquire(hwndApp)))
        return 0;
    return 1;
}

/* --- pages -------------------------------------------------------------------------------- */

int DIB_Size(void *hdib)
{
    dib_t *d = hdib;
    return d ? (int)(d->biSize + dib_palette(d) + d->biSizeImage) : 0;
}

void DIB_Free(void *hdib)
{
    free(hdib);
}

/* A grey copy, nRatio times smaller each way, each pixel the mean of its nRatio x nRatio block. */
void *DIB_ScaleToGray(void *hdib, int nRatio)
{
    dib_t *s = hdib;
    if (!s || nRatio < 1)
        return NULL;
    int width = s->biWidth / nRatio, height = s->biHeight / nRatio, bytes = s->biBitCount / 8;
    dib_t *d = width > 0 && height > 0 ? dib_new(width, height, 8, dib_dpi(s) / nRatio) : NULL;
    for (int y = 0; d && y < height; y++)
        for (int x = 0; x < width; x++)
        {
            long sum = 0;
            for (int j = 0; j < nRatio; j++)
            {
                uint8_t *p = dib_row(s, y * nRatio + j) + (size_t)x * nRatio * bytes;
                for (int i = 0; i < nRatio; i++, p += bytes)
                    sum += bytes == 1 ? p[0] * 1000 : p[2] * 299 + p[1] * 587 + p[0] * 114;
            }
            dib_row(d, y)[x] = sum / (1000L * nRatio * nRatio);
        }
    return d;
}

/* The BMP file: a 14-byte file header, then the packed DIB. Returns the bytes written. */
int DIB_WriteToBuffer(void *hdib, int nFormat, uint8_t *buffer, int nbMax)
{
    dib_t *d = hdib;
    if (!d || nFormat != TWFF_BMP)
        return -1;
    int size = DIB_Size(d), total = 14 + size, bits = 14 + d->biSize + dib_palette(d);
    if (total > nbMax)
        return -2;
    uint8_t header[14] = { 'B', 'M', total, total >> 8, total >> 16, total >> 24, 0, 0, 0, 0, bits, bits >> 8, bits >> 16, bits >> 24 };
    memcpy(buffer, header, 14);
    memcpy(buffer + 14, d, size);
    return total;
}

/* libjpeg's errors return to write_jpeg instead of ending the process. */
struct jpeg_error { struct jpeg_error_mgr mgr; jmp_buf jump; };

static void jpeg_failed(j_common_ptr cinfo)
{
    longjmp(((struct jpeg_error *)cinfo->err)->jump, 1);
}

/* JPEG of the DIB, to a file or (file NULL) to memory. */
static int write_jpeg(dib_t *d, FILE *file, unsigned char **mem, unsigned long *memSize)
{
    struct jpeg_compress_struct cinfo;
    struct jpeg_error jerr;
    uint8_t *volatile line = NULL;
    int comps = d->biBitCount == 8 ? 1 : 3;
    if (d->biBitCount != 8 && d->biBitCount != 24)
        return -3;
    cinfo.err = jpeg_std_error(&jerr.mgr);
    jerr.mgr.error_exit = jpeg_failed;
    if (setjmp(jerr.jump))
    {
        jpeg_destroy_compress(&cinfo);
        free(line);
        return -4;
    }
    jpeg_create_compress(&cinfo);
    if (file)
        jpeg_stdio_dest(&cinfo, file);
    else
        jpeg_mem_dest(&cinfo, mem, memSize);
    cinfo.image_width = d->biWidth;
    cinfo.image_height = d->biHeight;
    cinfo.input_components = comps;
    cinfo.in_color_space = comps == 1 ? JCS_GRAYSCALE : JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, JPEG_QUALITY, TRUE);
    cinfo.density_unit = 1;
    cinfo.X_density = cinfo.Y_density = dib_dpi(d);
    jpeg_start_compress(&cinfo, TRUE);
    line = malloc((size_t)d->biWidth * comps);
    for (int y = 0; y < d->biHeight; y++)
    {
        uint8_t *row = dib_row(d, y);
        for (int x = 0; x < d->biWidth * comps; x += comps)
        {
            line[x] = row[x + comps - 1];
            if (comps == 3)
            {
                line[x + 1] = row[x + 1];
                line[x + 2] = row[x];
            }
        }
        jpeg_write_scanlines(&cinfo, (JSAMPARRAY)&line, 1);
    }
    free(line);
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    return 0;
}

static int has_extension(const char *name, const char *ext)
{
    const char *dot = strrchr(name, '.');
    return dot && strcasecmp(dot, ext) == 0;
}

/* The format follows the file's extension. */
int DIB_WriteToFilename(void *hdib, const char *filename)
{
    dib_t *d = hdib;
    int jpeg = has_extension(filename, ".jpg") || has_extension(filename, ".jpeg");
    if (!d || !(jpeg || has_extension(filename, ".bmp")))
        return -1;
    FILE *f = fopen(filename, "wb");
    if (!f)
        return -2;
    int result = 0;
    if (jpeg)
        result = write_jpeg(d, f, NULL, NULL);
    else
    {
        int size = DIB_Size(d) + 14;
        uint8_t *buffer = malloc(size);
        DIB_WriteToBuffer(d, TWFF_BMP, buffer, size);
        result = fwrite(buffer, 1, size, f) == (size_t)size ? 0 : -4;
        free(buffer);
    }
    if (fclose(f) != 0 && result == 0)
        result = -4;
    return result;
}

/* --- multipage PDF ------------------------------------------------------------------------ */

void TWAIN_SetFileAppendFlag(int fAppend)
{
    append_flag = fAppend;
}

/* Starts object n at the current position of the file. */
static void pdf_object(int n)
{
    if (n >= pdf_objects)
    {
        pdf_offsets = realloc(pdf_offsets, sizeof(long) * (n + 16));
        pdf_objects = n + 16;
    }
    pdf_offsets[n] = ftell(pdf);
    fprintf(pdf, "%d 0 obj\n", n);
}

/* Objects 1 and 2 (catalog and page tree) are written last; each page takes the next three. */
int TWAIN_BeginMultipageFile(const char *filename)
{
    FILE *existing;
    if (pdf || !has_extension(filename, ".pdf"))
        return -1;
    /* Adding pages to an existing PDF is not offered: with appending on, such a file is refused. */
    if (append_flag && (existing = fopen(filename, "rb")))
    {
        fclose(existing);
        return -1;
    }
    if (!(pdf = fopen(filename, "wb")))
        return -2;
    pdf_pages = 0;
    fputs("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n", pdf);
    return 0;
}

int TWAIN_DibWritePage(void *hdib)
{
    dib_t *d = hdib;
    unsigned char *jpeg = NULL;
    unsigned long size = 0;
    if (!pdf || !d)
        return -1;
    int result = write_jpeg(d, NULL, &jpeg, &size);
    if (result != 0)
        return result;
    int page = 3 + pdf_pages * 3, dpi = dib_dpi(d);
    double width = d->biWidth * 72.0 / dpi, height = d->biHeight * 72.0 / dpi;
    char content[128];
    int length = snprintf(content, sizeof content, "q %.2f 0 0 %.2f 0 0 cm /Im0 Do Q\n", width, height);
    pdf_object(page);
    fprintf(pdf, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %.2f %.2f] /Resources << /XObject << /Im0 %d 0 R >> >> /Contents %d 0 R >>\nendobj\n",
            width, height, page + 1, page + 2);
    pdf_object(page + 1);
    fprintf(pdf, "<< /Type /XObject /Subtype /Image /Width %d /Height %d /ColorSpace /%s /BitsPerComponent 8 /Filter /DCTDecode /Length %lu >>\nstream\n",
            d->biWidth, d->biHeight, d->biBitCount == 8 ? "DeviceGray" : "DeviceRGB", size);
    fwrite(jpeg, 1, size, pdf);
    fputs("\nendstream\nendobj\n", pdf);
    free(jpeg);
    pdf_object(page + 2);
    fprintf(pdf, "<< /Length %d >>\nstream\n%sendstream\nendobj\n", length, content);
    pdf_pages++;
    return ferror(pdf) ? -4 : 0;
}

int TWAIN_EndMultipageFile(void)
{
    if (!pdf)
        return -1;
    int count = 3 + pdf_pages * 3;
    pdf_object(1);
    fputs("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n", pdf);
    pdf_object(2);
    fputs("<< /Type /Pages /Kids [", pdf);
    for (int i = 0; i < pdf_pages; i++)
        fprintf(pdf, " %d 0 R", 3 + i * 3);
    fprintf(pdf, " ] /Count %d >>\nendobj\n", pdf_pages);
    long xref = ftell(pdf);
    fprintf(pdf, "xref\n0 %d\n0000000000 65535 f \n", count);
    for (int i = 1; i < count; i++)
        fprintf(pdf, "%010ld 00000 n \n", pdf_offsets[i]);
    fprintf(pdf, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", count, xref);
    int result = ferror(pdf) ? -4 : 0;
    if (fclose(pdf) != 0)
        result = -4;
    pdf = NULL;
    return result;
}
