/*
 * Feeds the manifest and region parsers small edits of valid input and expects an
 * InvalidDataException for each edit.
 */
using System.IO;
using Xunit;

namespace LiveEntranceDownloader.Tests {
    /// <summary>
    /// The rules that the start and the downloads rest on: what a manifest and a region reply may say.
    /// </summary>
    public class RulesTests {
        [Theory]
        [InlineData("https://download.site.example:18443/releases/", "https://download.site.example:18444/releases/", "版本清單含未允許的下載網址。")]
        [InlineData("\"schema\":3", "\"schema\":2", "資料包需要 schema 3 版本清單。")]
        [InlineData("\"installMode\":\"web-payload\"", "\"installMode\":\"single-file\"", "安裝模式與資料包不一致。")]
        [InlineData("\"size\":3000000", "\"size\":\"3000000\"", "檔案大小必須是整數。")]
        [InlineData("\"region\":\"CN\"", "\"region\":\"GLOBAL\"", "版本清單含未允許的下載網址。")]
        public void TheManifestRefusesWhatADownloadCouldNotTrust(string valid, string refused, string reason) {
            using (var site = new Site()) {
                Assert.Single(ManifestClient.Parse(site.Server.Manifest).releases);
                // Each row swaps one fragment of the served manifest for a refused one. The
                // unedited manifest must parse to exactly one release, and the edited one must
                // fail with exactly the given message.
                Assert.Equal(reason, Assert.Throws<InvalidDataException>(() => ManifestClient.Parse(site.Server.Manifest.Replace(valid, refused))).Message);
            }
        }

        [Theory]
        [InlineData("{\"schema\":1,\"country\":\"CN\",\"preferredMirror\":\"international\",\"source\":\"cloudflare\"}")]
        [InlineData("{\"schema\":1,\"country\":null,\"preferredMirror\":\"international\",\"source\":\"cloudflare\"}")]
        [InlineData("{\"schema\":1,\"country\":\"XX\",\"preferredMirror\":\"international\",\"source\":\"cloudflare\"}")]
        [InlineData("{\"schema\":1,\"country\":\"TW\",\"preferredMirror\":\"international\",\"source\":\"cloudflare\",\"ip\":\"192.0.2.1\"}")]
        public void ARegionReplyThatContradictsItselfIsRefused(string json) {
            // The first three replies differ only in country, and all keep the international
            // preference; the fourth adds an ip field. The parser must refuse each of them.
            Assert.Throws<InvalidDataException>(() => RegionClient.Parse(json));
        }
    }
}
