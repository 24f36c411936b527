using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Bradetor.Didgah.ClientTools.Watcher
{
    /// <summary>
    /// Started by setAppConfig before ClientTools5 exits: waits until no ClientTools5 process runs,
    /// then starts ClientTools5.exe from its own folder again.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            while (Process.GetProcessesByName("ClientTools5").Length > 0)
                Thread.Sleep(500);
            Process.Start(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "ClientTools5.exe"));
        }
    }
}
