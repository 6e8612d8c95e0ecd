/*
 * Checks what the program reads at start: the release and region through the site, the fallback
 * when a manifest host stalls, and the format of the diagnostic log's lines.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LiveEntranceDownloader.Tests {
    public class StartTests {
        [Fact]
        public void TheWindowsFirstReadGetsTheReleasesAndTheRegionThroughTheSite() {
            using (var site = new Site("CN")) {
                Release stable = site.Stable();
                Assert.Equal("1.0.0", stable.version);
                Assert.Equal("web-payload", stable.installMode);
                // 8000000 is the 3000000-byte installer plus the 5000000-byte payload.
                Assert.Equal(8000000, ManifestClient.TotalDownloadSize(stable));
                RegionInfo region = site.Region();
                // A CN reply must lead to the Shanghai preference; once the server sends no
                // country, the region is marked unknown.
                Assert.True(region.PreferShanghai);
                site.Server.Country = null;
                Assert.False(site.Region().Known);
            }
        }

        [Fact]
        public void AManifestReplyThatStallsPastTheReadTimeoutGivesWayToTheBackup() {
            using (var site = new Site()) {
                // The site host stalls its replies, so the manifest must come from the backup
                // source.
                site.Server.StallingHosts.Add("site.example");
                // The international node's deadline of 9 s outlasts the 5 s read timeout.
                Manifest manifest = ManifestClient.Fetch(site.Deadline.Token, (uri, token) => HttpTransport.Open(uri, 0, null, token, true), 9000);
                Assert.Equal("1.0.0", manifest.releases.First().version);
            }
        }

        [Fact]
        public void TheLogAppendsOneLinePerEventAndDescribesInnerErrors() {
            string described = DownloadDiagnosticLog.Describe(new IOException("外層", new InvalidDataException("內層")));
            Assert.Equal("IOException: 外層 <- InvalidDataException: 內層", described);
            // A fresh GUID marks this write, so the last log line can be matched to it.
            string marker = Guid.NewGuid().ToString("N");
            DownloadDiagnosticLog.Write("tests", marker + "\r\n" + described);
            string last = File.ReadAllLines(DownloadDiagnosticLog.FilePath).Last();
            // The CR and LF in the message come out as the two spaces between marker and
            // description, which keeps the event on one line.
            Assert.EndsWith(" tests " + marker + "  " + described, last);
        }
    }
}
