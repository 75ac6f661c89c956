/*
 * STAND-IN for two calls into Windows' user32.dll that SysaRio's Program.Main makes at start, built
 * as libuser32.so beside the exe so that Mono finds it. There is no DPI setting to change here:
 * both report success.
 */
int SetProcessDpiAwarenessContext(void *value) { (void)value; return 1; }
int SetProcessDPIAware(void) { return 1; }
