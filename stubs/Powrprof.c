/* Stand-in for the part of Windows' Powrprof that the tray calls: one suspend/resume notification
 * registration, whose callback and context are kept until unregistered. RaisePowerEvent raises a
 * power event (a PBT code) through the kept callback, for tests and tries. */
#include <stdint.h>
#include <stddef.h>

typedef uint32_t (*DEVICE_NOTIFY_CALLBACK_ROUTINE)(void *context, uint32_t type, void *setting);

typedef struct {
	DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
	void *Context;
} DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS;

static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS registered;
static intptr_t registrations = 0;

/* Each registration replaces the one before and gets a handle of its own. */
uint32_t PowerRegisterSuspendResumeNotification(uint32_t flags, DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS *recipient, void **handle)
{
	registered = *recipient;
	*handle = (void *)++registrations;
	return 0;
}

uint32_t PowerUnregisterSuspendResumeNotification(void *handle)
{
	if ((intptr_t)handle == registrations) {
		registered.Callback = NULL;
		registered.Context = NULL;
	}
	return 0;
}

/* Returns the callback's answer, or 1 when nothing is registered. */
uint32_t RaisePowerEvent(uint32_t type)
{
	return registered.Callback ? registered.Callback(registered.Context, type, NULL) : 1;
}
