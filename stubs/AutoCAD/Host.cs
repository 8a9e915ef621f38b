// Stand-in for the AutoCAD host program: a console command line (filled in later).
namespace Autodesk.AutoCAD
{
    internal static class Host
    {
        private static int Main(string[] args) => 0;
    }
}
