/*
 * Checks a downloaded payload archive against the size, SHA-256 and SHA-512 pinned in its release,
 * and keeps a verified copy in a local cache named by that SHA-256. PrepareAtRoot validates the
 * pin, canonicalises and creates the cache root, and takes an exclusive lock file. It then either
 * re-verifies an existing cache file, or copies the download through the hashes into a uniquely
 * named seed file and moves it into place. Each path is refused if it or an ancestor is a reparse
 * point, and each opened handle must be a plain file with one link.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LiveEntranceDownloader
{
    internal static class InstallerPayloadCache
    {
        /// <summary>
        /// 1 MiB, used both as the copy buffer and as the FileStream buffer size.
        /// </summary>
        private const int BufferBytes = 1048576;
        /// <summary>
        /// Free space demanded beyond the payload size before copying: 16 MiB.
        /// </summary>
        private const long CopyReserveBytes = 16777216L;

        /// <summary>
        /// Windows call that fills FileInformation for an open handle; the struct's field order
        /// must match the native layout.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);

        internal static string DefaultCacheRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "live-entrance-zh-subscriber-updater", "web-payload");
            }
        }

        /// <summary>
        /// Hash-only check of a finished download. It returns without checking when the release has
        /// no payload, and throws InvalidDataException on any mismatch.
        /// </summary>
        internal static void ValidateDownloadedPayload(Release release, string payloadPath, CancellationToken token,
            Action<long, long> progress)
        {
            Pin pin = GetPin(release);
            if (pin == null) return;
            token.ThrowIfCancellationRequested();
            using (FileStream source = ReadLocked(payloadPath))
                VerifyOrCopy(source, null, pin, token, progress);
        }

        internal static IDisposable Prepare(Release release, string payloadPath, CancellationToken token,
            Action<long, long> progress)
        {
            return PrepareAtRoot(release, payloadPath, token, progress, DefaultCacheRoot, null);
        }

        /// <summary>
        /// Returns the open, verified cache stream at position 0, or null when the release has no
        /// payload; the caller owns and disposes it. When availableBytes is given, it replaces the
        /// drive's free-space query.
        /// </summary>
        internal static IDisposable PrepareAtRoot(Release release, string payloadPath, CancellationToken token,
            Action<long, long> progress, string cacheRoot, Func<string, long> availableBytes)
        {
            Pin pin = GetPin(release);
            if (pin == null) return null;
            token.ThrowIfCancellationRequested();
            cacheRoot = Canonical(cacheRoot);
            EnsureDirectory(cacheRoot);
            string cachePath = Path.Combine(cacheRoot, pin.Sha256 + ".7z");
            string lockPath = cachePath + ".lock";
            string seedPath = null;
            FileStream cached = null;
            try
            {
                if (File.Exists(lockPath)) GuardPath(lockPath, true);
                // FileShare.None makes this an exclusive lock, so a second prepare of the same
                // payload fails with IOException rather than waiting. The lock is held only for
                // this block, and the lock file stays in place.
                using (FileStream lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    CheckHandle(lockStream);
                    // The path is checked again after opening, since the handle check does not
                    // cover ancestor directories.
                    GuardPath(lockPath, true);
                    token.ThrowIfCancellationRequested();
                    if (File.Exists(cachePath))
                    {
                        cached = ReadLocked(cachePath);
                        // An existing cache file is fully re-hashed on every call; on a mismatch
                        // it is kept, and the error message names it.
                        try { VerifyOrCopy(cached, null, pin, token, progress); }
                        catch (InvalidDataException exception)
                        {
                            throw new InvalidDataException("既有安裝暫存校驗未通過，已保留原檔。請移走此檔案後重試：" + cachePath, exception);
                        }
                    }
                    else
                    {
                        using (FileStream source = ReadLocked(payloadPath))
                        {
                            if (source.Length != pin.Size)
                                throw new InvalidDataException("完整素材包大小不符，請重新下載。");
                            long available = availableBytes == null ?
                                new DriveInfo(Path.GetPathRoot(cacheRoot)).AvailableFreeSpace : availableBytes(cacheRoot);
                            // checked turns an overflowing sum into OverflowException instead of a
                            // negative requirement.
                            if (available < checked(pin.Size + CopyReserveBytes))
                                throw new IOException("安裝暫存所在磁碟空間不足，需再保留完整素材包的大小。下載檔案已保留：" + payloadPath);
                            // A unique seed name opened with CreateNew, so an existing file is
                            // never overwritten.
                            seedPath = Path.Combine(cacheRoot, pin.Sha256 + ".seed-" + Guid.NewGuid().ToString("N"));
                            using (FileStream seed = new FileStream(seedPath, FileMode.CreateNew, FileAccess.Write,
                                FileShare.None, BufferBytes, FileOptions.SequentialScan))
                            {
                                CheckHandle(seed);
                                VerifyOrCopy(source, seed, pin, token, progress);
                                // Flushes to disk before the move, so the cache name only points
                                // at fully written data.
                                seed.Flush(true);
                            }
                        }
                        token.ThrowIfCancellationRequested();
                        GuardPath(cacheRoot, false);
                        GuardPath(seedPath, true);
                        File.Move(seedPath, cachePath);
                        // Cleared so the finally block does not delete the file that was just
                        // moved.
                        seedPath = null;
                        cached = ReadLocked(cachePath);
                        if (cached.Length != pin.Size) throw new InvalidDataException("安裝暫存大小不符。");
                    }
                    token.ThrowIfCancellationRequested();
                    cached.Position = 0;
                }
                FileStream result = cached;
                cached = null;
                return result;
            }
            finally
            {
                if (cached != null) cached.Dispose();
                if (seedPath != null && File.Exists(seedPath))
                {
                    // Cleanup errors are swallowed so they do not replace an exception already
                    // leaving the method.
                    try
                    {
                        GuardPath(seedPath, true);
                        // Opening through ReadLocked first refuses a seed that became a link or
                        // gained extra links before it is deleted.
                        using (ReadLocked(seedPath)) { }
                        File.Delete(seedPath);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Returns null when the release has no payload. Otherwise the size must be 1 byte to 64
        /// GiB, the SHA-256 exactly 64 hex digits, and the SHA-512 base64 for exactly 64 bytes.
        /// </summary>
        private static Pin GetPin(Release release)
        {
            if (release == null) throw new ArgumentNullException("release");
            ManifestClient.ValidateRelease(release);
            if (release.payload == null) return null;
            Payload payload = release.payload;
            if (payload.size <= 0 || payload.size > 64L * 1024 * 1024 * 1024 || payload.sha256 == null ||
                !Regex.IsMatch(payload.sha256, "\\A[a-fA-F0-9]{64}\\z") || payload.sha512 == null)
                throw new InvalidDataException("完整素材包大小或雜湊不正確。");
            byte[] sha512;
            try { sha512 = Convert.FromBase64String(payload.sha512); }
            catch (FormatException exception) { throw new InvalidDataException("完整素材包 SHA512 不正確。", exception); }
            // The round-trip comparison accepts only canonical base64, so embedded whitespace is
            // refused.
            if (sha512.Length != 64 || Convert.ToBase64String(sha512) != payload.sha512)
                throw new InvalidDataException("完整素材包 SHA512 不正確。");
            // Lowercased to match the hex that VerifyOrCopy produces and the cache file name.
            return new Pin { Size = payload.size, Sha256 = payload.sha256.ToLowerInvariant(), Sha512 = payload.sha512 };
        }

        /// <summary>
        /// Reads source from the start, feeding both hashes and, when destination is non-null,
        /// copying each block; progress receives the bytes so far and the pinned size. Size,
        /// SHA-256 hex and SHA-512 base64 must all match.
        /// </summary>
        private static void VerifyOrCopy(FileStream source, FileStream destination, Pin pin, CancellationToken token,
            Action<long, long> progress)
        {
            if (source.Length != pin.Size) throw new InvalidDataException("完整素材包大小不符，請重新下載。");
            source.Position = 0;
            using (SHA256 sha256 = SHA256.Create())
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] buffer = new byte[BufferBytes];
                long copied = 0;
                if (progress != null) progress(0, pin.Size);
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    copied += read;
                    // Stops as soon as more bytes than pinned have been read, before writing them.
                    if (copied > pin.Size) throw new InvalidDataException("完整素材包超出預期大小。");
                    if (destination != null) destination.Write(buffer, 0, read);
                    sha256.TransformBlock(buffer, 0, read, null, 0);
                    sha512.TransformBlock(buffer, 0, read, null, 0);
                    if (progress != null) progress(copied, pin.Size);
                }
                token.ThrowIfCancellationRequested();
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                sha512.TransformFinalBlock(new byte[0], 0, 0);
                string hex = BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();
                if (copied != pin.Size || hex != pin.Sha256 || Convert.ToBase64String(sha512.Hash) != pin.Sha512)
                    throw new InvalidDataException("完整素材包校驗失敗，請重新下載。");
            }
        }

        /// <summary>
        /// Accepts only a drive-letter path such as D:\cache or D:/cache; relative and UNC paths
        /// throw. A trailing separator is trimmed except on a root, so D:\cache\ becomes D:\cache
        /// but D:\ stays.
        /// </summary>
        private static string Canonical(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' ||
                (path[2] != '\\' && path[2] != '/'))
                throw new InvalidDataException("安裝暫存必須使用本機完整路徑。");
            string full = Path.GetFullPath(path);
            return full.Length != Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
        }

        /// <summary>
        /// file selects the expected type. The method then walks from path up to its drive root and
        /// throws if any level is a reparse point; File.GetAttributes throws when a level does not
        /// exist.
        /// </summary>
        private static void GuardPath(string path, bool file)
        {
            path = Canonical(path);
            FileAttributes attributes = File.GetAttributes(path);
            if (((attributes & FileAttributes.Directory) != 0) == file)
                throw new InvalidDataException("安裝暫存路徑類型不正確。");
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("完整素材包與安裝暫存路徑不能使用連結。");
                if (Path.GetPathRoot(current) == current) return;
            }
        }

        /// <summary>
        /// Walks up to the nearest existing ancestor, failing on a file or an empty path, and
        /// checks that ancestor before creating the missing levels, then checks the result.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            string existing = path;
            for (; !Directory.Exists(existing); existing = Path.GetDirectoryName(existing))
            {
                if (string.IsNullOrEmpty(existing) || File.Exists(existing))
                    throw new IOException("安裝暫存目錄無法建立。");
            }
            GuardPath(existing, false);
            Directory.CreateDirectory(path);
            GuardPath(path, false);
        }

        /// <summary>
        /// Inspects the object actually opened: it must have exactly one link, so hard-linked files
        /// are refused, and be neither a directory nor a reparse point.
        /// </summary>
        private static void CheckHandle(FileStream stream)
        {
            FileInformation info;
            if (!GetFileInformationByHandle(stream.SafeFileHandle, out info) || info.Links != 1 ||
                (info.Attributes & (uint)(FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("完整素材包與安裝暫存必須是一般檔案，不能使用連結。");
        }

        /// <summary>
        /// Checks the path, opens it read-only with FileShare.Read, checks the handle, then checks
        /// the path again; the stream is disposed if any check fails.
        /// </summary>
        private static FileStream ReadLocked(string path)
        {
            GuardPath(path, true);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes,
                FileOptions.SequentialScan);
            try
            {
                CheckHandle(stream);
                GuardPath(path, true);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private sealed class Pin
        {
            internal long Size;
            internal string Sha256;
            internal string Sha512;
        }

        /// <summary>
        /// Field order mirrors the native structure; only Attributes and Links are read.
        /// </summary>
        private struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }
    }
}
