/*
 * PiritLib.c - stand-in for the native PiritLib.dll (the library of Pirit / VIKI Print fiscal
 * registers), written for this project. 013_PluginDeviceService (PiritLib.cs) P/Invokes
 * "PiritLib.dll", cdecl; Mono finds this library as libPiritLib.so beside DeviceService.dll.
 *
 * There is no register here: the library keeps one register's state in memory for the life of
 * the process and answers each call from it, with the register's error codes:
 *   0     success
 *   1     the function cannot be done in this state (no document open, one already open,
 *         "start of work" not called, payment short of the total)
 *   3     wrong parameter
 *   0x0A  the session is older than 24 hours
 *   2000  the port is not open
 * The state: port open, start of work done, session (open, number, opened at), the open document
 * (type, positions, sum, discounts, margins, payments), document and receipt counters, cash in
 * the drawer, the last closed document, settings tables (table, index) -> text, and the clock
 * offset that libSetPiritDateTime sets. Printing prints nothing.
 *
 * Query calls return the answer as an MData struct laid out as PiritLib.cs reads it: errCode at
 * 0, dataLength at 24, data at 28; data holds a 6-character packet header (STX, packet id,
 * command, error) and then dataLength characters of fields separated by 0x1C. The struct is as
 * large as the MDataHelper that PiritLib.cs declares as the return type (312 bytes).
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define OK 0
#define DENIED 1
#define WRONG_FORMAT 3
#define OVER_24_HOURS 0x0A
#define PORT_NOT_OPEN 2000
#define FS "\x1c"

enum { DOC_NONE = 0, DOC_SERVICE = 1, DOC_SALE = 2, DOC_RETURN = 3, DOC_INCOME = 4, DOC_OUTCOME = 5 };
enum { EX_NOT_CALLED_START = 1, EX_DOCUMENT_IS_NOT_OPEN = 8, EX_PREVIOUS_DOCUMENT_IS_NOT_CLOSED = 9 };

typedef struct {
    int32_t errCode;
    uint8_t fatalStatus;
    uint8_t currentFlagsStatus;
    uint8_t printerFlagsStatus;
    char printerFlags[11];
    uint8_t documentStatus;
    uint8_t errCodeEx;
    uint8_t enImages[4];
    int32_t dataLength;
    char data[284];
} MData;

_Static_assert(sizeof(MData) == 312, "MData must be as large as PiritLib.cs's MDataHelper");

typedef struct { int32_t year; uint8_t month; uint8_t day; } MPiritDate;
typedef struct { uint8_t hour; uint8_t minute; uint8_t second; } MPiritTime;

#define TABLE_ROWS 64
#define TABLE_TEXT 48

static struct {
    int port_open;
    int started;
    int session_open;
    int session_number;
    time_t session_opened;
    int doc_type;
    int doc_ops;
    long long sum, discount, margin, paid, cash_paid, cash_in_out;
    int next_doc_number;
    int receipt_number;
    long long drawer;
    int last_type, last_ops, last_receipt, last_document;
    long long last_sum, last_discount, last_margin;
    int ex_01h;
    long clock_offset;
    int tables;
    struct { int number, index; char text[TABLE_TEXT]; } table[TABLE_ROWS];
} reg = { .next_doc_number = 1 };

static int ready(void)
{
    if (!reg.port_open)
        return PORT_NOT_OPEN;
    if (!reg.started) {
        reg.ex_01h = EX_NOT_CALLED_START;
        return DENIED;
    }
    return OK;
}

static int denied(int ex)
{
    reg.ex_01h = ex;
    return DENIED;
}

static int check_open(void)
{
    int res = ready();
    if (res != OK)
        return res;
    if (reg.doc_type != DOC_SALE && reg.doc_type != DOC_RETURN)
        return denied(EX_DOCUMENT_IS_NOT_OPEN);
    return OK;
}

static long long total(void)
{
    return reg.sum - reg.discount + reg.margin;
}

static void money(char *out, size_t size, long long kop)
{
    snprintf(out, size, "%s%lld.%02lld", kop < 0 ? "-" : "", (kop < 0 ? -kop : kop) / 100, (kop < 0 ? -kop : kop) % 100);
}

/* An answer of command `cmd` whose payload is `payload` (fields separated by FS). */
static MData answer(int err, int cmd, const char *payload)
{
    MData d;
    memset(&d, 0, sizeof d);
    d.errCode = err;
    d.currentFlagsStatus = (uint8_t)((reg.started ? 0 : 1) | (reg.session_open ? 4 : 0));
    d.documentStatus = (uint8_t)reg.doc_type;
    if (err != OK)
        payload = "";
    size_t n = strlen(payload);
    if (n > sizeof d.data - 7)
        n = sizeof d.data - 7;
    snprintf(d.data, 7, "\x02" "1%02X%02X", cmd & 0xff, err & 0xff);
    memcpy(d.data + 6, payload, n);
    d.dataLength = (int32_t)n;
    return d;
}

