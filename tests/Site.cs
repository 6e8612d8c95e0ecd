/*
 * Builds a site for one test: a unique temp folder with random installer, payload and site-file
 * content, and a StandInSite server that serves it. The server's certificate is found by walking
 * up from the test binaries, and a deadline cancels after 120 s. The constructor routes every
 * WebRequest through the server by setting the process-wide default proxy, and Dispose clears that
 * proxy before deleting the folder. Tests read the release and the region through the same client
 * code the program uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using LiveEntranceDownloader.Stubs;
using Xunit;

// The stand-in site is set as the process-wide proxy, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveEntranceDownloader.Tests {
    /// <summary>
    /// A stand-in site over a fresh content folder (a stable full release with its payload and one
    /// site file), set as the proxy for every request of the test.
    /// </summary>
    sealed class Site : IDisposable {
        internal const string Installer = "LiveEntrance-Setup-1.0.0.exe", Payload = "live-entrance-zh-subscriber-1.0.0-x64.nsis.7z", SiteFile = "guide.bin";
        /// <summary>
        /// A fresh GUID for each site keeps every test's files apart.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "le-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly StandInSite Server;
        internal readonly CancellationTokenSource Deadline = new CancellationTokenSource(120000);
        internal Site(string country = "TW") {
            Directory.CreateDirectory(Path.Combine(Root, "content", "stable"));
            Directory.CreateDirectory(Path.Combine(Root, "content", "site-files"));
            File.WriteAllBytes(Content(Installer), Bytes(3000000));
            File.WriteAllBytes(Content(Payload), Bytes(5000000));
            File.WriteAllBytes(Content(SiteFile), Bytes(2500000));
            string pfx = Path.Combine("stubs", "certs", "site.pfx");
            string top = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(top, pfx))) top = Path.GetDirectoryName(top.TrimEnd(Path.DirectorySeparatorChar));
            Server = new StandInSite(Path.Combine(Root, "content"), Path.Combine(top, pfx)) { Country = country };
            // Start is given 0, and the proxy URL uses the Port the server reports afterwards.
            Server.Start(0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
        }
        internal string Downloads { get { return Path.Combine(Root, "downloads"); } }
        /// <summary>
        /// The site file lives under site-files and every other name under stable.
        /// </summary>
        internal string Content(string name) { return Path.Combine(Root, "content", name == SiteFile ? "site-files" : "stable", name); }
        internal static byte[] Bytes(int count) { var bytes = new byte[count]; new Random().NextBytes(bytes); return bytes; }
        /// <summary>
        /// Single throws unless the manifest holds exactly one stable full release.
        /// </summary>
        internal Release Stable() { return ManifestClient.Fetch(Deadline.Token).releases.Single(r => r.channel == "stable" && r.packageKind == "full"); }
        internal RegionInfo Region() { return RegionClient.Fetch(Deadline.Token); }
        /// <summary>
        /// The proxy is cleared after the server stops, so the next test starts without it. An
        /// IOException from deleting the folder is ignored.
        /// </summary>
        public void Dispose() { Server.Dispose(); WebRequest.DefaultWebProxy = null; Deadline.Dispose(); try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
