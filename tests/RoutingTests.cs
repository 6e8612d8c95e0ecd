/*
 * Checks two routing rules without a server: the direct request for the international manifest
 * gets no proxy, and a manual route finds its mirror by URL when the mirrors carry no node ids.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace LiveEntranceDownloader.Tests {
    public class RoutingTests {
        [Fact]
        public void TheDirectAttemptAcceptsTheManifestsOwnInternationalUrl() {
            var uri = new Uri(ManifestClient.InternationalManifestUrl);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            HttpTransport.ConfigureDirectInternationalManifest(request, uri);
            // A null Proxy sends the request straight to the host instead of through
            // WebRequest.DefaultWebProxy.
            Assert.Null(request.Proxy);
        }

        [Fact]
        public void ManualRoutesFindTheirMirrorsInAManifestWithoutNodeIds() {
            var release = new Release {
                channel = "stable", packageKind = "full", version = "1.0.0", fileName = "LiveEntrance-Setup-1.0.0.exe", size = 10, sha256 = new string('a', 64),
                mirrors = new List<Mirror> {
                    new Mirror { label = "官網", url = "https://download.site.example:18443/releases/LiveEntrance-Setup-1.0.0.exe" },
                    new Mirror { label = "分享", url = "https://share.example/d/abc/LiveEntrance-Setup-1.0.0.exe" }
                }
            };
            // The sdwan plan's first mirror must be the manifest's second mirror under a new
            // label, matched by URL.
            Mirror sdwan = GeoRouting.CreatePlan(release, "sdwan", null).Release.mirrors[0];
            Assert.Equal("SDWAN 原站", sdwan.label);
            Assert.Equal(release.mirrors[1].url, sdwan.url);
        }
    }
}
