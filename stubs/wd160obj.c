/*
 * Stand-in for the WinDev runtime (wd160obj.dll / wd160obj64.dll), a host program that is not rebuilt here.
 * It exports only onXAMLEvent, the one member that CHostPage calls, and prints the field and event names
 * that it receives. Build it as wd160obj64.dll for a 64-bit process, or wd160obj.dll for a 32-bit one.
 */
#include <stdio.h>

#ifdef _WIN32
#define WDEXPORT __declspec(dllexport)
#define WDAPPEL  __stdcall
#else
#define WDEXPORT __attribute__((visibility("default")))
#define WDAPPEL
#endif

WDEXPORT void WDAPPEL onXAMLEvent(void *pChamp, const char *pszChampSource, const char *pszNomEvent)
{
	printf("onXAMLEvent(%p, \"%s\", \"%s\")\n", pChamp, pszChampSource, pszNomEvent);
	fflush(stdout);
}
