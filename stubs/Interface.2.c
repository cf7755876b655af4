/* Stand-in for the main program's native Interface.2: it exports the check that Unpack64 calls,
 * which takes nothing and returns a pointer that Unpack64 ignores. */
void *eE09CAABCBA73BA09(void)
{
    return 0;
}
