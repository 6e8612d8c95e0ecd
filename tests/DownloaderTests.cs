/*
 * Runs whole downloads through PackageDownloader against a Site and checks the results byte for
 * byte. Each test builds a fresh Site and sets its Server fields (throttling, failing hosts,
 * dropped connections, ignored ranges, altered content). It then calls Download and checks the
 * saved files and the DownloadProgress reports it collected. The pause tests cancel from inside a
 * Progress handler, through a token linked to the site deadline, then run a second download into
 * the same folder to see what was kept.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LiveEntranceDownloader.Tests {
    /// <summary>
    /// Each download goes through PackageDownloader as MainForm starts it.
    /// </summary>
    public class DownloaderTests {
        /// <summary>
        /// Each call gets a fresh downloader, so handlers from an earlier run never see later
        /// progress. When a bag is given, every Progress report is added to it, and the bag accepts
        /// adds from whichever thread raises the event.
        /// </summary>
        static DownloadedPackage Download(Site site, Release release, string route, bool allSources, CancellationToken token, ConcurrentBag<DownloadProgress> seen = null) {
            var downloader = new PackageDownloader();
            if (seen != null) downloader.Progress += seen.Add;
            return downloader.Download(release, site.Downloads, route, site.Region(), 4, allSources, token);
        }
        static void AssertSame(Site site, DownloadedPackage package) {
            // Whole contents are compared, not just sizes, so any differing byte fails the test.
            Assert.Equal(File.ReadAllBytes(site.Content(Site.Installer)), File.ReadAllBytes(package.InstallerPath));
            Assert.Equal(File.ReadAllBytes(site.Content(Site.Payload)), File.ReadAllBytes(package.PayloadPath));
            // Chunks, partial files and their records are gone once the files are verified.
            Assert.Equal(new[] { package.InstallerPath, package.PayloadPath }, Directory.GetFileSystemEntries(site.Downloads).OrderBy(p => p));
        }

        [Fact]
        public void TheInstallerAndItsPayloadDownloadAndVerify() {
            using (var site = new Site()) {
                var seen = new ConcurrentBag<DownloadProgress>();
                // The release comes from the manifest the site serves; the route is auto with a
                // single source.
                DownloadedPackage package = Download(site, site.Stable(), "auto", false, site.Deadline.Token, seen);
                Assert.Equal(Path.Combine(site.Downloads, Site.Installer), package.InstallerPath);
                AssertSame(site, package);
                // 8000000 is the 3000000-byte installer plus the 5000000-byte payload, so this
                // report shows the second of two stages finished with both files counted in its
                // totals.
                Assert.Contains(seen, p => p.stage.StartsWith("完整程式與素材（2/2） · ") && p.received == 8000000 && p.total == 8000000);
            }
        }

        [Fact]
        public void AllSourcesShareTheChunksAndDropASourceThatFails() {
            using (var site = new Site()) {
                // The share host fails every request, yet the download must still complete from
                // the other sources.
                site.Server.FailingHosts.Add("share.example");
                var seen = new ConcurrentBag<DownloadProgress>();
                AssertSame(site, Download(site, site.Stable(), "shanghai", true, site.Deadline.Token, seen));
                // Each of the three labels must appear in at least one report, so every source
                // took part and not only the first.
                foreach (string label in new[] { "上海線路", "國際線路", "SDWAN 代理" }) Assert.Contains(seen, p => p.mirror == label);
            }
        }

        [Fact]
        public void APauseKeepsWhatWasSavedAndTheResumeFetchesOnlyTheRest() {
            using (var site = new Site()) {
                Release release = site.Stable();
                // At 300000 bytes per second, 8000000 bytes take about 27 s, so the 1500000-byte
                // mark is reached while the transfer is still running.
                site.Server.BytesPerSecond = 300000;
                using (var pause = CancellationTokenSource.CreateLinkedTokenSource(site.Deadline.Token)) {
                    var downloader = new PackageDownloader();
                    // Cancelling from the handler stops the download once more than 1500000 bytes
                    // are reported as received.
                    downloader.Progress += p => { if (p.received > 1500000) pause.Cancel(); };
                    Assert.ThrowsAny<OperationCanceledException>(() => downloader.Download(release, site.Downloads, "auto", site.Region(), 4, false, pause.Token));
                }
                // The served-byte counter is read and reset in one atomic step, so the resume run
                // is measured from zero.
                long before = Interlocked.Exchange(ref site.Server.BytesServed, 0);
                Assert.True(before >= 1500000);
                site.Server.BytesPerSecond = 0;
                AssertSame(site, Download(site, release, "auto", false, site.Deadline.Token));
                // With 8000000 bytes in all and at least 1500000 kept, the resume may fetch at
                // most 8000000 − 1500000 + 4 × 65536 = 6762144 bytes; the 4 matches the value
                // passed to Download.
                Assert.True(site.Server.BytesServed <= 8000000 - 1500000 + 4 * 65536, "fetched again: " + site.Server.BytesServed);
            }
        }

        [Fact]
        public void ADroppedConnectionReconnectsAndCompletes() {
            using (var site = new Site()) {
                site.Server.DropsLeft = 1;
                var seen = new ConcurrentBag<DownloadProgress>();
                AssertSame(site, Download(site, site.Stable(), "auto", false, site.Deadline.Token, seen));
                // The dropped connection must show up as a first reconnect attempt, reported with
                // no wait before retrying.
                Assert.Contains(seen, p => p.reconnecting && p.reconnectAttempt == 1 && p.retryInSeconds == 0);
            }
        }

        [Fact]
        public void AutoPassesANodeThatAnswers503AndAFixedRouteFailsWithItsReason() {
            using (var site = new Site("CN")) {
                site.Server.FailingHosts.Add("203.0.113.10");
                var seen = new ConcurrentBag<DownloadProgress>();
                // Auto must finish despite the failing node, and a report naming the international
                // label shows it moved on to another mirror.
                AssertSame(site, Download(site, site.Stable(), "auto", false, site.Deadline.Token, seen));
                Assert.Contains(seen, p => p.mirror == "國際線路");
                // The finished files are removed so the fixed-route run cannot be satisfied from
                // disk.
                Directory.Delete(site.Downloads, true);
                // A fixed route has nowhere else to go, so the failure returns as an IOException
                // whose message carries the route label and the 503 reply.
                var error = Assert.Throws<IOException>(() => Download(site, site.Stable(), "shanghai", false, site.Deadline.Token));
                Assert.Contains("上海線路：下載主機回覆 HTTP 503。", error.Message);
            }
        }

        [Fact]
        public void AServerWithoutRangeIsReadAsOneStream() {
            using (var site = new Site()) {
                site.Server.IgnoreRange = true;
                var seen = new ConcurrentBag<DownloadProgress>();
                AssertSame(site, Download(site, site.Stable(), "auto", false, site.Deadline.Token, seen));
                // The server ignores Range, and the stage text must show the downloader fell back
                // to reading each file as one stream.
                Assert.Contains(seen, p => p.stage.EndsWith("單線下載中"));
            }
        }

        [Fact]
        public void PartsOfAChangedFileAreDroppedAndFetchedAgain() {
            using (var site = new Site()) {
                Release release = site.Stable();
                // The release is read first, so its size and hash describe the published bytes.
                byte[] published = File.ReadAllBytes(site.Content(Site.Installer));
                // The served installer then gets random bytes of the same length, so only its
                // content differs.
                File.WriteAllBytes(site.Content(Site.Installer), Site.Bytes(published.Length));
                site.Server.BytesPerSecond = 300000;
                using (var pause = CancellationTokenSource.CreateLinkedTokenSource(site.Deadline.Token)) {
                    var downloader = new PackageDownloader();
                    // The first run pauses after more than 1000000 bytes, leaving saved parts
                    // taken from the replaced content.
                    downloader.Progress += p => { if (p.received > 1000000) pause.Cancel(); };
                    Assert.ThrowsAny<OperationCanceledException>(() => downloader.Download(release, site.Downloads, "auto", site.Region(), 4, false, pause.Token));
                }
                // Once the published bytes are back, the second run must drop the parts that no
                // longer match and fetch them again, or AssertSame fails.
                File.WriteAllBytes(site.Content(Site.Installer), published);
                site.Server.BytesPerSecond = 0;
                AssertSame(site, Download(site, release, "auto", false, site.Deadline.Token));
            }
        }

        [Fact]
        public void AFileThatDoesNotMatchTheManifestIsDeletedAndRefused() {
            using (var site = new Site()) {
                Release release = site.Stable();
                // The payload keeps its 5000000-byte size but gets new content, so only the hash
                // can tell it apart from the manifest.
                File.WriteAllBytes(site.Content(Site.Payload), Site.Bytes(5000000));
                Assert.Throws<InvalidDataException>(() => Download(site, release, "auto", false, site.Deadline.Token));
                // Afterwards the folder holds only the installer: the verified first file stays
                // and the refused payload is deleted.
                Assert.Equal(new[] { Path.Combine(site.Downloads, Site.Installer) }, Directory.GetFileSystemEntries(site.Downloads));
            }
        }
    }
}
