/* Stand-in for Windows' user32.dll, which is not on these machines: only the calls that the
 * library imports and runs. Built into libuser32.so beside the library, where Mono looks for it. */

/* No window messages are ever posted in this process, so the queue is always empty. */
int PeekMessage(void *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int remove)
{
    return 0;
}
