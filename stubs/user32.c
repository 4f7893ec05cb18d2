/* Stand-in for the parts of Windows' user32 that the tray calls: low-level keyboard hooks and key
 * injection. Hooks are kept and called newest first; CallNextHookEx passes on to the next. Each
 * injected key goes through the hooks flagged LLKHF_INJECTED and is then printed on standard
 * error, since nothing here receives it. PlayKey plays a key pressed on the keyboard (not
 * injected), for tests and tries. */
#include <stdint.h>
#include <stdio.h>

#define HC_ACTION 0
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define KEYEVENTF_KEYUP 0x0002
#define LLKHF_INJECTED 0x10
#define MAX_HOOKS 64

typedef struct {
	uint32_t vkCode;
	uint32_t scanCode;
	uint32_t flags;
	uint32_t time;
	uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

static HOOKPROC hooks[MAX_HOOKS];
static int hook_count = 0;

/* A hook's handle is its place in the order of installing, counted from 1. */
intptr_t SetWindowsHookEx(int idHook, HOOKPROC proc, void *module, uint32_t threadId)
{
	if (hook_count == MAX_HOOKS)
		return 0;
	hooks[hook_count++] = proc;
	return hook_count;
}

/* Calls the hook installed just before the given one: the next, newest first. */
intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t wParam, intptr_t lParam)
{
	return hook > 1 ? hooks[hook - 2](code, wParam, lParam) : 0;
}

static intptr_t deliver(uint8_t vk, int up, uint32_t flags)
{
	KBDLLHOOKSTRUCT key = { vk, 0, flags | (up ? 0x80 : 0), 0, 0 };
	intptr_t swallowed = CallNextHookEx(hook_count + 1, HC_ACTION, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t)&key);
	if (!swallowed && (flags & LLKHF_INJECTED)) {
		fprintf(stderr, "user32: injected key 0x%02X %s\n", vk, up ? "up" : "down");
		fflush(stderr);
	}
	return swallowed;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extraInfo)
{
	deliver(vk, flags & KEYEVENTF_KEYUP, LLKHF_INJECTED);
}

/* Plays a key pressed (up = 0) or released (up = 1) on the keyboard; returns nonzero when a hook
 * swallowed it. */
intptr_t PlayKey(uint8_t vk, int up)
{
	return deliver(vk, up, 0);
}
