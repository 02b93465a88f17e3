/* Stand-in for Windows' user32.dll, for running the program under Mono on Linux.
 * It is not the Windows desktop: it pretends to be the desktop described by the plain text file
 * named by the environment variable USER32_DESKTOP, read again whenever that file changes.
 * Unset or missing: no windows, no foreground window, cursor shown, cursor not confined.
 * It holds only the functions that src/win.cs declares. The file's lines (see README.md):
 *   window HANDLE PID CLASS EXSTYLE FLAGS LEFT TOP RIGHT BOTTOM CLEFT CTOP CRIGHT CBOTTOM TITLE...
 *     FLAGS: v visible, r refuses style changes (an elevated process's window), - neither;
 *     the window and client rectangles are in screen coordinates.
 *   foreground HANDLE
 *   cursor FLAGS X Y          (flags 0 hidden, 1 shown)
 *   clip LEFT TOP RIGHT BOTTOM | clip none
 * Built by src/App.csproj into the output folder as libuser32.so, where Mono looks first. */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int size, flags; void *cursor; POINT position; } CURSORINFO;
typedef struct {
  uintptr_t handle; unsigned pid; char cls[256], title[1024]; int exstyle, visible, refuses;
  RECT rect, client;
} WINDOW;

#define MAX 256
static WINDOW windows[MAX];
static int count;
static uintptr_t foreground;
static CURSORINFO cursor = { sizeof(CURSORINFO), 1, 0, { 0, 0 } };
static RECT clip;
static int confined;
static struct stat seen;
static struct { uintptr_t handle; int style; } styles[MAX];   /* styles set by SetWindowLongW */
static int nstyles;
static struct { uintptr_t handle; int id; unsigned modifiers, key; } hotkeys[MAX];
static int nhotkeys;

static void load(void) {
  const char *path = getenv("USER32_DESKTOP");
  struct stat now;
  if (!path || stat(path, &now) != 0) memset(&now, 0, sizeof now);
  if (now.st_ino == seen.st_ino && now.st_size == seen.st_size && now.st_mtim.tv_sec == seen.st_mtim.tv_sec
      && now.st_mtim.tv_nsec == seen.st_mtim.tv_nsec) return;
  seen = now; count = 0; foreground = 0; confined = 0;
  cursor.flags = 1; cursor.position.x = cursor.position.y = 0;
  FILE *f = path ? fopen(path, "r") : NULL;
  if (!f) return;
  char line[2048], word[16], flags[8];
  while (fgets(line, sizeof line, f)) {
    line[strcspn(line, "\r\n")] = 0;
    if (sscanf(line, "%15s", word) != 1) continue;
    if (!strcmp(word, "window") && count < MAX) {
      WINDOW *w = &windows[count];
      int n = 0;
      memset(w, 0, sizeof *w);
      if (sscanf(line, "window %li %u %255s %i %7s %d %d %d %d %d %d %d %d %n", (long *)&w->handle, &w->pid, w->cls,
                 &w->exstyle, flags, &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom, &w->client.left,
                 &w->client.top, &w->client.right, &w->client.bottom, &n) < 13) continue;
      snprintf(w->title, sizeof w->title, "%s", line + n);
      w->visible = strchr(flags, 'v') != NULL; w->refuses = strchr(flags, 'r') != NULL;
      count++;
    } else if (!strcmp(word, "foreground")) sscanf(line, "foreground %li", (long *)&foreground);
    else if (!strcmp(word, "cursor")) sscanf(line, "cursor %d %d %d", &cursor.flags, &cursor.position.x, &cursor.position.y);
    else if (!strcmp(word, "clip"))
      confined = sscanf(line, "clip %d %d %d %d", &clip.left, &clip.top, &clip.right, &clip.bottom) == 4;
  }
  fclose(f);
}

static WINDOW *find(void *h) {
  load();
  for (int i = 0; i < count; i++) if (windows[i].handle == (uintptr_t)h) return &windows[i];
  return NULL;
}

/* UTF-8 from the file to UTF-16 for the Unicode entry points; returns the units written. */
static int utf16(const char *s, uint16_t *out, int n) {
  int k = 0;
  if (n <= 0) return 0;
  while (*s && k < n - 1) {
    unsigned char c = (unsigned char)*s++;
    unsigned u = c, more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) u = c & (0x3F >> more);
    for (; more && (*s & 0xC0) == 0x80; more--) u = (u << 6) | (*s++ & 0x3F);
    if (u >= 0x10000) {
      if (k + 2 > n - 1) break;
      u -= 0x10000; out[k++] = (uint16_t)(0xD800 | (u >> 10)); u = 0xDC00 | (u & 0x3FF);
    }
    out[k++] = (uint16_t)u;
  }
  out[k] = 0;
  return k;
}

