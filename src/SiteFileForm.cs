using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LiveEntranceDownloader {
    /// <summary>
    /// The "下載素材與教學" dialog: the site's materials and tutorials, each downloaded only from the
    /// URLs its list entry names and verified like an installer.
    /// </summary>
    sealed class SiteFileForm : Form {
        internal const string FileListUrl = "https://site.example/downloads/site-files-v1.json";
        /// <summary>
        /// Property names follow the list's JSON keys; ParseFileList accepts only schema 1.
        /// </summary>
        sealed class FileList { public int schema { get; set; } public List<FileEntry> files { get; set; } }
        sealed class FileEntry {
            public string id { get; set; }
            public string fileName { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
            public List<string> urls { get; set; }
        }
        readonly ListView list = new ListView();
        readonly TextBox folder = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly Button reload = new Button();
        readonly Button browse = new Button();
        readonly Button download = new Button();
        readonly Button pause = new Button();
        CancellationTokenSource cancellation;
        bool busy;
        bool closeRequested;
        /// <summary>
        /// Ticks of the last progress post, so worker updates reach the window at most every 200 ms.
        /// </summary>
        long lastProgressTicks;

        /// <summary>
        /// A null list is read from the site when the dialog is shown.
        /// </summary>
        public SiteFileForm(IList<SiteFileTask> files) {
            Text = "下載素材與教學";
            ClientSize = new Size(640, 460);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft JhengHei UI", 9.5F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(246, 248, 251);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(20) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(root);

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            header.Controls.Add(new Label { Text = "官網素材與教學檔案", AutoSize = true, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), ForeColor = Color.FromArgb(22, 39, 64) }, 0, 0);
            reload.Text = "重新讀取清單"; reload.AutoSize = true;
            reload.Click += async (_, __) => await LoadList();
            header.Controls.Add(reload, 1, 0);
            root.Controls.Add(header);

            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false;
            list.Columns.Add("檔案", 420); list.Columns.Add("大小", 120);
            // Reapplies the current busy state so Download is enabled only while exactly one file
            // is selected.
            list.SelectedIndexChanged += (_, __) => SetBusy(busy);
            root.Controls.Add(list);

            var save = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
            save.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            save.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            save.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            save.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            save.Controls.Add(new Label { Text = "儲存位置", AutoSize = true }, 0, 0);
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LiveEntrance");
            // Read-only, so the folder changes only through the browse dialog.
            folder.ReadOnly = true; folder.Dock = DockStyle.Fill;
            browse.Text = "選擇資料夾"; browse.Dock = DockStyle.Fill;
            browse.Click += (_, __) => {
                using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "選擇檔案儲存位置" }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            };
            save.Controls.Add(folder, 0, 1); save.Controls.Add(browse, 1, 1);
            root.Controls.Add(save);

            var progressPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 10, 0, 0) };
            status.AutoSize = true; status.Text = "正在讀取檔案清單…";
            // Progress is counted in thousandths: 1,500,000 of 8,000,000 bytes shows as 187.
            progress.Height = 18; progress.Dock = DockStyle.Top; progress.Maximum = 1000;
            detail.AutoSize = true; detail.MaximumSize = new Size(590, 38); detail.AutoEllipsis = true; detail.ForeColor = Color.FromArgb(92, 107, 126);
            progressPanel.Controls.Add(status); progressPanel.Controls.Add(progress); progressPanel.Controls.Add(detail);
            root.Controls.Add(progressPanel);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 8, 0, 0) };
            download.Text = "下載"; download.Width = 110; download.BackColor = Color.FromArgb(31, 91, 187); download.ForeColor = Color.White; download.FlatStyle = FlatStyle.Flat;
            pause.Text = "暫停"; pause.Width = 70;
            foreach (var b in new[] { download, pause }) { b.Height = 34; b.Margin = new Padding(0, 0, 10, 0); actions.Controls.Add(b); }
            download.Click += async (_, __) => await StartDownload();
            // Only cancels the token; StartDownload's catch reports the pause, and pressing
            // Download again resumes from the saved parts.
            pause.Click += (_, __) => { if (cancellation != null) { status.Text = "正在暫停…"; cancellation.Cancel(); } };
            root.Controls.Add(actions);

            SetBusy(false);
            // Reading waits for Shown so the window handle exists before any post from a worker.
            Shown += async (_, __) => { if (files == null) await LoadList(); else ShowFiles(files); };
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Read like the manifest: one request, at most 512 KiB, then the rules of ParseFileList.
        /// </summary>
        internal static IList<SiteFileTask> FetchFileList(CancellationToken token) {
            using (DownloadResponse response = HttpTransport.Open(new Uri(FileListUrl), 0, null, token, false)) {
                if (response.Status != 200) throw new IOException("檔案清單暫時無法取得（HTTP " + response.Status + "）。");
                return ParseFileList(ManifestClient.ReadText(response.Body, token, "檔案清單過大。"));
            }
        }

        /// <summary>
        /// Refuses what a download could not use safely: another schema, a file name with a path,
        /// an empty or negative size, a SHA-256 that is not 64 hex digits, a URL that is not https.
        /// </summary>
        internal static IList<SiteFileTask> ParseFileList(string json) {
            FileList parsed;
            // The length cap matches the 512 KiB read limit and the recursion limit bounds
            // nesting; any parse failure becomes InvalidDataException, so callers catch one type.
            try { parsed = new JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 8 }.Deserialize<FileList>(json); }
            catch (Exception error) { throw new InvalidDataException("檔案清單格式不正確。", error); }
            if (parsed == null || parsed.schema != 1 || parsed.files == null) throw new InvalidDataException("不支援的檔案清單。");
            var result = new List<SiteFileTask>();
            foreach (FileEntry entry in parsed.files) {
                // The name must stay inside the chosen folder: no separators, drive colon, "." or
                // "..". '/', '\\' and ':' are added because the invalid-character set differs by
                // platform, and on Mono it omits them.
                if (entry == null || string.IsNullOrEmpty(entry.fileName) || entry.fileName == "." || entry.fileName == ".." || entry.fileName.IndexOfAny(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToArray()) >= 0) throw new InvalidDataException("檔案清單含不正確的檔名。");
                // Zero or negative sizes are refused, and the hash must be exactly 64 hex digits
                // in either case.
                if (entry.size <= 0 || entry.sha256 == null || !Regex.IsMatch(entry.sha256, "\\A[a-fA-F0-9]{64}\\z")) throw new InvalidDataException("檔案清單含不正確的大小或 SHA256。");
                Uri uri;
                // One URL that is not absolute https refuses the whole list, not just its entry.
                if (entry.urls == null || entry.urls.Count == 0 || entry.urls.Any(url => !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)) throw new InvalidDataException("檔案清單含未允許的下載網址。");
                result.Add(new SiteFileTask(entry.id, entry.fileName, entry.size, entry.sha256, entry.urls.ToArray()));
            }
            return result;
        }

        void SetBusy(bool value) {
            busy = value;
            // The list is disabled while busy, so the selection cannot change under a running
            // task.
            reload.Enabled = !value; browse.Enabled = !value; list.Enabled = !value;
            // Pause is enabled only while a token source exists to cancel.
            download.Enabled = !value && list.SelectedItems.Count == 1; pause.Enabled = value && cancellation != null;
        }

        void ShowFiles(IList<SiteFileTask> files) {
            list.Items.Clear();
            foreach (SiteFileTask file in files) list.Items.Add(new ListViewItem(new[] { file.FileName, MainForm.FormatBytes(file.Bytes) }) { Tag = file });
            // Selecting the first file enables Download at once.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            status.Text = list.Items.Count == 0 ? "官網目前沒有可下載的檔案" : "請選擇要下載的檔案"; detail.Text = "";
            SetBusy(false);
        }

        async Task LoadList() {
            // Guards against a second load or a download starting before the first one ends.
            if (busy) return;
            // The token is taken before the worker starts, because the finally clears the
            // cancellation field on the UI thread.
            cancellation = new CancellationTokenSource(); SetBusy(true); status.Text = "正在讀取檔案清單…"; detail.Text = "";
            CancellationToken token = cancellation.Token;
            // The finally clears the source before SetBusy so Pause turns off, and calls
            // FinishClose last so a close asked for during the load completes.
            try { ShowFiles(await Task.Run(delegate { return FetchFileList(token); })); }
            catch (OperationCanceledException) { status.Text = "已取消讀取檔案清單。"; }
            catch (Exception ex) { DownloadDiagnosticLog.Write("site-files-error", DownloadDiagnosticLog.Describe(ex)); list.Items.Clear(); status.Text = "無法讀取檔案清單"; detail.Text = ex.Message + " 請按「重新讀取清單」。"; }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false); FinishClose(); }
        }

        async Task StartDownload() {
            // A double click or a stale selection must not start a second transfer.
            if (busy || list.SelectedItems.Count != 1) return;
            var task = (SiteFileTask)list.SelectedItems[0].Tag;
            // The folder is read on the UI thread; the worker never touches the text box.
            string directory = folder.Text;
            cancellation = new CancellationTokenSource(); SetBusy(true); progress.Value = 0; status.Text = "正在準備下載…"; detail.Text = "";
            CancellationToken token = cancellation.Token;
            // A zero stamp lets the first update through at once.
            Interlocked.Exchange(ref lastProgressTicks, 0);
            DownloadDiagnosticLog.Write("site-file-start", task.FileName + " bytes=" + task.Bytes);
            var downloader = new Downloader(task.Accepts);
            downloader.Progress += OnProgress;
            try {
                // Runs off the UI thread. The finally detaches OnProgress, so late updates cannot
                // reach this dialog, then closes as LoadList does.
                string path = await Task.Run(delegate { return downloader.Download(task.TransferDescription(), directory, -1, token, 4); });
                DownloadDiagnosticLog.Write("site-file-verified", task.FileName);
                progress.Value = 1000; status.Text = "下載完成，檔案校驗通過"; detail.Text = path;
            }
            catch (OperationCanceledException) { status.Text = "已暫停，下載進度已保留"; detail.Text = "按「下載」即可繼續。"; }
            catch (Exception ex) { DownloadDiagnosticLog.Write("site-file-error", DownloadDiagnosticLog.Describe(ex)); status.Text = "下載尚未完成（可開啟紀錄查看原因）"; detail.Text = ex.Message; }
            finally { downloader.Progress -= OnProgress; cancellation.Dispose(); cancellation = null; SetBusy(false); FinishClose(); }
        }

        /// <summary>
        /// Runs on the download's worker threads, so the window is changed only through a post.
        /// </summary>
        void OnProgress(DownloadProgress update) {
            // A closed or not yet shown window has no handle to post to.
            if (IsDisposed || !IsHandleCreated) return;
            long now = DateTime.UtcNow.Ticks, previous = Interlocked.Read(ref lastProgressTicks);
            // 2,000,000 ticks of 100 ns is 200 ms. Reconnect notices and the final update
            // (received ≥ total) always pass the throttle.
            if (!update.reconnecting && now - previous < 2000000 && update.received < update.total) return;
            // When several workers pass the check together, only the one that swaps the stamp
            // posts; the others drop their update.
            if (Interlocked.CompareExchange(ref lastProgressTicks, now, previous) != previous) return;
            // BeginInvoke throws InvalidOperationException if the handle goes between the check
            // and the post; that update is dropped.
            try { BeginInvoke(new Action(delegate {
                // A post can run after the task ended or Pause was pressed; skipping it keeps the
                // final or paused status from being overwritten.
                if (!busy || IsDisposed || cancellation == null || cancellation.IsCancellationRequested) return;
                status.Text = update.stage + (string.IsNullOrEmpty(update.mirror) ? "" : " · " + update.mirror);
                // Math.Max(1, total) avoids dividing by zero, and the clamp keeps overshoot within
                // the bar's 0–1000 range.
                progress.Value = (int)Math.Max(0, Math.Min(1000, update.received * 1000.0 / Math.Max(1, update.total)));
                detail.Text = MainForm.FormatBytes(update.received) + " / " + MainForm.FormatBytes(update.total) + (update.bytesPerSecond > 0 ? "   " + MainForm.FormatBytes((long)update.bytesPerSecond) + "/秒" : "") + (update.reconnecting ? "   進度已保留；按「暫停」可停止自動重連。" : "");
            })); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// As in MainForm: closing while busy cancels first, and the running task closes the
        /// dialog when it ends.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) {
            if (!busy) return;
            // Disabling the window blocks further clicks while the task winds down.
            e.Cancel = true; closeRequested = true; Enabled = false;
            if (cancellation != null) cancellation.Cancel();
        }
        /// <summary>
        /// Enabled again first: Mono ignores Close on a disabled form.
        /// </summary>
        void FinishClose() { if (closeRequested) BeginInvoke(new Action(delegate { Enabled = true; Close(); })); }
    }
}
