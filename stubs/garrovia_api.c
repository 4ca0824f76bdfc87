/*
 * Stand-in for GarroviaApiLibrary.dll, the vendor library (libGarroviaApiLibrary.so under Mono).
 *
 * - getGarroviaHardwareReport describes this machine (CPU model, cores, memory, from /proc) as an
 *   XML fragment of the report's entries.
 * - uploadReport and getMcTimestamp talk plain HTTP to the Management Console stand-in
 *   (stubs/mc_server.py): POST <url>/rest-service/report/upload and GET <url>/rest-service/time.
 * - The licence entry points stand in for a licence server and a local licence key: they always
 *   refuse (negative result, the reason in the error buffer), and getLDK finds no key.
 * Wide strings arrive as UTF-16; the error buffers (StringBuilder) are UTF-8.
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#include "utf16.h"

#define RESULT_REFUSED -2
#define RESULT_NO_CONNECTION -10
#define RESULT_BAD_ANSWER -11

static int logging = 1;

void disableLogging(void)
{
    logging = 0;
}

static void log_row(const char *text)
{
    if (logging)
        fprintf(stderr, "GarroviaApiLibrary: %s\n", text);
}

static void set_error(char *err, uint32_t *size, const char *text)
{
    if (err && size && *size > 0) {
        snprintf(err, *size, "%s", text);
    }
    log_row(text);
}

static char *to_utf8(const wchar16 *s)
{
    return utf16_to_utf8(s, -1);
}

static char *base64(const char *in)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t len = strlen(in), o = 0;
    char *out = malloc(len * 4 / 3 + 5);
    for (size_t i = 0; i < len; i += 3) {
        uint32_t v = (unsigned char)in[i] << 16 | (i + 1 < len ? (unsigned char)in[i + 1] << 8 : 0) | (i + 2 < len ? (unsigned char)in[i + 2] : 0);
        out[o++] = table[v >> 18 & 63];
        out[o++] = table[v >> 12 & 63];
        out[o++] = i + 1 < len ? table[v >> 6 & 63] : '=';
        out[o++] = i + 2 < len ? table[v & 63] : '=';
    }
    out[o] = 0;
    return out;
}

/* A connect that a signal (Mono's garbage collector sends some) interrupted goes on; wait for it. */
static int connect_interrupted(int fd)
{
    struct pollfd p = { fd, POLLOUT, 0 };
    int error = 0;
    socklen_t len = sizeof error;
    if (errno != EINTR)
        return 0;
    while (poll(&p, 1, 60000) < 0 && errno == EINTR)
        ;
    return getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &len) == 0 && error == 0 && (p.revents & POLLOUT);
}

/*
 * One HTTP/1.0 request to <url><path>. Returns the status code, or a negative result with the
 * reason in err; *body gets the answer's body.
 */
