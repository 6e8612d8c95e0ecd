/*
 * Asks a fixed endpoint for a country code with a short timeout and maps the reply to RegionInfo,
 * whose PreferShanghai flag feeds auto mirror ordering in CreatePlan. Parse accepts only one
 * exact, self-consistent reply shape. Fetch returns Unknown for network, timeout, size and format
 * failures, and rethrows when the caller's token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LiveEntranceDownloader
{
    /// <summary>
    /// A null Country means unknown, and PreferShanghai holds only for "CN".
    /// </summary>
    public sealed class RegionInfo
    {
        public string Country { get; private set; }
        public bool Known { get { return Country != null; } }
        public bool PreferShanghai { get { return Country != null && Country == "CN"; } }
        public static RegionInfo Unknown() { return new RegionInfo(null); }
        internal RegionInfo(string country) { Country = country; }
        /// <summary>
        /// Gives a Chinese name for CN, the bare code otherwise, and null when unknown.
        /// </summary>
        public string DisplayCountry { get { return Country == "CN" ? "中國大陸" : Country; } }
    }

    public static class RegionClient
    {
        public const string Endpoint = "https://region.example/api/download-region";
        public const int TimeoutMilliseconds = 5000;

        // Strict, bounded local schema: schema 1 raw ISO country only, never
        // an IP.
        public static RegionInfo Parse(string json)
        {
            // Length is bounded before parsing, and the serializer limits repeat the same bound.
            if (json == null || json.Length > 4096)
                throw new InvalidDataException("地區回覆格式不正確。");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 4096;
            serializer.RecursionLimit = 8;
            Dictionary<string, object> values;
            try { values = serializer.Deserialize<Dictionary<string, object>>(json); }
            catch (Exception exception) { throw new InvalidDataException("地區回覆格式不正確。", exception); }
            // Requires exactly these four keys, schema as the integer 1, both string fields
            // present, and country either null or a string; any extra key is refused.
            if (values == null || values.Count != 4 || !values.ContainsKey("schema") ||
                !values.ContainsKey("country") || !values.ContainsKey("preferredMirror") ||
                !values.ContainsKey("source") ||
                !(values["schema"] is int) || (int)values["schema"] != 1 ||
                !(values["preferredMirror"] is string) || !(values["source"] is string) ||
                (values["country"] != null && !(values["country"] is string)))
                throw new InvalidDataException("不支援的地區回覆。");
            string country = (string)values["country"];
            string source = (string)values["source"];
            string preferred = (string)values["preferredMirror"];
            // An unknown country is accepted only with source "unknown" and preferred mirror
            // "international".
            if (country == null)
            {
                if (source != "unknown" || preferred != "international")
                    throw new InvalidDataException("地區回覆內容不一致。");
                return RegionInfo.Unknown();
            }
            // A known country must be two uppercase letters other than XX and come with the fixed
            // source. preferredMirror must be shanghai for CN and international otherwise, so JP
            // with shanghai is refused.
            if (!Regex.IsMatch(country, "\\A[A-Z]{2}\\z") || country == "XX" ||
                source != "cloudflare" ||
                preferred != (country == "CN" ? "shanghai" : "international"))
                throw new InvalidDataException("地區回覆內容不一致。");
            return new RegionInfo(country);
        }

        public static RegionInfo Fetch(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // This is a process-wide setting, so it affects every later request in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on the caller's cancellation or after 5 s, whichever
                // comes first.
                attempt.CancelAfter(TimeoutMilliseconds);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint);
                request.Method = "GET"; request.AllowAutoRedirect = false;
                request.Timeout = TimeoutMilliseconds; request.ReadWriteTimeout = TimeoutMilliseconds;
                request.UserAgent = "LiveEntranceDownloader/1.10";
                request.AutomaticDecompression = DecompressionMethods.None;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
                // Aborting the request interrupts a blocking GetResponse or Read, which then
                // throws and is handled below.
                using (attempt.Token.Register(delegate { request.Abort(); }))
                {
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // A declared length over 4096 is refused up front. An undeclared
                            // length reads as -1 and passes, so the read loop enforces the same
                            // cap.
                            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 4096)
                                return RegionInfo.Unknown();
                            using (Stream stream = response.GetResponseStream())
                            using (MemoryStream body = new MemoryStream())
                            {
                                byte[] buffer = new byte[1024];
                                int read;
                                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    attempt.Token.ThrowIfCancellationRequested();
                                    if (body.Length + read > 4096) return RegionInfo.Unknown();
                                    body.Write(buffer, 0, read);
                                }
                                attempt.Token.ThrowIfCancellationRequested();
                                return Parse(Encoding.UTF8.GetString(body.ToArray()));
                            }
                        }
                    }
                    catch (WebException exception)
                    {
                        // Closing the error response releases its connection. Every catch here
                        // rethrows only if the caller cancelled, so a timeout, which cancels only
                        // the linked source, ends in Unknown.
                        if (exception.Response != null) exception.Response.Close();
                        token.ThrowIfCancellationRequested();
                    }
                    catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                    catch (IOException) { token.ThrowIfCancellationRequested(); }
                    catch (InvalidDataException) { token.ThrowIfCancellationRequested(); }
                    return RegionInfo.Unknown();
                }
            }
        }
    }
}
