/*
 * Plain data holders for segmented-download resume state, plus two IOException subtypes with fixed
 * messages that report a route without range support or a server file that has changed.
 */
using System.Collections.Generic;
using System.IO;
namespace LiveEntranceDownloader
{
    internal sealed class SegmentIndex
    {
        public int schema { get; set; }
        public string identity { get; set; }
        public long chunkBytes { get; set; }
        public Dictionary<string, string> validators { get; set; }
    }
    internal sealed class SegmentCheckpoint
    {
        public string identity { get; set; }
        public long first { get; set; }
        public long last { get; set; }
        public long bytes { get; set; }
    }
    /// <summary>
    /// As IOException subtypes, both are caught by any IOException handler.
    /// </summary>
    internal sealed class RangeUnsupportedException : IOException
    {
        internal RangeUnsupportedException() : base("此線路不支援分段下載，改用單線續傳。") { }
    }
    internal sealed class EntityChangedException : IOException
    {
        internal EntityChangedException() : base("伺服器檔案已變更，重新下載以核對完整性。") { }
    }
}
