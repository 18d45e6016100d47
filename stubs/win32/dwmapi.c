/* Stands in for dwmapi.dll (Windows Desktop Window Manager): window attributes are accepted. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *val, int size) { return 0; }
