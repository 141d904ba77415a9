/*
 * STAND-IN for AetherCommLib.dll, the native messaging library through which the service signs
 * in to the chat network, carries chat messages and opens peer channels to the phone.
 * The chat network cannot be had here: this library plays it. It listens on the TalkServer and
 * TalkPort of PocketCloudConfig.txt (Init_AetherCommLibEx) for one "peer" -- a phone, a test, a
 * person with a small client -- and speaks the framed protocol written down in README.md:
 * a header of three little-endian int32 (type, connection id, length), then the payload.
 * Sign-in checks the accounts file (env AETHER_ACCOUNTS, else AetherAccounts.txt beside this
 * library): lines "jid password [status]".
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

/* control ids of the connection status callback (AetherInterface.cs) */
#define LOGIN_STATUS 0
#define RECEIVECONN_STATUS 2
#define CONN_TERMINATE 3
#define VIRTUAL_CHANNEL 4
#define VIRTUAL_CHANNEL_KEY 6

/* sign-in results, as StatusCode in MiscDefines.cs */
#define AGENT_LOGIN_REJECTED_ERROR 2
#define AGENT_UNREGISTERED_USER_ERROR 3
#define SIGNED_OUT (-2)

/* frames from the peer */
#define PEER_MESSAGE 1
#define PEER_OPEN 2
#define PEER_OPEN_KEY 3
#define PEER_DATA 4
#define PEER_CONNECT_PORT 5
#define PEER_CLOSE 6
/* frames to the peer */
#define SVC_DATA 101
#define SVC_MESSAGE 102
#define SVC_PRESENCE 103
#define SVC_DIRECTED_PRESENCE 104
#define SVC_DIRECTED_OFFLINE 105
#define SVC_DISCONNECT 106
#define SVC_LOGIN 107
#define SVC_LOGOUT 108

typedef void (*connection_proc)(int session_id, int connection_id, int control_id, void *data);
typedef void (*presence_proc)(int session_id, const char *buddy_uri, const char *status);
typedef void (*message_proc)(int session_id, const char *buddy_uri, void *message, int length);
typedef int (*verify_proc)(const char *key);
typedef void (*receive_proc)(int connection_id, void *data, int length);
typedef void (*debug_proc)(const char *message, int length);

static pthread_mutex_t send_lock = PTHREAD_MUTEX_INITIALIZER;
static int listen_fd = -1;
static int peer_fd = -1;
static volatile int logged_in = 0;
static char login_jid[512];
static connection_proc connproc;
static message_proc messageproc;
static receive_proc recvproc;
static debug_proc debugproc;
static int vnc_port, vnc_choice;

static void debug(const char *format, ...)
{
    char text[600];
    va_list args;
    if (!debugproc)
        return;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    debugproc(text, (int)strlen(text));
}

static int write_all(int fd, const void *data, size_t length)
{
    const char *p = data;
    while (length > 0) {
        ssize_t n = send(fd, p, length, MSG_NOSIGNAL);
        if (n <= 0)
            return -1;
        p += n;
        length -= (size_t)n;
    }
    return 0;
}

static int read_all(int fd, void *data, size_t length)
{
    char *p = data;
    while (length > 0) {
        ssize_t n = recv(fd, p, length, 0);
        if (n <= 0)
            return -1;
        p += n;
        length -= (size_t)n;
    }
    return 0;
}

/* Sends one frame to the peer; the payload may come in two parts ("a\0b" texts). */
static int send_frame(int type, int conn, const void *a, int alen, const void *b, int blen)
{
    int32_t header[3] = { type, conn, alen + blen };
    int result = -1;
    pthread_mutex_lock(&send_lock);
    if (peer_fd >= 0 && write_all(peer_fd, header, sizeof header) == 0
        && write_all(peer_fd, a, (size_t)alen) == 0 && write_all(peer_fd, b, (size_t)blen) == 0)
        result = 0;
    pthread_mutex_unlock(&send_lock);
    return result;
}

static int send_pair(int type, const char *first, const char *second, int second_length)
{
    return send_frame(type, 0, first, (int)strlen(first) + 1, second, second_length);
}

