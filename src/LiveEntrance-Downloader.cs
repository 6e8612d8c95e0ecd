using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LiveEntranceDownloader {
    internal static class HttpTransport {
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
            // A manifest may only redirect to a manifest endpoint on the same host.
            if (manifest && (!ManifestClient.IsManifestEndpoint(next) || next.Host != current.Host))
                throw new InvalidDataException("版本清單重新導向到未允許的網址。");
        }

        internal static DownloadResponse Open(Uri initial, long offset, string etag, System.Threading.CancellationToken token, bool manifest) {
            return OpenCore(initial, offset, null, etag, token, manifest, false, null);
        }
        internal static DownloadResponse OpenRange(Uri initial, long first, long last, string etag, System.Threading.CancellationToken token) {
            return OpenCore(initial, first, last, etag, token, false, false, null);
        }
        internal static DownloadResponse OpenDirectInternationalManifest(Uri uri, System.Threading.CancellationToken token) {
            if (uri == null || uri.OriginalString != "https://download.node.example:18443/downloader/downloader-manifest-v5.json") throw new InvalidDataException("直連僅允許國際節點版本清單。");
            return OpenCore(uri, 0, null, null, token, true, true, null);
        }
        internal static void ConfigureDirectInternationalManifest(HttpWebRequest request, Uri uri) {
            if (request == null || uri == null || uri.OriginalString != "https://download.node.example:18443/downloader/downloader-manifest-v5.json" || request.RequestUri.OriginalString != "https://download.node.example:18443/downloader/downloader-manifest-v5.json") throw new InvalidDataException("直連僅允許國際節點版本清單。");
            request.Proxy = null;
        }

        internal static DownloadResponse OpenCore(Uri initial, long offset, long? last, string etag, System.Threading.CancellationToken token, bool manifest, bool directInternationalManifest, Func<Uri,bool> approvedFileUrl = null) {
            if (manifest && !ManifestClient.IsManifestEndpoint(initial)) throw new InvalidDataException("版本清單網址不受信任。");
            Uri current = initial;
            // Attempts 0 through 5 allow the initial request plus five redirects. A sixth redirect
            // falls out of the loop and throws.
            for (int attempt = 0; attempt <= 5; attempt++) {
                token.ThrowIfCancellationRequested();
                // The file-source check runs on every hop, including redirect targets.
                if (approvedFileUrl != null && !approvedFileUrl(current)) throw new InvalidDataException("此網址不在所選檔案的下載來源中。");
                // This applies the same scheme rule as ValidateRedirect, so the initial address is
                // held to it too. Plain HTTP is allowed only for that one host and port, and never
                // for a manifest.
                if (current.Scheme != Uri.UriSchemeHttps && !(current.Scheme == Uri.UriSchemeHttp && current.Host == "203.0.113.10" && current.Port == 18080 && !manifest)) throw new InvalidDataException("下載線路重新導向到未允許的網址。");
                if (!string.IsNullOrEmpty(current.UserInfo)) throw new InvalidDataException("下載網址不得包含登入資料。");
                var request = (HttpWebRequest)WebRequest.Create(current);
                if (directInternationalManifest) ConfigureDirectInternationalManifest(request, current);
                // Automatic redirects are off so that every hop goes through ValidateRedirect.
                // Otherwise the framework would follow Location headers without any check.
                request.AllowAutoRedirect = false; request.Timeout = ConnectionTimeoutMilliseconds; request.ReadWriteTimeout = ReadTimeoutMilliseconds;
                request.UserAgent = "LiveEntranceDownloader/1.10"; request.AutomaticDecompression = DecompressionMethods.None;
                // This permits at least eight concurrent connections per host for split range
                // downloads.
                request.ServicePoint.ConnectionLimit = Math.Max(8, request.ServicePoint.ConnectionLimit);
                // Identity encoding keeps byte ranges and ContentLength in raw file bytes.
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                // The range end is inclusive: first 0 and last 1023 request 1024 bytes.
                if (last.HasValue) request.AddRange(offset, last.Value); else if (offset > 0) request.AddRange(offset);
                // If-Range is sent only with a range. If the entity changed, the server can answer
                // 200 with the whole body, so callers must check Status.
                if ((last.HasValue || offset > 0) && !string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfRange] = etag;
                // The registration aborts the request on cancellation. Every path disposes it
                // except the returned DownloadResponse, which takes ownership of it.
                var registration = token.Register(new Action(request.Abort));
                // A WebException that still carries a response, such as a 3xx or 4xx status, is
                // handled like a normal reply. Only a missing response counts as a connection
                // failure.
                HttpWebResponse response; try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException ex) { if (token.IsCancellationRequested) { registration.Dispose(); throw new OperationCanceledException(token); } response = ex.Response as HttpWebResponse; if (response == null) { registration.Dispose(); throw new IOException("無法連線到下載主機。", ex); } }
                int status = (int)response.StatusCode;
                if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                    string location = response.Headers[HttpResponseHeader.Location]; response.Close(); registration.Dispose();
                    Uri next; if (string.IsNullOrEmpty(location) || !Uri.TryCreate(current, location, out next)) throw new InvalidDataException("下載線路重新導向格式不正確。");
                    ValidateRedirect(current, next, manifest); current = next; continue;
                }
                return new DownloadResponse { Status = status, ContentLength = response.ContentLength, ContentRange = response.Headers[HttpResponseHeader.ContentRange], ETag = response.Headers[HttpResponseHeader.ETag], Body = response.GetResponseStream(), HttpResponse = response, Registration = registration };
            }
            throw new InvalidDataException("下載線路重新導向次數過多。");
        }
    }
    internal sealed class DownloadNetworkException : IOException { internal DownloadNetworkException(string message, Exception inner) : base(message, inner) { } }
    internal sealed class DownloadEndpointException : IOException { internal DownloadEndpointException(string message, Exception inner) : base(message, inner) { } }
    internal sealed class DownloadHttpException : IOException { internal readonly int Status; internal DownloadHttpException(int status) : base("下載主機回覆 HTTP " + status + "。") { Status = status; } }
}
