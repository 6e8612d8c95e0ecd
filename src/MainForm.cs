/*
 * Main window of a package downloader. The user picks a release channel, a package kind, a route,
 * a connection count and a folder. When the window is shown, the form fetches the manifest and the
 * network region in the background. Downloads run on the thread pool through PackageDownloader,
 * and progress is throttled and posted back to the UI thread. Installing hashes the verified file
 * again before it launches the installer. The manifest load, the download and the install share
 * one busy flag, one cancellation source and a generation counter, and a close requested while
 * busy waits until the running operation's finally calls FinishClose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LiveEntranceDownloader {
    sealed class MainForm : Form {
        /// <summary>
        /// Shared by every instance as a 0/1 flag. LoadManifest claims it with CompareExchange, and
        /// the region worker's finally releases it, so at most one region lookup runs at a time.
        /// </summary>
        static int activeRegionWorker;
        /// <summary>
        /// Raised on each LoadManifest. A region result that arrives late is applied only if this
        /// still equals the generation that started the lookup.
        /// </summary>
        int manifestGeneration;
        readonly ComboBox channel = new ComboBox();
        readonly ComboBox kind = new ComboBox();
        readonly ComboBox mirror = new ComboBox();
        readonly ComboBox connections = new ComboBox();
        readonly CheckBox allSources = new CheckBox();
        readonly Label releaseLabel = new Label();
        readonly Label note = new Label();
        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly Label routeStatus = new Label();
        readonly TextBox folder = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button retryManifest = new Button();
        readonly Button browse = new Button();
        readonly Button download = new Button();
        readonly Button pause = new Button();
        readonly Button install = new Button();
        readonly Button reveal = new Button();
        readonly Button openLog = new Button();
        /// <summary>
        /// Null until a fetch succeeds. UpdateSelection also reads manifestLoading and
        /// manifestError to choose the placeholder text while it is null.
        /// </summary>
        Manifest manifest;
        bool manifestLoading;
        string manifestError;
        Release selected;
        RegionInfo region = RegionInfo.Unknown();
        /// <summary>
        /// The one cancellation source shared by LoadManifest, StartDownload and StartInstall. It
        /// is non-null only while one of them runs. PauseDownload and OnClosing cancel it, and
        /// SetBusy enables Pause only while it exists.
        /// </summary>
        CancellationTokenSource cancellation;
        bool busy;
        bool closeRequested;
        /// <summary>
        /// Written on the worker thread once the installer starts and read on the UI thread by
        /// OnClosing, which stops cancelling once it is set.
        /// </summary>
        volatile bool installationRunning;
        /// <summary>
        /// Set while RebuildRouteChoices refills the mirror list, so the mirror
        /// SelectedIndexChanged handler skips UpdateRouteSummary on a half-built list.
        /// </summary>
        bool rebuildingRoutes;
        /// <summary>
        /// Set only after a download completes and verifies. ClearVerified resets both on any
        /// selection or folder change. Install also needs verifiedPayloadPath when the release has
        /// a payload.
        /// </summary>
        string verifiedPath;
        string verifiedPayloadPath;
        /// <summary>
        /// UTC ticks of the last progress update that was forwarded to the UI. It is accessed
        /// through Interlocked because updates come from worker threads, and it is reset to 0 at
        /// each start so the first update always passes.
        /// </summary>
        long lastProgressTicks;
        /// <summary>
        /// Raised when a download or install starts and again in its finally, so any UI update
        /// posted by a finished operation sees a mismatch and is dropped.
        /// </summary>
        int downloadGeneration;

        static Manifest FetchManifest(CancellationToken token) {
            return ManifestClient.Fetch(token);
        }

        static RegionInfo FetchRegion(CancellationToken token) {
            return RegionClient.Fetch(token);
        }

        public MainForm() {
            Text = "直播進場特效 · 下載器 1.11.1";
            ClientSize = new Size(780, 680);
            MinimumSize = new Size(796, 719);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft JhengHei UI", 9.5F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(246, 248, 251);

            // Nine rows, added in this order: header, choices, route status, release info, save
            // folder, progress, notice, buttons. The eight fixed heights come first, and the last
            // percent row gives the remainder to the footer label.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(24) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            header.Controls.Add(new Label { Text = "直播進場特效", AutoSize = true, Font = new Font(Font.FontFamily, 21, FontStyle.Bold), ForeColor = Color.FromArgb(22, 39, 64) }, 0, 0);
            header.Controls.Add(new Label { Text = "選擇版本與儲存位置，下載完成後即可安裝。", AutoSize = true, ForeColor = Color.FromArgb(92, 107, 126) }, 0, 1);
            retryManifest.Text = "重新讀取版本";
            retryManifest.AutoSize = true;
            // LoadManifest returns at once while busy, so a second click during a load does
            // nothing.
            retryManifest.Click += async (_, __) => await LoadManifest();
            header.Controls.Add(retryManifest, 1, 0);
            var siteLink = new LinkLabel { Text = "下載素材與教學", AutoSize = true, Anchor = AnchorStyles.Right };
            siteLink.LinkClicked += (_, __) => {
                // Opens the site dialog modally with a null argument. The using block disposes it
                // on return.
                using (var dialog = new SiteFileForm(null)) { dialog.ShowDialog(this); }
            };
            header.Controls.Add(siteLink, 1, 1);
            root.Controls.Add(header);

            var choices = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3 };
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            choices.Controls.Add(new Label { Text = "版本通道", AutoSize = true }, 0, 0);
            choices.Controls.Add(new Label { Text = "安裝包", AutoSize = true }, 1, 0);
            choices.Controls.Add(new Label { Text = "下載線路", AutoSize = true }, 2, 0);
            choices.Controls.Add(new Label { Text = "並行下載", AutoSize = true }, 3, 0);
            // DropDownList keeps every item a Choice, which the casts in RouteChoice,
            // ConnectionCount and UpdateSelection rely on.
            foreach (var m in new[] { channel, kind, mirror, connections }) {
                m.DropDownStyle = ComboBoxStyle.DropDownList;
                m.Dock = DockStyle.Top;
                m.Margin = new Padding(0, 0, 12, 0);
            }
            channel.Items.AddRange(new object[] { new Choice("stable", "正式版（建議）"), new Choice("beta", "Beta 測試版") });
            channel.SelectedIndex = 0;
            kind.Items.AddRange(new object[] { new Choice("full", "主程式安裝包"), new Choice("lite", "輕量版安裝包") });
            kind.SelectedIndex = 0;
            // Initial route list only. RebuildRouteChoices replaces it whenever the selected
            // release changes.
            mirror.Items.AddRange(new object[] { new Choice("auto", "自動（依地區）"), new Choice("shanghai", "手動：上海線路"), new Choice("international", "手動：國際線路"), new Choice("sdwan", "手動：SDWAN 原站"), new Choice("proxy", "手動：SDWAN 代理") });
            mirror.SelectedIndex = 0;
            mirror.DropDownWidth = 360;
            connections.Items.AddRange(new object[] { new Choice("1", "1 條"), new Choice("2", "2 條"), new Choice("4", "4 條（預設）"), new Choice("8", "8 條") });
            // Index 2 is the "4" entry, matching the default of 4 that ConnectionCount returns
            // when nothing is selected.
            connections.SelectedIndex = 2;
            choices.Controls.Add(channel, 0, 1); choices.Controls.Add(kind, 1, 1); choices.Controls.Add(mirror, 2, 1); choices.Controls.Add(connections, 3, 1);
            root.Controls.Add(choices);

            allSources.Text = "所有線路同時下載";
            allSources.AutoSize = true;
            allSources.Margin = new Padding(0, 4, 0, 0);
            choices.Controls.Add(allSources, 0, 2);
            choices.SetColumnSpan(allSources, 4);
            channel.SelectedIndexChanged += (_, __) => UpdateSelection();
            kind.SelectedIndexChanged += (_, __) => UpdateSelection();
            // RebuildRouteChoices clears and refills the items, which fires this event. Its
            // caller, UpdateSelection, runs UpdateRouteSummary once the list is complete.
            mirror.SelectedIndexChanged += (_, __) => { if (!rebuildingRoutes) UpdateRouteSummary(); };
            connections.SelectedIndexChanged += (_, __) => UpdateRouteSummary();
            allSources.CheckedChanged += (_, __) => UpdateRouteSummary();
            routeStatus.Dock = DockStyle.Fill; routeStatus.ForeColor = Color.FromArgb(57, 77, 104);
            routeStatus.Padding = new Padding(0, 2, 0, 0);
            root.Controls.Add(routeStatus);

            var info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Padding = new Padding(12, 8, 12, 6) };
            releaseLabel.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            releaseLabel.AutoSize = true;
            note.AutoSize = true; note.ForeColor = Color.FromArgb(91, 108, 130); note.MaximumSize = new Size(680, 0);
            info.Controls.Add(releaseLabel); info.Controls.Add(note);
            root.Controls.Add(info);

            var save = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
            save.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            save.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            save.Controls.Add(new Label { Text = "儲存位置（暫存約需安裝包 2 倍空間，安裝另計）", AutoSize = true }, 0, 0);
            // Defaults to UserProfile\Downloads\LiveEntrance. The box is read-only, so only the
            // folder dialog changes it.
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LiveEntrance");
            folder.ReadOnly = true;
            folder.Dock = DockStyle.Fill;
            browse.Text = "選擇資料夾";
            browse.Dock = DockStyle.Fill;
            browse.Click += (_, __) => {
                using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "選擇安裝檔儲存位置" }) {
                    // Verified files lie in the old folder, so choosing a new one clears them and
                    // disables Install.
                    if (dialog.ShowDialog(this) == DialogResult.OK) { folder.Text = dialog.SelectedPath; ClearVerified(); }
                }
            };
            save.Controls.Add(folder, 0, 1);
            save.Controls.Add(browse, 1, 1);
            root.Controls.Add(save);

            var progressPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 12, 0, 0) };
            status.AutoSize = true;
            status.Text = "正在讀取官方版本清單…";
            progress.Height = 18;
            progress.Dock = DockStyle.Top;
            // The bar counts in tenths of a percent. OnProgress scales received/total into
            // 0..1000.
            progress.Maximum = 1000;
            detail.AutoSize = true; detail.MaximumSize = new Size(690, 38); detail.AutoEllipsis = true; detail.ForeColor = Color.FromArgb(92, 107, 126);
            progressPanel.Controls.Add(status); progressPanel.Controls.Add(progress); progressPanel.Controls.Add(detail);
            root.Controls.Add(progressPanel);

            var feedback = new Label {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                BackColor = Color.FromArgb(234, 240, 248),
                ForeColor = Color.FromArgb(57, 77, 104),
                Text = "偵測斷線後立即重連並續傳；按「暫停」或關閉下載器即可停止重連。\r\n支援分段並行與線路備援，安裝前核對檔案大小及 SHA256。\r\n請用 Chrome 或 Edge 開啟下載連結，勿使用微信內建瀏覽器。"
            };
            root.Controls.Add(feedback);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 10, 0, 0) };
            download.Text = "開始下載／續傳"; download.Width = 150; download.BackColor = Color.FromArgb(31, 91, 187); download.ForeColor = Color.White; download.FlatStyle = FlatStyle.Flat;
            pause.Text = "暫停"; pause.Width = 70; install.Text = "安裝"; install.Width = 90; reveal.Text = "開啟資料夾"; reveal.Width = 110;
            openLog.Text = "開啟紀錄"; openLog.Width = 95;
            openLog.Click += (_, __) => {
                // Writes a marker entry, then opens the log file path in the text editor. Any
                // failure is shown in the status and detail labels instead of being thrown.
                try { DownloadDiagnosticLog.Write("log-opened", "downloader=1.11.1"); Process.Start(new ProcessStartInfo("notepad.exe", "\"" + DownloadDiagnosticLog.FilePath + "\"") { UseShellExecute = true }); }
                catch (Exception ex) { status.Text = "無法開啟紀錄"; detail.Text = ex.Message; }
            };
            // The order in this array sets the left-to-right button order in the flow panel.
            foreach (var b in new[] { download, pause, install, reveal, openLog }) { b.Height = 34; b.Margin = new Padding(0, 0, 10, 0); actions.Controls.Add(b); }
            download.Click += async (_, __) => await StartDownload();
            pause.Click += (_, __) => PauseDownload();
            install.Click += async (_, __) => await StartInstall();
            // Opens the folder only if it exists. Errors go to the labels.
            reveal.Click += (_, __) => { try { if (Directory.Exists(folder.Text)) Process.Start(new ProcessStartInfo(folder.Text) { UseShellExecute = true }); } catch (Exception ex) { status.Text = "無法開啟資料夾"; detail.Text = ex.Message; } };
            root.Controls.Add(actions);
            root.Controls.Add(new Label { Text = "下載器 1.11.1  ·  jalvadex.com", AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(0, 8, 0, 0) });
            // Before the manifest arrives, UpdateSelection finds no release, so Download stays
            // disabled. The load waits for Shown so that the window handle exists for the
            // BeginInvoke calls made by the late region update.
            SetBusy(false); UpdateSelection(); Shown += async (_, __) => await LoadManifest();
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Toggles every input together. The mirror box also stays off while all-sources is
        /// checked. Download needs a non-null plan. Pause needs the cancellation source, so callers
        /// create it before calling SetBusy(true). Install needs a verified installer, plus a
        /// verified payload when the release has one.
        /// </summary>
        void SetBusy(bool value) {
            busy = value;
            channel.Enabled = !value; kind.Enabled = !value; mirror.Enabled = !value && !allSources.Checked; allSources.Enabled = !value; connections.Enabled = !value; browse.Enabled = !value; retryManifest.Enabled = !value;
            download.Enabled = !value && CurrentPlan() != null; pause.Enabled = value && cancellation != null;
            install.Enabled = !value && selected != null && verifiedPath != null && (selected.payload == null || verifiedPayloadPath != null);
        }
        /// <summary>
        /// Only disables Install. The other controls are left for SetBusy to settle.
        /// </summary>
        void ClearVerified() { verifiedPath = null; verifiedPayloadPath = null; install.Enabled = false; }
        string RouteChoice { get { return mirror.SelectedItem == null ? "auto" : ((Choice)mirror.SelectedItem).Id; } }
        int ConnectionCount { get { return connections.SelectedItem == null ? 4 : int.Parse(((Choice)connections.SelectedItem).Id); } }
        /// <summary>
        /// All-sources always plans with the "auto" route. The method returns null when
        /// PackageDownloader reports that the selected release cannot use that route, and a null
        /// plan keeps Download disabled.
        /// </summary>
        DownloadPlan CurrentPlan() {
            string route = allSources.Checked ? "auto" : RouteChoice;
            if (!PackageDownloader.CanDownload(selected, route, region)) return null;
            return GeoRouting.CreatePlan(selected, route, region);
        }
        /// <summary>
        /// Null becomes Unknown, so region is never null for the property reads in
        /// UpdateRouteSummary.
        /// </summary>
        void ApplyRegion(RegionInfo value) {
            region = value ?? RegionInfo.Unknown();
            UpdateRouteSummary();
        }
        /// <summary>
        /// Refills the route list for the selected release and tries to keep the previous choice.
        /// Releases with registry nodes list one "node:"+nodeId entry per mirror, ordered by
        /// priority. A previous plain id such as "shanghai" is rewritten to "node:shanghai" so it
        /// can match a node. If nothing matches, a placeholder carrying the old id is appended and
        /// selected. For example, if "node:x" is missing from the new release, the list becomes
        /// auto, the nodes, then "node:x", and that last entry stays selected.
        /// </summary>
        void RebuildRouteChoices() {
            string previous = RouteChoice;
            rebuildingRoutes = true;
            try {
                mirror.Items.Clear();
                mirror.Items.Add(new Choice("auto", "自動（依地區）"));
                if (NodeRegistry.HasNodes(selected)) {
                    foreach (Mirror mirrorOption in selected.mirrors.OrderBy(m => m.priority)) mirror.Items.Add(new Choice("node:" + mirrorOption.nodeId, "手動：" + mirrorOption.label));
                    if (previous != "auto" && !previous.StartsWith("node:", StringComparison.Ordinal)) previous = "node:" + previous;
                } else {
                    mirror.Items.AddRange(new object[] { new Choice("shanghai", "手動：上海線路"), new Choice("international", "手動：國際線路"), new Choice("sdwan", "手動：SDWAN 原站"), new Choice("proxy", "手動：SDWAN 代理") });
                }
                int index = -1;
                // Scans every item, so if ids repeat, the last match wins.
                for (int i = 0; i < mirror.Items.Count; i++) if (((Choice)mirror.Items[i]).Id == previous) index = i;
                if (index < 0) { index = mirror.Items.Count; mirror.Items.Add(new Choice(previous, "所選節點（此版本未提供）")); }
                mirror.SelectedIndex = index;
            } finally {
                // Reset in finally, so an exception cannot leave the mirror handler muted.
                rebuildingRoutes = false;
            }
        }
        /// <summary>
        /// Builds the two-line route text in stages, and each later stage overwrites the earlier
        /// text: the node text, then the all-sources text, then the message for a missing route.
        /// </summary>
        void UpdateRouteSummary() {
            mirror.Enabled = !busy && !allSources.Checked;
            string regionText = region.Known ? "網路出口：" + region.DisplayCountry : "地區暫無法判斷";
            // Any id not matched here, including node ids, falls back to the international text.
            // For node ids it is replaced below when a plan exists.
            string modeText = RouteChoice == "auto" ? "自動：" + (region.PreferShanghai ? "上海優先" : "國際優先") : RouteChoice == "shanghai" ? "手動：上海線路" : RouteChoice == "proxy" ? "手動：SDWAN 代理線路" : RouteChoice == "sdwan" ? "手動：SDWAN 原站" : "手動：國際線路";
            routeStatus.Text = modeText + "  ·  " + regionText + "  ·  最多 " + ConnectionCount + " 條並行\r\n" + (RouteChoice == "proxy" ? "203.0.113.56 轉接 SDWAN 安裝包，可暫停後續傳。" : RouteChoice == "international" ? "download.jalvadex.com:18443 國際節點，可暫停後續傳。" : RouteChoice == "sdwan" ? "sdwan.tw 原始下載連結，可暫停後續傳。" : "依目前網路出口判斷；使用 VPN 或代理時可手動改選線路。");
            DownloadPlan route = CurrentPlan();
            if (RouteChoice.StartsWith("node:", StringComparison.Ordinal) && route != null) {
                // Reads the first mirror of the plan's release and shows only its host and port.
                Mirror nodeMirror = route.Release.mirrors[0];
                Uri uri = new Uri(nodeMirror.url);
                routeStatus.Text = "手動：" + nodeMirror.label + "  ·  " + regionText + "  ·  最多 " + ConnectionCount + " 條並行\r\n" + uri.Authority + "；固定使用此節點，可暫停後續傳。";
            }
            if (allSources.Checked) {
                // Counts distinct mirror URLs by ordinal comparison, so duplicate entries add no
                // source.
                int installerSources = route == null ? 0 : route.Release.mirrors.Select(m => m.url).Distinct(StringComparer.Ordinal).Count();
                Release payloadRelease = selected == null ? null : ManifestClient.PayloadRelease(selected);
                int payloadSources = payloadRelease == null ? 0 : payloadRelease.mirrors.Select(m => m.url).Distinct(StringComparer.Ordinal).Count();
                // The total is min(8, max(connections, sources)). For example, 4 connections with
                // 6 sources gives 6, and 2 connections with 12 sources is capped at 8.
                routeStatus.Text = "所有線路同時下載  ·  " + installerSources + " 個來源  ·  總並行最多 " + Math.Min(8, Math.Max(ConnectionCount, installerSources)) + " 條\r\n各來源依序分工下載分段；超過並行上限時輪替使用，保留續傳進度。";
                // When the release has a payload, this replaces the text above and uses the larger
                // of the two source counts in the same formula.
                if (payloadRelease != null) routeStatus.Text = "所有線路同時下載  ·  安裝程式 " + installerSources + " 源／素材 " + payloadSources + " 源\r\n每個檔案最多 " + Math.Min(8, Math.Max(ConnectionCount, Math.Max(installerSources, payloadSources))) + " 條並行，保留續傳進度。";
            }
            if (selected != null && route == null) routeStatus.Text = "這個版本尚未提供所選線路，請改選自動或其他線路。";
            // While busy, SetBusy decides the Download state instead.
            if (!busy) download.Enabled = route != null;
        }
        void UpdateSelection() {
            // The combo boxes are disabled while busy. LoadManifest calls this before
            // SetBusy(true) and again after SetBusy(false).
            if (busy) return;
            // Verified paths belong to the previous release, so any change of channel or kind
            // drops them.
            ClearVerified();
            string selectedChannel = ((Choice)channel.SelectedItem).Id;
            string selectedKind = ((Choice)kind.SelectedItem).Id;
            // Takes the first release whose channel and package kind both match. It stays null
            // while no manifest is loaded.
            selected = manifest == null ? null : manifest.releases.FirstOrDefault(r => r.channel == selectedChannel && r.packageKind == selectedKind);
            RebuildRouteChoices();
            releaseLabel.Text = manifest == null ? (manifestLoading ? "正在讀取版本清單…" : manifestError != null ? "無法讀取版本清單" : "等待讀取版本清單") : selected == null ? "此通道目前尚未提供這種安裝包" : "v" + selected.version + "   ·   " + FormatBytes(ManifestClient.TotalDownloadSize(selected)) + (selected.payload == null ? "" : "（完整下載）");
            note.Text = manifest == null ? (manifestError != null ? "請按「重新讀取版本」，或按「開啟紀錄」查看原因。" : "取得版本清單後即可選擇安裝包。") : selectedKind == "lite" ? "輕量包僅供已有相容完整資源庫的電腦更新。首次安裝請選主程式安裝包。" : selected != null && selected.payload != null ? "包含安裝程式與完整素材；兩者都下載並校驗後才能安裝，安裝時使用本機檔案。" : selectedChannel == "beta" ? "Beta 版本供測試使用，可能與正式版功能不同。" : "安裝主程式後即可啟動。需要內建動畫時，再從程式內下載資源包。";
            // The status is left alone without a manifest, so a load error stays visible.
            if (manifest != null) status.Text = selected == null ? "請改選其他通道或安裝包。" : "準備下載";
            progress.Value = 0;
            if (manifest != null) detail.Text = "";
            // Re-evaluates the buttons for the new selection and the cleared verification.
            SetBusy(false);
            UpdateRouteSummary();
        }

        /// <summary>
        /// Turns a null result or any failure into Unknown and reports the exception. The
        /// cancellation check inside catch rethrows as OperationCanceledException instead, so a
        /// cancelled lookup is neither reported nor turned into Unknown.
        /// </summary>
        static RegionInfo RegionOrUnknown(Func<RegionInfo> fetch, CancellationToken token, Action<Exception> report) {
            try {
                token.ThrowIfCancellationRequested();
                var result = fetch();
                token.ThrowIfCancellationRequested();
                return result ?? RegionInfo.Unknown();
            } catch (Exception ex) {
                token.ThrowIfCancellationRequested();
                report(ex);
                return RegionInfo.Unknown();
            }
        }

        async Task LoadManifest() {
            if (busy) return;
            // Resets the state and runs UpdateSelection while manifestLoading is true, so the
            // labels show the loading text before any fetch begins.
            ClearVerified(); manifest = null; manifestLoading = true; manifestError = null; UpdateSelection();
            // The generation and stopwatch are captured by the late region continuation below.
            int generation = ++manifestGeneration; var clock = Stopwatch.StartNew();
            cancellation = new CancellationTokenSource(); SetBusy(true); status.Text = "正在讀取版本與判斷下載線路…"; detail.Text = "";
            CancellationToken token = cancellation.Token;
            var manifestTask = Task.Run(delegate { return FetchManifest(token); });
            CancellationTokenSource localDeadline = null;
            Task<RegionInfo> regionTask;
            // If another region lookup still holds the flag, this load does not wait and uses
            // Unknown at once.
            if (Interlocked.CompareExchange(ref activeRegionWorker, 1, 0) == 0) {
                // The linked source lets the main cancellation stop the lookup, and also lets the
                // finally block below cancel the lookup alone.
                localDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                regionTask = Task.Run(delegate {
                    // The worker disposes the linked source and releases the flag when it ends.
                    // This is why CancelAfter in the finally block below catches
                    // ObjectDisposedException.
                    try { return RegionOrUnknown(delegate { return FetchRegion(localDeadline.Token); }, localDeadline.Token, delegate(Exception ex) { DownloadDiagnosticLog.Write("region-error", DownloadDiagnosticLog.Describe(ex)); }); }
                    finally { localDeadline.Dispose(); Interlocked.Exchange(ref activeRegionWorker, 0); }
                });
                // Reads the Exception property of a faulted task so the fault counts as observed.
                regionTask.ContinueWith(delegate(Task<RegionInfo> t) { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            } else regionTask = Task.FromResult(RegionInfo.Unknown());
            try {
                // Only the manifest is awaited. The region task is checked for completion but
                // never awaited here.
                manifest = await manifestTask;
                // Uses the region only if it has already finished. Otherwise Unknown is shown for
                // now.
                ApplyRegion(regionTask.Status == TaskStatus.RanToCompletion ? regionTask.Result : RegionInfo.Unknown());
                // A late region result is applied only if it completes within 5000 ms of the load
                // starting. The posted delegate checks again that the form is alive, that this is
                // the same load generation, that the manifest is still loaded and that the time
                // limit still holds. For example, a region that finishes at 3.2 s is applied, and
                // one that finishes at 6 s is ignored.
                if (regionTask.Status != TaskStatus.RanToCompletion) regionTask.ContinueWith(t => {
                    if (t.Status != TaskStatus.RanToCompletion || clock.ElapsedMilliseconds > 5000) return;
                    try {
                        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate {
                            if (!IsDisposed && generation == manifestGeneration && manifest != null && clock.ElapsedMilliseconds <= 5000) {
                                ApplyRegion(t.Result);
                            }
                        }));
                    } catch (InvalidOperationException) { }
                });
                // Region failures and late results do not change this status.
                status.Text = "版本清單已更新";
            }
            catch (OperationCanceledException) { manifestError = "已取消讀取版本清單。"; status.Text = manifestError; detail.Text = manifestError; }
            catch (Exception ex) { DownloadDiagnosticLog.Write("manifest-error", DownloadDiagnosticLog.Describe(ex)); manifest = null; manifestError = ex.Message; ApplyRegion(regionTask.Status == TaskStatus.RanToCompletion ? regionTask.Result : RegionInfo.Unknown()); status.Text = "無法讀取版本清單"; detail.Text = manifestError; }
            finally {
                // Only after a failed or cancelled manifest load is a still-running region lookup
                // cancelled, 1 ms later. After a successful load it keeps running for the late
                // update.
                if (manifest == null && localDeadline != null && !regionTask.IsCompleted) {
                    try { localDeadline.CancelAfter(1); } catch (ObjectDisposedException) { }
                }
                // Disposes and nulls the cancellation source before SetBusy(false), so Pause ends
                // disabled. UpdateSelection runs after the busy flag clears because it returns
                // early while busy. FinishClose comes last.
                manifestLoading = false; cancellation.Dispose(); cancellation = null; SetBusy(false); UpdateSelection(); FinishClose();
            }
        }

        async Task StartDownload() {
            if (busy || selected == null) return;
            DownloadPlan route = CurrentPlan();
            if (route == null) return;
            ClearVerified();
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            // The controls are read here, on the UI thread, and copied into locals for the worker
            // delegate.
            Release release = selected;
            string selectedRoute = RouteChoice;
            RegionInfo downloadRegion = region;
            int parallelCount = ConnectionCount;
            bool useAllSources = allSources.Checked;
            string directory = folder.Text;
            CancellationToken token = cancellation.Token;
            int generation = ++downloadGeneration;
            // Resets the throttle so the first progress update of this run is shown.
            Interlocked.Exchange(ref lastProgressTicks, 0);
            // Logs the selected route even when all-sources is on, although the download itself
            // plans with "auto" in that case.
            DownloadDiagnosticLog.Write("download-start", "downloader=1.11.1 version=" + release.version + " channel=" + release.channel + " package=" + release.packageKind + " route=" + RouteChoice + " allSources=" + useAllSources + " connections=" + parallelCount + " totalBytes=" + ManifestClient.TotalDownloadSize(release));
            var downloader = new PackageDownloader();
            Action<DownloadProgress> progressHandler = delegate (DownloadProgress progressUpdate) {
                if (progressUpdate.reconnecting) {
                    // Log the first attempts and then periodically, so a flaky
                    // connection is diagnosable without filling the log.
                    if (progressUpdate.reconnectAttempt <= 3 || progressUpdate.reconnectAttempt % 10 == 0) {
                        DownloadDiagnosticLog.Write("reconnect", "attempt=" + progressUpdate.reconnectAttempt + " source=" + progressUpdate.mirror + " saved=" + progressUpdate.received);
                    }
                }
                OnProgress(progressUpdate, generation);
            };
            // Attached for each run and detached in finally, so a reused downloader does not keep
            // the handler.
            downloader.Progress += progressHandler;
            try {
                // Runs the whole download and verification on the thread pool. On success it
                // returns the installer path and the payload path.
                DownloadedPackage downloaded = await Task.Run(delegate { return downloader.Download(release, directory, selectedRoute, downloadRegion, parallelCount, useAllSources, token); });
                // Set only on success. Any exception leaves both null from the ClearVerified call
                // above.
                verifiedPath = downloaded.InstallerPath;
                verifiedPayloadPath = downloaded.PayloadPath;
                DownloadDiagnosticLog.Write("download-verified", release.fileName + " payload=" + (release.payload == null ? "none" : release.payload.fileName));
                progress.Value = 1000; status.Text = "完整下載完成，檔案校驗通過"; detail.Text = release.payload == null ? "按「安裝」即可開始。" : "程式與素材都已下載；請由這裡按「安裝」，使用本機檔案完成安裝。";
            }
            catch (OperationCanceledException) { DownloadDiagnosticLog.Write("download-paused", release.fileName); status.Text = "已暫停，下載進度已保留"; detail.Text = "按「開始下載／續傳」即可繼續。"; }
            catch (Exception ex) { DownloadDiagnosticLog.Write("download-error", DownloadDiagnosticLog.Describe(ex)); status.Text = "下載尚未完成（可開啟紀錄查看原因）"; detail.Text = ex.Message; }
            finally { downloader.Progress -= progressHandler; downloadGeneration++; cancellation.Dispose(); cancellation = null; SetBusy(false); FinishClose(); }
        }

        /// <summary>
        /// Only cancels the token. The running operation's catch writes the final status.
        /// </summary>
        void PauseDownload() {
            if (cancellation == null) return;
            status.Text = "正在暫停…";
            cancellation.Cancel();
        }

        /// <summary>
        /// Called from worker threads. An update that is not a reconnect is dropped if it arrives
        /// within 2,000,000 ticks (0.2 s) of the last forwarded one, unless received has reached
        /// total. If CompareExchange loses to another thread in the same window, this update is
        /// dropped too.
        /// </summary>
        void OnProgress(DownloadProgress update, int generation) {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            long now = DateTime.UtcNow.Ticks;
            long previous = Interlocked.Read(ref lastProgressTicks);
            if (!update.reconnecting && now - previous < 2000000 && update.received < update.total) return;
            if (Interlocked.CompareExchange(ref lastProgressTicks, now, previous) != previous) return;
            try { BeginInvoke(new Action(delegate {
                // Rechecked on the UI thread, so an update posted just before a pause, a finish or
                // a new run cannot overwrite that run's final text.
                if (!busy || IsDisposed || generation != downloadGeneration || cancellation == null || cancellation.IsCancellationRequested) return;
                status.Text = update.stage + (string.IsNullOrEmpty(update.mirror) ? "" : " · " + update.mirror);
                // For example, 300 MB of 1200 MB gives 250. Max(1, total) avoids dividing by zero
                // when the total is 0, and the value is clamped to the bar's range.
                progress.Value = (int)Math.Max(0, Math.Min(1000, update.received * 1000.0 / Math.Max(1, update.total)));
                string speed = update.bytesPerSecond > 0 ? "   " + FormatBytes((long)update.bytesPerSecond) + "/秒" : "";
                // The remaining time is bytes left divided by the speed. For example, 600 MB left
                // at 5 MB/s is 120 s, which FormatTime shows as 2 minutes.
                string remaining = update.bytesPerSecond > 0 ? "   剩餘約 " + FormatTime((update.total - update.received) / update.bytesPerSecond) : "";
                detail.Text = FormatBytes(update.received) + " / " + FormatBytes(update.total) + speed + remaining + (update.reconnecting ? "   進度已保留；按「暫停」可停止自動重連。" : "");
            })); }
            catch (InvalidOperationException) { return; }
        }

        /// <summary>
        /// Checks the installer against the manifest again, by size and then by SHA-256, before it
        /// starts. The payload goes through InstallerPayloadCache.Prepare instead of being hashed
        /// here, and its lease stays open until the installer process exits.
        /// </summary>
        async Task StartInstall() {
            if (busy || selected == null || verifiedPath == null || (selected.payload != null && verifiedPayloadPath == null)) return;
            Release release = selected;
            string path = verifiedPath;
            string payloadPath = verifiedPayloadPath;
            cancellation = new CancellationTokenSource(); SetBusy(true); status.Text = "安裝前再次核對檔案…";
            // A fresh generation drops progress left over from earlier runs and lets Prepare's
            // progress through.
            int generation = ++downloadGeneration;
            Interlocked.Exchange(ref lastProgressTicks, 0);
            try {
                await Task.Run(delegate {
                    ManifestClient.ValidateRelease(release);
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        if (input.Length != release.size) throw new InvalidDataException("檔案已被修改，請重新下載。");
                        using (var sha = SHA256.Create()) {
                            // Hashes in 1 MiB blocks and checks for cancellation between blocks,
                            // so Pause or close can stop a long hash.
                            var buffer = new byte[1024 * 1024]; int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { cancellation.Token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, count, buffer, 0); }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // BitConverter writes the hash as dash-separated hex pairs. The dashes
                            // are removed, and the result is compared case-insensitively with the
                            // manifest hash.
                            if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("檔案已被修改，請重新下載。");
                        }
                    }
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Prepare's progress goes through OnProgress with this run's generation, so it
                    // gets the same throttling as download progress.
                    using (var lease = InstallerPayloadCache.Prepare(release, payloadPath, cancellation.Token, delegate (long received, long total) {
                        OnProgress(new DownloadProgress { stage = "正在準備本機安裝資料", received = received, total = total }, generation);
                    })) {
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Starts the installer through the shell, with the installer's own folder
                        // as the working directory.
                        using (var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) })) {
                            // From here on, OnClosing stops cancelling. A close request waits
                            // until the installer exits, and then FinishClose closes the form.
                            installationRunning = true;
                            BeginInvoke(new Action(delegate { pause.Enabled = false; status.Text = "安裝程式已開啟"; detail.Text = release.payload == null ? "請依安裝視窗操作。" : "正在使用已下載的本機檔案安裝，請依安裝視窗操作。"; }));
                            // A shell start can return no process object. In that case the method
                            // does not wait.
                            if (process != null) process.WaitForExit();
                        }
                    }
                });
                // Reached only after the installer has exited or no process was returned.
                status.Text = "安裝視窗已關閉"; detail.Text = "下載檔案已保留，可再次安裝。";
            } catch (OperationCanceledException) { status.Text = "已取消安裝前校驗。"; }
            catch (Exception ex) { status.Text = "尚未啟動安裝"; detail.Text = ex.Message; if (ex is IOException || ex is InvalidDataException) ClearVerified(); }
            finally { installationRunning = false; downloadGeneration++; cancellation.Dispose(); cancellation = null; SetBusy(false); FinishClose(); }
        }

        /// <summary>
        /// When idle, the form closes normally. Otherwise the close is refused and remembered, the
        /// form is disabled and the running operation is cancelled unless the installer is already
        /// running. The operation's finally then calls FinishClose.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) {
            if (!busy) return;
            e.Cancel = true; closeRequested = true; Enabled = false;
            if (cancellation != null && !installationRunning) cancellation.Cancel();
        }
        /// <summary>
        /// Posted so Close runs after the current finally has finished and busy is already false.
        /// OnClosing disabled the form, and Mono ignores Close on a disabled form, so it is enabled again.
        /// </summary>
        void FinishClose() { if (closeRequested) BeginInvoke(new Action(delegate { Enabled = true; Close(); })); }
        /// <summary>
        /// Uses binary units. Below 1 MiB it shows whole KB, so 0 gives "0 KB", and 1,572,864 bytes
        /// gives "1.5 MB".
        /// </summary>
        internal static string FormatBytes(long bytes) { if (bytes >= 1024L*1024*1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB"; if (bytes >= 1024L*1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB"; return (bytes / 1024.0).ToString("0") + " KB"; }
        /// <summary>
        /// Hours are shown with one decimal, and minutes and seconds are rounded up. For example,
        /// 90 s gives 2 minutes and 5400 s gives 1.5 hours.
        /// </summary>
        static string FormatTime(double seconds) { if (seconds >= 3600) return (seconds / 3600).ToString("0.0") + " 小時"; if (seconds >= 60) return Math.Ceiling(seconds / 60).ToString("0") + " 分鐘"; return Math.Ceiling(seconds).ToString("0") + " 秒"; }
    }
}