static int http_request(const char *url, const char *method, const char *path, const char *headers,
                        const char *body, size_t body_len, char **answer, char *err, uint32_t *err_size)
{
    char host[256], port[16] = "80", base[1024] = "", msg[1400];
    *answer = NULL;
    if (strncmp(url, "http://", 7) != 0) {
        snprintf(msg, sizeof msg, "Unsupported address '%s': the stand-in speaks plain http only", url);
        set_error(err, err_size, msg);
        return RESULT_NO_CONNECTION;
    }
    const char *p = url + 7, *end = p + strcspn(p, ":/");
    snprintf(host, sizeof host, "%.*s", (int)(end - p), p);
    if (*end == ':') {
        size_t n = strspn(end + 1, "0123456789");
        snprintf(port, sizeof port, "%.*s", (int)n, end + 1);
        end += 1 + n;
    }
    snprintf(base, sizeof base, "%s", end);
    size_t blen = strlen(base);
    if (blen > 0 && base[blen - 1] == '/')
        base[blen - 1] = 0;

    struct addrinfo hints = { 0 }, *res = NULL;
    hints.ai_socktype = SOCK_STREAM;
    int fd = -1;
    if (getaddrinfo(host, port, &hints, &res) == 0) {
        for (struct addrinfo *a = res; a && fd < 0; a = a->ai_next) {
            fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
            if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) != 0 && !connect_interrupted(fd)) {
                close(fd);
                fd = -1;
            }
        }
        freeaddrinfo(res);
    }
    if (fd < 0) {
        snprintf(msg, sizeof msg, "Could not connect to the Management Console at %s", url);
        set_error(err, err_size, msg);
        return RESULT_NO_CONNECTION;
    }
    struct timeval tv = { 60, 0 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);

    char *request = malloc(strlen(base) + strlen(path) + strlen(headers) + strlen(host) + body_len + 256);
    int n = sprintf(request, "%s %s%s HTTP/1.0\r\nHost: %s:%s\r\nContent-Length: %zu\r\n%s\r\n",
                    method, base, path, host, port, body_len, headers);
    memcpy(request + n, body, body_len);
    size_t total = n + body_len, sent = 0;
    while (sent < total) {
        ssize_t w = send(fd, request + sent, total - sent, MSG_NOSIGNAL);
        if (w < 0 && errno == EINTR)
            continue;
        if (w <= 0)
            break;
        sent += w;
    }
    free(request);

    size_t cap = 4096, len = 0;
    char *in = malloc(cap);
    ssize_t r;
    while ((r = recv(fd, in + len, cap - len - 1, 0)) > 0 || (r < 0 && errno == EINTR)) {
        if (r < 0)
            continue;
        len += r;
        if (cap - len < 2)
            in = realloc(in, cap *= 2);
    }
    close(fd);
    in[len] = 0;
    int status = 0;
    char *sep = strstr(in, "\r\n\r\n");
    if (sent < total || sscanf(in, "HTTP/%*s %d", &status) != 1 || !sep) {
        free(in);
        snprintf(msg, sizeof msg, "No valid answer from the Management Console at %s", url);
        set_error(err, err_size, msg);
        return RESULT_BAD_ANSWER;
    }
    *answer = strdup(sep + 4);
    free(in);
    return status;
}

int uploadReport(uint32_t mcVersion, const wchar16 *url, const wchar16 *username, const wchar16 *password,
                 const wchar16 *report, char *errorMsg, uint32_t *dwErrorMsgSize)
{
    static const char boundary[] = "-----------------------------28947758029299";
    char *u = to_utf8(url), *user = to_utf8(username), *pwd = to_utf8(password), *xml = to_utf8(report);
    char *credentials = malloc(strlen(user) + strlen(pwd) + 2);
    sprintf(credentials, "%s:%s", user, pwd);
    char *auth = base64(credentials);
    char headers[1024], msg[1400];
    snprintf(headers, sizeof headers, "Content-Type: multipart/form-data; boundary=%s\r\nAuthorization: Basic %s\r\nConnection: close\r\n", boundary, auth);
    char *body = malloc(strlen(xml) + 512);
    int n = sprintf(body, "--%s\r\nContent-Disposition: form-data; name=\"xmlReport\"; filename=\"report.xml\";\r\n"
                          "Content-Type: application/xml\r\n\r\n%s\r\n--%s--\r\n", boundary, xml, boundary);
    char *answer = NULL;
    int status = http_request(u, "POST", "/rest-service/report/upload", headers, body, n, &answer, errorMsg, dwErrorMsgSize);
    int result = status;
    if (status == 200 && answer && strncmp(answer, "MC_REPORT_UPLOAD_OK", 19) == 0) {
        result = 0;
    } else if (status > 0) {
        snprintf(msg, sizeof msg, "The Management Console refused the report (HTTP %d): %.1000s", status, answer ? answer : "");
        set_error(errorMsg, dwErrorMsgSize, msg);
        result = status == 200 ? RESULT_BAD_ANSWER : status;
    }
    free(answer); free(body); free(auth); free(credentials); free(u); free(user); free(pwd); free(xml);
    return result;
}

int64_t getMcTimestamp(uint32_t mcVersion, const wchar16 *url, char *errorMsg, uint32_t *dwErrorMsgSize)
{
    char *u = to_utf8(url), *answer = NULL, msg[1400];
    int status = http_request(u, "GET", "/rest-service/time", "Connection: close\r\n", "", 0, &answer, errorMsg, dwErrorMsgSize);
    int64_t result = status;
    if (status == 200) {
        char *end = NULL;
        result = strtoll(answer, &end, 10);
        if (end == answer || result < 0) {
            set_error(errorMsg, dwErrorMsgSize, "The Management Console's time is not a number");
            result = RESULT_BAD_ANSWER;
        }
    } else if (status > 0) {
        snprintf(msg, sizeof msg, "The Management Console did not give its time (HTTP %d)", status);
        set_error(errorMsg, dwErrorMsgSize, msg);
        result = -status;
    }
    free(answer);
    free(u);
    return result;
}

