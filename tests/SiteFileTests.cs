/*
 * Checks files from the site's file list: a listed file arrives intact, a redirect away from the
 * list's URLs is refused before any byte is served, and the list parser rejects entries a download
 * could not use.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LiveEntranceDownloader.Tests {
    public class SiteFileTests {
        [Fact]
        public void AFileFromTheSitesListDownloadsOnlyFromItsUrlsAndVerifies() {
            using (var site = new Site()) {
                // Single fails unless the site lists exactly one file.
                SiteFileTask task = SiteFileForm.FetchFileList(site.Deadline.Token).Single();
                Assert.Equal(Site.SiteFile, task.FileName);
                string path = new Downloader(task.Accepts).Download(task.TransferDescription(), site.Downloads, -1, site.Deadline.Token, 4);
                Assert.Equal(File.ReadAllBytes(site.Content(Site.SiteFile)), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void ARedirectToAUrlOutsideTheFilesListIsRefused() {
            using (var site = new Site()) {
                SiteFileTask task = SiteFileForm.FetchFileList(site.Deadline.Token).Single();
                // Both paths that can serve the file redirect to another share path that is not
                // named in the list.
                foreach (string path in new[] { "/downloads/files/", "/d/site/" }) site.Server.Redirects[path + Site.SiteFile] = "https://share.example/d/other/" + Site.SiteFile;
                var error = Assert.Throws<IOException>(() => new Downloader(task.Accepts).Download(task.TransferDescription(), site.Downloads, -1, site.Deadline.Token, 4));
                Assert.Contains("此網址不在所選檔案的下載來源中。", error.Message);
                // Zero bytes served shows the redirect was refused before any content was fetched.
                Assert.Equal(0, site.Server.BytesServed);
            }
        }

        /// <summary>
        /// A valid entry has a plain file name, size 10, a hash of 64 hex digits and one https URL.
        /// </summary>
        const string Entry = "{\"id\":\"guide\",\"fileName\":\"guide.pdf\",\"size\":10,\"sha256\":\"" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef" + "\",\"urls\":[\"https://site.example/downloads/files/guide.pdf\"]}";

        [Theory]
        [InlineData("\"schema\":1", "\"schema\":2")]
        [InlineData("\"guide.pdf\",\"size\"", "\"../guide.pdf\",\"size\"")]
        [InlineData("\"size\":10", "\"size\":0")]
        [InlineData("\"sha256\":\"0123", "\"sha256\":\"23")]
        [InlineData("\"urls\":[\"https:", "\"urls\":[\"http:")]
        public void TheListRefusesWhatADownloadCouldNotUseSafely(string valid, string refused) {
            string json = "{\"schema\":1,\"files\":[" + Entry + "]}";
            Assert.Equal("guide.pdf", SiteFileForm.ParseFileList(json).Single().FileName);
            // Each row breaks one field: schema 2, a name that climbs out with ../, size 0, a hash
            // cut from 64 to 62 digits by dropping its leading 01, or an http URL.
            Assert.Throws<InvalidDataException>(() => SiteFileForm.ParseFileList(json.Replace(valid, refused)));
        }
    }
}
