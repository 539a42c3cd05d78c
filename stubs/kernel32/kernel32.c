/*
 * Stand-in for Windows' kernel32.dll on Linux: only GetConsoleWindow, which HoldingMutex calls to
 * hide its console. There is no console window here to hide, so it answers NULL.
 */
void *GetConsoleWindow(void)
{
    return 0;
}