static void handle_frame(int type, int conn, char *payload, int length)
{
    int value = 0;
    if (!logged_in || !connproc) {
        debug("AetherCommLib stand-in: frame %d dropped, nobody is signed in", type);
        return;
    }
    switch (type) {
    case PEER_MESSAGE: {
        size_t jid_length = strnlen(payload, (size_t)length);
        if ((int)jid_length < length && messageproc)
            messageproc(1, payload, payload + jid_length + 1, length - (int)jid_length - 1);
        break;
    }
    case PEER_OPEN:
        connproc(1, conn, VIRTUAL_CHANNEL, payload);
        break;
    case PEER_OPEN_KEY:
        connproc(1, conn, VIRTUAL_CHANNEL_KEY, payload);
        break;
    case PEER_DATA:
        if (recvproc)
            recvproc(conn, payload, length);
        break;
    case PEER_CONNECT_PORT:
        if (length >= 4)
            memcpy(&value, payload, 4);
        connproc(1, conn, RECEIVECONN_STATUS, &value);
        break;
    case PEER_CLOSE:
        connproc(1, conn, CONN_TERMINATE, &value);
        break;
    default:
        debug("AetherCommLib stand-in: unknown frame %d", type);
    }
}

static void *peer_thread(void *arg)
{
    int fd = (int)(intptr_t)arg;
    int32_t header[3];
    while (read_all(fd, header, sizeof header) == 0) {
        char *payload;
        if (header[2] < 0 || header[2] > 64 * 1024 * 1024)
            break;
        payload = malloc((size_t)header[2] + 1);
        if (!payload || read_all(fd, payload, (size_t)header[2]) != 0) {
            free(payload);
            break;
        }
        payload[header[2]] = '\0';
        handle_frame(header[0], header[1], payload, header[2]);
        free(payload);
    }
    pthread_mutex_lock(&send_lock);
    if (peer_fd == fd)
        peer_fd = -1;
    pthread_mutex_unlock(&send_lock);
    close(fd);
    return NULL;
}

static void *accept_thread(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_t thread;
        int fd = accept(listen_fd, NULL, NULL);
        if (fd < 0)
            break;
        /* one peer at a time: a new one takes the place of the old */
        pthread_mutex_lock(&send_lock);
        if (peer_fd >= 0)
            shutdown(peer_fd, SHUT_RDWR);
        peer_fd = fd;
        pthread_mutex_unlock(&send_lock);
        if (pthread_create(&thread, NULL, peer_thread, (void *)(intptr_t)fd) == 0)
            pthread_detach(thread);
    }
    return NULL;
}

int Init_AetherCommLibEx(const char *talk_server, int port, int vnc, int choice)
{
    struct sockaddr_in address;
    pthread_t thread;
    int yes = 1;
    vnc_port = vnc;
    vnc_choice = choice;
    if (listen_fd >= 0)
        return 0;
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)port);
    if (inet_pton(AF_INET, talk_server, &address.sin_addr) != 1)
        return -1;
    listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(listen_fd, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof yes);
    if (bind(listen_fd, (struct sockaddr *)&address, sizeof address) != 0 || listen(listen_fd, 4) != 0) {
        close(listen_fd);
        listen_fd = -1;
        return -1;
    }
    if (pthread_create(&thread, NULL, accept_thread, NULL) != 0)
        return -1;
    pthread_detach(thread);
    return 0;
}

static void accounts_path(char *path, size_t size)
{
    Dl_info info;
    const char *env = getenv("AETHER_ACCOUNTS");
    if (env && *env) {
        snprintf(path, size, "%s", env);
        return;
    }
    snprintf(path, size, "AetherAccounts.txt");
    if (dladdr((void *)accounts_path, &info) && info.dli_fname) {
        const char *slash = strrchr(info.dli_fname, '/');
        if (slash)
            snprintf(path, size, "%.*s/AetherAccounts.txt", (int)(slash - info.dli_fname), info.dli_fname);
    }
}

/* 0, or the StatusCode number that the chat network answers for this account */
static int check_account(const char *username, const char *password)
{
    char path[1024], line[1024];
    int status = AGENT_UNREGISTERED_USER_ERROR;
    FILE *file;
    accounts_path(path, sizeof path);
    file = fopen(path, "r");
    if (!file)
        return status;
    while (fgets(line, sizeof line, file)) {
        char jid[512], secret[512];
        int code = 0;
        int fields = sscanf(line, "%511s %511s %d", jid, secret, &code);
        if (fields < 2 || jid[0] == '#' || strcasecmp(jid, username) != 0)
            continue;
        status = strcmp(secret, password) != 0 ? AGENT_LOGIN_REJECTED_ERROR : (fields == 3 ? code : 0);
        break;
    }
    fclose(file);
    return status;
}