static int refuse_mc_licence(char *errorMsg, uint32_t *dwErrorMsgSize)
{
    set_error(errorMsg, dwErrorMsgSize, "Licence refused: this licence server stand-in grants no licences");
    return RESULT_REFUSED;
}

int64_t getMcLicenseExpiration(uint32_t mcVersion, const wchar16 *url, const wchar16 *usr, const wchar16 *pwd,
                               uint32_t licenseType, char *errorMsg, uint32_t *dwErrorMsgSize)
{
    return refuse_mc_licence(errorMsg, dwErrorMsgSize);
}

int consumeLicense(uint32_t mcVersion, const wchar16 *url, const wchar16 *usr, const wchar16 *pwd,
                   uint32_t licenseType, uint32_t amount, char *errorMsg, uint32_t *dwErrorMsgSize)
{
    return refuse_mc_licence(errorMsg, dwErrorMsgSize);
}

int getMcRemainingLicenses(uint32_t mcVersion, const wchar16 *url, const wchar16 *username, const wchar16 *password,
                           uint32_t licenseType, char *errorMsg, uint32_t *dwErrorMsgSize)
{
    return refuse_mc_licence(errorMsg, dwErrorMsgSize);
}

/* The local licence key: there is none, so every call refuses. */
int getLDK(void)
{
    log_row("No local licence key is present");
    return 0;
}

int getHaspRemainingLicenses(uint32_t licenseType)
{
    return RESULT_REFUSED;
}

int getHaspLicenseExpiration(uint32_t licenseType)
{
    return RESULT_REFUSED;
}

int consumeHaspLicense(uint32_t type, uint32_t amount)
{
    return RESULT_REFUSED;
}

int updateHasp(const char *licenseType)
{
    return RESULT_REFUSED;
}

static void append_escaped(char *out, size_t size, const char *text)
{
    size_t o = strlen(out);
    for (; *text && o + 7 < size; text++) {
        const char *rep = *text == '&' ? "&amp;" : *text == '<' ? "&lt;" : *text == '>' ? "&gt;" : NULL;
        if (rep) {
            strcpy(out + o, rep);
            o += strlen(rep);
        } else {
            out[o++] = *text;
        }
    }
    out[o] = 0;
}

int getGarroviaHardwareReport(char *hwReport, uint32_t *dwhwReportSize)
{
    char line[1024], model[512] = "unknown", fragment[2048] = "";
    int cores = 0;
    unsigned long long mem_kb = 0;
    FILE *f = fopen("/proc/cpuinfo", "r");
    while (f && fgets(line, sizeof line, f)) {
        char *colon = strchr(line, ':');
        if (strncmp(line, "processor", 9) == 0)
            cores++;
        else if (strncmp(line, "model name", 10) == 0 && colon && cores <= 1)
            snprintf(model, sizeof model, "%.*s", (int)strcspn(colon + 2, "\n"), colon + 2);
    }
    if (f)
        fclose(f);
    f = fopen("/proc/meminfo", "r");
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "MemTotal: %llu kB", &mem_kb) == 1)
            break;
    if (f)
        fclose(f);

    strcpy(fragment, "<entries name=\"computer\"><entry name=\"cpu_model\">");
    append_escaped(fragment, sizeof fragment, model);
    snprintf(fragment + strlen(fragment), sizeof fragment - strlen(fragment),
             "</entry><entry name=\"cpu_cores\" type=\"uint\">%d</entry><entry name=\"memory\" type=\"uint\">%llu</entry></entries>",
             cores, mem_kb * 1024);
    uint32_t needed = strlen(fragment) + 1;
    if (!hwReport || *dwhwReportSize < needed) {
        *dwhwReportSize = needed;
        return 1;
    }
    memcpy(hwReport, fragment, needed);
    *dwhwReportSize = needed;
    return 0;
}
