/*
 * Stand-in for the Windows DLLs that HackAlarm.Services calls (user32, kernel32, dnsapi),
 * for running the library under Mono on Linux; HackAlarm.Services.dll.config maps them here.
 * Input and screen saver come from the X display (Xvfb), reverse DNS from the system resolver.
 * It exports only the eight functions that the library's DllImports declare.
 */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/record.h>
#include <arpa/inet.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define WM_KEYDOWN 0x0100
#define WM_MOUSEMOVE 0x0200
#define SPI_GETSCREENSAVERRUNNING 0x72
#define DNS_TYPE_PTR 12
#define DNS_ERROR_RCODE_SERVER_FAILURE 9002
#define DNS_ERROR_RCODE_NAME_ERROR 9003
#define ERROR_NO_DISPLAY 1460

typedef intptr_t (*HookProc)(int code, intptr_t wParam, intptr_t lParam);

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

/* the layout that NetUtils.DnsRecordPtr reads */
typedef struct DnsRecordPtr
{
    struct DnsRecordPtr *pNext;
    char *pName;
    uint16_t wType;
    uint16_t wDataLength;
    uint32_t flags;
    uint32_t dwTtl;
    uint32_t dwReserved;
    uint16_t *pNameHost;
} DnsRecordPtr;

typedef struct
{
    int idHook;
    HookProc proc;
    Display *control;
    Display *data;
    XRecordContext context;
    pthread_t thread;
} Hook;

static uint32_t lastError = 0;

/* the X server's screen saver state and idle time, over one display shared by the callers' threads */
static int QueryScreenSaver(XScreenSaverInfo *info)
{
    static Display *display = NULL;
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display != NULL)
        ok = XScreenSaverQueryInfo(display, DefaultRootWindow(display), info);
    pthread_mutex_unlock(&lock);
    if (!ok)
        lastError = ERROR_NO_DISPLAY;
    return ok;
}

uint32_t GetLastError(void)
{
    return lastError;
}

int GetLastInputInfo(LASTINPUTINFO *plii)
{
    struct timespec now;
    XScreenSaverInfo info;
    if (!QueryScreenSaver(&info))
        return 0;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);  /* the clock of Mono's Environment.TickCount */
    plii->dwTime = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000) - (uint32_t)info.idle;
    return 1;
}

int SystemParametersInfo(int action, int param, int *retval, int updini)
{
    XScreenSaverInfo info;
    if (action != SPI_GETSCREENSAVERRUNNING || !QueryScreenSaver(&info))
        return 0;
    *retval = info.state == ScreenSaverOn ? 1 : 0;
    return 1;
}

typedef struct
{
    Hook *hook;
    intptr_t message;
} HookCall;

static void *CallHook(void *arg)
{
    HookCall *call = (HookCall *)arg;
    unsigned char zeroed[48] = { 0 };  /* KBDLLHOOKSTRUCT / MSLLHOOKSTRUCT */
    call->hook->proc(0, call->message, (intptr_t)zeroed);
    return NULL;
}

/* The hook proc runs on a thread that ends after each call, so that the runtime
   that the proc belongs to does not keep the record thread as one of its own. */
static void RecordInput(XPointer closure, XRecordInterceptData *data)
{
    HookCall call = { (Hook *)closure, 0 };
    pthread_t thread;
    if (data->category == XRecordFromServer)
    {
        int type = data->data[0] & 0x7f;
        if (call.hook->idHook == WH_KEYBOARD_LL && type == KeyPress)
            call.message = WM_KEYDOWN;
        else if (call.hook->idHook == WH_MOUSE_LL && type == MotionNotify)
            call.message = WM_MOUSEMOVE;
        if (call.message != 0 && pthread_create(&thread, NULL, CallHook, &call) == 0)
            pthread_join(thread, NULL);
    }
    XRecordFreeData(data);
}

static void *RecordThread(void *arg)
{
    Hook *hook = (Hook *)arg;
    XRecordEnableContext(hook->data, hook->context, RecordInput, (XPointer)hook);
    return NULL;
}

intptr_t SetWindowsHookEx(int idHook, HookProc lpfn, intptr_t hmod, int dwThreadId)
{
    XRecordClientSpec clients = XRecordAllClients;
    XRecordRange *range;
    Hook *hook;
    if (idHook != WH_KEYBOARD_LL && idHook != WH_MOUSE_LL)
        return 0;
    hook = calloc(1, sizeof(Hook));
    hook->idHook = idHook;
    hook->proc = lpfn;
    hook->control = XOpenDisplay(NULL);
    hook->data = XOpenDisplay(NULL);
    range = XRecordAllocRange();
    if (hook->control == NULL || hook->data == NULL || range == NULL)
    {
        lastError = ERROR_NO_DISPLAY;
        return 0;
    }
    range->device_events.first = idHook == WH_KEYBOARD_LL ? KeyPress : MotionNotify;
    range->device_events.last = range->device_events.first;
    hook->context = XRecordCreateContext(hook->control, 0, &clients, 1, &range, 1);
    XFree(range);
    XSync(hook->control, False);
    pthread_create(&hook->thread, NULL, RecordThread, hook);
    return (intptr_t)hook;
}

intptr_t CallNextHookEx(intptr_t hHook, int nCode, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

intptr_t UnhookWindowsHookEx(intptr_t hHook)
{
    Hook *hook = (Hook *)hHook;
    if (hook == NULL)
        return 0;
    XRecordDisableContext(hook->control, hook->context);
    XFlush(hook->control);
    pthread_join(hook->thread, NULL);
    XRecordFreeContext(hook->control, hook->context);
    XCloseDisplay(hook->data);
    XCloseDisplay(hook->control);
    free(hook);
    return 1;
}

int DnsQuery_W(const uint16_t *lpstrName, short wType, int options, void *pExtra, DnsRecordPtr **ppQueryResultsSet, void *pReserved)
{
    /* "d.c.b.a.in-addr.arpa" in UTF-16: look a.b.c.d up */
    char name[64] = { 0 }, host[NI_MAXHOST];
    unsigned int a, b, c, d;
    struct sockaddr_in addr = { 0 };
    DnsRecordPtr *record;
    size_t i, len;
    int rc;
    for (i = 0; i < sizeof(name) - 1 && lpstrName[i] != 0; i++)
        name[i] = (char)lpstrName[i];
    if (wType != DNS_TYPE_PTR || sscanf(name, "%u.%u.%u.%u.in-addr.arpa", &d, &c, &b, &a) != 4)
        return DNS_ERROR_RCODE_NAME_ERROR;
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl((a << 24) | (b << 16) | (c << 8) | d);
    rc = getnameinfo((struct sockaddr *)&addr, sizeof(addr), host, sizeof(host), NULL, 0, NI_NAMEREQD);
    if (rc != 0)
        return rc == EAI_NONAME ? DNS_ERROR_RCODE_NAME_ERROR : DNS_ERROR_RCODE_SERVER_FAILURE;
    len = strlen(host);
    record = calloc(1, sizeof(DnsRecordPtr) + (len + 1) * sizeof(uint16_t));
    record->wType = DNS_TYPE_PTR;
    record->wDataLength = sizeof(void *);
    record->pNameHost = (uint16_t *)(record + 1);
    for (i = 0; i <= len; i++)
        record->pNameHost[i] = (unsigned char)host[i];
    *ppQueryResultsSet = record;
    return 0;
}

void DnsRecordListFree(DnsRecordPtr *pRecordList, int freeType)
{
    free(pRecordList);
}
