/* Stand-in for the native OutlookLib64.dll and OutlookLib32.dll that TDOutlookLib64 and
 * TDOutlookLib32 import. Sends each query for real over HTTP with libcurl. Built as
 * libOutlookLib64.so, and with -DNO_API_VERSION as libOutlookLib32.so: the old library without
 * getApiVersion. */
#include <curl/curl.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HANDLES 64

static volatile int used[HANDLES], cancelled[HANDLES];
static FILE *logFile;
/* The last reply of each thread: it stays valid after freeHandle, until that thread's next query. */
static __thread char *reply;

typedef struct { char *data; size_t size; } Buffer;

static size_t collect(char *data, size_t size, size_t count, void *target) {
    Buffer *buffer = target;
    size_t length = size * count;
    buffer->data = realloc(buffer->data, buffer->size + length + 1);
    memcpy(buffer->data + buffer->size, data, length);
    buffer->size += length;
    buffer->data[buffer->size] = 0;
    return length;
}

/* Returns the reply text, or NULL with status 0 when no answer came (refused, timed out or
 * cancelled through cancelQuery on handle). */
static char *query(int handle, const char *request, const char *method, const char *body,
                   int timeout, int *status) {
    Buffer buffer = { calloc(1, 1), 0 };
    long code = 0;
    int running = 1, left;
    CURLcode result = CURLE_ABORTED_BY_CALLBACK;
    CURL *curl = curl_easy_init();
    CURLM *multi = curl_multi_init();
    CURLMsg *message;

    curl_easy_setopt(curl, CURLOPT_URL, request);
    curl_easy_setopt(curl, CURLOPT_CUSTOMREQUEST, method);
    if (body) curl_easy_setopt(curl, CURLOPT_POSTFIELDS, body);
    curl_easy_setopt(curl, CURLOPT_TIMEOUT_MS, (long)timeout);
    curl_easy_setopt(curl, CURLOPT_NOSIGNAL, 1L);
    curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, collect);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, &buffer);
    curl_multi_add_handle(multi, curl);
    while (running && !(handle > 0 && cancelled[handle])) {
        curl_multi_perform(multi, &running);
        if (running) curl_multi_poll(multi, NULL, 0, 20, NULL);
    }
    while ((message = curl_multi_info_read(multi, &left)))
        if (message->msg == CURLMSG_DONE) result = message->data.result;
    if (result == CURLE_OK) curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &code);
    curl_multi_remove_handle(multi, curl);
    curl_easy_cleanup(curl);
    curl_multi_cleanup(multi);

    if (logFile) {
        fprintf(logFile, "%s %s: %ld\n", method, request, code);
        fflush(logFile);
    }
    free(reply);
    reply = NULL;
    if (code) reply = buffer.data;
    else free(buffer.data);
    *status = (int)code;
    return reply;
}

char *sendQuery(const char *request, const char *method, const char *body, int timeout, int *status) {
    return query(0, request, method, body, timeout, status);
}

char *sendQueryEx(int handle, const char *request, const char *method, const char *body,
                  int timeout, int *status) {
    return query(handle, request, method, body, timeout, status);
}

void cancelQuery(int handle) {
    if (handle > 0 && handle < HANDLES) cancelled[handle] = 1;
}

int getHandle(void) {
    for (int handle = 1; handle < HANDLES; handle++) {
        if (__sync_bool_compare_and_swap(&used[handle], 0, 1)) {
            cancelled[handle] = 0;
            return handle;
        }
    }
    return 0;
}

void freeHandle(int handle) {
    if (handle > 0 && handle < HANDLES) used[handle] = 0;
}

/* debug is a four-byte BOOL; the result is a one-byte bool. With debug on, each query is logged. */
bool intOutlookDLL(int debug, const char *log) {
    curl_global_init(CURL_GLOBAL_DEFAULT);
    if (logFile) fclose(logFile);
    logFile = debug ? fopen(log, "a") : NULL;
    return !debug || logFile != NULL;
}

#ifndef NO_API_VERSION
int getApiVersion(void) {
    return 2;
}
#endif
