/*
 * Builds the main window's header cards and tile groups, shows an operating-system details dialog,
 * and drives the security badge. MakeStatusCard and MakeGroup only build and return controls, so
 * the caller places them. OsInfoRows and WindowsInfo read the same registry key and clean up
 * product names the same way. One feeds the dialog's rows and the other returns a short edition
 * and detail pair. UpdateWinSecIndicator runs WindowsSecurityActive and WindowsUpdateCurrent off
 * the UI thread. It then sets the existing winSecChip and winSecTip fields on the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>Genişlik/yükseklik parametreli istatistik kartı.</summary>
        private Control MakeStatusCard(char glyph, Color accent, int width, int height,
                                       string caption, string value, string sub, Color valueColor,
                                       Label[] subOut = null, bool winFlag = false,
                                       EventHandler onClick = null, bool statusStyle = false)
        {
            // onHead is used for main values and onHeadSoft for captions and sub-lines whenever
            // the caller passes an empty valueColor.
            Color onHead = Color.White, onHeadSoft = Color.FromArgb(208, 226, 250);
            Panel card = new Panel { Width = width, Height = height, Margin = new Padding(6, 0, 0, 0),
                                     Padding = new Padding(4, 0, 8, 0), BackColor = Color.Transparent };

            // The 48-pixel icon strip draws everything in its Paint handler, so it always redraws
            // at its current height. The box is 38 pixels and is centred vertically at x 4.
            Panel icon = new Panel { Dock = DockStyle.Left, Width = 48, BackColor = Color.Transparent };
            icon.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                float box = 38f;
                RectangleF bx = new RectangleF(4, (icon.Height - box) / 2f, box, box);
                // The status style draws its own badge and returns early, so the generic
                // translucent square and the glyph are never drawn for it.
                if (statusStyle)
                {
                    // Windows Güvenlik benzeri kalkan rozeti.
                    RectangleF bb = new RectangleF(4, (icon.Height - 40) / 2f, 40f, 40f);
                    // The dark translucent path, drawn 2 pixels lower, acts as a drop shadow under
                    // the white gradient tile drawn next.
                    using (GraphicsPath sp = Theme.RoundedRect(new RectangleF(bb.X, bb.Y + 2, bb.Width, bb.Height), 11))
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(55, 0, 20, 60))) g.FillPath(sb, sp);
                    using (GraphicsPath gp = Theme.RoundedRect(bb, 11))
                    {
                        using (LinearGradientBrush bg = new LinearGradientBrush(bb, Color.White,
                               Color.FromArgb(232, 240, 252), 90f)) g.FillPath(bg, gp);
                        using (Pen hl = new Pen(Color.FromArgb(200, 255, 255, 255), 1)) g.DrawPath(hl, gp);
                    }
                    SecDraw.Shield(g, new RectangleF(bb.X + 9, bb.Y + 7, 22f, 25f),
                                  Color.FromArgb(92, 166, 248), Color.FromArgb(24, 96, 214), 1);
                    // The check badge is placed at Right-15 and Bottom-15 with a size of 17, so it
                    // hangs 2 pixels past the tile's bottom-right corner.
                    SecDraw.CheckBadge(g, new RectangleF(bb.Right - 15, bb.Bottom - 15, 17, 17), accent);
                    return;
                }
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                using (GraphicsPath gp = Theme.RoundedRect(bx, 9f)) g.FillPath(bg, gp);
                if (winFlag)
                {
                    // 2x2 kutu: küçük beyaz Windows-bayrak logosu.
                    float cell = 8.5f, gap = 2f;
                    // The flag block is two 8.5-pixel cells plus a 2-pixel gap, 19 pixels in all.
                    // Centring it in the 38-pixel box gives an offset of 9.5 from the box's
                    // corner.
                    float ox = bx.X + (box - (cell * 2 + gap)) / 2f;
                    float oy = bx.Y + (box - (cell * 2 + gap)) / 2f;
                    using (SolidBrush wb = new SolidBrush(Color.White))
                    {
                        g.FillRectangle(wb, ox, oy, cell, cell);
                        g.FillRectangle(wb, ox + cell + gap, oy, cell, cell);
                        g.FillRectangle(wb, ox, oy + cell + gap, cell, cell);
                        g.FillRectangle(wb, ox + cell + gap, oy + cell + gap, cell, cell);
                    }
                }
                else
                {
                    // The glyph character is drawn in the icon font, centred in the box with a
                    // StringFormat. Which symbol appears depends entirely on the char the caller
                    // passes.
                    using (Font gf = new Font("Segoe MDL2 Assets", 19f, GraphicsUnit.Pixel))
                    using (SolidBrush gb = new SolidBrush(Color.White))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.DrawString(glyph.ToString(), gf, gb, bx, sf);
                    }
                }
            };

            // The status branch paints caption, dot and value directly instead of using labels. It
            // returns before the label layout, so sub, subOut and onClick have no effect here.
            if (statusStyle)
            {
                card.Padding = new Padding(4, 0, 6, 0);
                card.Paint += delegate(object s, PaintEventArgs e) {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The rectangle is inset by half a pixel and 4 pixels vertically so the
                    // 1-pixel antialiased border lands on whole pixels. This also leaves a small
                    // gap above and below the card.
                    RectangleF rr = new RectangleF(0.5f, 4.5f, card.Width - 1.5f, card.Height - 9.5f);
                    using (GraphicsPath gp = Theme.RoundedRect(rr, 12))
                    {
                        using (SolidBrush bg = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(bg, gp);
                        using (Pen pen = new Pen(Color.FromArgb(52, 255, 255, 255), 1)) g.DrawPath(pen, gp);
                    }
                };
                Panel statusContent = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                statusContent.Paint += delegate(object s, PaintEventArgs e) {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // Everything is laid out from cy, which centres a 38-pixel block. For example,
                    // a 56-pixel panel gives cy 9, caption at 9, value at 25 and dot centre at 35.
                    int cy = (statusContent.Height - 38) / 2;
                    using (Font f1 = new Font("Segoe UI", 8f))
                        TextRenderer.DrawText(g, caption, f1, new Point(6, cy), onHeadSoft, TextFormatFlags.NoPadding);
                    float dy = cy + 26;
                    // The 10-pixel halo at x 6 and the 5-pixel dot at x 8.5 share the centre point
                    // (11, dy). This keeps the dot concentric with its translucent ring.
                    using (SolidBrush halo = new SolidBrush(Color.FromArgb(70, accent)))
                        g.FillEllipse(halo, 6, dy - 5, 10, 10);
                    using (SolidBrush dot = new SolidBrush(valueColor.IsEmpty ? accent : valueColor))
                        g.FillEllipse(dot, 8.5f, dy - 2.5f, 5, 5);
                    using (Font f2 = new Font("Segoe UI Semibold", 10.5f))
                        TextRenderer.DrawText(g, value, f2, new Point(20, cy + 16),
                            valueColor.IsEmpty ? onHead : valueColor, TextFormatFlags.NoPadding);
                };
                // The Fill panel is added before the left-docked icon. WinForms docks the
                // later-added control first, so the icon claims its 48 pixels and the content
                // takes the rest.
                card.Controls.Add(statusContent);
                card.Controls.Add(icon);
                return card;
            }

            // The label layout has four cases: caption or none, and sub-line or none. Each case
            // has its own block height, and the block is centred vertically.
            bool hasSub = !string.IsNullOrEmpty(sub), hasCap = !string.IsNullOrEmpty(caption);
            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            if (!hasCap)
            {
                int blockH = hasSub ? 40 : 22;
                // The label block is centred but never starts above y 2. For example, height 56
                // with a sub-line and no caption gives blockH 40, topY 8, and the sub-line at 30.
                int topY = Math.Max(2, (height - blockH) / 2);
                content.Controls.Add(new Label { Location = new Point(8, topY), AutoSize = true, Text = value,
                    ForeColor = valueColor.IsEmpty ? onHead : valueColor,
                    Font = new Font("Segoe UI Semibold", 10.5f), BackColor = Color.Transparent });
                if (hasSub) content.Controls.Add(new Label { Location = new Point(8, topY + 22), AutoSize = true, Text = sub,
                    ForeColor = onHeadSoft, Font = new Font("Segoe UI", 8f), BackColor = Color.Transparent });
            }
            else
            {
                int blockH = hasSub ? 50 : 34;
                int topY = Math.Max(2, (height - blockH) / 2);
                content.Controls.Add(new Label { Location = new Point(8, topY), AutoSize = true, Text = caption,
                    ForeColor = onHeadSoft, Font = new Font("Segoe UI", 7.75f), BackColor = Color.Transparent });
                content.Controls.Add(new Label { Location = new Point(8, topY + 15), AutoSize = true, Text = value,
                    ForeColor = valueColor.IsEmpty ? onHead : valueColor,
                    Font = new Font("Segoe UI Semibold", 10f), BackColor = Color.Transparent });
                if (hasSub)
                {
                    Label subLbl = new Label { Location = new Point(8, topY + 35), AutoSize = true, Text = sub, ForeColor = onHeadSoft,
                        Font = new Font("Segoe UI", 7.75f), BackColor = Color.Transparent };
                    content.Controls.Add(subLbl);
                    // Only this branch hands the sub-line label back through subOut[0], so the
                    // caller can change its text later. A null or empty array is simply ignored.
                    if (subOut != null && subOut.Length > 0) subOut[0] = subLbl;
                }
            }

            card.Controls.Add(content);
            card.Controls.Add(icon);

            if (onClick != null)
            {
                // WireClickDeep is given the card rather than the single panel, so clicks anywhere
                // on the card reach onClick. The tooltip is attached only to the card itself.
                WireClickDeep(card, onClick);
                ToolTip tip = new ToolTip();
                tip.SetToolTip(card, "İşletim sistemi ayrıntıları için tıklayın");
            }
            return card;
        }

        /// <summary>İşletim sistemi ayrıntı satırları (kart tıklamasıyla açılan açılır pencere).</summary>
        private static List<Tuple<string, string>> OsInfoRows()
        {
            // Every field starts empty, and any registry failure leaves it that way. The rows then
            // show "-" instead of throwing.
            List<Tuple<string, string>> rows = new List<Tuple<string, string>>();
            string edition = "", display = "", build = "", installed = "";
            int ubr = 0;
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string prod = key.GetValue("ProductName") as string;
                        display = key.GetValue("DisplayVersion") as string;
                        build = key.GetValue("CurrentBuildNumber") as string;
                        // TryParse leaves bn at 0 for a missing or non-numeric build, so the
                        // Windows 11 relabel below is skipped in that case.
                        int bn; int.TryParse(build, out bn);
                        if (!string.IsNullOrEmpty(prod))
                        {
                            // A build of 22000 or higher whose product name still says "Windows
                            // 10" is shown as "Windows 11". The same rule appears in WindowsInfo,
                            // so both places name the system alike.
                            if (bn >= 22000 && prod.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
                                prod = prod.Replace("Windows 10", "Windows 11");
                            // Trailing edition words are removed, and "Core" becomes "Home"
                            // anywhere it appears in the name, before the result is trimmed.
                            prod = prod.Replace(" Single Language", "").Replace(" Evaluation", "").Replace("Core", "Home").Trim();
                            edition = prod;
                        }
                        object u = key.GetValue("UBR");
                        // UBR is used only when the registry returns it as an int. Any other type
                        // keeps ubr at 0, and the build is then shown without a suffix.
                        if (u is int) ubr = (int)u;
                        object inst = key.GetValue("InstallDate");
                        if (inst is int)
                        {
                            // The DWORD comes back as a signed int, and casting it through uint
                            // turns negative values into their unsigned range. The value is then
                            // treated as seconds after the Unix epoch and shown in local time as
                            // day.month.year.
                            long epoch = (uint)(int)inst;
                            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch).ToLocalTime();
                            installed = d.ToString("dd.MM.yyyy");
                        }
                    }
                }
            }
            catch { }
            // The bitness of the operating system comes from Environment. The processor part is
            // added only when PROCESSOR_ARCHITECTURE is set, and any value containing "64" maps to
            // the x64 label. A 32-bit process on a 64-bit system sees "x86" there, and the
            // machine's own architecture in PROCESSOR_ARCHITEW6432, which is then read instead.
            string sys = Environment.Is64BitOperatingSystem ? "64 bit işletim sistemi" : "32 bit işletim sistemi";
            try
            {
                string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                if (!string.IsNullOrEmpty(pa))
                    sys += ", " + (pa.IndexOf("64", StringComparison.OrdinalIgnoreCase) >= 0 ? "x64 tabanlı işlemci" : "x86 tabanlı işlemci");
            }
            catch { }
            // The build and the UBR are joined with a dot. For example, build "22631" with UBR
            // 3447 gives "22631.3447", and a UBR of 0 leaves just "22631".
            string osBuild = build + (ubr > 0 ? "." + ubr : "");
            // The row order here is the order shown in the dialog, and each tuple is a label and
            // its value.
            rows.Add(Tuple.Create("Cihaz adı", Environment.MachineName));
            rows.Add(Tuple.Create("Sistem türü", sys));
            rows.Add(Tuple.Create("Edisyon", string.IsNullOrEmpty(edition) ? "-" : edition));
            rows.Add(Tuple.Create("Sürüm", string.IsNullOrEmpty(display) ? "-" : display));
            rows.Add(Tuple.Create("Yüklenme tarihi", string.IsNullOrEmpty(installed) ? "-" : installed));
            rows.Add(Tuple.Create("İS derlemesi", string.IsNullOrEmpty(osBuild) ? "-" : osBuild));
            return rows;
        }

        private void ShowOsInfoDialog()
        {
            List<Tuple<string, string>> rows = OsInfoRows();
            // The client height grows by 38 pixels per row on top of a fixed 112. Six rows give
            // 340, so every row fits without scrolling.
            using (Form dlg = new Form { Text = "İşletim Sistemi", Icon = this.Icon, Font = new Font("Segoe UI", 10F),
                        BackColor = Theme.Background, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog,
                        MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                        ClientSize = new Size(460, 112 + (rows.Count * 38)) })
            {
                Color blue = Color.FromArgb(0, 120, 215);
                Panel head = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.Transparent };
                // The header is painted through PaintColorHeader on every Paint, and Resize forces
                // a repaint so the drawing follows the new width.
                head.Paint += delegate(object s, PaintEventArgs e) { PaintColorHeader(e.Graphics, head, blue, '\uE770', "İşletim Sistemi"); };
                head.Resize += delegate { head.Invalidate(); };

                Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent,
                                         Padding = new Padding(22, 12, 22, 8) };
                // Rows are added from last to first because Top-docked controls added later are
                // docked first. Adding them in reverse puts rows[0] at the top.
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    Panel row = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.Transparent };
                    row.Paint += delegate(object s, PaintEventArgs e) {
                        // Each row draws a divider only along its own top edge, so the first row's
                        // line separates the list from the body padding.
                        using (Pen p = new Pen(Theme.CardBorder)) e.Graphics.DrawLine(p, 0, 0, row.Width, 0);
                    };
                    // The value label is added before the 150-pixel caption label for the same
                    // docking reason. The caption stays on the left, and the value fills the rest
                    // with an ellipsis when it is too long.
                    row.Controls.Add(new Label { Dock = DockStyle.Fill, Text = rows[i].Item2, Tag = "title",
                        ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 9.75f),
                        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent,
                        Padding = new Padding(8, 0, 0, 0), AutoEllipsis = true });
                    row.Controls.Add(new Label { Dock = DockStyle.Left, Width = 150, Text = rows[i].Item1, Tag = "muted",
                        ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 9.5f),
                        TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
                    body.Controls.Add(row);
                }

                Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.Transparent,
                                           Padding = new Padding(22, 8, 22, 12) };
                Button btnClose = new Button { Dock = DockStyle.Right, Width = 100, Height = 32, Text = "Kapat",
                                               Font = new Font("Segoe UI", 10F) };
                UiFx.StyleButton(btnClose, true);
                btnClose.Click += delegate { dlg.Close(); };
                footer.Controls.Add(btnClose);

                // Body, footer and head are added in that order, so the header and footer dock
                // first and the body fills the space between them.
                dlg.Controls.Add(body); dlg.Controls.Add(footer); dlg.Controls.Add(head);
                Theme.AutoTheme(dlg);
                dlg.ShowDialog(this);
            }
        }

        // ---------- Windows Güvenlik / Windows Update rozeti -------------
        private static bool WindowsSecurityActive()
        {
            try
            {
                // The security center namespace is queried through WMI. A missing namespace, or
                // any failure to connect or query, lands in the catch and reports false.
                System.Management.ManagementScope scope =
                    new System.Management.ManagementScope("\\\\.\\root\\SecurityCenter2");
                scope.Connect();
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(
                       scope, new System.Management.ObjectQuery("SELECT productState FROM AntiVirusProduct")))
                    foreach (System.Management.ManagementObject mo in s.Get())
                    {
                        int state = 0;
                        // An unreadable productState stays 0, so that product never counts as
                        // active. One product with bit 0x1000 set is enough to return true.
                        try { state = Convert.ToInt32(mo["productState"]); } catch { }
                        if ((state & 0x1000) == 0x1000) return true;
                    }
            }
            catch { }
            return false;
        }

        private static bool WindowsUpdateCurrent()
        {
            try
            {
                // Windows Update is reached through late binding by ProgID, with all members
                // called by reflection. If the ProgID is not registered, the method reports the
                // system as current.
                Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (sessionType == null) return true;
                object session = Activator.CreateInstance(sessionType);
                object searcher = session.GetType().InvokeMember("CreateUpdateSearcher",
                    System.Reflection.BindingFlags.InvokeMethod, null, session, null);
                // Online is set to false before the search. If setting it throws, the error is
                // ignored and the search still runs.
                try { searcher.GetType().InvokeMember("Online", System.Reflection.BindingFlags.SetProperty, null, searcher, new object[] { false }); }
                catch { }
                // Only software updates that are neither installed nor hidden are counted. Any
                // count above zero means the system is not current.
                object result = searcher.GetType().InvokeMember("Search", System.Reflection.BindingFlags.InvokeMethod,
                    null, searcher, new object[] { "IsInstalled=0 and Type='Software' and IsHidden=0" });
                object updates = result.GetType().InvokeMember("Updates", System.Reflection.BindingFlags.GetProperty, null, result, null);
                int count = Convert.ToInt32(updates.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, updates, null));
                return count == 0;
            }
            catch { return true; /* emin olunmuyorsa kırmızı gösterip kullanıcıyı yanıltma */ }
        }

        private void UpdateWinSecIndicator()
        {
            // Both checks can block on WMI and COM, so they run on a thread pool task. The badge
            // counts as OK only when both return true.
            System.Threading.Tasks.Task.Run(delegate() {
                bool av = WindowsSecurityActive();
                bool wup = WindowsUpdateCurrent();
                bool ok = av && wup;
                try
                {
                    Action apply = delegate() {
                        // The chip may be gone by the time the task finishes, so a null or
                        // disposed chip makes the update a no-op.
                        if (winSecChip == null || winSecChip.IsDisposed) return;
                        winSecChip.Ok = ok;
                        try
                        {
                            // Each combination gets its own tooltip text. For example, with
                            // protection on but updates pending (av true, wup false), only the
                            // "güncel değil" message is shown.
                            string tip = ok ? "Windows güncel ve gerçek zamanlı koruma aktif."
                                      : (!wup && !av) ? "Windows güncel değil ve gerçek zamanlı koruma kapalı."
                                      : (!wup ? "Windows güncel değil."
                                              : "Antivirüs/Defender gerçek zamanlı koruması kapalı.");
                            winSecTip.SetToolTip(winSecChip, tip);
                        }
                        catch { }
                    };
                    // The result is applied only when the form's window handle exists, and it is
                    // marshalled with BeginInvoke when called from the task thread. Without a
                    // handle, the result is dropped.
                    if (this.IsHandleCreated)
                    {
                        if (this.InvokeRequired) this.BeginInvoke(apply);
                        else apply();
                    }
                }
                catch { }
            });
        }

        private static void WindowsInfo(out string edition, out string detail)
        {
            // The defaults are set before the try, so a missing key or an exception still returns
            // "Windows" and an empty detail.
            edition = "Windows"; detail = "";
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null) return;
                    string prod = key.GetValue("ProductName") as string;
                    string display = key.GetValue("DisplayVersion") as string;
                    string build = key.GetValue("CurrentBuildNumber") as string;
                    int bn; int.TryParse(build, out bn);
                    if (!string.IsNullOrEmpty(prod))
                    {
                        if (bn >= 22000 && prod.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
                            prod = prod.Replace("Windows 10", "Windows 11");
                        prod = prod.Replace(" Single Language", "").Replace(" Evaluation", "").Replace("Core", "Home").Trim();
                        edition = prod;
                    }
                    object u = key.GetValue("UBR");
                    // A UBR that is missing or not an int counts as 0, which leaves the build
                    // without a dot suffix.
                    int ubr = (u is int) ? (int)u : 0;
                    string bld = build + (ubr > 0 ? "." + ubr : "");
                    // The detail prefers "version (build)", for example "23H2 (22631.3447)". It
                    // falls back to the version alone, then to "Derleme" plus the build, and stays
                    // empty when neither value exists.
                    if (!string.IsNullOrEmpty(display) && !string.IsNullOrEmpty(build)) detail = display + " (" + bld + ")";
                    else if (!string.IsNullOrEmpty(display)) detail = display;
                    else if (!string.IsNullOrEmpty(build)) detail = "Derleme " + bld;
                }
            }
            catch { }
        }

        // ---------- Grup kartı -------------
        private static Control MakeGroup(string title, Color accent, char glyph, params Button[] tiles)
        {
            // The group is a card with a painted header above a padded one-column grid of tiles.
            // Each tile stretches to an equal share of the height.
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(6, 0, 6, 0), Padding = new Padding(0) };
            // With no tiles, n is clamped to 1 so the grid still gets one row and the percentage
            // below never divides by zero.
            int n = Math.Max(tiles.Length, 1);
            TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = n,
                                                  BackColor = Color.Transparent };
            // Each row gets 100/n percent of the height. Three tiles get 33.3 percent each, with a
            // 3-pixel margin above and below every tile.
            for (int i = 0; i < n; i++) inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / n));
            for (int i = 0; i < tiles.Length; i++)
            {
                tiles[i].Dock = DockStyle.Fill;
                tiles[i].Margin = new Padding(0, 3, 0, 3);
                inner.Controls.Add(tiles[i], 0, i);
            }

            // The padded wrapper keeps the tiles 9 pixels from the card's sides and 8 pixels from
            // its top and bottom.
            Panel padded = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(9, 8, 9, 8) };
            padded.Controls.Add(inner);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.Transparent };
            header.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The header is first filled with the card colour, so the areas outside the
                // rounded corners match the card behind them.
                using (SolidBrush sb = new SolidBrush(Theme.Card)) g.FillRectangle(sb, header.ClientRectangle);
                int w = header.Width, h = header.Height;
                float r = 10f;
                using (GraphicsPath cap = new GraphicsPath())
                {
                    // Only the top corners are rounded, with two 10-pixel-radius arcs. The bottom
                    // edge is a straight line, so the cap joins the card body flush.
                    cap.AddArc(0.5f, 0.5f, r * 2, r * 2, 180, 90);
                    cap.AddArc(w - 1 - r * 2, 0.5f, r * 2, r * 2, 270, 90);
                    cap.AddLine(w - 1, h, 0.5f, h);
                    cap.CloseFigure();
                    // The gradient runs horizontally from a mix of the accent and black, at weight
                    // 0.10, to the plain accent.
                    Color keyC = Theme.Mix(accent, Color.Black, 0.10f), endC = accent;
                    using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, w, h), keyC, endC,
                                                                            LinearGradientMode.Horizontal))
                        g.FillPath(lg, cap);
                }
                using (Font gf = new Font("Segoe MDL2 Assets", 16f, GraphicsUnit.Pixel))
                using (SolidBrush gb = new SolidBrush(Color.White))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // The glyph sits in a 22-pixel square at x 14, centred vertically. The title
                    // starts at x 38, just past it.
                    g.DrawString(glyph.ToString(), gf, gb, new RectangleF(14, (h - 22) / 2f, 22, 22), sf);
                }
                // The title rectangle is w minus 44 wide and is cut with an ellipsis, so long
                // titles never run past the right edge.
                using (Font hf = new Font("Segoe UI Semibold", 9F))
                    TextRenderer.DrawText(g, title, hf, new Rectangle(38, 0, w - 44, h), Color.White,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };

            // The Fill content is added before the Top header, so the header docks first and keeps
            // its 42 pixels.
            card.Controls.Add(padded);
            card.Controls.Add(header);
            return card;
        }
    }
}
