/* Stand-in for the few user32.dll calls that sydenor.exe and ValteniaSetup.exe make, so that
   they run under Mono on Linux (built as libuser32.so). Not Windows: the keyboard and mouse are a
   text file of decimal virtual-key codes held down, named by USER32_STUB_KEYS, and hotkeys are
   dispatched from that file the way Windows posts WM_HOTKEY to the registering thread. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t x, y; } Point;
/* The layout of the Msg struct in sydenor.cs. */
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; Point pt; uint32_t lPrivate; } Msg;

enum { MaxHotkeys = 64, MaxQueue = 64, WmHotkey = 0x0312, ModNoRepeat = 0x4000 };
static struct { int id, mods, vk, wasDown; } hotkeys[MaxHotkeys];
static int hotkeyCount, queue[MaxQueue], queued;

static int Down(int vk) {
  const char *name = getenv("USER32_STUB_KEYS");
  FILE *file = name ? fopen(name, "r") : NULL;
  int code, found = 0;
  if (!file) return 0;
  while (!found && fscanf(file, "%d", &code) == 1) found = code == vk;
  fclose(file);
  return found;
}

short GetAsyncKeyState(int vk) { return Down(vk) ? (short)0x8000 : 0; }

int GetSystemMetrics(int index) { (void)index; return 0; }

static int CurrentModifiers(void) {
  return (Down(0x12) ? 1 : 0) | (Down(0x11) ? 2 : 0) | (Down(0x10) ? 4 : 0) | (Down(0x5b) || Down(0x5c) ? 8 : 0);
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) {
  (void)hwnd; mods &= ~ModNoRepeat;
  for (int i = 0; i < hotkeyCount; i++) if (hotkeys[i].mods == (int)mods && hotkeys[i].vk == (int)vk) return 0;
  if (hotkeyCount == MaxHotkeys) return 0;
  hotkeys[hotkeyCount].id = id; hotkeys[hotkeyCount].mods = mods; hotkeys[hotkeyCount].vk = vk;
  hotkeys[hotkeyCount++].wasDown = Down(vk);
  return 1;
}

int UnregisterHotKey(void *hwnd, int id) {
  (void)hwnd;
  for (int i = 0; i < hotkeyCount; i++) if (hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkeyCount]; return 1; }
  return 0;
}

int PeekMessage(Msg *msg, void *hwnd, unsigned min, unsigned max, unsigned remove) {
  (void)hwnd; (void)min; (void)max;
  int mods = hotkeyCount ? CurrentModifiers() : 0;
  for (int i = 0; i < hotkeyCount; i++) {
    int down = Down(hotkeys[i].vk);
    if (down && !hotkeys[i].wasDown && mods == hotkeys[i].mods && queued < MaxQueue) queue[queued++] = hotkeys[i].id;
    hotkeys[i].wasDown = down;
  }
  if (!queued) return 0;
  *msg = (Msg){ .message = WmHotkey, .wParam = (uintptr_t)queue[0] };
  if (remove == 1) { for (int i = 1; i < queued; i++) queue[i - 1] = queue[i]; queued--; }
  return 1;
}

/* ValteniaSetup.exe: DPI awareness is granted, and client-area animation is on. */
int SetProcessDPIAware(void) { return 1; }

int SystemParametersInfo(unsigned action, unsigned parameter, int *value, unsigned flags) {
  (void)action; (void)parameter; (void)flags; *value = 1; return 1;
}