static const char *table_get(int number, int index)
{
    for (int i = 0; i < reg.tables; i++)
        if (reg.table[i].number == number && reg.table[i].index == index)
            return reg.table[i].text;
    switch (number) {
    case 1: return "0";           /* print settings */
    case 10: return "1";          /* logical number of the register */
    case 20: return "0";          /* password */
    case 32: return index == 0 ? "CASH" : "";  /* payment names */
    }
    return "";
}

/* Text that the caller passes as bytes without a terminator: up to the first control byte. */
static void text_copy(char *out, size_t size, const uint8_t *in)
{
    size_t i = 0;
    if (in != NULL)
        for (; i + 1 < size && in[i] >= 0x20; i++)
            out[i] = (char)in[i];
    out[i] = 0;
}

int openPort(const char *portName, int speed)
{
    (void)speed;
    if (portName == NULL || strncmp(portName, "COM", 3) != 0)
        return WRONG_FORMAT;
    reg.port_open = 1;
    return OK;
}

int closePort(void)
{
    if (!reg.port_open)
        return PORT_NOT_OPEN;
    reg.port_open = 0;
    return OK;
}

int commandStart(void)
{
    if (!reg.port_open)
        return PORT_NOT_OPEN;
    reg.started = 1;
    return OK;
}

int getStatusFlags(int *fatalStatus, int *currentFlagsStatus, int *documentStatus)
{
    *fatalStatus = 0;
    *currentFlagsStatus = 0;
    *documentStatus = 0;
    if (!reg.port_open)
        return PORT_NOT_OPEN;
    int current = reg.started ? 0 : 0x01;
    if (reg.session_open) {
        current |= 0x04;
        if (time(NULL) - reg.session_opened > 24 * 3600)
            current |= 0x08;
    }
    *currentFlagsStatus = current;
    *documentStatus = reg.doc_type | (reg.doc_type != DOC_NONE ? 0x10 : 0);
    return OK;
}

int libOpenDocument(uint8_t type, int8_t numDepart, const uint8_t *nameCashier)
{
    (void)numDepart; (void)nameCashier;
    int res = ready();
    if (res != OK)
        return res;
    if (reg.doc_type != DOC_NONE)
        return denied(EX_PREVIOUS_DOCUMENT_IS_NOT_CLOSED);
    if (type < DOC_SERVICE || type > DOC_OUTCOME)
        return WRONG_FORMAT;
    if (type != DOC_SERVICE) {
        if (!reg.session_open) {
            reg.session_open = 1;
            reg.session_number++;
            reg.session_opened = time(NULL);
            reg.receipt_number = 0;
        } else if (time(NULL) - reg.session_opened > 24 * 3600) {
            return OVER_24_HOURS;
        }
    }
    reg.doc_type = type;
    reg.doc_ops = 0;
    reg.sum = reg.discount = reg.margin = reg.paid = reg.cash_paid = reg.cash_in_out = 0;
    return OK;
}

int libAddPosition(const uint8_t *goodsName, const uint8_t *barcode, int32_t quantity, int32_t price,
                   int8_t taxNumber, int32_t numGoodsPos, int8_t numDepart)
{
    (void)goodsName; (void)barcode; (void)taxNumber; (void)numGoodsPos; (void)numDepart;
    int res = check_open();
    if (res != OK)
        return res;
    if (quantity <= 0 || price < 0)
        return WRONG_FORMAT;
    reg.sum += ((long long)quantity * price + 500) / 1000;
    reg.doc_ops++;
    return OK;
}

/* Type 0 and 2: thousandths of a percent of the receipt; 1 and 3: kopecks. */
static long long amount_of(uint8_t type, int32_t value)
{
    if (type == 0 || type == 2)
        return (total() * value + 50000) / 100000;
    return value;
}

int libAddDiscount(uint8_t typeDiscount, const uint8_t *nameDiscount, int32_t sum)
{
    (void)nameDiscount;
    int res = check_open();
    if (res != OK)
        return res;
    if (typeDiscount > 3 || sum < 0)
        return WRONG_FORMAT;
    long long amount = amount_of(typeDiscount, sum);
    if (amount > total())
        return WRONG_FORMAT;
    reg.discount += amount;
    reg.doc_ops++;
    return OK;
}

int libAddMargin(uint8_t typeMargin, const uint8_t *nameMargin, int32_t sum)
{
    (void)nameMargin;
    int res = check_open();
    if (res != OK)
        return res;
    if (typeMargin > 3 || sum < 0)
        return WRONG_FORMAT;
    reg.margin += amount_of(typeMargin, sum);
    reg.doc_ops++;
    return OK;
}

