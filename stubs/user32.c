/*
 * Stand-in for Windows' user32.dll caret calls, which Linux lacks: NativeCaret calls these
 * through DllImport("user32.dll"), and Mono finds this libuser32.so beside ZalveRio.exe.
 * It draws no caret; each call only reports success. The panes draw the selection themselves.
 */

int CreateCaret(void *window, void *bitmap, int width, int height)
{
    return 1;
}

int ShowCaret(void *window)
{
    return 1;
}

int SetCaretPos(int x, int y)
{
    return 1;
}

int DestroyCaret(void)
{
    return 1;
}
