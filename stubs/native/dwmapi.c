/* Stand-in for Windows' dwmapi.dll: no desktop compositor here, so both calls report success. */
int DwmExtendFrameIntoClientArea(void *hwnd, const void *margins) { return 0; }
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size) { return 0; }
