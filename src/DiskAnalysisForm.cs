/*
 * Builds a disk-analysis window. The constructor lays out a header, a strip of per-drive cards,
 * two tabs and a bottom bar, and a scan starts when the form is first shown. RunScan fills the
 * drive strip synchronously, then loads the application list and the top-level folder list on
 * background tasks. Progress from the folder scan goes to a loading overlay and to the summary
 * label. Folder nodes load lazily: each gets a placeholder child, and expanding it fetches its
 * subfolders in the background once. The folder tree is owner-drawn to show a right-aligned size,
 * and both views share OpenPath to show an entry in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    internal class DiskAnalysisForm : Form
    {
        /// <summary>
        /// Callback that receives a one-line result message after each successful scan; RunScan
        /// calls it directly.
        /// </summary>
        private readonly Action<string> log;
        private readonly System.Windows.Forms.FlowLayoutPanel driveStrip;
        private readonly System.Windows.Forms.TreeView folderTree;
        /// <summary>
        /// Overlay added to the folder card after the tree. ShowFolderLoading begins and finishes
        /// it around the top-level folder scan, and UpdateFolderLoading feeds it text and a
        /// percentage.
        /// </summary>
        private LoadingOverlay folderLoading;
        private readonly System.Windows.Forms.ListView appList;
        private readonly System.Windows.Forms.Button btnRefresh;
        private readonly System.Windows.Forms.Label summary;
        /// <summary>
        /// Number of application rows actually added in the last scan, which skips apps whose size
        /// is zero or less; it is used in the summary and log text.
        /// </summary>
        private int appCount;
        /// <summary>
        /// Set for the whole of RunScan so the Shown scan and Refresh clicks never run two scans at
        /// once; it is cleared on both the success path and the error path.
        /// </summary>
        private bool busy;

        public DiskAnalysisForm(Action<string> log, Icon icon)
        {
            this.log = log;
            Text = "Disk Analizi"; Icon = icon; Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(820, 620);
            MinimumSize = new Size(720, 520); BackColor = Theme.Background;

            var header = new GradientPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(66, 9, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, '\uEDA2');
            header.Controls.Add(new Label { Text = "Sürücü doluluğu, en çok yer kaplayan klasörler ve uygulamalar.", Dock = DockStyle.Top, Height = 22, ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
            // Docked-top controls added later are docked first, so this title sits above the
            // subtitle added before it.
            header.Controls.Add(new Label { Text = "Disk Analizi", Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI Semibold", 15f), ForeColor = Color.White, BackColor = Color.Transparent });

            driveStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, AutoScroll = true, WrapContents = false, Padding = new Padding(16, 10, 16, 4), BackColor = Color.Transparent };

            var tabs = new System.Windows.Forms.TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };

            // ---------------- Klasörler (ağaç) ----------------
            var tabFolders = new TabPage("  En Büyük Klasörler  ") { BackColor = Theme.Background, Padding = new Padding(14, 12, 14, 6) };
            folderTree = new System.Windows.Forms.TreeView
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = Color.White, FullRowSelect = true, HideSelection = false,
                ShowLines = false, ShowRootLines = true, ShowPlusMinus = true, ShowNodeToolTips = true,
                ItemHeight = 24, DrawMode = TreeViewDrawMode.OwnerDrawText
            };
            folderTree.DrawNode += FolderTree_DrawNode;
            // Every expand reaches LoadChildren, which returns at once for nodes already loaded,
            // so subfolders are fetched only on the first expansion.
            folderTree.BeforeExpand += (s, e) => LoadChildren(e.Node);
            // Selecting the node under a right click makes SelectedFolder, and so the context
            // menu, act on the clicked node rather than the one selected before.
            folderTree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) folderTree.SelectedNode = e.Node; };
            folderTree.NodeMouseDoubleClick += (s, e) => { }; // çift tıklayınca ağaç açılıyor (varsayılan); sarmalamıyoruz

            var folderMenu = new ContextMenuStrip();
            var fOpen = new ToolStripMenuItem("İlgili dosya konumunu aç");
            fOpen.Click += (s, e) => { var f = SelectedFolder(); if (f != null) OpenPath(f.Path); };
            folderMenu.Items.Add(fOpen);
            // Enabled only when a node with a FolderNode tag and a non-empty path is selected;
            // placeholder nodes such as the loading row have no tag, so they disable it.
            folderMenu.Opening += (s, e) => { var f = SelectedFolder(); fOpen.Enabled = f != null && !string.IsNullOrEmpty(f.Path); };
            folderTree.ContextMenuStrip = folderMenu;
            var folderCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
            folderCard.Controls.Add(folderTree);
            folderLoading = new LoadingOverlay();
            folderCard.Controls.Add(folderLoading);
            tabFolders.Controls.Add(folderCard);

            // ---------------- Uygulamalar (liste, kurulum klasörü katmanı) ----------------
            var tabApps = new TabPage("  En Büyük Uygulamalar  ") { BackColor = Theme.Background, Padding = new Padding(14, 12, 14, 6) };
            appList = MakeList();
            appList.Columns.Add("Uygulama", 300);
            appList.Columns.Add("Yayıncı", 240);
            appList.Columns.Add("Boyut (yaklaşık)", 120, HorizontalAlignment.Right);
            appList.DoubleClick += (s, e) => OpenSelected(appList);
            AttachOpenMenu(appList);
            var appCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
            appCard.Controls.Add(appList);
            tabApps.Controls.Add(appCard);

            tabs.TabPages.Add(tabFolders);
            tabs.TabPages.Add(tabApps);

            var tabsHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 6), BackColor = Color.Transparent };
            tabsHost.Controls.Add(tabs);

            // ---------------- Alt bar ----------------
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12), BackColor = Color.Transparent };
            btnRefresh = new Button { Text = "Yenile", Size = new Size(100, 36), Location = new Point(0, 0) };
            UiFx.StyleButton(btnRefresh, true);
            var btnClose = new Button { Text = "Kapat", Size = new Size(100, 36), Location = new Point(110, 0) };
            UiFx.StyleButton(btnClose, false);
            summary = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), ForeColor = Theme.MutedText, Location = new Point(0, 10) };
            var btnPanel = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Transparent }; btnPanel.Controls.Add(btnClose); btnPanel.Controls.Add(btnRefresh);
            var summaryHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }; summaryHost.Controls.Add(summary);
            bottom.Controls.Add(summaryHost); bottom.Controls.Add(btnPanel);
            btnClose.Click += (s, e) => Close();
            // Both this handler and Shown call RunScan, and the busy flag keeps the two from
            // overlapping.
            btnRefresh.Click += async (s, e) => await RunScan();
            CancelButton = btnClose;

            // WinForms docks controls in reverse order of addition. The header is placed at the
            // top first, then the bottom bar, then the drive strip under the header, and tabsHost
            // fills what remains.
            Controls.Add(tabsHost);
            Controls.Add(driveStrip);
            Controls.Add(bottom);
            Controls.Add(header);

            Shown += async (s, e) => await RunScan();
        }

        // ---------------- uygulama listesi + "konum aç" ----------------
        private static System.Windows.Forms.ListView MakeList()
        {
            // Headers are not clickable, so rows keep the order in which RunScan adds them.
            return new System.Windows.Forms.ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false,
                BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font("Segoe UI", 9.5f), BackColor = Color.White
            };
        }

        private void AttachOpenMenu(System.Windows.Forms.ListView lv)
        {
            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("İlgili dosya konumunu aç");
            open.Click += (s, e) => OpenSelected(lv);
            menu.Items.Add(open);
            // Enabled only when the selected row's Tag holds a non-empty path string, which
            // RunScan sets from the application's path.
            menu.Opening += (s, e) => open.Enabled = lv.SelectedItems.Count > 0 && !string.IsNullOrEmpty(lv.SelectedItems[0].Tag as string);
            lv.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var hit = lv.HitTest(e.Location);   // sağ tıklanan satırı seç ki doğru uygulama açılsın
                if (hit.Item != null) { lv.SelectedItems.Clear(); hit.Item.Selected = true; hit.Item.Focused = true; }
            };
            lv.ContextMenuStrip = menu;
        }

        private void OpenSelected(System.Windows.Forms.ListView lv)
        {
            if (lv.SelectedItems.Count == 0) return;
            OpenPath(lv.SelectedItems[0].Tag as string);
        }

        /// <summary>
        /// A directory is opened in Explorer, and an existing file opens its folder with the file
        /// selected. Any other path does nothing, and a failure to start Explorer is ignored.
        /// </summary>
        private static void OpenPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Trailing backslashes are removed so a path ending in a separator does not put a
                // backslash directly before the closing quote in the Explorer argument.
                path = path.TrimEnd('\\');
                if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
                else if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch { }
        }

        // ---------------- klasör ağacı ----------------
        private class FolderNode { public string Path; public long Size; public bool Partial; public bool Loaded; }

        /// <summary>
        /// Returns null when nothing is selected or when the selected node is a placeholder without
        /// a FolderNode tag.
        /// </summary>
        private FolderNode SelectedFolder()
        {
            return folderTree.SelectedNode != null ? folderTree.SelectedNode.Tag as FolderNode : null;
        }

        private async Task RunScan() {
            // Returns immediately while a scan is running; otherwise the Refresh button stays
            // disabled until the scan ends.
            if (busy) return; busy = true; btnRefresh.Enabled = false;
            summary.ForeColor = Theme.MutedText; summary.Text = "Disk taranıyor... (ilk tarama birkaç dakika sürebilir)";
            appList.Items.Clear(); while (driveStrip.Controls.Count > 0) driveStrip.Controls[0].Dispose();
            List<DriveSummary> drives;
            // Drive information is read on the UI thread; if that call throws, the strip is left
            // empty.
            try { drives = DiskAnalysis.Drives(); } catch { drives = new List<DriveSummary>(); }
            foreach (var d in drives) driveStrip.Controls.Add(MakeDriveCard(d));
            appCount = 0;
            try {
                // Errors from the application scan are swallowed, so a failure here leaves the
                // list empty but still lets the folder scan run.
                var apps = await Task.Run(() => DiskAnalysis.LargestApps());
                // Zero-size entries are dropped. Each row's Tag holds the install path used by
                // OpenSelected and the context menu, and a tooltip is added only when that path is
                // non-empty.
                foreach (var a in apps) { if (a.Size > 0) { var item = new ListViewItem(new[] { a.Name, a.Extra ?? "", DiskAnalysis.Human(a.Size) }); item.Tag = a.Path; if (!string.IsNullOrEmpty(a.Path)) item.ToolTipText = a.Path + "  (çift tıkla / sağ tık: kurulum klasörünü aç)"; appList.Items.Add(item); appCount++; } }
            } catch { }

            folderTree.Nodes.Clear();
            ShowFolderLoading(true);
            // The Progress object is created on the UI thread, so reports from the background scan
            // arrive back on it and UpdateFolderLoading can touch controls directly.
            var progress = new Progress<string>(UpdateFolderLoading);
            List<DiskItem> folders = null; string err = null;
            try { folders = await Task.Run(() => DiskAnalysis.LargestFolders(progress)); }
            catch (Exception ex) { err = ex.Message; }
            ShowFolderLoading(false);
            // On failure the error message is shown and both flags are reset; the application list
            // filled above is kept.
            if (err != null) { summary.ForeColor = Color.FromArgb(185, 28, 28); summary.Text = "Analiz yapılamadı: " + err; busy = false; btnRefresh.Enabled = true; return; }

            folderTree.BeginUpdate();
            foreach (var n in folders) folderTree.Nodes.Add(MakeFolderNode(n));
            folderTree.EndUpdate();

            // The first folder is treated as the largest for the summary; with no folders, the
            // "largest" part is left out.
            long biggest = folders.Count > 0 ? folders[0].Size : 0;
            summary.ForeColor = Color.FromArgb(21, 128, 61);
            summary.Text = "✓ " + folders.Count + " klasör, " + appCount + " uygulama listelendi" + (biggest > 0 ? "  ·  En büyük: " + folders[0].Name + " (" + DiskAnalysis.Human(biggest) + ")" : "") + ".";
            log("Disk Analizi: " + folders.Count + " klasör, " + appCount + " uygulama listelendi.");
            busy = false; btnRefresh.Enabled = true;
        }

        private void ShowFolderLoading(bool on) {
            if (on) folderLoading.Begin('\uEDA2', Color.FromArgb(214, 96, 20), "Diskteki klasörler taranıyor", "Hazırlanıyor...", false);
            else folderLoading.Finish();
        }
        private void UpdateFolderLoading(string msg) {
            summary.ForeColor = Theme.MutedText;
            summary.Text = msg;
            folderLoading.SetDetail(msg);
            // A "(done/total)" pair in the progress text drives the percentage: "(3/12)" gives 3 *
            // 100 / 12 = 25. A total of zero gives 0, and text without the pattern only updates
            // the labels.
            var m = System.Text.RegularExpressions.Regex.Match(msg ?? "", @"\((\d+)/(\d+)\)");
            if (m.Success) { int d = int.Parse(m.Groups[1].Value), t = int.Parse(m.Groups[2].Value); folderLoading.SetPercent(t > 0 ? d * 100 / t : 0); }
        }

        private TreeNode MakeFolderNode(DiskItem f)
        {
            var node = new TreeNode(f.Name);
            // Loaded starts false so the first expansion triggers LoadChildren.
            node.Tag = new FolderNode { Path = f.Path, Size = f.Size, Partial = f.Partial, Loaded = false };
            string tip = f.Path ?? "";
            // The tooltip joins the path, the partial-access note and Extra with a separator; for
            // a partial folder with a path and no Extra it reads "path  ·  note".
            if (f.Partial) tip += (tip.Length > 0 ? "  ·  " : "") + "Bazı alt klasörlere erişilemedi";
            if (!string.IsNullOrEmpty(f.Extra)) tip += (tip.Length > 0 ? "  ·  " : "") + f.Extra;
            if (tip.Length > 0) node.ToolTipText = tip;
            // A placeholder child makes the tree show an expand glyph. It is added only for paths
            // that exist as directories, so no other entry can be expanded.
            if (!string.IsNullOrEmpty(f.Path) && Directory.Exists(f.Path)) node.Nodes.Add(new TreeNode("…"));
            return node;
        }

        private async void LoadChildren(TreeNode node)
        {
            var st = node.Tag as FolderNode;
            if (st == null || st.Loaded || string.IsNullOrEmpty(st.Path)) return;
            // The node is marked loaded before the await, so a second expand during the background
            // call does not start another scan. It also stays loaded if the call fails, leaving
            // the "no subfolders" row.
            st.Loaded = true;
            node.Nodes.Clear(); node.Nodes.Add(new TreeNode("Yükleniyor...") { ForeColor = Theme.MutedText });
            summary.ForeColor = Theme.MutedText; summary.Text = "Taranıyor: " + node.Text + "...";
            List<DiskItem> kids;
            // A failed subfolder scan is treated as an empty result.
            try { kids = await Task.Run(() => DiskAnalysis.SubFolders(st.Path, null)); } catch { kids = new List<DiskItem>(); }
            node.Nodes.Clear();
            if (kids.Count == 0) { node.Nodes.Add(new TreeNode("(alt klasör yok)") { ForeColor = Theme.MutedText }); }
            else { folderTree.BeginUpdate(); foreach (var k in kids) node.Nodes.Add(MakeFolderNode(k)); folderTree.EndUpdate(); }
            summary.ForeColor = Color.FromArgb(21, 128, 61);
            // The size shown is the one stored on the node, not a sum of the children just loaded.
            summary.Text = node.Text + ": " + kids.Count + " alt klasör  ·  " + DiskAnalysis.Human(st.Size);
        }

        // satırı, adı ve sağa yaslı boyutu çiz
        private void FolderTree_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            e.DrawDefault = false;
            Graphics g = e.Graphics;
            var st = e.Node.Tag as FolderNode;
            // Focused nodes are highlighted the same way as selected ones.
            bool sel = (e.State & TreeNodeStates.Selected) != 0 || (e.State & TreeNodeStates.Focused) != 0;
            int right = folderTree.ClientSize.Width;
            // The row runs from the node's left edge to the control's right edge, so the highlight
            // also covers the size text. Math.Max stops the width going negative when the node
            // starts past the visible area.
            var rowRect = new Rectangle(e.Bounds.Left, e.Bounds.Top, Math.Max(0, right - e.Bounds.Left), e.Bounds.Height);

            using (var bg = new SolidBrush(sel ? Color.FromArgb(0, 120, 215) : Color.White)) g.FillRectangle(bg, rowRect);

            Color textColor = sel ? Color.White : Color.FromArgb(31, 41, 55);
            TextRenderer.DrawText(g, e.Node.Text, folderTree.Font, new Point(e.Bounds.Left + 2, e.Bounds.Top + 3), textColor, TextFormatFlags.NoPadding);

            if (st != null && st.Size > 0)
            {
                // Size text is drawn only for positive sizes, with a warning sign appended for
                // folders where some subfolders could not be read.
                string txt = DiskAnalysis.Human(st.Size) + (st.Partial ? "  ⚠" : "");
                Size sz = TextRenderer.MeasureText(g, txt, folderTree.Font, Size.Empty, TextFormatFlags.NoPadding);
                Color c = sel ? Color.White : (st.Partial ? Color.FromArgb(180, 83, 9) : Color.FromArgb(55, 65, 81));
                // The size is right-aligned with a 12 px margin: a measured width of 60 in a 500
                // px wide tree places it at x = 428.
                TextRenderer.DrawText(g, txt, folderTree.Font, new Point(right - sz.Width - 12, e.Bounds.Top + 3), c, TextFormatFlags.NoPadding);
            }
        }

        private static Control MakeDriveCard(DriveSummary d)
        {
            var card = new CardPanel { Size = new Size(238, 58), Margin = new Padding(0, 0, 10, 0), Padding = new Padding(10, 7, 10, 7) };
            var lbl = new Label { Text = d.Name + "  " + d.Label, Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Theme.Text, BackColor = Color.Transparent };
            // The thresholds pick the bar color: 92 percent takes the first color, 80 the second,
            // and anything below 75 the third.
            Color barColor = d.UsedPercent >= 90 ? Color.FromArgb(185, 28, 28) : (d.UsedPercent >= 75 ? Color.FromArgb(180, 83, 9) : Color.FromArgb(21, 128, 61));
            var bar = new Panel { Dock = DockStyle.Top, Height = 8, Margin = new Padding(0, 2, 0, 2), BackColor = Color.FromArgb(230, 234, 240) };
            bar.Paint += (s, e) => {
                // The filled width is proportional to usage: a 200 px bar at 45 percent gets 90
                // px.
                int w = (int)(bar.Width * (d.UsedPercent / 100.0));
                using (var b = new SolidBrush(barColor)) e.Graphics.FillRectangle(b, 0, 0, w, bar.Height);
            };
            var pct = new Label { Text = DiskAnalysis.Human(d.Used) + " / " + DiskAnalysis.Human(d.Total) + "  (%" + d.UsedPercent + " dolu)", Dock = DockStyle.Top, Height = 16, Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.MutedText, BackColor = Color.Transparent };
            // Controls are added bottom-up because docked-top controls added last are placed
            // first, giving name, bar, then usage text from top to bottom.
            card.Controls.Add(pct); card.Controls.Add(bar); card.Controls.Add(lbl);
            return card;
        }
    }
}
