/* Stands in for uxtheme.dll (Windows visual styles): a window's theme is accepted. */
int SetWindowTheme(void *hwnd, const void *app, const void *id) { return 0; }