int libSubTotal(void)
{
    return check_open();
}

int libCompareSum(int sum)
{
    int res = check_open();
    if (res != OK)
        return res;
    return sum == total() ? OK : DENIED;
}

int libAddPayment(uint8_t typePayment, int32_t sum, const uint8_t *infoStr)
{
    (void)infoStr;
    int res = check_open();
    if (res != OK)
        return res;
    if (typePayment > 15 || sum < 0)
        return WRONG_FORMAT;
    reg.paid += sum;
    if (typePayment == 0)
        reg.cash_paid += sum;
    reg.doc_ops++;
    return OK;
}

int libCashInOut(const uint8_t *infoStr, int32_t sum)
{
    (void)infoStr;
    int res = ready();
    if (res != OK)
        return res;
    if (reg.doc_type != DOC_INCOME && reg.doc_type != DOC_OUTCOME)
        return denied(EX_DOCUMENT_IS_NOT_OPEN);
    reg.cash_in_out += sum < 0 ? -sum : sum;
    reg.doc_ops++;
    return OK;
}

MData libCloseDocument(uint8_t cutPaper)
{
    (void)cutPaper;
    int res = ready();
    if (res == OK && reg.doc_type == DOC_NONE)
        res = denied(EX_DOCUMENT_IS_NOT_OPEN);
    if (res == OK && (reg.doc_type == DOC_SALE || reg.doc_type == DOC_RETURN)) {
        long long due = total();
        if (reg.paid < due) {
            res = DENIED;
        } else {
            /* Change comes out of the cash paid; what is not paid in cash goes elsewhere. */
            long long cash = due - (reg.paid - reg.cash_paid);
            if (cash < 0)
                cash = 0;
            reg.drawer += reg.doc_type == DOC_SALE ? cash : -cash;
            reg.receipt_number++;
        }
    }
    if (res == OK && reg.doc_type == DOC_OUTCOME && reg.cash_in_out > reg.drawer)
        res = 0x0E;
    if (res == OK) {
        if (reg.doc_type == DOC_INCOME)
            reg.drawer += reg.cash_in_out;
        if (reg.doc_type == DOC_OUTCOME)
            reg.drawer -= reg.cash_in_out;
        reg.last_type = reg.doc_type;
        reg.last_ops = reg.doc_ops;
        reg.last_receipt = reg.receipt_number;
        reg.last_document = reg.next_doc_number++;
        reg.last_sum = total();
        reg.last_discount = reg.discount;
        reg.last_margin = reg.margin;
        reg.doc_type = DOC_NONE;
    }
    return answer(res, 0x31, "");
}

int libCancelDocument(void)
{
    int res = ready();
    if (res != OK)
        return res;
    if (reg.doc_type == DOC_NONE)
        return denied(EX_DOCUMENT_IS_NOT_OPEN);
    reg.doc_type = DOC_NONE;
    return OK;
}

int libPrintString(const uint8_t *textStr, uint8_t attribute)
{
    (void)textStr; (void)attribute;
    int res = ready();
    if (res != OK)
        return res;
    return reg.doc_type == DOC_NONE ? denied(EX_DOCUMENT_IS_NOT_OPEN) : OK;
}

int libPrintBarCode(uint8_t posText, uint8_t widthBarCode, uint8_t heightBarCode, uint8_t typeBarCode, const uint8_t *barCode)
{
    (void)posText; (void)widthBarCode; (void)heightBarCode; (void)typeBarCode; (void)barCode;
    return libPrintString(NULL, 0);
}

int libPrintXReport(const uint8_t *nameCashier)
{
    (void)nameCashier;
    int res = ready();
    if (res != OK)
        return res;
    return reg.doc_type != DOC_NONE ? denied(EX_PREVIOUS_DOCUMENT_IS_NOT_CLOSED) : OK;
}

/* Closes the session; the register then waits for "start of work" again. */
int libPrintZReport(const uint8_t *nameCashier, int32_t options)
{
    (void)nameCashier; (void)options;
    int res = libPrintXReport(NULL);
    if (res != OK)
        return res;
    reg.session_open = 0;
    reg.started = 0;
    reg.next_doc_number++;
    return OK;
}

int libCutDocument(void) { return ready(); }
int scrollPaper(void) { return ready(); }
int libOpenCashDrawer(int pulseDuration) { (void)pulseDuration; return ready(); }
int libBeep(int duration) { (void)duration; return ready(); }
int libSetSpeed(uint8_t numSpeed) { return numSpeed > 7 ? WRONG_FORMAT : ready(); }

MData libGetPiritDateTime(void)
{
    char payload[32];
    time_t now = time(NULL) + reg.clock_offset;
    struct tm t;
    localtime_r(&now, &t);
    snprintf(payload, sizeof payload, "%02d%02d%02d" FS "%02d%02d%02d", t.tm_mday, t.tm_mon + 1, t.tm_year % 100,
             t.tm_hour, t.tm_min, t.tm_sec);
    return answer(ready(), 0x13, payload);
}

