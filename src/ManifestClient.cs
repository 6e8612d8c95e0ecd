/*
 * Fetches a JSON release manifest from a fixed list of endpoints and checks every installer,
 * payload archive and mirror it describes before anyone downloads from it. Fetch tries the
 * endpoints in order and returns the first one that succeeds. Each attempt runs FetchWithDeadline,
 * which runs on a background task, is bounded by a timer and is guarded by a per-slot flag in
 * activeEndpoints. Parse deserializes the text and, for schema 3, checks the raw JSON types. It
 * then runs ValidateRelease on each release, which judges mirror URLs by NodeRegistry when mirrors
 * carry node ids and by IsAllowedInitial otherwise. A payload is checked by turning it into a
 * synthetic Release marked IsPayloadArtifact and validating that Release the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LiveEntranceDownloader {
    /// <summary>
    /// Root of the deserialized manifest: Parse accepts schema 1 to 3 with at most four releases,
    /// while FetchEndpoint returns only schema 3.
    /// </summary>
    public sealed class Manifest {
        public int schema { get; set; }
        public string generatedAt { get; set; }
        public List<Release> releases { get; set; }
    }
    public sealed class Release {
        /// <summary>
        /// Internal, so JSON deserialization does not fill it; in this code only MakePayloadRelease
        /// sets it, which switches ValidateRelease to the payload file-name and hash rules.
        /// </summary>
        internal bool IsPayloadArtifact;
        /// <summary>
        /// Carries the payload's base64 SHA-512 into the synthetic release so ValidateRelease can
        /// check it with ValidSha512.
        /// </summary>
        internal string PayloadSha512;
        public string channel { get; set; }
        public string packageKind { get; set; }
        public string version { get; set; }
        public string fileName { get; set; }
        /// <summary>
        /// ValidateRelease requires this to be above zero and no larger than 64 GiB.
        /// </summary>
        public long size { get; set; }
        public string sha256 { get; set; }
        public string resourcePackId { get; set; }
        /// <summary>
        /// Null or "single-file" means a plain installer with no payload, and "web-payload"
        /// requires a full package with a payload; schema 3 also requires the field to be present.
        /// </summary>
        public string installMode { get; set; }
        public Payload payload { get; set; }
        public List<Mirror> mirrors { get; set; }
    }
    public sealed class Payload {
        public string fileName { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// Valid only as the 88-character base64 form of exactly 64 bytes.
        /// </summary>
        public string sha512 { get; set; }
        public List<Mirror> mirrors { get; set; }
    }
    public sealed class Mirror {
        public string nodeId { get; set; }
        public string region { get; set; }
        /// <summary>
        /// Node mirrors need a value from 0 to 1000, and mirrors without nodes must leave it at 0.
        /// </summary>
        public int priority { get; set; }
        public string label { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Shows the label, which ValidateRelease requires to be non-blank and at most 60
        /// characters.
        /// </summary>
        public override string ToString() { return label; }
    }
    /// <summary>
    /// Fixed table of known download nodes; a node mirror is accepted only when its id, region and
    /// URL shape all match one entry.
    /// </summary>
    internal static class NodeRegistry {
        private sealed class Node {
            internal Node(string id, string region, string kind, string prefix) { Id = id; Region = region; Kind = kind; Prefix = prefix; }
            internal readonly string Id, Region, Kind, Prefix;
        }
        private static readonly Dictionary<string, Node> Nodes = CreateNodes();
        private static Dictionary<string, Node> CreateNodes() {
            var result = new Dictionary<string, Node>(StringComparer.Ordinal);
            // Dictionary.Add throws on a repeated id, so the table cannot hold two nodes with the
            // same id.
            Action<Node> add = delegate(Node node) { result.Add(node.Id, node); };
            add(new Node("shanghai", "CN", "direct", "http://203.0.113.10:18080/releases/"));
            add(new Node("international", "GLOBAL", "direct", "https://download.site.example:18443/releases/"));
            add(new Node("sdwan", "GLOBAL", "sdwan", "https://share.example/d/"));
            add(new Node("proxy", "GLOBAL", "proxy", "https://203.0.113.20/https://share.example/d/"));
            return result;
        }
        /// <summary>
        /// True as soon as any mirror has a node id; ValidateRelease then applies node rules to
        /// every mirror, so a mirror without an id in the same list is rejected by IsAllowed.
        /// </summary>
        internal static bool HasNodes(Release release) {
            return release != null && release.mirrors != null && release.mirrors.Any(delegate(Mirror m) { return m != null && !String.IsNullOrEmpty(m.nodeId); });
        }
        internal static bool IsAllowed(Mirror mirror, string fileName) {
            Node node;
            // Rejects unknown ids, a region that differs from the node's region, and priorities
            // outside 0 to 1000.
            if (String.IsNullOrEmpty(mirror.nodeId) || !Nodes.TryGetValue(mirror.nodeId, out node) || mirror.region != node.Region || mirror.priority < 0 || mirror.priority > 1000) return false;
            // Direct nodes need an exact URL of the node prefix followed by the file name, with
            // nothing extra.
            if (node.Kind == "direct") return mirror.url == node.Prefix + fileName;
            // Other kinds need the prefix, then a token of 1 to 128 letters, digits, underscores
            // or hyphens, a slash, and the file name; for example prefix + "ab_1/" + fileName
            // passes, but the same URL with a query appended fails the \z anchor.
            return Regex.IsMatch(mirror.url ?? "", "\\A" + Regex.Escape(node.Prefix) + "[A-Za-z0-9_-]{1,128}/" + Regex.Escape(fileName) + "\\z");
        }
        /// <summary>
        /// The indexer throws for an unknown id, so call this only for a mirror that has already
        /// passed IsAllowed.
        /// </summary>
        internal static string Kind(Mirror mirror) { return Nodes[mirror.nodeId].Kind; }
        /// <summary>
        /// True when the host matches the host of any direct node whose prefix is HTTPS; the
        /// plain-HTTP direct node never counts.
        /// </summary>
        internal static bool IsDedicatedHost(Uri uri) { return Nodes.Values.Any(delegate(Node node) { return node.Kind == "direct" && node.Prefix.StartsWith("https:", StringComparison.Ordinal) && new Uri(node.Prefix).Host == uri.Host; }); }
    }
    internal sealed class PartialInfo {
        public string identity { get; set; }
        public string url { get; set; }
        public string etag { get; set; }
    }
    public sealed class DownloadProgress {
        public string stage;
        public string mirror;
        public long received;
        public long total;
        public double bytesPerSecond;
        public bool reconnecting;
        public int reconnectAttempt;
        public int retryInSeconds;
    }
    public static class ManifestClient {
        public const string ManifestUrl = "https://site.example/downloads/downloader-manifest-v5.json";
        public const string BackupManifestUrl = "https://live-entrance-site.mirror.example/downloads/downloader-manifest-v5.json";
        public const string InternationalManifestUrl = "https://download.site.example:18443/downloader/downloader-manifest-v5.json";
        /// <summary>
        /// One flag per attempt index, set to 1 while that slot's fetch task is still running, so a
        /// slot whose earlier task outlived its deadline is skipped instead of being started a
        /// second time.
        /// </summary>
        private static readonly int[] activeEndpoints = new int[4];
        /// <summary>
        /// When exactly this value is passed, Fetch widens the deadline to 9000 ms for attempt 2
        /// and 11000 ms for attempt 3.
        /// </summary>
        internal const int EndpointDeadlineMilliseconds = 4000;
        public static Manifest Fetch(CancellationToken token) {
            // Assigns rather than adds, so TLS 1.2 becomes the only protocol for
            // ServicePointManager connections across the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            return Fetch(token, delegate(Uri uri, CancellationToken cancellation) {
                return HttpTransport.Open(uri, 0, null, cancellation, true);
            }, delegate(Uri uri, CancellationToken cancellation) {
                return HttpTransport.OpenDirectInternationalManifest(uri, cancellation);
            }, ManifestClient.EndpointDeadlineMilliseconds);
        }
        internal static bool IsManifestEndpoint(Uri uri) { return uri != null && (uri.OriginalString == ManifestClient.ManifestUrl || uri.OriginalString == ManifestClient.BackupManifestUrl || uri.OriginalString == ManifestClient.InternationalManifestUrl); }
        internal static Manifest Fetch(CancellationToken token, Func<Uri, CancellationToken, DownloadResponse> transport) {
            return Fetch(token, transport, ManifestClient.EndpointDeadlineMilliseconds);
        }
        internal static Manifest Fetch(CancellationToken token, Func<Uri, CancellationToken, DownloadResponse> transport, int endpointDeadlineMilliseconds) {
            return Fetch(token, transport, null, endpointDeadlineMilliseconds);
        }
        /// <summary>
        /// With a null directTransport only three attempts are made, so attempt 3 and its null
        /// transport are never reached.
        /// </summary>
        internal static Manifest Fetch(CancellationToken token, Func<Uri, CancellationToken, DownloadResponse> transport, Func<Uri, CancellationToken, DownloadResponse> directTransport, int endpointDeadlineMilliseconds) {
            if (endpointDeadlineMilliseconds <= 0) throw new ArgumentOutOfRangeException("endpointDeadlineMilliseconds");
            token.ThrowIfCancellationRequested();
            // With a direct transport, the international URL is tried twice; the second try goes
            // through directTransport.
            string[] urls = directTransport == null ? new[] {
                ManifestClient.ManifestUrl, ManifestClient.BackupManifestUrl, ManifestClient.InternationalManifestUrl
            } : new[] {
                ManifestClient.ManifestUrl, ManifestClient.BackupManifestUrl, ManifestClient.InternationalManifestUrl, ManifestClient.InternationalManifestUrl
            };
            // Labels for the diagnostics, indexed in parallel with urls.
            string[] endpoints = new[] { "官網", "官方備援", "國際節點", "國際節點直連" };
            List<Exception> errors = new List<Exception>();
            List<string> diagnostics = new List<string>();
            for (int attemptIndex = 0; attemptIndex < urls.Length; attemptIndex++) {
                token.ThrowIfCancellationRequested();
                try {
                    // With the default 4000 ms, attempts 0 and 1 get 4000, attempt 2 gets 9000 and
                    // attempt 3 gets 11000; any other value, such as 500, applies unchanged to
                    // every attempt.
                    int deadline = endpointDeadlineMilliseconds == ManifestClient.EndpointDeadlineMilliseconds ? (attemptIndex == 3 ? 11000 : attemptIndex == 2 ? 9000 : endpointDeadlineMilliseconds) : endpointDeadlineMilliseconds;
                    Func<Uri, CancellationToken, DownloadResponse> selectedTransport = attemptIndex == 3 ? directTransport : transport;
                    return ManifestClient.FetchWithDeadline(attemptIndex, new Uri(urls[attemptIndex]), token, selectedTransport, deadline);
                } catch (OperationCanceledException) {
                    throw;
                } catch (InvalidDataException error) {
                    // If the caller cancelled while this endpoint was failing, cancellation is
                    // reported instead of the endpoint error.
                    token.ThrowIfCancellationRequested();
                    errors.Add(error); diagnostics.Add(endpoints[attemptIndex] + "：" + Diagnostic(error)); continue;
                } catch (IOException error) {
                    token.ThrowIfCancellationRequested();
                    errors.Add(error); diagnostics.Add(endpoints[attemptIndex] + "：" + Diagnostic(error)); continue;
                }
            }
            // Reached only after every endpoint failed; the message joins the per-endpoint
            // diagnostics, and the inner AggregateException keeps each original error.
            throw new IOException("所有版本清單來源都無法取得：" + String.Join("；", diagnostics.ToArray()), new AggregateException(errors));
        }
        private static Manifest FetchWithDeadline(int index, Uri uri, CancellationToken token, Func<Uri, CancellationToken, DownloadResponse> transport, int milliseconds) {
            Task<Manifest> task;
            // Claims the slot only if it is 0; a task left running from an earlier timeout, even
            // one from a previous Fetch call, makes this attempt throw IOException, which the loop
            // records before it moves on.
            if (Interlocked.CompareExchange(ref ManifestClient.activeEndpoints[index], 1, 0) != 0)
                throw new IOException("上一個連線仍在結束，已略過此來源；若一直不恢復，請關閉後重新開啟下載器。");
            // The linked source fires on caller cancellation or after the deadline and is handed
            // to the transport, so timed-out work is asked to stop.
            CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(milliseconds);
            try {
                task = Task.Run(delegate {
                    try { 
                        return FetchEndpoint(uri, deadline.Token, transport);
                    } finally { 
                        deadline.Dispose();
                        Interlocked.Exchange(ref ManifestClient.activeEndpoints[index], 0);
                    }
                });
            } catch {
                deadline.Dispose();
                Interlocked.Exchange(ref ManifestClient.activeEndpoints[index], 0);
                throw;
            }
            // Reads the exception of a faulted task that nobody waits on any more, so it is
            // observed and not left unobserved.
            task.ContinueWith(delegate(Task<Manifest> t) { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            // Returns -1 on timeout, and throws OperationCanceledException if the caller's token
            // is cancelled while waiting.
            int completed = Task.WaitAny(new Task[] { task }, milliseconds, token);
            if (completed < 0) throw new IOException("讀取逾時。");
            token.ThrowIfCancellationRequested();
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // IOException and InvalidDataException reach Fetch's catch blocks; a deadline
            // cancellation becomes a timeout IOException unless the caller cancelled.
            try { return task.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new IOException("讀取逾時。"); }
        }
        /// <summary>
        /// Uses the message of an InvalidDataException itself and, for other errors, the innermost
        /// exception's message; line breaks become spaces and the text is cut to 300 characters.
        /// </summary>
        private static string Diagnostic(Exception error) { string value = (error is InvalidDataException ? error.Message : error.GetBaseException().Message).Replace('\r', ' ').Replace('\n', ' '); return value.Length <= 300 ? value : value.Substring(0, 300); }
        /// <summary>
        /// A non-200 status is an IOException, and schema 3 is required here even though Parse also
        /// accepts 1 and 2.
        /// </summary>
        private static Manifest FetchEndpoint(Uri uri, CancellationToken token, Func<Uri, CancellationToken, DownloadResponse> transport) {
            using (DownloadResponse response = transport(uri, token)) {
                if (response.Status != 200) throw new IOException("版本清單暫時無法取得（HTTP " + response.Status + "）。");
                Manifest manifest = Parse(ReadText(response.Body, token, "版本清單過大。"));
                if (manifest.schema != 3) throw new InvalidDataException("安裝檔與資料包版本清單需要 schema 3。");
                return manifest;
            }
        }
        /// <summary>
        /// A reply body as UTF-8, at most 512 KiB; also reads the site's file list.
        /// </summary>
        internal static string ReadText(Stream body, CancellationToken token, string tooLarge) {
            // Each chunk is checked before it is written, so a body of exactly 524288 bytes
            // passes; one more byte makes memory.Length + count equal 524289 and throws the
            // caller's tooLarge message.
            using (MemoryStream memory = new MemoryStream()) {
                byte[] buffer = new byte[8192]; int count;
                // A body read that times out or is aborted throws WebException, which is no
                // IOException: it becomes one (or the cancellation that aborted it), so the caller
                // passes to its next source.
                try {
                    while ((count = body.Read(buffer, 0, buffer.Length)) > 0) {
                        // Checked between reads only, so a Read that is blocked is not interrupted
                        // by this line.
                        token.ThrowIfCancellationRequested();
                        if (memory.Length + count > 512 * 1024) throw new InvalidDataException(tooLarge);
                        memory.Write(buffer, 0, count);
                    }
                } catch (WebException error) { token.ThrowIfCancellationRequested(); throw new IOException("讀取中斷。", error); }
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }
        /// <summary>
        /// The length limit is counted in characters; schema, the release count and per-release
        /// rules follow, and channel/packageKind pairs must be unique, with stable or beta times
        /// full or lite giving four possible pairs.
        /// </summary>
        public static Manifest Parse(string json) {
            if (json == null || json.Length > 512 * 1024) throw new InvalidDataException("版本清單格式不正確。");
            // Any deserializer failure is wrapped as InvalidDataException, so Fetch treats it as a
            // failure of that endpoint.
            Manifest m; try { m = new JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 20 }.Deserialize<Manifest>(json); } catch (Exception error) { throw new InvalidDataException("版本清單格式不正確。", error); }
            if (m == null || (m.schema != 1 && m.schema != 2 && m.schema != 3) || m.releases == null || m.releases.Count > 4) throw new InvalidDataException("不支援的版本清單。");
            // Typed deserialization leaves absent members at their defaults and can convert values
            // between types, so schema 3 is also checked against the raw JSON types.
            if (m.schema == 3) ValidateSchema3Shape(json);
            HashSet<string> channels = new HashSet<string>(StringComparer.Ordinal);
            foreach (Release r in m.releases) {
                ValidateRelease(r);
                if (m.schema >= 2 && !NodeRegistry.HasNodes(r)) throw new InvalidDataException("多節點清單缺少節點識別。");
                if (m.schema < 3 && r.payload != null) throw new InvalidDataException("資料包需要 schema 3 版本清單。");
                if (m.schema == 3 && r.installMode == null) throw new InvalidDataException("版本清單缺少安裝模式。");
                // The key looks like "stable/full"; a second release with the same pair is
                // rejected.
                if (!channels.Add(r.channel + "/" + r.packageKind)) throw new InvalidDataException("版本清單含重複通道。");
            }
            return m;
        }
        public static void ValidateRelease(Release r) {
            // && binds tighter than ||, so this requires a non-null release whose channel is
            // stable or beta and whose kind is full or lite.
            if (r == null || r.channel != "stable" && r.channel != "beta" || r.packageKind != "full" && r.packageKind != "lite") throw new InvalidDataException("無效的發行通道。");
            // A version starts with a digit and is at most 64 characters of letters, digits, dots
            // and hyphens.
            if (String.IsNullOrEmpty(r.version) || !Regex.IsMatch(r.version, "\\A[0-9][A-Za-z0-9.\\-]{0,63}\\z")) throw new InvalidDataException("無效的版本號。");
            // For version 2.1.0 a lite release must be named LiveEntrance-Lite-Setup-2.1.0.exe and
            // a full one LiveEntrance-Setup-2.1.0.exe; payload artifacts use PayloadFileName.
            string expected = r.IsPayloadArtifact ? PayloadFileName(r.version) : "LiveEntrance-" + (r.packageKind == "lite" ? "Lite-" : "") + "Setup-" + r.version + ".exe";
            if (r.fileName != expected) throw new InvalidDataException("無效的安裝檔名稱。");
            if (r.size <= 0 || r.size > 64L * 1024 * 1024 * 1024 || r.sha256 == null || !Regex.IsMatch(r.sha256, "\\A[a-fA-F0-9]{64}\\z")) throw new InvalidDataException("安裝檔大小或 SHA256 不正確。");
            // Decides both the URL rules and the mirror limit: 32 with nodes, 5 without.
            bool nodeSchema = NodeRegistry.HasNodes(r);
            // The synthetic payload release must be full, web-payload and node-based, must have no
            // nested payload and must carry a valid SHA-512.
            if (r.IsPayloadArtifact) {
                if (r.packageKind != "full" || r.installMode != "web-payload" || r.payload != null || !nodeSchema || !ManifestClient.ValidSha512(r.PayloadSha512)) throw new InvalidDataException("無效的安裝資料包。");
            } else if (r.installMode == "web-payload") {
                if (r.packageKind != "full" || r.payload == null || !nodeSchema) throw new InvalidDataException("完整安裝資料包未提供。");
                // Recurses through a synthetic release built from the payload, so the payload is
                // held to the same size, hash, name and mirror rules.
                ValidatePayload(r);
            } else if (r.installMode != null && r.installMode != "single-file" || r.payload != null) {
                throw new InvalidDataException("安裝模式與資料包不一致。");
            }
            if (r.mirrors == null || r.mirrors.Count < 1 || r.mirrors.Count > (nodeSchema ? 32 : 5)) throw new InvalidDataException("未提供可用下載線路。");
            HashSet<string> nodeIds = new HashSet<string>(StringComparer.Ordinal), nodeUrls = new HashSet<string>(StringComparer.Ordinal);
            foreach (Mirror m in r.mirrors) {
                Uri u;
                // Each mirror needs a non-blank label of at most 60 characters and an absolute URL
                // that passes the node rules or the initial rules for this release's file name.
                if (m == null || String.IsNullOrWhiteSpace(m.label) || m.label.Length > 60 || !Uri.TryCreate(m.url, UriKind.Absolute, out u) || !(nodeSchema ? NodeRegistry.IsAllowed(m, r.fileName) : ManifestClient.IsAllowedInitial(u, r.fileName))) throw new InvalidDataException("版本清單含未允許的下載網址。");
                if (nodeSchema) {
                    // Repeated node ids or URLs are rejected; since ids must also be among the
                    // four registered nodes, a valid node list has at most four mirrors despite
                    // the 32 limit.
                    if (!nodeIds.Add(m.nodeId) || !nodeUrls.Add(m.url)) throw new InvalidDataException("版本清單含重複節點。");
                } else if (!String.IsNullOrEmpty(m.region) || m.priority != 0) throw new InvalidDataException("節點欄位不完整。");
            }
        }
        private static string PayloadFileName(string version) { return "live-entrance-zh-subscriber-" + version + "-x64.nsis.7z"; }
        /// <summary>
        /// 88 characters is the base64 length of 64 bytes; the round-trip comparison rejects any
        /// text that decodes to 64 bytes but is not their exact standard encoding.
        /// </summary>
        private static bool ValidSha512(string value) {
            if (value == null || value.Length != 88) return false;
            try { byte[] b = Convert.FromBase64String(value); return b.Length == 64 && Convert.ToBase64String(b) == value; } catch (FormatException) { return false; }
        }
        /// <summary>
        /// Copies channel, kind, version and resourcePackId from the parent and size, hashes and
        /// cloned mirrors from the payload, leaving payload null as the artifact rules require.
        /// </summary>
        private static Release MakePayloadRelease(Release original) {
            Payload p = original.payload;
            return new Release {
                channel = original.channel, packageKind = original.packageKind, version = original.version, installMode = "web-payload",
                fileName = p.fileName, size = p.size, sha256 = p.sha256, resourcePackId = original.resourcePackId, mirrors = CloneMirrors(p.mirrors),
                IsPayloadArtifact = true, PayloadSha512 = p.sha512
            };
        }
        private static void ValidatePayload(Release original) { ValidateRelease(MakePayloadRelease(original)); }
        /// <summary>
        /// Validates the parent first and returns null when it has no payload; a synthetic artifact
        /// is refused.
        /// </summary>
        public static Release PayloadRelease(Release original) {
            ValidateRelease(original);
            if (original.IsPayloadArtifact) throw new ArgumentException("需要原始發行版本。", "original");
            return original.payload == null ? null : MakePayloadRelease(original);
        }
        /// <summary>
        /// After validation each part is at most 64 GiB, so the checked sum cannot overflow; for
        /// example a 3 GiB installer and a 10 GiB payload give 13 GiB.
        /// </summary>
        public static long TotalDownloadSize(Release original) { ValidateRelease(original); return checked(original.size + (original.payload == null ? 0L : original.payload.size)); }
        /// <summary>
        /// Makes a new Mirror for each entry by copying its fields, and keeps null entries as null.
        /// </summary>
        internal static List<Mirror> CloneMirrors(List<Mirror> mirrors) { return mirrors == null ? null : mirrors.Select(delegate(Mirror m) { return m == null ? null : new Mirror { nodeId = m.nodeId, region = m.region, priority = m.priority, label = m.label, url = m.url }; }).ToList(); }
        internal static Payload ClonePayload(Payload p) { return p == null ? null : new Payload { fileName = p.fileName, size = p.size, sha256 = p.sha256, sha512 = p.sha512, mirrors = CloneMirrors(p.mirrors) }; }
        private static void ValidateSchema3Shape(string json) {
            // The untyped deserializer yields int for small integers and string for strings, which
            // the checks below rely on.
            Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 20 }.Deserialize<Dictionary<string, object>>(json);
            object schema; if (!root.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 3) throw new InvalidDataException("無效的清單版本。");
            // Parse has already required a non-null releases list, so the key is present here.
            System.Collections.IEnumerable releases = root["releases"] as System.Collections.IEnumerable; if (releases == null) throw new InvalidDataException("無效的發行清單。");
            foreach (object itemObj in releases) {
                Dictionary<string, object> item = itemObj as Dictionary<string, object>; object mode;
                if (item == null || !item.TryGetValue("installMode", out mode) || !(mode is string)) throw new InvalidDataException("版本清單缺少安裝模式。");
                ValidateArtifactShape(item, false);
                // An absent or null payload is allowed; any other non-object value is rejected.
                object payloadObj; if (item.TryGetValue("payload", out payloadObj) && payloadObj != null) { Dictionary<string, object> payload = payloadObj as Dictionary<string, object>; if (payload == null) throw new InvalidDataException("無效的資料包格式。"); ValidateArtifactShape(payload, true); }
            }
        }
        private static void ValidateArtifactShape(Dictionary<string, object> artifact, bool payload) {
            // Size must be a JSON integer, so values such as 2.5 or "5" are rejected.
            object size; if (!artifact.TryGetValue("size", out size) || !(size is int) && !(size is long)) throw new InvalidDataException("檔案大小必須是整數。");
            foreach (string key in payload ? new[] { "fileName", "sha256", "sha512" } : new[] { "fileName", "sha256" }) { object value; if (!artifact.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("檔案資訊格式不正確。"); }
            // Strings are enumerable, so one is excluded explicitly here.
            object mirrorsObj; if (!artifact.TryGetValue("mirrors", out mirrorsObj) || !(mirrorsObj is System.Collections.IEnumerable) || mirrorsObj is string) throw new InvalidDataException("下載節點格式不正確。");
            // Each mirror must be an object with string nodeId, region, label and url and an
            // integer priority.
            foreach (object mirrorObj in (System.Collections.IEnumerable)mirrorsObj) { Dictionary<string, object> mirror = mirrorObj as Dictionary<string, object>; if (mirror == null) throw new InvalidDataException("下載節點格式不正確。"); foreach (string key in new[] { "nodeId", "region", "label", "url" }) { object value; if (!mirror.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("下載節點格式不正確。"); } object priority; if (!mirror.TryGetValue("priority", out priority) || !(priority is int)) throw new InvalidDataException("下載節點優先序必須是整數。"); }
        }
        internal static bool IsAllowedInitial(Uri uri, string fileName) {
            // Uri returns empty strings when there is no user info, fragment or query, so any of
            // them present rejects the URL.
            if (!String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment) || !String.IsNullOrEmpty(uri.Query)) return false;
            // Plain HTTP is accepted only for the one fixed host on port 18080 with path
            // /releases/ followed by the file name.
            if (uri.Scheme == Uri.UriSchemeHttp) return uri.Host == "203.0.113.10" && uri.Port == 18080 && uri.AbsolutePath == "/releases/" + fileName;
            if (uri.Host == "203.0.113.20") return IsAllowedProxy(uri, fileName);
            if (uri.Host == "download.site.example") return IsAllowedInternational(uri, fileName);
            // For the two listed HTTPS hosts on port 443 only the unescaped last path segment is
            // compared, so any earlier path segments are accepted.
            if (uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && (uri.Host == "share.example" || uri.Host == "site.example")) return Uri.UnescapeDataString(uri.AbsolutePath.Split('/').Last()) == fileName;
            return false;
        }
        internal static bool IsAllowedInternational(Uri uri, string fileName) {
            // Exact string comparison, so the scheme, port and case must match the fixed prefix
            // character for character.
            return uri != null && uri.OriginalString == "https://download.site.example:18443/releases/" + fileName;
        }
        internal static bool IsAllowedProxy(Uri uri, string fileName) {
            // The regex runs on OriginalString and is anchored at both ends, so the whole URL must
            // be the fixed proxy prefix, one token of 1 to 128 characters, a slash, and the file
            // name.
            return uri != null && uri.Scheme == "https" && uri.Host == "203.0.113.20" && uri.Port == 443 &&
                Regex.IsMatch(uri.OriginalString, "\\Ahttps://203\\.0\\.113\\.20/https://share\\.example/d/[A-Za-z0-9_-]{1,128}/" + Regex.Escape(fileName) + "\\z");
        }
    }
    /// <summary>
    /// What a transport returns. Dispose closes the body, closes the HTTP response if one is set,
    /// and then disposes the cancellation registration.
    /// </summary>
    public sealed class DownloadResponse : IDisposable {
        public int Status; public long ContentLength = -1; public string ContentRange; public string ETag; public Stream Body;
        internal HttpWebResponse HttpResponse; internal CancellationTokenRegistration Registration;
        public void Dispose() { if (Body != null) Body.Dispose(); if (HttpResponse != null) HttpResponse.Close(); Registration.Dispose(); }
    }
}
