/* Stand-in for the Win32 window system off Windows: built once per DLL name (-DUSER32, -DGDI32,
   -DKERNEL32, -DDWMAPI) as user32.dll, gdi32.dll, kernel32.dll and Dwmapi.dll, exporting only what
   src/Program.cs and src/Live.cs import. Windows and a posted-message queue are real; the screen is
   1920x1080 at 96 DPI; nothing is drawn; message boxes and window texts go to stdout. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef intptr_t (*WNDPROC)(intptr_t, uint32_t, intptr_t, intptr_t);
static inline void *handle(void) { static intptr_t n = 0x1000; return (void *)__sync_add_and_fetch(&n, 4); }

#ifdef USER32
typedef struct { uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra; void *inst, *icon, *cursor, *brush; WCHAR *menu, *name; void *iconSm; } WNDCLASSEX;
typedef struct { intptr_t hwnd; uint32_t message; intptr_t w, l; uint32_t time; int32_t x, y; } MSG;
typedef struct { int32_t l, t, r, b; } RECT;
typedef struct Q { MSG m; struct Q *next; } Q;

intptr_t DefWindowProc(intptr_t h, uint32_t m, intptr_t w, intptr_t l);
static struct { WCHAR name[64]; WNDPROC proc; } cls[32] = { { u"STATIC", DefWindowProc } };
static struct { WNDPROC proc; intptr_t parent; int w, h, alive; } wins[256];
static int ncls = 1, nwins;
static Q *head, *tail;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;

static void put(const WCHAR *s)
{
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 63));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 63), 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
    }
}
static void say(const char *pre, const WCHAR *s) { printf("%s", pre); put(s); printf("\n"); fflush(stdout); }
static int same(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *b; a++, b++) if ((*a | 32) != (*b | 32)) return 0;
    return *a == *b;
}
/* Window handles are 0x10000 + index; 0 when the handle names no live window. */
static int win(intptr_t h) { int i = (int)(h - 0x10000); return i >= 0 && i < nwins && wins[i].alive ? i + 1 : 0; }
static intptr_t send(intptr_t h, uint32_t m, intptr_t w, intptr_t l)
{
    pthread_mutex_lock(&mu);
    int i = win(h); WNDPROC p = i ? wins[i - 1].proc : 0;
    pthread_mutex_unlock(&mu);
    return p ? p(h, m, w, l) : 0;
}
static int post(intptr_t h, uint32_t m, intptr_t w, intptr_t l)
{
    Q *q = calloc(1, sizeof *q);
    q->m = (MSG){ h, m, w, l };
    pthread_mutex_lock(&mu);
    int ok = h == 0 || win(h);
    if (ok) { if (tail) tail->next = q; else head = q; tail = q; pthread_cond_signal(&cv); }
    pthread_mutex_unlock(&mu);
    if (!ok) free(q);
    return ok;
}

