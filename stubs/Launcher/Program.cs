// Stand-in for the FairlyPlay launcher, which is not in this repository:
// it only records in launcher.log, in its current folder, that it was started.
using System.IO;

static class Program
{
    static void Main()
    {
        File.AppendAllText("launcher.log", "FairlyPlay launcher started\n");
    }
}
