/*
 * Turns a release's mirror list into a plan for one route and runs the transfer. CreatePlan ranks
 * all mirrors for "auto", keeps those of one node, or keeps the first mirror of a named route, and
 * returns a release copy holding only those candidates. PackageDownloader plans the installer and,
 * when the manifest has one, the payload release. It downloads them in that order through
 * Downloader instances from its factory and republishes progress as one combined byte count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace LiveEntranceDownloader
{
    /// <summary>
    /// Output of CreatePlan: a release copy limited to the chosen mirrors, and the index passed to
    /// Downloader.Download, which is -1 for auto and 0 otherwise.
    /// </summary>
    public sealed class DownloadPlan
    {
        public Release Release { get; internal set; }
        public int MirrorIndex { get; internal set; }
    }
    public static class GeoRouting
    {
        /// <summary>
        /// Like the other Is* checks, this needs an absolute URL with an exact scheme, host and
        /// port; a null mirror or unparsable URL gives false, and the same host on another port
        /// does not match.
        /// </summary>
        public static bool IsShanghai(Mirror mirror)
        {
            Uri uri;
            return mirror != null && Uri.TryCreate(mirror.url, UriKind.Absolute, out uri) &&
                uri.Scheme == "http" && uri.Host == "203.0.113.10" && uri.Port == 18080;
        }
        public static bool IsProxy(Mirror mirror)
        {
            Uri uri;
            return mirror != null && Uri.TryCreate(mirror.url, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "203.0.113.20" && uri.Port == 443;
        }
        public static bool IsInternational(Mirror mirror)
        {
            Uri uri;
            return mirror != null && Uri.TryCreate(mirror.url, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "download.site.example" && uri.Port == 18443;
        }
        public static bool IsSdwan(Mirror mirror)
        {
            Uri uri;
            return mirror != null && Uri.TryCreate(mirror.url, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "share.example" && uri.Port == 443;
        }

        /// <summary>
        /// A mirror matching none of the first three counts as international even when
        /// IsInternational is false, so choosing "international" also picks up unrecognised URLs.
        /// </summary>
        private static string RouteId(Mirror mirror)
        {
            if (IsShanghai(mirror)) return "shanghai";
            if (IsProxy(mirror)) return "proxy";
            if (IsSdwan(mirror)) return "sdwan";
            return "international";
        }

        /// <summary>
        /// Sort key for auto mode; lower sorts first. With shanghai true, a Shanghai URL gets 0,
        /// international 1, SDWAN origin 2 and proxy 3. With shanghai false, international gets 0,
        /// SDWAN 1, Shanghai 2 and proxy 3, so a proxy always sorts last.
        /// </summary>
        private static int AutoOrder(Mirror mirror, bool shanghai)
        {
            if (!string.IsNullOrEmpty(mirror.nodeId))
            {
                // Node mirrors rank by the registry's kind, not by URL; kinds other than proxy or
                // sdwan fall through to the region rule.
                string kind = NodeRegistry.Kind(mirror);
                if (kind == "proxy") return 3;
                if (kind == "sdwan") return shanghai ? 2 : 1;
                // Any region but "CN", null included, ranks like an international URL, and "CN"
                // ranks like the Shanghai URL.
                return mirror.region != "CN" ? (shanghai ? 1 : 0) : (shanghai ? 0 : 2);
            }
            if (IsProxy(mirror)) return 3;
            if (IsShanghai(mirror)) return shanghai ? 0 : 2;
            if (IsSdwan(mirror)) return shanghai ? 2 : 1;
            return shanghai ? 1 : 0;
        }

        /// <summary>
        /// Returns null for a null release or when no mirror matches; an unrecognised or null
        /// choice throws ArgumentException before the release is validated.
        /// </summary>
        public static DownloadPlan CreatePlan(Release release, string choice, RegionInfo region)
        {
            if (release == null) return null;
            bool nodeChoice = choice != null && choice.StartsWith("node:", StringComparison.Ordinal);
            if (!nodeChoice && choice != "auto" && choice != "shanghai" && choice != "international" &&
                choice != "sdwan" && choice != "proxy")
                throw new ArgumentException("無效的線路選擇。", "choice");
            ManifestClient.ValidateRelease(release);

            IEnumerable<Mirror> chosen = release.mirrors.AsEnumerable();
            if (choice == "auto")
            {
                bool shanghai = region != null && region.PreferShanghai;
                // OrderBy is stable, so ties fall to priority and then to manifest order; two
                // international mirrors of priority 2 and 1 come out with priority 1 first.
                chosen = chosen.OrderBy(m => AutoOrder(m, shanghai)).ThenBy(m => m.priority);
            }
            else if (nodeChoice)
            {
                // Substring(5) drops the "node:" prefix, and every mirror of that node is kept.
                chosen = chosen.Where(m => m.nodeId == choice.Substring(5));
            }
            else
            {
                // Take(1) keeps only the first match, so a named route has no fallback mirror.
                chosen = chosen.Where(m => RouteId(m) == choice).Take(1);
            }
            // New Mirror copies leave the manifest's objects untouched; node mirrors keep their
            // own label, and URL-matched ones get a fixed route label.
            List<Mirror> candidates = chosen.Select(m => new Mirror
            {
                nodeId = m.nodeId, region = m.region,
                priority = m.priority,
                label = !string.IsNullOrEmpty(m.nodeId) ? m.label :
                    IsShanghai(m) ? "上海線路" : IsProxy(m) ? "SDWAN 代理線路" : IsSdwan(m) ? "SDWAN 原站" : "國際線路",
                url = m.url
            }).ToList();
            if (candidates.Count == 0) return null;
            return new DownloadPlan
            {
                MirrorIndex = choice == "auto" ? -1 : 0,
                Release = new Release
                {
                    channel = release.channel,
                    packageKind = release.packageKind,
                    version = release.version,
                    fileName = release.fileName,
                    size = release.size,
                    sha256 = release.sha256,
                    resourcePackId = release.resourcePackId,
                    installMode = release.installMode,
                    payload = ManifestClient.ClonePayload(release.payload),
                    mirrors = candidates,
                    IsPayloadArtifact = release.IsPayloadArtifact,
                    PayloadSha512 = release.PayloadSha512
                }
            };
        }

    }
    internal sealed class DownloadedPackage
    {
        internal string InstallerPath;
        internal string PayloadPath;
    }
    internal sealed class PackageDownloader
    {
        private readonly Func<Downloader> create;
        internal event Action<DownloadProgress> Progress;
        internal PackageDownloader() : this(delegate { return new Downloader(); }) { }
        internal PackageDownloader(Func<Downloader> factory) { create = factory; }
        /// <summary>
        /// True only when the installer and any payload release both yield a plan; an invalid
        /// choice still throws from CreatePlan.
        /// </summary>
        internal static bool CanDownload(Release release, string choice, RegionInfo region)
        {
            if (release == null || GeoRouting.CreatePlan(release, choice, region) == null) return false;
            Release payload = ManifestClient.PayloadRelease(release);
            return payload == null || GeoRouting.CreatePlan(payload, choice, region) != null;
        }
        internal DownloadedPackage Download(Release release, string directory, string choice, RegionInfo region,
            int parallelCount, bool allSources, CancellationToken token)
        {
            // All-sources mode always plans with auto ordering, which keeps every mirror.
            string effective = allSources ? "auto" : choice;
            DownloadPlan plan = GeoRouting.CreatePlan(release, effective, region);
            // A route that cannot retrieve both files is not usable.
            Release payload = ManifestClient.PayloadRelease(release);
            DownloadPlan payloadPlan = payload == null ? null : GeoRouting.CreatePlan(payload, effective, region);
            // && binds tighter than ||, so this fails when the installer has no plan, or when a
            // payload exists without a plan.
            if (plan == null || payload != null && payloadPlan == null)
                throw new InvalidDataException("所選線路未提供完整程式與素材，請改選自動或其他線路。");
            // Both files report against one total: the installer counts from 0 and the payload
            // from release.size.
            long total = ManifestClient.TotalDownloadSize(release);
            string installerPath = DownloadOne(plan, directory, parallelCount, allSources,
                token, 0, total, payload == null ? "" : "安裝程式（1/2） · ");
            token.ThrowIfCancellationRequested();
            string payloadPath = payloadPlan == null ? null : DownloadOne(payloadPlan,
                directory, parallelCount, allSources, token, release.size, total, "完整程式與素材（2/2） · ");
            token.ThrowIfCancellationRequested();
            return new DownloadedPackage { InstallerPath = installerPath, PayloadPath = payloadPath };
        }
        private string DownloadOne(DownloadPlan plan, string directory, int parallelCount, bool allSources,
            CancellationToken token, long completed, long total, string label)
        {
            Downloader downloader = create();
            // Received is clamped to 0..this file's size, then offset by completed; a 40 MB
            // installer plus a payload update of 5 MB reports 45 MB.
            Action<DownloadProgress> forward = delegate(DownloadProgress update)
            {
                // Reading the event into a local keeps a concurrent unsubscribe from nulling it
                // between the check and the call.
                Action<DownloadProgress> handler = Progress;
                if (handler != null) handler(new DownloadProgress
                {
                    stage = label + update.stage, mirror = update.mirror,
                    received = completed + Math.Max(0, Math.Min(plan.Release.size, update.received)),
                    total = total, bytesPerSecond = update.bytesPerSecond,
                    reconnecting = update.reconnecting, reconnectAttempt = update.reconnectAttempt,
                    retryInSeconds = update.retryInSeconds
                });
            };
            // The handler is removed in finally, whether the transfer returns or throws.
            downloader.Progress += forward;
            try
            {
                return allSources ? downloader.DownloadAllSources(plan.Release, directory, parallelCount, token) :
                    downloader.Download(plan.Release, directory, plan.MirrorIndex, token, parallelCount);
            }
            finally { downloader.Progress -= forward; }
        }
    }
    public sealed class SiteFileTask
    {
        private readonly string[] urls;
        public string Id { get; private set; }
        public string FileName { get; private set; }
        public long Bytes { get; private set; }
        public string Sha256 { get; private set; }
        internal SiteFileTask(string id, string fileName, long bytes, string sha256, string[] urls)
        {
            Id = id; FileName = fileName; Bytes = bytes; Sha256 = sha256;
            this.urls = (string[])urls.Clone();
        }
        internal bool Accepts(Uri uri)
        {
            // Exact ordinal match on OriginalString, so a URL that differs only in case or a
            // trailing slash is refused; a null uri is refused.
            return uri != null && urls.Contains(uri.OriginalString, StringComparer.Ordinal);
        }
        internal Release TransferDescription()
        {
            // Builds one mirror per URL, labelled with its host; a malformed URL makes new Uri
            // throw.
            return new Release
            {
                fileName = FileName, size = Bytes, sha256 = Sha256,
                mirrors = urls.Select(url => new Mirror { label = new Uri(url).Host, url = url }).ToList()
            };
        }
        public override string ToString() { return FileName; }
    }
}
