/*
 * Stand-in for Windows Error Reporting's wer.dll (README): built to libwer.so, which Mono loads
 * for wer.dll. A submitted report is queued as a folder under $WER_QUEUE_DIR (default
 * /tmp/wer-queue) holding Report.txt (its event type and parameters) and copies of its files.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_FAIL ((int32_t)0x80004005)
#define WER_FILE_DELETE_WHEN_DONE 1
#define WER_REPORT_QUEUED 1
#define MAX_ITEMS 64

typedef uint16_t wchar16;

struct report {
    char *event_type;
    char *param_names[MAX_ITEMS];
    char *param_values[MAX_ITEMS];
    char *files[MAX_ITEMS];
    uint32_t file_flags[MAX_ITEMS];
    int file_count;
};

/* Mono passes Unicode strings as UTF-16; the queue holds UTF-8. */
static char *to_utf8(const wchar16 *text)
{
    size_t length = 0, i, o = 0;
    char *out;

    if (text == NULL)
        return strdup("");
    while (text[length])
        length++;
    out = malloc(length * 4 + 1);
    for (i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

int32_t WerReportCreate(const wchar16 *event_type, int32_t report_type, void *information, struct report **handle)
{
    struct report *report;

    (void)report_type;
    (void)information;
    if (event_type == NULL || handle == NULL)
        return E_INVALIDARG;
    report = calloc(1, sizeof(*report));
    report->event_type = to_utf8(event_type);
    *handle = report;
    return S_OK;
}

int32_t WerReportSetParameter(struct report *report, uint32_t param_id, const wchar16 *name, const wchar16 *value)
{
    if (report == NULL || param_id >= MAX_ITEMS)
        return E_INVALIDARG;
    free(report->param_names[param_id]);
    free(report->param_values[param_id]);
    report->param_names[param_id] = to_utf8(name);
    report->param_values[param_id] = to_utf8(value);
    return S_OK;
}

int32_t WerReportAddFile(struct report *report, const wchar16 *path, int32_t file_type, uint32_t flags)
{
    char *file;

    (void)file_type;
    if (report == NULL || path == NULL || report->file_count >= MAX_ITEMS)
        return E_INVALIDARG;
    file = to_utf8(path);
    if (access(file, R_OK) != 0) {
        free(file);
        return E_INVALIDARG;
    }
    report->files[report->file_count] = file;
    report->file_flags[report->file_count++] = flags;
    return S_OK;
}

static int copy_file(const char *from, const char *to)
{
    char buffer[8192];
    size_t count;
    FILE *in = fopen(from, "rb"), *out;

    if (in == NULL)
        return -1;
    out = fopen(to, "wb");
    if (out == NULL) {
        fclose(in);
        return -1;
    }
    while ((count = fread(buffer, 1, sizeof(buffer), in)) > 0)
        fwrite(buffer, 1, count, out);
    fclose(in);
    return fclose(out);
}

int32_t WerReportSubmit(struct report *report, int32_t consent, uint32_t flags, int32_t *result)
{
    static unsigned sequence;
    const char *queue = getenv("WER_QUEUE_DIR");
    char folder[4096], path[4096];
    const char *name;
    FILE *text;
    int i;

    (void)consent;
    (void)flags;
    if (report == NULL || result == NULL)
        return E_INVALIDARG;
    if (queue == NULL || *queue == 0)
        queue = "/tmp/wer-queue";
    mkdir(queue, 0777);
    snprintf(folder, sizeof(folder), "%s/%s_%ld_%d_%u", queue, report->event_type, (long)time(NULL), (int)getpid(), sequence++);
    if (mkdir(folder, 0777) != 0)
        return E_FAIL;

    snprintf(path, sizeof(path), "%s/Report.txt", folder);
    text = fopen(path, "w");
    if (text == NULL)
        return E_FAIL;
    fprintf(text, "EventType=%s\n", report->event_type);
    for (i = 0; i < MAX_ITEMS; i++)
        if (report->param_names[i] != NULL)
            fprintf(text, "P%d.%s=%s\n", i, report->param_names[i], report->param_values[i]);
    for (i = 0; i < report->file_count; i++) {
        name = strrchr(report->files[i], '/');
        name = name ? name + 1 : report->files[i];
        fprintf(text, "File=%s\n", name);
        snprintf(path, sizeof(path), "%s/%s", folder, name);
        if (copy_file(report->files[i], path) != 0) {
            fclose(text);
            return E_FAIL;
        }
        if (report->file_flags[i] & WER_FILE_DELETE_WHEN_DONE)
            unlink(report->files[i]);
    }
    fclose(text);
    *result = WER_REPORT_QUEUED;
    return S_OK;
}

int32_t WerReportCloseHandle(struct report *report)
{
    int i;

    if (report == NULL)
        return S_OK;
    for (i = 0; i < MAX_ITEMS; i++) {
        free(report->param_names[i]);
        free(report->param_values[i]);
        free(report->files[i]);
    }
    free(report->event_type);
    free(report);
    return S_OK;
}
