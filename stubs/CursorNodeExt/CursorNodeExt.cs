// Stand-in for the main program's own CursorNodeExt.exe: its install step only succeeds.
namespace Stubs
{
    internal static class CursorNodeExt
    {
        private static int Main(string[] args)
        {
            return args.Length == 1 && args[0] == "install" ? 0 : 1;
        }
    }
}
