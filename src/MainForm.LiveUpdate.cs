/*
 * Checks for a newer build of the running assembly, downloads it, and supplies the paint and mouse
 * handlers for the login info strip and the forced-update dialog. RunLiveUpdateCheck starts
 * LiveUpdateCheck, which reads a remote version and calls ShowForcedUpdate when it is newer than
 * the assembly's own version. DownloadLiveUpdate fetches the package into a fresh temp folder,
 * extracts it when it is a ZIP or RAR archive, and returns the found executable only when its file
 * version is newer. LoginInfoStrip paints three columns and copies the machine ID when the middle
 * column is clicked. LiveUpdateDialogHandlers holds state in arrays read at index 0, and
 * DialogPaint draws from phase[0]: 0 countdown, 1 download, 2 install, 3 failure.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;

namespace ElmeZo
{
internal partial class MainForm : Form
{
        /// <summary>
        /// Wraps the Task-returning check in an async void method so an event or timer handler can
        /// start it without awaiting; the caller gets no Task to observe.
        /// </summary>
        private async void RunLiveUpdateCheck()
        {
            await this.LiveUpdateCheck();
        }

        private sealed partial class LoginInfoStrip
        {
            /// <summary>
            /// Draws the rounded card, then three equal columns of colW() pixels each: icon tile,
            /// muted label on top, value below.
            /// </summary>
            public void PaintStrip(object s, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The rectangle is one pixel smaller than the panel so the right and bottom edges
                // of the border stay visible.
                using (GraphicsPath cardPath = MainForm.RR(new Rectangle(0, 0, this.panel.Width - 1, this.panel.Height - 1), 12))
                {
                    using (SolidBrush cardBrush = new SolidBrush(Theme.Card))
                    {
                        graphics.FillPath(cardBrush, cardPath);
                    }
                    using (Pen borderPen = new Pen(Theme.CardBorder))
                    {
                        graphics.DrawPath(borderPen, cardPath);
                    }
                }
                // The same colW() value drives the hit tests in StripMouseMove and
                // StripMouseClick, so the clickable area matches the painted middle column.
                int colWidth = this.colW();
                // A null public IP means the lookup has not finished and shows the pending text;
                // an empty string means it failed and shows the failure text.
                string ipText = (this.owner.loginPublicIp == null) ? "alınıyor…" : ((this.owner.loginPublicIp.Length > 0) ? this.owner.loginPublicIp : "alınamadı");
                // The local address is appended to the label only when localIp is non-empty.
                string ipLabel = "Giriş IP Adresi" + ((this.localIp.Length > 0) ? ("  ·  yerel " + this.localIp) : "");
                // Each tuple holds glyph, accent colour, label and value; index 1 is the machine
                // ID column, whose value is replaced by the copied confirmation while copied[0] is
                // set.
                var rows = new Tuple<char, Color, string, string>[]
                {
                    Tuple.Create('\uE774', Color.FromArgb(0, 137, 123), ipLabel, ipText),
                    Tuple.Create('\uE977', Color.FromArgb(103, 58, 183), "Makine Kimliği  ·  " + this.pc, this.copied[0] ? "Kopyalandı ✓" : this.machineId),
                    Tuple.Create('\uE823', Color.FromArgb(30, 100, 200), "Giriş Zamanı", this.at.ToString("dd.MM.yyyy  HH:mm"))
                };
                for (int col = 0; col < 3; col++)
                {
                    // Columns start one pixel in; with colWidth 300 the columns begin at x 1, 301
                    // and 601, and a separator is drawn at the left edge of columns 1 and 2.
                    int left = 1 + col * colWidth;
                    if (col > 0)
                    {
                        using (Pen sep = new Pen(Theme.CardBorder))
                        {
                            graphics.DrawLine(sep, left, 14, left, this.panel.Height - 14);
                        }
                    }
                    // A 34-pixel icon tile, 16 pixels inside the column and centred vertically in
                    // the panel.
                    Rectangle iconRect = new Rectangle(left + 16, (this.panel.Height - 34) / 2, 34, 34);
                    Color accent = rows[col].Item2;
                    using (GraphicsPath iconPath = MainForm.RR(iconRect, 9))
                    {
                        // The accent is blended into the card colour more strongly in the dark
                        // theme (0.24 against 0.11) so the tile stays visible.
                        using (SolidBrush iconBrush = new SolidBrush(Theme.Mix(Theme.Card, accent, Theme.Dark ? 0.24f : 0.11f)))
                        {
                            graphics.FillPath(iconBrush, iconPath);
                        }
                    }
                    using (Font iconFont = new Font("Segoe MDL2 Assets", 15f, GraphicsUnit.Pixel))
                    {
                        TextRenderer.DrawText(graphics, rows[col].Item1.ToString(), iconFont, iconRect, Theme.Dark ? Theme.Mix(accent, Color.White, 0.35f) : accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    int textLeft = iconRect.Right + 12;
                    // The text area runs from 12 pixels right of the icon to 12 pixels before the
                    // column end; the icon ends 50 pixels into the column, so textLeft is left +
                    // 62 and textWidth is colWidth − 74.
                    int textWidth = (colWidth - (textLeft - left)) - 12;
                    using (Font labelFont = new Font("Segoe UI", 8.25f))
                    {
                        TextRenderer.DrawText(graphics, rows[col].Item3, labelFont, new Rectangle(textLeft, 13, textWidth, 18), Theme.MutedText, (TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding));
                    }
                    // The machine ID column uses a bold monospace font and gives up 22 pixels on
                    // the right for the copy glyph.
                    bool isMachineId = col == 1;
                    using (Font valueFont = new Font(isMachineId ? "Consolas" : "Segoe UI Semibold", isMachineId ? 9.5f : 10.5f, isMachineId ? FontStyle.Bold : FontStyle.Regular))
                    {
                        TextRenderer.DrawText(graphics, rows[col].Item4, valueFont, new Rectangle(textLeft, 33, textWidth - (isMachineId ? 22 : 0), 22), (isMachineId && this.copied[0]) ? Color.FromArgb(22, 150, 80) : Theme.Text, (TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding));
                    }
                    // The copy glyph is hidden while the confirmation text is shown.
                    if (isMachineId && !this.copied[0])
                    {
                        using (Font copyFont = new Font("Segoe MDL2 Assets", 12f, GraphicsUnit.Pixel))
                        {
                            TextRenderer.DrawText(graphics, '\uE8C8'.ToString(), copyFont, new Rectangle(left + colWidth - 30, 34, 18, 18), Theme.MutedText, (TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter));
                        }
                    }
                }
            }

            public void StripMouseMove(object s, MouseEventArgs e)
            {
                int colWidth = this.colW();
                // Strict comparisons give the same open range, colWidth to 2 × colWidth, that
                // StripMouseClick accepts.
                bool overMachineId = e.X > colWidth && e.X < colWidth * 2;
                this.panel.Cursor = overMachineId ? Cursors.Hand : Cursors.Default;
            }
            public void StripMouseClick(object s, MouseEventArgs e)
            {
                int colWidth = this.colW();
                // Clicks outside the middle column are ignored, as are clicks when the machine ID
                // holds the failure text, so that text is never copied.
                if (e.X <= colWidth || e.X >= colWidth * 2 || this.machineId == "Alınamadı")
                {
                    return;
                }
                // If the clipboard call throws, the handler returns before the flag is set, so no
                // confirmation is shown.
                try
                {
                    Clipboard.SetText(this.machineId);
                }
                catch
                {
                    return;
                }
                this.copied[0] = true;
                this.panel.Invalidate();
                // The Windows Forms timer ticks on the UI thread; after 1600 ms it stops and
                // disposes itself, clears the flag and repaints.
                Timer timer = new Timer();
                timer.Interval = 1600;
                timer.Tick += (s2, e2) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    this.copied[0] = false;
                    // The panel may be disposed before the tick fires, so the repaint is skipped
                    // then.
                    if (!this.panel.IsDisposed)
                    {
                        this.panel.Invalidate();
                    }
                };
                timer.Start();
            }
            /// <summary>
            /// Requests a repaint unless the panel is disposed.
            /// </summary>
            public void RepaintStrip()
            {
                if (!this.panel.IsDisposed)
                {
                    this.panel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Returns at once while an update is running or the form is disposed. While opBusy is set,
        /// it retries after 15 s; otherwise the interval goes back to 3 minutes before the check
        /// runs.
        /// </summary>
        private async Task LiveUpdateCheck()
        {
            if (this.liveUpdating || this.IsDisposed)
            {
                return;
            }
            if (this.opBusy)
            {
                this.liveUpdateTimer.Interval = 15000;
                return;
            }
            this.liveUpdateTimer.Interval = 180000;
            // The running version comes from the assembly's version attribute and is the baseline
            // for the comparison below.
            Version current = typeof(MainForm).Assembly.GetName().Version;
            // Adds a ticks value as a query parameter, joined with '&' when the URL already has a
            // query and with '?' otherwise, so each request has a different URL.
            string separator = this.settings.SelfUpdateVersionUrl.Contains("?") ? "&" : "?";
            string query = separator + "t=" + DateTime.UtcNow.Ticks;
            // Stays null when reading both the main and the backup URL fails; the exception is
            // swallowed and the next timer tick tries again.
            Version remote = null;
            try
            {
                remote = await this.ReadRemoteVersion(this.settings.SelfUpdateVersionUrl + query, this.settings.SelfUpdateVersionUrlBackup);
            }
            catch
            {
            }
            if (remote != null && remote > current && !this.liveUpdating && !this.IsDisposed)
            {
                this.Log(string.Concat(new string[]
                {
                    "Yeni sürüm yayınlandı: v",
                    MainForm.ShortVersion(remote),
                    " (çalışan: v",
                    MainForm.ShortVersion(current),
                    ") — otomatik güncelleme başlıyor."
                }));
                this.ShowForcedUpdate(remote, false);
            }
        }

        /// <summary>
        /// Returns the executable path, the installer flag, the work folder and the executable's
        /// version, or null. On success the work folder is returned and not deleted; every other
        /// path falls through to the delete below.
        /// </summary>
        private async Task<Tuple<string, bool, string, Version>> DownloadLiveUpdate()
        {
            Version current = typeof(MainForm).Assembly.GetName().Version;
            // The GUID in "N" format is 32 hex digits without dashes, so each attempt gets its own
            // folder.
            string workDir = Path.Combine(Path.GetTempPath(), "GarmemexSelf_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(workDir);
                string pkg = Path.Combine(workDir, "guncelleme.pak");
                await this.DownloadWithBackup(this.settings.SelfUpdateUrl, this.settings.SelfUpdateUrlBackup, pkg, "package");
                // The first four bytes are read to recognise the package type; on a shorter file
                // the unread bytes stay zero.
                byte[] header = new byte[4];
                using (FileStream stream = File.OpenRead(pkg))
                {
                    stream.Read(header, 0, 4);
                }
                // Bytes 80 and 75 are ASCII "PK", the ZIP signature, and "Rar!" starts a RAR file;
                // any other content is treated as a bare installer.
                bool isArchive = header[0] == 80 && header[1] == 75 || Encoding.ASCII.GetString(header) == "Rar!";
                string exePath;
                bool isInstaller;
                if (isArchive)
                {
                    string extractDir = Path.Combine(workDir, "dosyalar");
                    await Task.Run(() => MainForm.ExtractArchiveWithPassword(pkg, extractDir, this.settings.SelfUpdatePassword));
                    // The search starts from the folder SingleRootFolder returns for the
                    // extraction folder, and FindSelfUpdateExe also reports whether the match is
                    // an installer.
                    exePath = MainForm.FindSelfUpdateExe(MainForm.SingleRootFolder(extractDir), out isInstaller);
                }
                else
                {
                    // A package that is not an archive is copied to an .exe name in the same
                    // folder and always treated as an installer.
                    exePath = Path.Combine(workDir, "ElmeZo-Kurulum.exe");
                    File.Copy(pkg, exePath, true);
                    isInstaller = true;
                }
                // With no executable found, control falls through to the cleanup and null is
                // returned.
                if (exePath != null)
                {
                    Version exeVersion = MainForm.ReadExeVersion(exePath);
                    // The package is used only when its file version can be read and is strictly
                    // newer than the running one; an equal, older or unreadable version is
                    // discarded.
                    if (exeVersion != null && exeVersion > current)
                    {
                        return Tuple.Create<string, bool, string, Version>(exePath, isInstaller, workDir, exeVersion);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Download, extraction and file errors are logged with their message, then the
                // work folder is removed.
                this.Log("Canlı güncelleme indirilemedi: " + ex.Message);
            }
            // Removing the folder is best-effort; a failure here is ignored and null is still
            // returned.
            try
            {
                Directory.Delete(workDir, true);
            }
            catch
            {
            }
            return null;
        }

        private sealed partial class LiveUpdateDialogHandlers
        {
            public Color navy;

            public Color blue;

            public Color gold;

            public Color amber;

            public Color green;

            public Color red;

            public string versionText;

            public Form dlg;

            /// <summary>
            /// Client width of the dialog; header, badge, ring and text are all laid out from it.
            /// </summary>
            public int CW;

            /// <summary>
            /// phase[0] selects what DialogPaint draws: 0 countdown, 1 downloading, 2 installing, 3
            /// failed.
            /// </summary>
            public int[] phase;

            /// <summary>
            /// Seconds left in the countdown; the arc treats 10 seconds as a full circle.
            /// </summary>
            public float[] remain;

            /// <summary>
            /// Start angle in degrees of the 110° arc drawn in phases 1 and 2.
            /// </summary>
            public float[] spin;

            /// <summary>
            /// Stays false until OkClick sets it; DialogClosing cancels every close until then,
            /// except at Windows shutdown.
            /// </summary>
            public bool[] allowClose;

            /// <summary>
            /// Shown on its own line under the failure message when non-empty; it is read with
            /// .Length, so it must not be null.
            /// </summary>
            public string[] errText;

            public Button btnOk;

            public Timer anim;

            public bool[] started;

            public MainForm owner;

            public bool demo;

            /// <summary>
            /// allowClose is set before Close so DialogClosing lets this close through.
            /// </summary>
            public void OkClick(object s, EventArgs e)
            {
                this.allowClose[0] = true;
                this.dlg.Close();
            }
            /// <summary>
            /// The title bar button, Alt+F4 and other close requests are cancelled until
            /// allowClose[0] is true; only a Windows shutdown bypasses this.
            /// </summary>
            public void DialogClosing(object s, FormClosingEventArgs e)
            {
                if (!this.allowClose[0] && e.CloseReason != CloseReason.WindowsShutDown)
                {
                    e.Cancel = true;
                }
            }
            /// <summary>
            /// Paints, from top to bottom, the 66-pixel gradient header with a 3-pixel gold line at
            /// its bottom, an optional version badge, a status ring centred at (CW/2, 158) with
            /// radius 58, title and message, and a footer note.
            /// </summary>
            public void DialogPaint(object s, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int height = this.dlg.ClientSize.Height;
                using (LinearGradientBrush headerBrush = new LinearGradientBrush(new Rectangle(0, 0, this.CW, 66), Color.FromArgb(10, 38, 84), this.blue, 0f))
                {
                    graphics.FillRectangle(headerBrush, 0, 0, this.CW, 66);
                }
                using (SolidBrush goldBrush = new SolidBrush(this.gold))
                {
                    graphics.FillRectangle(goldBrush, 0, 63, this.CW, 3);
                }
                MainForm.DrawBrandLockup(graphics, 20, 32);
                if (this.versionText.Length > 0)
                {
                    using (Font badgeFont = new Font("Segoe UI Semibold", 8.5f))
                    {
                        Size badgeSize = TextRenderer.MeasureText(graphics, this.versionText, badgeFont, Size.Empty, TextFormatFlags.NoPadding);
                        // The badge is the text width plus 20 pixels and starts at CW − textWidth
                        // − 40, so its right edge is 20 pixels from the dialog edge.
                        Rectangle badgeRect = new Rectangle(this.CW - badgeSize.Width - 40, 20, badgeSize.Width + 20, 24);
                        using (GraphicsPath badgePath = Theme.RoundedRect(badgeRect, 12f))
                        {
                            using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                            {
                                graphics.FillPath(badgeBrush, badgePath);
                            }
                            using (Pen badgePen = new Pen(Color.FromArgb(70, 255, 255, 255)))
                            {
                                graphics.DrawPath(badgePen, badgePath);
                            }
                        }
                        TextRenderer.DrawText(graphics, this.versionText, badgeFont, new Point(badgeRect.X + 10, badgeRect.Y + (badgeRect.Height - badgeSize.Height) / 2), Color.White, TextFormatFlags.NoPadding);
                    }
                }
                int centerX = this.CW / 2;
                int centerY = 158;
                int radius = 58;
                RectangleF ring = new RectangleF(centerX - radius, centerY - radius, radius * 2, radius * 2);
                // Failure uses red, installing green and downloading blue; the countdown is blue
                // and turns amber once remain is 3.05 s or less.
                Color accent = (this.phase[0] == 3) ? this.red : ((this.phase[0] == 0) ? ((this.remain[0] <= 3.05f) ? this.amber : this.blue) : ((this.phase[0] == 2) ? this.green : this.blue));
                using (SolidBrush haloBrush = new SolidBrush(Color.FromArgb(18, accent)))
                {
                    graphics.FillEllipse(haloBrush, centerX - radius - 14, centerY - radius - 14, (radius + 14) * 2, (radius + 14) * 2);
                }
                using (Pen trackPen = new Pen(Color.FromArgb(40, accent), 9f))
                {
                    graphics.DrawEllipse(trackPen, ring);
                }
                if (this.phase[0] == 0)
                {
                    // The arc shrinks with the time left: remain 2.5 gives 360 × 2.5 / 10 = 90°,
                    // drawn clockwise from the top (−90°); negative values clamp to 0, and arcs of
                    // 0.5° or less are not drawn.
                    float sweep = 360f * Math.Max(0f, this.remain[0]) / 10f;
                    using (Pen arcPen = new Pen(accent, 9f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    })
                    {
                        if (sweep > 0.5f)
                        {
                            graphics.DrawArc(arcPen, ring, -90f, sweep);
                        }
                    }
                    // Rounded up so the number reaches 0 only when the time is used up: 2.1 s
                    // shows 3, 0.0 s shows 0.
                    int seconds = (int)Math.Ceiling(Math.Max(0f, this.remain[0]));
                    using (Font countFont = new Font("Segoe UI Semibold", 34f))
                    {
                        TextRenderer.DrawText(graphics, seconds.ToString(), countFont, new Rectangle(centerX - radius, centerY - radius - 6, radius * 2, radius * 2), Theme.Mix(accent, Color.Black, 0.15f), (TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter));
                    }
                    using (Font unitFont = new Font("Segoe UI", 8.5f))
                    {
                        TextRenderer.DrawText(graphics, "saniye", unitFont, new Rectangle(centerX - radius, centerY + 18, radius * 2, 18), Color.FromArgb(110, 118, 130), TextFormatFlags.HorizontalCenter);
                    }
                }
                else if (this.phase[0] == 3)
                {
                    // In the failure phase an exclamation mark is drawn from a vertical line and a
                    // dot instead of the arc.
                    using (Pen markPen = new Pen(this.red, 6f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    })
                    {
                        graphics.DrawLine(markPen, centerX, centerY - 22, centerX, centerY + 6);
                    }
                    using (SolidBrush dotBrush = new SolidBrush(this.red))
                    {
                        graphics.FillEllipse(dotBrush, centerX - 4.5f, centerY + 15, 9f, 9f);
                    }
                }
                else
                {
                    using (Pen spinPen = new Pen(accent, 9f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    })
                    {
                        // The 110° arc starts at spin[0]; the glyph below differs between phase 1
                        // and phase 2.
                        graphics.DrawArc(spinPen, ring, this.spin[0], 110f);
                    }
                    using (Font iconFont = new Font("Segoe MDL2 Assets", 36f, GraphicsUnit.Pixel))
                    {
                        TextRenderer.DrawText(graphics, (this.phase[0] == 1) ? "\uE896" : "\uE895", iconFont, new Rectangle(centerX - radius, centerY - radius, radius * 2, radius * 2), accent, (TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter));
                    }
                }
                string title, message;
                // The seconds in the message use the same clamp and ceiling as the number in the
                // ring, so the two always agree.
                if (this.phase[0] == 0)
                {
                    title = "Güncel versiyon yayınlanmıştır";
                    message = string.Concat(new object[]
                    {
                        "WELRETOR Security ",
                        this.versionText,
                        " yayınlandı. Program ",
                        (int)Math.Ceiling(Math.Max(0f, this.remain[0])),
                        " saniye içinde kendini otomatik güncelleyecektir."
                    });
                }
                else if (this.phase[0] == 1)
                {
                    title = "Güncelleme indiriliyor";
                    message = "Yeni sürüm güvenli sunucudan indiriliyor. Lütfen bekleyin…";
                }
                else if (this.phase[0] == 2)
                {
                    title = "Güncelleme kuruluyor";
                    message = "Program kapanıp yeni sürümle otomatik olarak yeniden açılacak.";
                }
                else
                {
                    title = "Güncelleme şu an yapılamadı";
                    message = "Program mevcut sürümle çalışmaya devam ediyor; güncelleme daha sonra yeniden denenecek." + ((this.errText[0].Length > 0) ? "\n" + this.errText[0] : "");
                }
                using (Font titleFont = new Font("Segoe UI Semibold", 16f))
                {
                    TextRenderer.DrawText(graphics, title, titleFont, new Rectangle(0, 238, this.CW, 32), this.navy, TextFormatFlags.HorizontalCenter);
                }
                using (Font messageFont = new Font("Segoe UI", 10f))
                {
                    TextRenderer.DrawText(graphics, message, messageFont, new Rectangle(40, 274, this.CW - 80, 60), Color.FromArgb(96, 104, 118), (TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak));
                }
                // The footer note is not drawn in the failure phase.
                if (this.phase[0] != 3)
                {
                    // The footer fills the bottom 52 pixels of the current client height.
                    Rectangle footer = new Rectangle(0, height - 52, this.CW, 52);
                    using (SolidBrush footerBrush = new SolidBrush(Color.FromArgb(246, 248, 251)))
                    {
                        graphics.FillRectangle(footerBrush, footer);
                    }
                    using (Pen footerPen = new Pen(Color.FromArgb(226, 231, 238)))
                    {
                        graphics.DrawLine(footerPen, 0, footer.Y, this.CW, footer.Y);
                    }
                    using (Font infoFont = new Font("Segoe MDL2 Assets", 14f, GraphicsUnit.Pixel))
                    {
                        TextRenderer.DrawText(graphics, "\uE946", infoFont, new Rectangle(18, footer.Y, 22, footer.Height), this.blue, (TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter));
                    }
                    using (Font noteFont = new Font("Segoe UI", 8.75f))
                    {
                        TextRenderer.DrawText(graphics, "Lütfen açık işlerinizi kaydedin. Güncelleme tamamlanana kadar bu pencere kapatılamaz.", noteFont, new Rectangle(46, footer.Y, this.CW - 62, footer.Height), Color.FromArgb(80, 90, 106), (TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak));
                    }
                }
                // The frame is drawn one pixel in from the right and bottom so all four edges fall
                // inside the client area.
                using (Pen framePen = new Pen(Color.FromArgb(214, 220, 229)))
                {
                    graphics.DrawRectangle(framePen, 0, 0, this.CW - 1, height - 1);
                }
            }
        }
    }
}
