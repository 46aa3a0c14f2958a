/* Stand-in for Windows' shell32.dll: only SHGetFolderPath, for the local application-data
 * folder that SDAuthUtil and WinCECPU ask for. Like Mono's LocalApplicationData it is
 * XDG_DATA_HOME, else HOME/.local/share, so a run can point it at a folder of its own. */
#include <stdio.h>
#include <stdlib.h>

int SHGetFolderPath(int hWnd, int nFolder, int hToken, int dwFlags, char *szRet)
{
	const char *data = getenv("XDG_DATA_HOME");
	const char *home = getenv("HOME");

	if (data && *data)
		snprintf(szRet, 260, "%s", data);
	else if (home && *home)
		snprintf(szRet, 260, "%s/.local/share", home);
	else
		return (int)0x80004005;	/* E_FAIL */
	return 0;
}