static void *login_thread(void *arg)
{
    int status = (int)(intptr_t)arg;
    logged_in = status == 0;
    send_frame(SVC_LOGIN, 0, &status, 4, login_jid, (int)strlen(login_jid));
    if (connproc)
        connproc(1, 0, LOGIN_STATUS, &status);
    return NULL;
}

int aether_initialize(const char *username, const char *password, const char *domain, connection_proc conn,
                      presence_proc presence, message_proc message, verify_proc verify, int *session_id)
{
    pthread_t thread;
    int status;
    (void)domain; (void)presence; (void)verify;
    if (listen_fd < 0 || !username || !password)
        return -1;
    connproc = conn;
    messageproc = message;
    snprintf(login_jid, sizeof login_jid, "%s/PocketCloud", username);
    status = check_account(username, password);
    debug("AetherCommLib stand-in: sign-in of %s: %d", username, status);
    *session_id = 1;
    /* the result comes later, as the chat network's answer would */
    if (pthread_create(&thread, NULL, login_thread, (void *)(intptr_t)status) != 0)
        return -1;
    pthread_detach(thread);
    return 0;
}

/* Signs out; a signed-in account is reported as LOGIN_STATUS -2 (signed out on request). */
int aether_destroy(int session_id, int time_out)
{
    int status = SIGNED_OUT;
    (void)session_id; (void)time_out;
    recvproc = NULL;
    if (!logged_in)
        return 0;
    logged_in = 0;
    send_frame(SVC_LOGOUT, 0, "", 0, "", 0);
    if (connproc)
        connproc(1, 0, LOGIN_STATUS, &status);
    return 0;
}

int aether_connect(int session_id, const char *buddy_uri, int *connection_id, int port, const char *device_name,
                   int secure, int compression, void *events)
{
    (void)session_id; (void)buddy_uri; (void)port; (void)device_name; (void)secure; (void)compression; (void)events;
    *connection_id = 0;
    return -1; /* the peer opens the connections here */
}

int aether_updatepresence(int session_id, const char *status)
{
    (void)session_id;
    return send_frame(SVC_PRESENCE, 0, status, (int)strlen(status), "", 0);
}

int aether_sendmessage(int session_id, const char *buddy_uri, const char *message, int length)
{
    (void)session_id;
    return send_pair(SVC_MESSAGE, buddy_uri, message, length);
}

int aether_send(int session_id, int connection_id, const unsigned char *data, int length)
{
    (void)session_id;
    return send_frame(SVC_DATA, connection_id, data, length, "", 0);
}

int aether_registerrecvdata(int session_id, int connection_id, receive_proc proc)
{
    (void)session_id; (void)connection_id;
    recvproc = proc;
    return 0;
}

int aether_disconnect(int session_id, int connection_id)
{
    (void)session_id;
    return send_frame(SVC_DISCONNECT, connection_id, "", 0, "", 0);
}

int aether_setvncportEx(int portnumber, int vncchoice)
{
    vnc_port = portnumber;
    vnc_choice = vncchoice;
    debug("AetherCommLib stand-in: vnc port %d, choice %d", vnc_port, vnc_choice);
    return 0;
}

int aether_setdebugcallback(int session_id, debug_proc proc)
{
    (void)session_id;
    debugproc = proc;
    return 0;
}

/* 0: the chat server can be reached (it is this library) */
int aether_checkconnectivity(void)
{
    return listen_fd >= 0 ? 0 : -1;
}

int aether_stopmemoryleakdetection(void)
{
    return 0;
}

int aether_senddirectedpresence(int session_id, const char *toaddr, const char *data)
{
    (void)session_id;
    return send_pair(SVC_DIRECTED_PRESENCE, toaddr, data, (int)strlen(data));
}

int aether_senddirectedofflinepresence(int session_id, const char *toaddr)
{
    (void)session_id;
    return send_frame(SVC_DIRECTED_OFFLINE, 0, toaddr, (int)strlen(toaddr), "", 0);
}

int aether_getloginjid(char *jid)
{
    strcpy(jid, logged_in ? login_jid : "");
    return 0;
}
