/*
 * ReportReaderAPI.c - stand-in for the native ReportReaderAPI.dll (the report reader), written for
 * this project. 026_Plugin (ReportReader) P/Invokes "ReportReaderAPI.dll"; Mono finds this library
 * as libReportReaderAPI.so beside ReportReader.dll. Both entry points are cdecl, take a UTF-16
 * string and return a UTF-16 string allocated with malloc, which the caller frees (Mono frees a
 * returned LPWStr with free). A failure is a reply starting with "Exception".
 *
 *   setRRConfig(config)        keeps the configuration text and answers "OK"
 *   GetReportInformation(path) reads the report file at path and answers
 *                              {"<path>":{"payer":{…},"report":{…},"supplierPayer":{…}}}
 *
 * The report file of this stand-in is UTF-8 text. Its first line is "REPORT"; each further line
 * is "<part>.<field>=<value>", where part is payer (fields inn, kpp, caption, okpo), report
 * (isFormat = true|false, formType, caption, address, code, periodDate, date, version, number,
 * corr_number) or supplierPayer (side1INN, side1KPP, side1NameOrg, side2INN, side2KPP,
 * side2NameOrg). Empty lines and lines starting with '#' are skipped. A part appears in the
 * answer when the file has a field of it; the fields keep the order of the file. Example:
 *
 *   REPORT
 *   payer.inn=7701234567
 *   payer.caption=ООО "Ромашка"
 *   report.isFormat=true
 *   report.formType=NDS
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *parts[] = { "payer", "report", "supplierPayer" };
#define PARTS 3

static char *config;

typedef struct { char *text; size_t len, size; } buf_t;

static void put(buf_t *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->size) {
        b->size = (b->len + n + 1) * 2;
        b->text = realloc(b->text, b->size);
    }
    memcpy(b->text + b->len, s, n);
    b->len += n;
    b->text[b->len] = 0;
}

static void puts_(buf_t *b, const char *s) { put(b, s, strlen(s)); }

/* A JSON string of UTF-8 text. */
static void put_json(buf_t *b, const char *s)
{
    char esc[8];
    put(b, "\"", 1);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') {
            esc[0] = '\\'; esc[1] = *s;
            put(b, esc, 2);
        } else if ((unsigned char)*s < 0x20) {
            snprintf(esc, sizeof esc, "\\u%04x", (unsigned char)*s);
            puts_(b, esc);
        } else
            put(b, s, 1);
    }
    put(b, "\"", 1);
}

/* UTF-16 to malloc'ed UTF-8. */
static char *to_utf8(const uint16_t *w)
{
    buf_t b = { 0 };
    char c[4];
    puts_(&b, "");
    for (; w && *w; w++) {
        uint32_t u = *w;
        if (u >= 0xd800 && u < 0xdc00 && w[1] >= 0xdc00 && w[1] < 0xe000)
            u = 0x10000 + ((u - 0xd800) << 10) + (*++w - 0xdc00);
        if (u < 0x80) {
            c[0] = u; put(&b, c, 1);
        } else if (u < 0x800) {
            c[0] = 0xc0 | u >> 6; c[1] = 0x80 | (u & 0x3f); put(&b, c, 2);
        } else if (u < 0x10000) {
            c[0] = 0xe0 | u >> 12; c[1] = 0x80 | ((u >> 6) & 0x3f); c[2] = 0x80 | (u & 0x3f); put(&b, c, 3);
        } else {
            c[0] = 0xf0 | u >> 18; c[1] = 0x80 | ((u >> 12) & 0x3f); c[2] = 0x80 | ((u >> 6) & 0x3f);
            c[3] = 0x80 | (u & 0x3f); put(&b, c, 4);
        }
    }
    return b.text;
}

/* UTF-8 to malloc'ed UTF-16, the reply. */
static uint16_t *to_utf16(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *w = malloc((strlen(s) + 1) * sizeof *w), *o = w;
    while (*p) {
        uint32_t u = *p++;
        int more = u >= 0xf0 ? 3 : u >= 0xe0 ? 2 : u >= 0xc0 ? 1 : 0;
        if (more)
            u &= 0x3f >> more;
        for (; more && (*p & 0xc0) == 0x80; more--)
            u = (u << 6) | (*p++ & 0x3f);
        if (u >= 0x10000) {
            *o++ = 0xd800 + ((u - 0x10000) >> 10);
            *o++ = 0xdc00 + ((u - 0x10000) & 0x3ff);
        } else
            *o++ = u;
    }
    *o = 0;
    return w;
}

static uint16_t *reply(buf_t *b)
{
    uint16_t *w = to_utf16(b->text);
    free(b->text);
    return w;
}

static uint16_t *exception(const char *what, const char *path)
{
    buf_t b = { 0 };
    puts_(&b, "Exception: ");
    puts_(&b, what);
    puts_(&b, path);
    return reply(&b);
}

uint16_t *setRRConfig(const uint16_t *text)
{
    free(config);
    config = to_utf8(text);
    return to_utf16("OK");
}

uint16_t *GetReportInformation(const uint16_t *wpath)
{
    char *path = to_utf8(wpath), line[4096], *eq, *dot;
    buf_t fields[PARTS] = { { 0 } }, b = { 0 };
    FILE *f = fopen(path, "r");
    uint16_t *result;
    int i, first = 1;

    if (!f) {
        result = exception("cannot open the report ", path);
        free(path);
        return result;
    }
    if (!fgets(line, sizeof line, f) || strncmp(line, "REPORT", 6) != 0 || (line[6] && !strchr("\r\n", line[6]))) {
        fclose(f);
        result = exception("not a report: ", path);
        free(path);
        return result;
    }
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#' || !(eq = strchr(line, '=')) || !(dot = memchr(line, '.', eq - line)))
            continue;
        *dot = *eq = 0;
        for (i = 0; i < PARTS && strcmp(line, parts[i]) != 0; i++)
            ;
        if (i == PARTS)
            continue;
        puts_(&fields[i], fields[i].len ? "," : "{");
        put_json(&fields[i], dot + 1);
        puts_(&fields[i], ":");
        if (strcmp(dot + 1, "isFormat") == 0)
            puts_(&fields[i], strcmp(eq + 1, "true") == 0 ? "true" : "false");
        else
            put_json(&fields[i], eq + 1);
    }
    fclose(f);

    puts_(&b, "{");
    put_json(&b, path);
    puts_(&b, ":{");
    for (i = 0; i < PARTS; i++) {
        if (!fields[i].len)
            continue;
        if (!first)
            puts_(&b, ",");
        first = 0;
        put_json(&b, parts[i]);
        puts_(&b, ":");
        puts_(&b, fields[i].text);
        puts_(&b, "}");
        free(fields[i].text);
    }
    puts_(&b, "}}");
    free(path);
    return reply(&b);
}
