// Stand-in for the release installers: stubs/make-content.sh puts this program in the content folder
// under the installers' names. Started by "安裝", it writes where it runs and with what, and exits.
using System;
using System.IO;

namespace LiveEntranceDownloader.Stubs {
    static class StandInInstaller {
        static void Main(string[] args) {
            string path = typeof(StandInInstaller).Assembly.Location;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " stand-in installer " + path + " in " + Environment.CurrentDirectory + " with [" + string.Join(" ", args) + "]";
            Console.WriteLine(line);
            File.AppendAllText(path + ".runs.log", line + Environment.NewLine);
        }
    }
}
