/*
 * Stand-in for the native media client AdaptorAgency.dll: opens a camera stream on the server with
 * "GET <parameter> HTTP/1.0" and Basic authorization, reads its frames (four little-endian int32:
 * kind 1 video I420 or 2 audio PCM, width, height, size; then size bytes) and hands them to the
 * callbacks. Errors reach the reply callback as 16 (failed to connect), 17 (disconnect) and
 * 18 (failed to login). Built by gcc into libAdaptorAgency.so.
 */
#include <netdb.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*reply_callback)(const char *handle, const char *id, int32_t code, const char *message);
typedef void (*video_callback)(const char *handle, const char *id, int32_t channel, int32_t size, int32_t width, int32_t height, const void *frame);
typedef void (*audio_callback)(const char *handle, const char *id, int32_t channel, int32_t size, const void *frame);

struct adaptor;

typedef struct client {
    struct client *next;
    struct adaptor *adaptor;
    char *id;
    int channel;
    int sock;
    volatile int audio;
    volatile int stop;
    pthread_t thread;
} client;

typedef struct adaptor {
    pthread_mutex_t lock;
    client *clients;
    char *handle;
    reply_callback reply;
    video_callback video;
    audio_callback audio;
} adaptor;

const char *version(void) { return "1.0 (stand-in)"; }

adaptor *createAdaptor(int productType)
{
    adaptor *a = calloc(1, sizeof(adaptor));
    pthread_mutex_init(&a->lock, NULL);
    a->handle = strdup("");
    return a;
}

void setReplyClientDelegate(adaptor *a, reply_callback callback, const char *handleIndex)
{
    free(a->handle);
    a->handle = strdup(handleIndex);
    a->reply = callback;
}

void setReplyClientVideoDelegate(adaptor *a, video_callback callback) { a->video = callback; }
void setReplyClientAudioDelegate(adaptor *a, audio_callback callback) { a->audio = callback; }

static void reply(adaptor *a, const char *id, int code, const char *message)
{
    if (a->reply) a->reply(a->handle, id, code, message);
}

static int read_full(int sock, void *buffer, size_t size)
{
    for (size_t done = 0; done < size;) {
        ssize_t n = recv(sock, (char *)buffer + done, size - done, 0);
        if (n <= 0) return 0;
        done += n;
    }
    return 1;
}

static int32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static void *client_thread(void *arg)
{
    client *c = arg;
    adaptor *a = c->adaptor;
    unsigned char header[16];
    void *frame = NULL;
    size_t capacity = 0;
    while (read_full(c->sock, header, sizeof header)) {
        int32_t kind = le32(header), width = le32(header + 4), height = le32(header + 8), size = le32(header + 12);
        if (size < 0) break;
        if ((size_t)size > capacity) frame = realloc(frame, capacity = size);
        if (!read_full(c->sock, frame, size)) break;
        if (kind == 1 && a->video) a->video(a->handle, c->id, c->channel, size, width, height, frame);
        if (kind == 2 && c->audio && a->audio) a->audio(a->handle, c->id, c->channel, size, frame);
    }
    free(frame);
    if (!c->stop) reply(a, c->id, 17, "Stream disconnected.");
    return NULL;
}

static void base64(const char *text, char *out)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t length = strlen(text);
    for (size_t i = 0; i < length; i += 3) {
        uint32_t n = (unsigned char)text[i] << 16;
        if (i + 1 < length) n |= (unsigned char)text[i + 1] << 8;
        if (i + 2 < length) n |= (unsigned char)text[i + 2];
        *out++ = digits[n >> 18 & 63];
        *out++ = digits[n >> 12 & 63];
        *out++ = i + 1 < length ? digits[n >> 6 & 63] : '=';
        *out++ = i + 2 < length ? digits[n & 63] : '=';
    }
    *out = 0;
}

static int connect_to(const char *host, int port)
{
    char service[16];
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *found, *p;
    snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &found)) return -1;
    int sock = -1;
    for (p = found; p && sock < 0; p = p->ai_next) {
        sock = socket(p->ai_family, p->ai_socktype, p->ai_protocol);
        if (sock >= 0 && connect(sock, p->ai_addr, p->ai_addrlen)) { close(sock); sock = -1; }
    }
    freeaddrinfo(found);
    return sock;
}

bool openClient(adaptor *a, const char *uuid, const char *host, int32_t port, const char *userId, const char *passwd, int32_t channel, const char *parameter)
{
    int sock = connect_to(host, port);
    if (sock < 0) {
        reply(a, uuid, 16, "Failed to connect.");
        return false;
    }
    size_t size = strlen(userId) + strlen(passwd) + 2;
    char *credentials = malloc(size), *encoded = malloc(size * 4 / 3 + 4);
    char *request = malloc(strlen(parameter) + size * 4 / 3 + 64);
    snprintf(credentials, size, "%s:%s", userId, passwd);
    base64(credentials, encoded);
    sprintf(request, "GET %s HTTP/1.0\r\nAuthorization: Basic %s\r\n\r\n", parameter, encoded);
    ssize_t sent = send(sock, request, strlen(request), MSG_NOSIGNAL);
    free(credentials); free(encoded); free(request);

    /* The status line, then the headers up to the blank line. */
    char answer[4096];
    size_t length = 0;
    while (sent > 0 && length < sizeof answer - 1 && !(length >= 4 && !memcmp(answer + length - 4, "\r\n\r\n", 4))) {
        if (recv(sock, answer + length, 1, 0) != 1) break;
        length++;
    }
    answer[length] = 0;
    int status = 0;
    sscanf(answer, "HTTP/%*s %d", &status);
    if (status != 200) {
        close(sock);
        reply(a, uuid, status == 401 ? 18 : 16, status == 401 ? "Failed to login." : "Failed to open the stream.");
        return false;
    }

    client *c = calloc(1, sizeof(client));
    c->adaptor = a;
    c->id = strdup(uuid);
    c->channel = channel;
    c->sock = sock;
    pthread_mutex_lock(&a->lock);
    c->next = a->clients;
    a->clients = c;
    pthread_mutex_unlock(&a->lock);
    pthread_create(&c->thread, NULL, client_thread, c);
    return true;
}

static void stop_client(client *c)
{
    c->stop = 1;
    shutdown(c->sock, SHUT_RDWR);
    pthread_join(c->thread, NULL);
    close(c->sock);
    free(c->id);
    free(c);
}

void closeClient(adaptor *a, const char *uuid)
{
    client *closing = NULL;
    pthread_mutex_lock(&a->lock);
    for (client **p = &a->clients; *p;) {
        client *c = *p;
        if (strcmp(c->id, uuid)) { p = &c->next; continue; }
        *p = c->next;
        c->next = closing;
        closing = c;
    }
    pthread_mutex_unlock(&a->lock);
    while (closing) {
        client *next = closing->next;
        stop_client(closing);
        closing = next;
    }
}

void setAudioEnabled(adaptor *a, const char *uuid, int enabled)
{
    pthread_mutex_lock(&a->lock);
    for (client *c = a->clients; c; c = c->next)
        if (!strcmp(c->id, uuid)) c->audio = enabled;
    pthread_mutex_unlock(&a->lock);
}

void destroyAdaptor(adaptor *a)
{
    pthread_mutex_lock(&a->lock);
    client *c = a->clients;
    a->clients = NULL;
    pthread_mutex_unlock(&a->lock);
    while (c) {
        client *next = c->next;
        stop_client(c);
        c = next;
    }
    pthread_mutex_destroy(&a->lock);
    free(a->handle);
    free(a);
}