typedef int (*Callback)(void *h, intptr_t data);

int EnumWindows(Callback callback, intptr_t data) {
  uintptr_t handles[MAX];
  int n;
  load();
  /* The callback may make the file be read again, so it walks a copy of the handles. */
  for (n = 0; n < count; n++) handles[n] = windows[n].handle;
  for (int i = 0; i < n; i++) if (!callback((void *)handles[i], data)) break;
  return 1;
}

int IsWindow(void *h) { return find(h) != NULL; }
int IsWindowVisible(void *h) { WINDOW *w = find(h); return w && w->visible; }

int GetWindowTextW(void *h, uint16_t *text, int n) { WINDOW *w = find(h); return utf16(w ? w->title : "", text, n); }
int GetClassNameW(void *h, uint16_t *text, int n) { WINDOW *w = find(h); return utf16(w ? w->cls : "", text, n); }

unsigned GetWindowThreadProcessId(void *h, unsigned *pid) {
  WINDOW *w = find(h);
  if (pid) *pid = w ? w->pid : 0;
  return w ? w->pid : 0;
}

int GetWindowLongW(void *h, int index) {
  WINDOW *w = find(h);
  if (index != -20) return 0;
  for (int i = 0; i < nstyles; i++) if (styles[i].handle == (uintptr_t)h) return styles[i].style;
  return w ? w->exstyle : 0;
}

int SetWindowLongW(void *h, int index, int value) {
  WINDOW *w = find(h);
  int old = GetWindowLongW(h, index), i;
  if (index != -20) return 0;
  if (w && w->refuses) {
    fprintf(stderr, "user32: window 0x%lx \"%s\" refused exstyle 0x%08x\n", (unsigned long)w->handle, w->title, value);
    return 0;
  }
  for (i = 0; i < nstyles && styles[i].handle != (uintptr_t)h; i++) {}
  if (i == MAX) return 0;
  if (i == nstyles) nstyles++;
  styles[i].handle = (uintptr_t)h; styles[i].style = value;
  if (w) fprintf(stderr, "user32: window 0x%lx \"%s\" exstyle 0x%08x -> 0x%08x\n", (unsigned long)w->handle, w->title, old, value);
  return old;
}

int SetLayeredWindowAttributes(void *h, unsigned color, unsigned char alpha, unsigned flags) {
  return (GetWindowLongW(h, -20) & 0x80000) != 0;
}

int SetWindowPos(void *h, void *after, int x, int y, int width, int height, unsigned flags) { return find(h) != NULL; }

int GetCursorInfo(CURSORINFO *info) {
  if (!info || info->size != (int)sizeof(CURSORINFO)) return 0;
  load();
  *info = cursor;
  return 1;
}

void *GetForegroundWindow(void) { load(); return (void *)foreground; }

int GetWindowRect(void *h, RECT *rect) { WINDOW *w = find(h); if (w) *rect = w->rect; return w != NULL; }

int GetClientRect(void *h, RECT *rect) {
  WINDOW *w = find(h);
  if (!w) return 0;
  rect->left = rect->top = 0;
  rect->right = w->client.right - w->client.left; rect->bottom = w->client.bottom - w->client.top;
  return 1;
}

int ClientToScreen(void *h, POINT *point) {
  WINDOW *w = find(h);
  if (!w) return 0;
  point->x += w->client.left; point->y += w->client.top;
  return 1;
}

/* Not confined: like Windows, it gives a rectangle that holds every screen. */
int GetClipCursor(RECT *rect) {
  RECT all = { INT_MIN, INT_MIN, INT_MAX, INT_MAX };
  load();
  *rect = confined ? clip : all;
  return 1;
}

int RegisterHotKey(void *h, int id, unsigned modifiers, unsigned key) {
  for (int i = 0; i < nhotkeys; i++) if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
  if (nhotkeys == MAX) return 0;
  hotkeys[nhotkeys].handle = (uintptr_t)h; hotkeys[nhotkeys].id = id;
  hotkeys[nhotkeys].modifiers = modifiers; hotkeys[nhotkeys].key = key; nhotkeys++;
  return 1;
}

int UnregisterHotKey(void *h, int id) {
  for (int i = 0; i < nhotkeys; i++)
    if (hotkeys[i].handle == (uintptr_t)h && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--nhotkeys]; return 1; }
  return 0;
}
