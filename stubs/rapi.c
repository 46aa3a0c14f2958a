/* Stand-in for the desktop side of a device connection: rapi.dll (CeRapiInitEx, CeRapiUninit,
 * CeGetSystemInfo) and, built from this same file, kernel32's WaitForSingleObject. A device
 * is connected when RAPI_DEVICE_CPU holds its processor type (2577, say). CeRapiInitEx starts
 * a session, which lasts until CeRapiUninit; its event is set at once when a device is
 * connected, and without one the wait times out (at once, not after the timeout). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
	uint32_t cbSize;
	uint32_t heRapiInit;
	uint32_t hrRapiInit;
} RAPIINIT;

static int session;

uint32_t CeRapiInitEx(RAPIINIT *rapiInit)
{
	const char *cpu = getenv("RAPI_DEVICE_CPU");

	if (session)
		return 0x80041001;	/* CERAPI_E_ALREADYINITIALIZED */
	session = 1;
	rapiInit->heRapiInit = cpu && *cpu ? 1 : 2;
	rapiInit->hrRapiInit = 0;
	return 0;
}

/* Event 1 is set (WAIT_OBJECT_0), event 2 is not (WAIT_TIMEOUT); anything else is WAIT_FAILED. */
uint32_t WaitForSingleObject(uint32_t hObject, uint32_t dwTimeout)
{
	return hObject == 1 ? 0 : hObject == 2 ? 0x102 : 0xFFFFFFFF;
}

/* SYSTEM_INFO is 36 bytes, dwProcessorType at offset 24. */
uint32_t CeGetSystemInfo(unsigned char *info)
{
	uint32_t type = (uint32_t)strtoul(getenv("RAPI_DEVICE_CPU") ? getenv("RAPI_DEVICE_CPU") : "0", NULL, 10);

	memset(info, 0, 36);
	memcpy(info + 24, &type, 4);
	return 0;
}

uint32_t CeRapiUninit(void)
{
	session = 0;
	return 0;
}
