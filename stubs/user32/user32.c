/* Stand-in for the three user32.dll functions the client imports (LoginDetails and the window
 * helpers call them). There is no Windows window manager here; each call reports success.
 * Built by iVue.csproj when not on Windows into the output folder as libuser32.dll.so and
 * libUser32.dll.so, the names Mono looks for beside the executable. */
int SystemParametersInfo(unsigned int uiAction, unsigned int uiParam, unsigned int pvParam, unsigned int fWinIni)
{
    return 1;
}

int SetForegroundWindow(void *hWnd)
{
    return 1;
}

int ShowWindowAsync(void *hWnd, int cmdShow)
{
    return 1;
}
