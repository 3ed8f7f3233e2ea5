/*
 * Stand-in for the Windows DLL calls of GradeCalc (dwmapi, uxtheme, user32, kernel32) under Mono.
 * There is no compositor, theme engine or Windows loader behind them here, so each one does
 * nothing and says so: a failing HRESULT, FALSE or a null handle.
 */
#define E_NOTIMPL ((int)0x80004001)

int DwmSetWindowAttribute(void *hwnd, int attr, void *value, int size) { return E_NOTIMPL; }

int SetWindowTheme(void *hwnd, const void *app, const void *idList) { return E_NOTIMPL; }

int SetProcessDPIAware(void) { return 0; }

void *LoadLibrary(const void *path) { return 0; }
