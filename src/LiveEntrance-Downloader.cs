/*
 * Fetches a release file over HTTP into a directory and moves it into place only after its size
 * and hashes match. HttpTransport opens each request with automatic redirects off, so every hop is
 * checked before it is followed. Downloader.Run first tries parallel fixed-size chunks (Segments),
 * falls back to one resumable stream (Single) when a server ignores Range, and restarts from
 * nothing when the entity changes. Worker threads share one Transfer: the source list, cursors and
 * validators are guarded by a lock on it, and byte counters by Interlocked. Progress is raised
 * from whichever thread is working.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LiveEntranceDownloader {
    /// <summary>
    /// Each call returns a DownloadResponse holding the HTTP response, its body stream and the
    /// cancellation registration; the caller disposes it.
    /// </summary>
    internal static class HttpTransport {
        /// <summary>
        /// HttpWebRequest applies Timeout to getting the response and ReadWriteTimeout to each body
        /// read.
        /// </summary>
        internal const int ConnectionTimeoutMilliseconds = 10000;
        internal const int ReadTimeoutMilliseconds = 5000;

        internal static void ValidateRedirect(Uri current, Uri next, bool manifest) {
            if (!manifest && NodeRegistry.IsDedicatedHost(current)) {
                throw new InvalidDataException("國際節點必須直接提供安裝檔，不能重新導向。");
            }
            if (current.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("已拒絕將 HTTPS 下載降級。");
            bool authorized = next.Scheme == Uri.UriSchemeHttps || (next.Scheme == Uri.UriSchemeHttp && next.Host == "203.0.113.10" && next.Port == 18080 && !manifest);
            if (!authorized || !string.IsNullOrEmpty(next.UserInfo)) throw new InvalidDataException("下載線路重新導向到未允許的網址。");
            if (manifest && (!ManifestClient.IsManifestEndpoint(next) || next.Host != current.Host))
                throw new InvalidDataException("版本清單重新導向到未允許的網址。");
        }

        /// <summary>
        /// An offset of 0 sends no Range header, so the whole entity is requested.
        /// </summary>
        internal static DownloadResponse Open(Uri initial, long offset, string etag, CancellationToken token, bool manifest) {
            return OpenCore(initial, offset, null, etag, token, manifest, false, null);
        }
        /// <summary>
        /// The range is inclusive at both ends, so first 0 and last 1048575 asks for exactly 1 MiB.
        /// </summary>
        internal static DownloadResponse OpenRange(Uri initial, long first, long last, string etag, CancellationToken token) {
            return OpenCore(initial, first, last, etag, token, false, false, null);
        }
        /// <summary>
        /// The exact string of the international manifest URL is required; an equivalent URI
        /// written differently is refused.
        /// </summary>
        internal static DownloadResponse OpenDirectInternationalManifest(Uri uri, CancellationToken token) {
            if (uri == null || uri.OriginalString != ManifestClient.InternationalManifestUrl) throw new InvalidDataException("直連僅允許國際節點版本清單。");
            return OpenCore(uri, 0, null, null, token, true, true, null);
        }
        /// <summary>
        /// Setting Proxy to null bypasses the system proxy. Both the given URI and the request's
        /// own URI are checked again before that happens.
        /// </summary>
        internal static void ConfigureDirectInternationalManifest(HttpWebRequest request, Uri uri) {
            if (request == null || uri == null || uri.OriginalString != ManifestClient.InternationalManifestUrl || request.RequestUri.OriginalString != ManifestClient.InternationalManifestUrl) throw new InvalidDataException("直連僅允許國際節點版本清單。");
            request.Proxy = null;
        }

        /// <summary>
        /// Attempts 0 to 5 allow six requests, so at most five redirects are followed. A sixth
        /// redirect falls out of the loop and throws.
        /// </summary>
        internal static DownloadResponse OpenCore(Uri initial, long offset, long? last, string etag, CancellationToken token, bool manifest, bool directInternationalManifest, Func<Uri,bool> approvedFileUrl = null) {
            if (manifest && !ManifestClient.IsManifestEndpoint(initial)) throw new InvalidDataException("版本清單網址不受信任。");
            Uri current = initial;
            for (int attempt = 0; attempt <= 5; attempt++) {
                token.ThrowIfCancellationRequested();
                // The approval callback sees every hop, the first URL included.
                if (approvedFileUrl != null && !approvedFileUrl(current)) throw new InvalidDataException("此網址不在所選檔案的下載來源中。");
                // ValidateRedirect only vets later hops, so the scheme and host rule is repeated
                // here for the starting URL.
                if (current.Scheme != Uri.UriSchemeHttps && !(current.Scheme == Uri.UriSchemeHttp && current.Host == "203.0.113.10" && current.Port == 18080 && !manifest)) throw new InvalidDataException("下載線路重新導向到未允許的網址。");
                if (!string.IsNullOrEmpty(current.UserInfo)) throw new InvalidDataException("下載網址不得包含登入資料。");
                var request = (HttpWebRequest)WebRequest.Create(current);
                if (directInternationalManifest) ConfigureDirectInternationalManifest(request, current);
                // Auto-redirect is off so that each Location is validated below before it is
                // requested.
                request.AllowAutoRedirect = false; request.Timeout = ConnectionTimeoutMilliseconds; request.ReadWriteTimeout = ReadTimeoutMilliseconds;
                request.UserAgent = "LiveEntranceDownloader/1.10"; request.AutomaticDecompression = DecompressionMethods.None;
                // The per-host connection limit is raised to at least 8, the cap on slots, so
                // parallel chunk workers on one host are not queued behind the default limit.
                request.ServicePoint.ConnectionLimit = Math.Max(8, request.ServicePoint.ConnectionLimit);
                // Identity encoding with no decompression keeps body lengths and Content-Range in
                // raw file bytes.
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                // AddRange(offset, last) sends "bytes=offset-last"; AddRange(offset) sends the
                // open-ended "bytes=offset-".
                if (last.HasValue) request.AddRange(offset, last.Value); else if (offset > 0) request.AddRange(offset);
                // With If-Range the server answers 206 only while the ETag still matches, and
                // otherwise sends 200 with the whole entity. FetchChunk and Single interpret that
                // 200.
                if ((last.HasValue || offset > 0) && !string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfRange] = etag;
                // Cancelling aborts the request. The registration travels in the DownloadResponse,
                // so cancelling also interrupts body reads, and it is disposed on every early exit
                // here.
                var registration = token.Register(request.Abort);
                // A WebException for an HTTP error status still carries the response, and that
                // status is returned for the caller to judge. Cancellation becomes
                // OperationCanceledException. No response at all becomes an IOException, which
                // Downloader.Open treats as a network failure.
                HttpWebResponse response; try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException ex) { if (token.IsCancellationRequested) { registration.Dispose(); throw new OperationCanceledException(token); } response = ex.Response as HttpWebResponse; if (response == null) { registration.Dispose(); throw new IOException("無法連線到下載主機。", ex); } }
                int status = (int)response.StatusCode;
                if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                    string location = response.Headers[HttpResponseHeader.Location]; response.Close(); registration.Dispose();
                    // A relative Location is resolved against the current URL before validation.
                    Uri next; if (string.IsNullOrEmpty(location) || !Uri.TryCreate(current, location, out next)) throw new InvalidDataException("下載線路重新導向格式不正確。");
                    ValidateRedirect(current, next, manifest); current = next; continue;
                }
                // Any status that is not a redirect is returned as is; checking the status is the
                // caller's job.
                return new DownloadResponse { Status = status, ContentLength = response.ContentLength, ContentRange = response.Headers[HttpResponseHeader.ContentRange], ETag = response.Headers[HttpResponseHeader.ETag], Body = response.GetResponseStream(), HttpResponse = response, Registration = registration };
            }
            throw new InvalidDataException("下載線路重新導向次數過多。");
        }
    }
    /// <summary>
    /// In Downloader.Retry a network exception is retried with backoff, while an endpoint or HTTP
    /// exception drops the mirror.
    /// </summary>
    internal sealed class DownloadNetworkException : IOException { internal DownloadNetworkException(string message, Exception inner) : base(message, inner) { } }
    internal sealed class DownloadEndpointException : IOException { internal DownloadEndpointException(string message, Exception inner) : base(message, inner) { } }
    internal sealed class DownloadHttpException : IOException { internal readonly int Status; internal DownloadHttpException(int status) : base("下載主機回覆 HTTP " + status + "。") { Status = status; } }

    /// <summary>
    /// Fetches one release file into a directory and returns its path once its size and hashes
    /// match. Chunks are kept in "fileName.parts" beside the target with a SegmentIndex and one
    /// SegmentCheckpoint per chunk, and a single stream in "fileName.partial" with a PartialInfo, so
    /// a pause, a closed window or a crash resumes from what was saved.
    /// </summary>
    internal sealed class Downloader {
        /// <summary>
        /// An index written with any other schema number is discarded and the chunks start over.
        /// </summary>
        private const int IndexSchema = 1;
        private readonly Func<Uri, bool> approvedFileUrl;
        /// <summary>
        /// Raised on worker threads during chunked downloads, so handlers must marshal to their own
        /// thread themselves.
        /// </summary>
        internal event Action<DownloadProgress> Progress;
        internal Downloader() : this(null) { }
        /// <summary>
        /// With approvedFileUrl every request, redirects included, is checked against it.
        /// </summary>
        internal Downloader(Func<Uri, bool> approvedFileUrl) { this.approvedFileUrl = approvedFileUrl; }

        /// <summary>
        /// Failures counts consecutive network failures on this source and returns to 0 after a
        /// success.
        /// </summary>
        private sealed class Source { internal Mirror Mirror; internal Uri Uri; internal int Failures; }
        /// <summary>
        /// Shared state of one run. A lock on the Transfer guards Alive, Reasons, Cursor, Current,
        /// Failures and Index.validators. Received counts bytes on disk, resumed ones included.
        /// Fetched counts only bytes read during this run, for the speed figure.
        /// </summary>
        private sealed class Transfer {
            internal Release Release; internal string Parts, Partial, Identity; internal bool Spread; internal CancellationToken Token;
            internal SegmentIndex Index; internal long[] Saved; internal long Received, Fetched; internal int Current, Cursor, Next;
            internal readonly List<Source> Alive = new List<Source>(); internal readonly List<string> Reasons = new List<string>();
            internal readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        }

        /// <summary>
        /// mirrorIndex -1 takes release.mirrors in the plan's order and passes to the next one when a
        /// mirror fails; any other index uses that mirror alone.
        /// </summary>
        internal string Download(Release release, string directory, int mirrorIndex, CancellationToken token, int connections) {
            // Connections below 1 become 1. With spread off, all workers use the same current
            // mirror.
            return Run(release, directory, mirrorIndex < 0 ? release.mirrors : new List<Mirror> { release.mirrors[mirrorIndex] }, Math.Max(1, connections), false, token);
        }
        /// <summary>
        /// Chunks go to the sources in turn. The slots match MainForm's route summary:
        /// max(connections, distinct URLs), capped at 8.
        /// </summary>
        internal string DownloadAllSources(Release release, string directory, int connections, CancellationToken token) {
            // Duplicate URLs count once. Connections 4 with 3 URLs gives 4 slots; connections 2
            // with 10 URLs gives min(8, 10) = 8.
            int sources = release.mirrors.Select(m => m.url).Distinct(StringComparer.Ordinal).Count();
            return Run(release, directory, release.mirrors, Math.Min(8, Math.Max(connections, sources)), true, token);
        }

        private string Run(Release release, string directory, List<Mirror> mirrors, int slots, bool spread, CancellationToken token) {
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, release.fileName);
            // Identity ties saved state to name, size and lowercase SHA256; any change invalidates
            // every checkpoint.
            var t = new Transfer { Release = release, Parts = target + ".parts", Partial = target + ".partial", Spread = spread, Token = token,
                Identity = release.fileName + "|" + release.size + "|" + release.sha256.ToLowerInvariant() };
            // A mirror whose url is already listed is skipped, so the first occurrence keeps its
            // place in order.
            foreach (Mirror m in mirrors) if (!t.Alive.Any(s => s.Mirror.url == m.url)) t.Alive.Add(new Source { Mirror = m, Uri = new Uri(m.url) });
            // A file that an earlier run already verified is not fetched again.
            if (File.Exists(target) && Matches(release, target, token)) { t.Received = release.size; Report(t, "檔案已下載並通過校驗", null, 0, 0); return target; }
            // An EntityChangedException from either path deletes all saved state and starts again
            // with Segments. A RangeUnsupportedException switches to Single within the same pass.
            for (;;) {
                try {
                    try { Segments(t, slots); } catch (RangeUnsupportedException error) { Report(t, error.Message, null, 0, 0); Single(t); }
                    break;
                } catch (EntityChangedException error) { Report(t, error.Message, null, 0, 0); Discard(t); }
            }
            Report(t, "正在核對檔案大小及 SHA256", null, 0, 0);
            // On a mismatch nothing is kept, so the next run downloads from zero.
            if (!Matches(release, t.Partial, token)) { Discard(t); throw new InvalidDataException("下載的檔案大小或雜湊與版本清單不符，已刪除暫存，請重新下載。"); }
            // File.Move fails when the destination exists, so an unverified old target is deleted
            // first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(t.Partial, target);
            // After the move only the chunk directory and the stream's info file remain to remove.
            Discard(t);
            Report(t, "下載完成，檔案校驗通過", null, 0, 0);
            return target;
        }

        private void Segments(Transfer t, int slots) {
            long size = t.Release.size;
            SegmentIndex index = ReadJson<SegmentIndex>(Path.Combine(t.Parts, "index.json"));
            // A missing, foreign or malformed index means the saved chunks cannot be trusted, so
            // everything is discarded.
            if (index == null || index.schema != IndexSchema || index.identity != t.Identity || index.chunkBytes <= 0 || index.validators == null) {
                Discard(t); Directory.CreateDirectory(t.Parts);
                // About 64 chunks a file, each between 1 MiB and 16 MiB. Kept in the index, so a
                // resume cuts the file the same way.
                index = new SegmentIndex { schema = IndexSchema, identity = t.Identity, chunkBytes = Math.Min(16L << 20, Math.Max(1L << 20, size / 64)), validators = new Dictionary<string, string>(StringComparer.Ordinal) };
                WriteJson(Path.Combine(t.Parts, "index.json"), index);
            }
            t.Index = index;
            // The count is ceiling division. A 100 MiB file gets size/64 = 1.5625 MiB chunks, so
            // 64 chunks; a 10 MiB file is raised to 1 MiB chunks, so 10; 10 MiB plus 1 byte gives
            // 11, the last holding 1 byte.
            int count = (int)((size + index.chunkBytes - 1) / index.chunkBytes);
            t.Saved = new long[count];
            for (int i = 0; i < count; i++) {
                // Bounds are inclusive, and the last chunk ends at size - 1.
                long first = i * index.chunkBytes, last = Math.Min(size, first + index.chunkBytes) - 1;
                SegmentCheckpoint saved = ReadJson<SegmentCheckpoint>(ChunkPath(t, i) + ".json");
                // A checkpoint counts only for this file and this cut, and only as far as its part holds.
                if (saved != null && saved.identity == t.Identity && saved.first == first && saved.last == last && saved.bytes >= 0 && saved.bytes <= last - first + 1 && File.Exists(ChunkPath(t, i)) && new FileInfo(ChunkPath(t, i)).Length >= saved.bytes) t.Saved[i] = saved.bytes;
            }
            // Received resumes from the checkpointed bytes. Next is the shared counter that hands
            // out chunk indexes.
            t.Received = t.Saved.Sum(); t.Next = 0;
            // The linked source lets one failing worker stop the others, while t.Token still tells
            // a user cancel apart.
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(t.Token)) {
                // Dedicated threads: the workers block on the network, and the pool must stay free
                // for the framework's own I/O callbacks.
                Task[] workers = Enumerable.Range(0, Math.Min(slots, count)).Select(_ => Task.Factory.StartNew(delegate {
                    // Increment minus one gives each chunk index to exactly one worker. A worker
                    // keeps taking indexes until they run out. A failure cancels the siblings and
                    // is rethrown so the task faults.
                    try { int i; while ((i = Interlocked.Increment(ref t.Next) - 1) < count) Retry(t, stop.Token, s => FetchChunk(t, i, s, stop.Token)); }
                    catch { stop.Cancel(); throw; }
                }, TaskCreationOptions.LongRunning)).ToArray();
                // Exceptions from WaitAll are dropped here and examined per task below.
                try { Task.WaitAll(workers); } catch (AggregateException) { }
                // A user cancel takes precedence over any worker failure.
                t.Token.ThrowIfCancellationRequested();
                // The first worker's own failure is reported; the others only stopped because of it.
                Exception failure = workers.Where(w => w.IsFaulted).Select(w => w.Exception.InnerException).FirstOrDefault(e => !(e is OperationCanceledException));
                if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            }
            // Stale single-stream info is removed so Single cannot later resume from the joined
            // file as if it were its own stream.
            if (File.Exists(t.Partial + ".json")) File.Delete(t.Partial + ".json");
            // Chunks are concatenated in index order into a freshly truncated partial file.
            using (var output = new FileStream(t.Partial, FileMode.Create, FileAccess.Write, FileShare.None))
                for (int i = 0; i < count; i++) using (var input = File.OpenRead(ChunkPath(t, i))) input.CopyTo(output);
        }

        private void FetchChunk(Transfer t, int i, Source source, CancellationToken token) {
            long size = t.Release.size, first = i * t.Index.chunkBytes, last = Math.Min(size, first + t.Index.chunkBytes) - 1;
            // A chunk already complete on disk is skipped.
            if (t.Saved[i] == last - first + 1) return;
            // The validator is read under the lock because Validate may add one from another
            // worker.
            string etag; lock (t) t.Index.validators.TryGetValue(source.Mirror.url, out etag);
            // Saved bytes of a chunk are resumed only under this URL's validator.
            if (etag == null && t.Saved[i] > 0) { Interlocked.Add(ref t.Received, -t.Saved[i]); t.Saved[i] = 0; }
            long have = t.Saved[i];
            // With 1 MiB chunks and 300000 bytes saved in chunk 2, first is 2097152 and the
            // request is bytes=2397152-3145727.
            using (DownloadResponse response = Open(source.Uri, first + have, last, etag, token)) {
                // 200 to a range request: the whole entity, either changed (If-Range failed) or from
                // a server that ignores Range.
                if (response.Status == 200) { if (etag != null && response.ETag != etag) throw new EntityChangedException(); throw new RangeUnsupportedException(); }
                // Any other status, an error page included, drops this mirror.
                if (response.Status != 206) throw new DownloadHttpException(response.Status);
                // For a 10485760-byte file that request must be answered with "bytes
                // 2397152-3145727/10485760" and a length of 748576.
                if (response.ContentRange != "bytes " + (first + have) + "-" + last + "/" + size || response.ContentLength != last - first - have + 1) throw new DownloadEndpointException("下載主機回覆的分段範圍不正確。", null);
                Validate(t, source, response.ETag);
                // The callback receives the byte count from the chunk's start. It records that
                // count in Saved and in the checkpoint.
                Receive(t, response, ChunkPath(t, i), have, last - first + 1 - have, source, "分段下載中", token, delegate(long bytes) {
                    t.Saved[i] = bytes;
                    WriteJson(ChunkPath(t, i) + ".json", new SegmentCheckpoint { identity = t.Identity, first = first, last = last, bytes = bytes });
                });
            }
        }

        /// <summary>
        /// The first ETag a URL gives is kept; another one later means the file changed under the
        /// saved chunks.
        /// </summary>
        private static void Validate(Transfer t, Source source, string etag) {
            // A reply without an ETag records nothing, so later chunks from that URL resume from
            // zero.
            if (string.IsNullOrEmpty(etag)) return;
            lock (t) {
                string saved;
                if (t.Index.validators.TryGetValue(source.Mirror.url, out saved)) { if (saved != etag) throw new EntityChangedException(); return; }
                t.Index.validators[source.Mirror.url] = etag;
                // The validator is written to disk so a later run can send it as If-Range.
                WriteJson(Path.Combine(t.Parts, "index.json"), t.Index);
            }
        }

        /// <summary>
        /// One stream for a server without Range. 206 continues the partial file; 200 carries the
        /// whole entity, so the partial file starts over.
        /// </summary>
        private void Single(Transfer t) {
            long size = t.Release.size;
            // The info file is read again on each attempt, so a retry resumes from what the
            // previous attempt saved.
            Retry(t, t.Token, delegate(Source source) {
                PartialInfo info = ReadJson<PartialInfo>(t.Partial + ".json");
                long have = File.Exists(t.Partial) ? new FileInfo(t.Partial).Length : 0;
                // Resuming requires info for this file and this mirror URL, a stored ETag, and a
                // partial file shorter than the size; otherwise the download starts from zero.
                if (info == null || info.identity != t.Identity || info.url != source.Mirror.url || string.IsNullOrEmpty(info.etag) || have >= size) have = 0;
                using (DownloadResponse response = Open(source.Uri, have, null, have > 0 ? info.etag : null, t.Token)) {
                    // 200 means the whole entity, so writing restarts at zero. A 206 without a
                    // Range request, or any other status, is an HTTP error.
                    if (response.Status == 200) have = 0;
                    else if (response.Status != 206 || have == 0) throw new DownloadHttpException(response.Status);
                    else if (response.ETag != info.etag) throw new EntityChangedException();
                    else if (response.ContentRange != "bytes " + have + "-" + (size - 1) + "/" + size) throw new DownloadEndpointException("下載主機回覆的續傳範圍不正確。", null);
                    // This length check applies to both the 200 and the 206 cases.
                    if (response.ContentLength != size - have) throw new DownloadEndpointException("下載主機回覆的檔案大小不正確。", null);
                    // Exchange replaces any earlier count, because a 200 may have thrown away
                    // resumed bytes.
                    Interlocked.Exchange(ref t.Received, have);
                    // The info is written before the body so an interrupted stream can resume. An
                    // empty ETag makes the next attempt restart.
                    WriteJson(t.Partial + ".json", new PartialInfo { identity = t.Identity, url = source.Mirror.url, etag = response.ETag });
                    // Nothing extra is saved, because the file's own length is the resume point.
                    Receive(t, response, t.Partial, have, size - have, source, "單線下載中", t.Token, delegate { });
                }
            });
        }

        /// <summary>
        /// Connection failures are retried at once, then after 1, 2, 4 … up to 30 seconds, without
        /// end: only the token stops them. In auto order a mirror that fails three times in a row
        /// passes to the next. An HTTP error, an unusable reply or a refused URL drops the mirror.
        /// </summary>
        private void Retry(Transfer t, CancellationToken token, Action<Source> fetch) {
            // attempt counts network failures across every source in this call and does not reset
            // when the source changes.
            for (int attempt = 0; ; ) {
                token.ThrowIfCancellationRequested();
                Source source;
                lock (t) {
                    if (t.Alive.Count == 0) throw new IOException("所有下載線路都無法使用：" + string.Join("；", t.Reasons));
                    // Spread hands sources out round-robin through a shared Cursor. Otherwise
                    // Current picks one, and the modulo wraps back to the first mirror after the
                    // last.
                    source = t.Alive[(t.Spread ? t.Cursor++ : t.Current) % t.Alive.Count];
                }
                try { fetch(source); lock (t) source.Failures = 0; return; }
                catch (DownloadNetworkException) {
                    token.ThrowIfCancellationRequested();
                    // On the third consecutive failure auto order moves Current to the next
                    // mirror; spread mode keeps rotating as before.
                    lock (t) if (++source.Failures >= 3 && !t.Spread) { source.Failures = 0; t.Current++; }
                    // Successive waits are 0, 1, 2, 4, 8, 16, then 30 seconds from the seventh
                    // failure on.
                    int wait = attempt++ == 0 ? 0 : Math.Min(30, 1 << Math.Min(5, attempt - 2));
                    Report(t, "連線中斷，正在重新連線", source, attempt, wait);
                    // WaitOne returns true on cancellation, so the wait ends early and throws.
                    if (token.WaitHandle.WaitOne(wait * 1000)) token.ThrowIfCancellationRequested();
                }
                catch (Exception error) when (error is DownloadHttpException || error is DownloadEndpointException || error is InvalidDataException) {
                    token.ThrowIfCancellationRequested();
                    // Remove returns false when another worker already dropped this source, so its
                    // reason is recorded once. Retrying then continues on the rest until the list
                    // is empty.
                    lock (t) if (t.Alive.Remove(source)) t.Reasons.Add(source.Mirror.label + "：" + error.Message);
                }
            }
        }

        /// <summary>
        /// A transport IOException becomes a retryable DownloadNetworkException.
        /// InvalidDataException is not an IOException, so a refused URL passes through and drops
        /// the mirror.
        /// </summary>
        private DownloadResponse Open(Uri uri, long offset, long? last, string etag, CancellationToken token) {
            try {
                // With an approval callback OpenCore is called directly so the check covers every
                // hop.
                if (approvedFileUrl != null) return HttpTransport.OpenCore(uri, offset, last, etag, token, false, false, approvedFileUrl);
                return last.HasValue ? HttpTransport.OpenRange(uri, offset, last.Value, etag, token) : HttpTransport.Open(uri, offset, etag, token, false);
            } catch (IOException error) { token.ThrowIfCancellationRequested(); throw new DownloadNetworkException(error.Message, error); }
        }

        /// <summary>
        /// Appends expected bytes after the first have bytes of path. save gets the bytes on disk
        /// every MiB and on every way out, pause included.
        /// </summary>
        private void Receive(Transfer t, DownloadResponse response, string path, long have, long expected, Source source, string stage, CancellationToken token, Action<long> save) {
            // SetLength(have) trims any bytes written past the last checkpoint, such as a tail
            // left by a crash.
            using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) {
                file.SetLength(have); file.Position = have;
                byte[] buffer = new byte[65536]; long done = 0, unsaved = 0;
                try {
                    while (done < expected) {
                        int count;
                        // A read never asks for more than the remaining expected bytes.
                        try { count = response.Body.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - done)); }
                        catch (Exception error) when (error is IOException || error is WebException || error is ObjectDisposedException) { token.ThrowIfCancellationRequested(); throw new DownloadNetworkException("下載連線中斷。", error); }
                        token.ThrowIfCancellationRequested();
                        // A stream that ends early is a network failure, so it is retried.
                        if (count <= 0) throw new DownloadNetworkException("下載連線中斷。", null);
                        file.Write(buffer, 0, count); done += count; unsaved += count;
                        Interlocked.Add(ref t.Received, count); Interlocked.Add(ref t.Fetched, count);
                        // The file is flushed to disk before the checkpoint, so a checkpoint never
                        // claims bytes that are not stored. A checkpoint is written every 1 MiB,
                        // and the finally block saves again on any exit, cancellation included.
                        if (unsaved >= 1 << 20) { file.Flush(true); save(have + done); unsaved = 0; }
                        Report(t, stage, source, 0, 0);
                    }
                } finally { file.Flush(true); save(have + done); }
            }
        }

        /// <summary>
        /// Speed is Fetched divided by elapsed time, or 0 in the first half second. For example, 50
        /// MiB fetched in 10 s gives 5 MiB/s. Resumed bytes do not inflate it.
        /// </summary>
        private void Report(Transfer t, string stage, Source source, int attempt, int wait) {
            Action<DownloadProgress> handler = Progress;
            double seconds = t.Clock.Elapsed.TotalSeconds;
            if (handler != null) handler(new DownloadProgress { stage = stage, mirror = source == null ? null : source.Mirror.label, received = Interlocked.Read(ref t.Received), total = t.Release.size,
                bytesPerSecond = seconds > 0.5 ? Interlocked.Read(ref t.Fetched) / seconds : 0, reconnecting = attempt > 0, reconnectAttempt = attempt, retryInSeconds = wait });
        }

        /// <summary>
        /// SHA256 is compared as hex ignoring case. SHA512 is checked only when PayloadSha512 is
        /// set, and then as exact Base64.
        /// </summary>
        private static bool Matches(Release release, string path, CancellationToken token) {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha256 = SHA256.Create())
            using (SHA512 sha512 = release.PayloadSha512 == null ? null : SHA512.Create()) {
                // A wrong size returns false without hashing.
                if (input.Length != release.size) return false;
                byte[] buffer = new byte[1 << 20]; int count;
                // Cancellation is checked after each 1 MiB block is read.
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha256.TransformBlock(buffer, 0, count, null, 0); if (sha512 != null) sha512.TransformBlock(buffer, 0, count, null, 0); }
                sha256.TransformFinalBlock(new byte[0], 0, 0); if (sha512 != null) sha512.TransformFinalBlock(new byte[0], 0, 0);
                return string.Equals(BitConverter.ToString(sha256.Hash).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase) && (sha512 == null || Convert.ToBase64String(sha512.Hash) == release.PayloadSha512);
            }
        }

        /// <summary>
        /// Drops every saved part of this file: chunks, index, the single stream and its info.
        /// </summary>
        private static void Discard(Transfer t) {
            if (Directory.Exists(t.Parts)) Directory.Delete(t.Parts, true);
            foreach (string path in new[] { t.Partial, t.Partial + ".json" }) if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Chunk i is stored as "i.part" and its checkpoint as "i.part.json".
        /// </summary>
        private static string ChunkPath(Transfer t, int i) { return Path.Combine(t.Parts, i + ".part"); }
        /// <summary>
        /// A missing or unreadable file, such as one cut short by a crash, reads as null: nothing saved.
        /// </summary>
        private static T ReadJson<T>(string path) where T : class {
            // Any read or parse error also yields null.
            try { return File.Exists(path) ? new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path)) : null; } catch (Exception) { return null; }
        }
        /// <summary>
        /// The whole file is rewritten each time; a write cut short reads back as null.
        /// </summary>
        private static void WriteJson(string path, object value) { File.WriteAllText(path, new JavaScriptSerializer().Serialize(value)); }
    }
}