int libSetPiritDateTime(MPiritDate date, MPiritTime time_)
{
    int res = ready();
    if (res != OK)
        return res;
    struct tm t;
    memset(&t, 0, sizeof t);
    t.tm_year = (date.year < 100 ? date.year + 2000 : date.year) - 1900;
    t.tm_mon = date.month - 1;
    t.tm_mday = date.day;
    t.tm_hour = time_.hour;
    t.tm_min = time_.minute;
    t.tm_sec = time_.second;
    t.tm_isdst = -1;
    time_t wanted = mktime(&t);
    if (wanted == (time_t)-1 || date.month < 1 || date.month > 12 || date.day < 1 || date.day > 31)
        return WRONG_FORMAT;
    reg.clock_offset = (long)(wanted - time(NULL));
    return OK;
}

MData libGetKKTInfo(uint8_t numRequest)
{
    char payload[96], value[48] = "";
    switch (numRequest) {
    case 1: snprintf(value, sizeof value, "%s", "PIRIT0000012"); break;        /* serial number */
    case 3: snprintf(value, sizeof value, "%s", "007712345678"); break;        /* INN */
    case 4: snprintf(value, sizeof value, "%s", "0000000012345678"); break;    /* registration number */
    case 7: money(value, sizeof value, reg.drawer); break;                     /* cash in the drawer */
    case 8: snprintf(value, sizeof value, "%d", reg.next_doc_number); break;   /* next document number */
    }
    snprintf(payload, sizeof payload, "%d" FS "%s" FS, numRequest, value);
    return answer(ready(), 0x02, payload);
}

MData libGetCountersAndRegisters(uint8_t numRequest)
{
    char payload[64] = "";
    if (numRequest == 1)
        snprintf(payload, sizeof payload, "1" FS "%d" FS, reg.session_number);
    else
        snprintf(payload, sizeof payload, "%d" FS FS, numRequest);
    return answer(ready(), 0x01, payload);
}

MData libGetReceiptData(uint8_t numRequest)
{
    char payload[160], sum[24], discount[24], margin[24];
    if (numRequest == 1) {
        money(sum, sizeof sum, reg.doc_type == DOC_NONE ? 0 : reg.sum);
        money(discount, sizeof discount, reg.doc_type == DOC_NONE ? 0 : reg.discount);
        money(margin, sizeof margin, reg.doc_type == DOC_NONE ? 0 : reg.margin);
        snprintf(payload, sizeof payload, "1" FS "%s" FS "%s" FS "%s" FS, sum, discount, margin);
    } else if (numRequest == 2) {
        money(sum, sizeof sum, reg.last_sum);
        money(discount, sizeof discount, reg.last_discount);
        money(margin, sizeof margin, reg.last_margin);
        snprintf(payload, sizeof payload, "2" FS "%d" FS "%d" FS "%d" FS "%d" FS "%s" FS "%s" FS "%s" FS FS,
                 reg.last_type, reg.last_ops, reg.last_receipt, reg.last_document, sum, discount, margin);
    } else {
        return answer(WRONG_FORMAT, 0x03, "");
    }
    return answer(ready(), 0x03, payload);
}

MData libGetExErrorInfo(uint8_t numRequest)
{
    char payload[32];
    snprintf(payload, sizeof payload, "%d" FS "%d" FS, numRequest, numRequest == 1 ? reg.ex_01h : 0);
    return answer(ready(), 0x06, payload);
}

MData libGetInfoFromECT(uint8_t number, int32_t dataL1, int32_t dataL2)
{
    (void)dataL1; (void)dataL2;
    char payload[48];
    snprintf(payload, sizeof payload, "%d" FS "%s" FS, number, number == 1 ? "0000000001" : "");
    return answer(ready(), 0x78, payload);
}

MData libReadSettingsTable(uint8_t number, int32_t index)
{
    char payload[TABLE_TEXT + 4];
    snprintf(payload, sizeof payload, "%s" FS, table_get(number, index));
    return answer(ready(), 0x11, payload);
}

int32_t libWriteSettingsTable(uint8_t number, int32_t index, const uint8_t *value)
{
    int res = ready();
    if (res != OK)
        return res;
    int i = 0;
    while (i < reg.tables && !(reg.table[i].number == number && reg.table[i].index == index))
        i++;
    if (i == TABLE_ROWS)
        return WRONG_FORMAT;
    if (i == reg.tables)
        reg.tables++;
    reg.table[i].number = number;
    reg.table[i].index = index;
    text_copy(reg.table[i].text, sizeof reg.table[i].text, value);
    return OK;
}
