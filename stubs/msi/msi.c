/*
 * Stand-in for Windows Installer's msi.dll on Linux: only the functions that MsiSession calls.
 * One installer session whose properties live in memory; every logged message and every property
 * change is printed to standard output. Strings are the installer's UTF-16.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define MAX_ITEMS 256

typedef uint16_t WCHAR;

static WCHAR *names[MAX_ITEMS], *values[MAX_ITEMS];
static int property_count;
static WCHAR *records[MAX_ITEMS]; /* field 0 of each open record; slot i is handle i + 1000 */
static int record_open[MAX_ITEMS];
static pthread_mutex_t records_lock = PTHREAD_MUTEX_INITIALIZER; /* actions may log from several threads */

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = wlen(s);
    WCHAR *copy = malloc((n + 1) * sizeof(WCHAR));
    if (n) memcpy(copy, s, n * sizeof(WCHAR));
    copy[n] = 0;
    return copy;
}

static int wequal(const WCHAR *a, const WCHAR *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(WCHAR)) == 0;
}

/* Writes a UTF-16 string to standard output as UTF-8. */
static void print(const WCHAR *s)
{
    for (size_t i = 0; s && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

static int find_property(const WCHAR *name)
{
    for (int i = 0; i < property_count; i++)
        if (wequal(names[i], name)) return i;
    return -1;
}

unsigned int MsiGetPropertyW(unsigned int hInstall, const WCHAR *szName, WCHAR *szValueBuf, uint32_t *pcchValueBuf)
{
    (void)hInstall;
    int i = find_property(szName);
    const WCHAR empty[1] = { 0 };
    const WCHAR *value = i < 0 ? empty : values[i];
    size_t n = wlen(value);
    if (!pcchValueBuf) return ERROR_SUCCESS;
    if (!szValueBuf || *pcchValueBuf <= n) {
        *pcchValueBuf = (uint32_t)n;
        return szValueBuf ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    memcpy(szValueBuf, value, (n + 1) * sizeof(WCHAR));
    *pcchValueBuf = (uint32_t)n;
    return ERROR_SUCCESS;
}

unsigned int MsiSetPropertyW(unsigned int hInstall, const WCHAR *szName, const WCHAR *szValue)
{
    (void)hInstall;
    int i = find_property(szName);
    if (i < 0) {
        if (property_count == MAX_ITEMS) return ERROR_INVALID_HANDLE;
        i = property_count++;
        names[i] = wdup(szName);
    } else {
        free(values[i]);
    }
    values[i] = wdup(szValue);
    printf("[msi] property ");
    print(szName);
    printf(" = ");
    print(szValue);
    printf("\n");
    fflush(stdout);
    return ERROR_SUCCESS;
}

unsigned int MsiCreateRecord(unsigned int cParams)
{
    (void)cParams;
    unsigned int handle = 0;
    pthread_mutex_lock(&records_lock);
    for (int i = 0; i < MAX_ITEMS && !handle; i++)
        if (!record_open[i]) { record_open[i] = 1; records[i] = NULL; handle = i + 1000; }
    pthread_mutex_unlock(&records_lock);
    return handle;
}

unsigned int MsiRecordSetStringW(unsigned int hRecord, unsigned int iField, const WCHAR *szValue)
{
    int i = (int)hRecord - 1000;
    if (i < 0 || i >= MAX_ITEMS || !record_open[i]) return ERROR_INVALID_HANDLE;
    if (iField == 0) { free(records[i]); records[i] = wdup(szValue); }
    return ERROR_SUCCESS;
}

int MsiProcessMessage(unsigned int hInstall, int eMessageType, unsigned int hRecord)
{
    (void)hInstall;
    int i = (int)hRecord - 1000;
    if (i < 0 || i >= MAX_ITEMS || !record_open[i]) return -1;
    const char *kind = eMessageType == 0x01000000 ? "ERROR" : eMessageType == 0x02000000 ? "WARNING" : "INFO";
    pthread_mutex_lock(&records_lock);
    printf("[msi] %s: ", kind);
    print(records[i]);
    printf("\n");
    fflush(stdout);
    pthread_mutex_unlock(&records_lock);
    return 1; /* IDOK */
}

unsigned int MsiCloseHandle(unsigned int hAny)
{
    int i = (int)hAny - 1000;
    if (i < 0 || i >= MAX_ITEMS || !record_open[i]) return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&records_lock);
    free(records[i]);
    records[i] = NULL;
    record_open[i] = 0;
    pthread_mutex_unlock(&records_lock);
    return ERROR_SUCCESS;
}