uint16_t RegisterClassEx(const WNDCLASSEX *c)
{
    pthread_mutex_lock(&mu);
    int i = ncls < 32 ? ncls++ : 0;
    if (i) { for (int k = 0; k < 63 && c->name[k]; k++) cls[i].name[k] = c->name[k]; cls[i].proc = c->proc; }
    pthread_mutex_unlock(&mu);
    return i ? 0xC000 + i : 0;
}
/* Sends WM_GETMINMAXINFO, WM_CREATE and WM_SIZE as Windows does; a STATIC label prints its text. */
intptr_t CreateWindowEx(int ex, const WCHAR *cname, const WCHAR *title, int style, int x, int y, int w, int h, intptr_t parent, void *menu, void *inst, void *param)
{
    pthread_mutex_lock(&mu);
    int c = ncls; while (--c >= 0 && !same(cls[c].name, cname)) ;
    intptr_t hw = 0;
    if (c >= 0 && nwins < 256) { wins[nwins].proc = cls[c].proc; wins[nwins].parent = parent; wins[nwins].w = w; wins[nwins].h = h; wins[nwins].alive = 1; hw = 0x10000 + nwins++; }
    pthread_mutex_unlock(&mu);
    if (!hw) return 0;
    if (c == 0) say("[status] ", title);
    int32_t mmi[10] = { 0 };
    send(hw, 0x0024, 0, (intptr_t)mmi);
    send(hw, 0x0001, 0, 0);
    send(hw, 0x0005, 0, (intptr_t)(h & 0xFFFF) << 16 | (w & 0xFFFF));
    return hw;
}
/* Sends WM_DESTROY to the window, then destroys its children. */
int DestroyWindow(intptr_t h)
{
    pthread_mutex_lock(&mu);
    int i = win(h);
    pthread_mutex_unlock(&mu);
    if (!i) return 0;
    send(h, 0x0002, 0, 0);
    pthread_mutex_lock(&mu);
    wins[i - 1].alive = 0;
    pthread_mutex_unlock(&mu);
    for (int k = 0; k < nwins; k++) if (wins[k].alive && wins[k].parent == h) DestroyWindow(0x10000 + k);
    return 1;
}
intptr_t DefWindowProc(intptr_t h, uint32_t m, intptr_t w, intptr_t l)
{
    if (m == 0x0010) DestroyWindow(h);
    return m == 0x0081; /* WM_NCCREATE answers TRUE */
}
int PostMessage(intptr_t h, uint32_t m, intptr_t w, intptr_t l) { return post(h, m, w, l); }
intptr_t SendMessage(intptr_t h, uint32_t m, intptr_t w, intptr_t l) { return send(h, m, w, l); }
void PostQuitMessage(int code) { post(0, 0x0012, code, 0); }
/* Blocks until a message is posted; returns 0 for WM_QUIT. */
int GetMessage(MSG *m, intptr_t h, uint32_t a, uint32_t b)
{
    pthread_mutex_lock(&mu);
    while (!head) pthread_cond_wait(&cv, &mu);
    Q *q = head; head = q->next; if (!head) tail = 0;
    pthread_mutex_unlock(&mu);
    *m = q->m; free(q);
    return m->message != 0x0012;
}
intptr_t DispatchMessage(const MSG *m) { return send(m->hwnd, m->message, m->w, m->l); }
int GetClientRect(intptr_t h, RECT *r)
{
    pthread_mutex_lock(&mu);
    int i = win(h);
    if (i) *r = (RECT){ 0, 0, wins[i - 1].w, wins[i - 1].h };
    pthread_mutex_unlock(&mu);
    return i != 0;
}
/* Prints caption and text; Yes/No styles (MB_YESNOCANCEL, MB_YESNO) answer IDNO, others IDOK. */
int MessageBox(intptr_t h, const WCHAR *text, const WCHAR *caption, uint32_t type)
{
    int no = (type & 15) == 3 || (type & 15) == 4;
    say("[MessageBox] ", caption); say("", text); printf("[MessageBox] -> %s\n", no ? "No" : "OK"); fflush(stdout);
    return no ? 7 : 1;
}
int SetWindowText(intptr_t h, const WCHAR *t) { say("[status] ", t); return 1; }
int GetSystemMetrics(int i) { return i == 0 ? 1920 : i == 1 ? 1080 : 0; }
uint32_t GetDpiForSystem(void) { return 96; }
int ShowWindow(intptr_t h, int c) { return 0; }
int UpdateWindow(intptr_t h) { return 1; }
int TranslateMessage(const MSG *m) { return 0; }
int SetWindowPos(intptr_t h, intptr_t a, int x, int y, int cx, int cy, uint32_t f) { return 1; }
int ReleaseCapture(void) { return 1; }
void *LoadCursor(void *i, intptr_t id) { return handle(); }
void *LoadIcon(void *i, intptr_t id) { return handle(); }
#endif

#ifdef GDI32
void *CreateSolidBrush(int c) { return handle(); }
int SetTextColor(void *dc, int c) { return 0; }
int SetBkColor(void *dc, int c) { return 0; }
void *CreateFont(int h, int w, int e, int o, int weight, uint32_t i, uint32_t u, uint32_t so, uint32_t cs, uint32_t op, uint32_t cp, uint32_t q, uint32_t pf, const WCHAR *face) { return handle(); }
#endif

#ifdef DWMAPI
int DwmExtendFrameIntoClientArea(void *h, const void *m) { return 0; }
int DwmSetWindowAttribute(void *h, int a, const void *v, int s) { return 0; }
#endif

#ifdef KERNEL32
typedef struct { uint32_t len, load; uint64_t total, avail, totalPage, availPage, totalVirt, availVirt, availExt; } MEMSTATUSEX;

void *GetModuleHandle(const char *name) { return (void *)0x400000; }
/* FILETIMEs in 100 ns units from /proc/stat; kernel time includes idle time, as on Windows. */
int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long v[8] = { 0 };
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", v, v + 1, v + 2, v + 3, v + 4, v + 5, v + 6, v + 7);
    fclose(f);
    if (n < 4) return 0;
    uint64_t t = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (v[3] + v[4]) * t;
    *kernel = (v[2] + v[3] + v[4] + v[5] + v[6] + v[7]) * t;
    *user = (v[0] + v[1]) * t;
    return 1;
}
/* Physical memory from /proc/meminfo; the page file is memory plus swap. */
int GlobalMemoryStatusEx(MEMSTATUSEX *m)
{
    char k[64]; unsigned long long kb, total = 0, avail = 0, swap = 0, swapFree = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB", k, &kb) == 2)
        if (!strcmp(k, "MemTotal:")) total = kb << 10;
        else if (!strcmp(k, "MemAvailable:")) avail = kb << 10;
        else if (!strcmp(k, "SwapTotal:")) swap = kb << 10;
        else if (!strcmp(k, "SwapFree:")) swapFree = kb << 10;
    fclose(f);
    m->load = total ? (uint32_t)(100 * (total - avail) / total) : 0;
    m->total = total; m->avail = avail; m->totalPage = total + swap; m->availPage = avail + swapFree;
    m->totalVirt = m->availVirt = 0x7FFFFFFE0000ULL; m->availExt = 0;
    return 1;
}
/* Milliseconds since boot from /proc/uptime. */
uint64_t GetTickCount64(void)
{
    double s = 0;
    FILE *f = fopen("/proc/uptime", "r");
    if (f) { if (fscanf(f, "%lf", &s) != 1) s = 0; fclose(f); }
    return (uint64_t)(s * 1000);
}
#endif
