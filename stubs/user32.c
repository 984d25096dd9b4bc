/* Stand-in for user32.dll's SetCursorPos, which Linux has no Windows desktop for. Built as libuser32.dll.so,
   a name that .NET loads for "user32.dll"; there is no mouse to move, so it only reports success. */
int SetCursorPos(int x, int y)
{
    return 1;
}
