/* Stand-in for the desktop side of a device connection: rapi.dll (CeRapiInitEx, CeRapiUninit,
 * CeGetSystemInfo) and, built from this same file, kernel32's WaitForSingleObject. A device
 * is connected when RAPI_DEVICE_CPU holds its processor type (2577, say); without it
 * CeRapiInitEx fails as it does with no device. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
	uint32_t cbSize;
	uint32_t heRapiInit;
	uint32_t hrRapiInit;
} RAPIINIT;

uint32_t CeRapiInitEx(RAPIINIT *rapiInit)
{
	const char *cpu = getenv("RAPI_DEVICE_CPU");

	if (!cpu || !*cpu)
		return 0x80004005;	/* E_FAIL */
	rapiInit->heRapiInit = 1;
	rapiInit->hrRapiInit = 0;
	return 0;
}

/* The initialization event is already set: WAIT_OBJECT_0 for it, WAIT_FAILED otherwise. */
uint32_t WaitForSingleObject(uint32_t hObject, uint32_t dwTimeout)
{
	return hObject == 1 ? 0 : 0xFFFFFFFF;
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
	return 0;
}
