/*
 * Builds two pages of the main window. The support page is a scrollable panel holding one canvas:
 * the cards are drawn by hand in its Paint handler, and real buttons are placed on top of them. A
 * layout closure and the paint handler share the width of the left column, so after every resize
 * the buttons and the painted cards stay aligned. The browser-protection page throws its canvas
 * away and builds a new one whenever that canvas calls back. GuardActive checks for a hidden
 * sibling process or asks the service, depending on the test-mode setting.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Diagnostics;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        Control MakeSupportPage() {
            var root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, AutoScroll = true };
            var cv = new DbPanel { Location = new Point(28, 20), BackColor = Theme.Background };

            // Each card's top is derived from the one above: a 92-pixel card plus a 12-pixel gap.
            // So qaY = 78 + 104 = 182, infoY = 286 and noteY = 286 + 118 + 12 = 416, and the note
            // ends at 482.
            int mailY = 78, qaY = mailY + 92 + 12, infoY = qaY + 92 + 12, infoH = 118, noteY = infoY + infoH + 12, noteH = 66;
            // The height is never below 500 pixels. With the values above, 482 is raised to 500,
            // plus 4, so the canvas is 504 pixels tall.
            cv.Height = Math.Max(noteY + noteH, 500) + 4;

            string osEd, osDet;
            // The Windows details are read once, when the page is built. The copy button and the
            // painted chips then reuse the same strings.
            WindowsInfo(out osEd, out osDet);
            string machine = Environment.MachineName;

            var bMail = CardButton("E-posta Gönder", '\uE715', true, 168);
            var bCopyMail = CardButton("Kopyala", '\uE8C8', false, 112);
            var bQa = CardButton("Hızlı Yardım'ı Başlat", '\uE8AF', true, 214);
            var bCopyInfo = CardButton("Bilgileri Kopyala", '\uE8C8', false, 168);
            bMail.Click += (s, e) => OpenUrl("mailto:destek@firma.example");
            // Clipboard access can throw, for example when another program holds it open. The
            // empty catch keeps the click from raising, and then no status message is shown.
            bCopyMail.Click += (s, e) => { try { Clipboard.SetText("destek@firma.example"); Status("E-posta adresi kopyalandı.", -1); } catch { } };
            bQa.Click += (s, e) => LaunchQuickAssist();
            // The copied text is three lines separated by CRLF. The Windows detail part is
            // appended after a space only when it is not empty.
            bCopyInfo.Click += (s, e) => { try { Clipboard.SetText("WELRETOR Security " + AppVersion + "\r\n" + "Bilgisayar: " + machine + "\r\n" + "Windows: " + osEd + (string.IsNullOrEmpty(osDet) ? "" : " " + osDet)); Status("Destek bilgileri kopyalandı.", -1); } catch { } };
            foreach (var b in new[] { bMail, bCopyMail, bQa, bCopyInfo }) cv.Controls.Add(b);

            // A one-element array lets both closures share one value: layout writes the left
            // column width and paint reads it.
            int[] leftW = new int[] { 500 };
            Action layout = () => {
                int w = cv.Width; bool wide = w >= 900;
                // At 900 pixels or wider, the right-hand 400 pixels plus a 20-pixel gap are kept
                // for the picture panel. A width of 1000 gives a left column of 580. When
                // narrower, the left column takes the whole canvas.
                leftW[0] = wide ? w - 400 - 20 : w;
                int lw = leftW[0];
                // Buttons are right-aligned 20 pixels inside the left column. The copy button sits
                // on the same row, 10 pixels to the left of the mail button.
                bMail.Location = new Point(lw - 20 - bMail.Width, mailY + 26);
                bCopyMail.Location = new Point(bMail.Left - 10 - bCopyMail.Width, bMail.Top);
                bQa.Location = new Point(lw - 20 - bQa.Width, qaY + 26);
                bCopyInfo.Location = new Point(lw - 20 - bCopyInfo.Width, infoY + 18);
            };
            // The canvas width follows the panel minus a 28-pixel margin on each side, but never
            // drops below 640. Layout then moves the buttons, and Invalidate forces a repaint
            // because every painted width depends on LW.
            root.Resize += (s, e) => { cv.Width = Math.Max(640, root.ClientSize.Width - 56); layout(); cv.Invalidate(); };

            cv.Paint += (s, e) => {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // LW must be read from the shared array so the painted cards line up with the
                // buttons that layout placed.
                int W = cv.Width, LW = leftW[0];

                // Başlık
                Color teal = Color.FromArgb(8, 145, 178);
                using (var pb = new SolidBrush(teal)) g.FillPath(pb, Theme.RoundedRect(new RectangleF(0, 8, 48, 48), 12));
                using (var hf = new Font("Segoe MDL2 Assets", 21f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, "\uE95B", hf, new Rectangle(0, 8, 48, 48), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var tf = new Font("Segoe UI Semibold", 17f)) TextRenderer.DrawText(g, "Destek", tf, new Point(62, 6), Theme.Text, TextFormatFlags.NoPadding);
                using (var sf = new Font("Segoe UI", 9.5f)) TextRenderer.DrawText(g, "Size nasıl yardımcı olabiliriz? Ekibimize e-posta ile ulaşın ya da uzaktan destek başlatın.", sf, new Rectangle(63, 40, LW - 70, 20), Theme.MutedText, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

                // Kartlar
                Action<int, int, Color, char, string, string, bool> Card = (y, h, accent, glyph, title, sub, subLink) => {
                    PaintCard(g, new RectangleF(0.5f, y + 0.5f, LW - 1.5f, h - 1), Theme.Card, Theme.CardBorder, 14);
                    // The icon tile is centred vertically. For a 92-pixel card its top is y + 21.
                    PaintGlyphTile(g, new RectangleF(20, y + (h - 50) / 2f, 50, 50), accent, glyph, 21f, 12);
                    using (var f2 = new Font("Segoe UI Semibold", 10.75f)) TextRenderer.DrawText(g, title, f2, new Point(86, y + h / 2 - 22), Theme.Text, TextFormatFlags.NoPadding);
                    using (var f1 = new Font("Segoe UI", 9.25f)) TextRenderer.DrawText(g, sub, f1, new Rectangle(86, y + h / 2 + 3, LW - 86 - (glyph == '\uE715' ? 330 : 250), 20), subLink ? Theme.Primary : Theme.MutedText, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                };
                Card(mailY, 92, Color.FromArgb(37, 99, 235), '\uE715', "E-posta ile destek", "destek@firma.example", true);
                Card(qaY, 92, teal, '\uE8AF', "Hızlı Yardım (Uzaktan Destek)", "Yetkiliyle ekranınızı paylaşmak için Windows Hızlı Yardım'ı başlatın.", false);

                // Bilgi
                PaintCard(g, new RectangleF(0.5f, infoY + 0.5f, LW - 1.5f, infoH - 1), Theme.Card, Theme.CardBorder, 14);
                using (var f2 = new Font("Segoe UI Semibold", 10.75f)) TextRenderer.DrawText(g, "Destek talebiniz için bilgiler", f2, new Point(22, infoY + 18), Theme.Text, TextFormatFlags.NoPadding);
                using (var f1 = new Font("Segoe UI", 8.75f)) TextRenderer.DrawText(g, "Yetkili sizden isterse bu bilgileri paylaşabilirsiniz.", f1, new Point(22, infoY + 40), Theme.MutedText, TextFormatFlags.NoPadding);
                var chips = new[] { Tuple.Create("Sürüm", AppVersion), Tuple.Create("Bilgisayar", machine), Tuple.Create("Windows", osEd + (string.IsNullOrEmpty(osDet) ? "" : " · " + osDet)) };
                // The three chips split the inner width equally. With LW = 580, cw is 178 and each
                // chip is 168 wide, leaving a 10-pixel gap.
                int cw = (LW - 44) / 3;
                for (int i = 0; i < chips.Length; i++) {
                    var ch = new RectangleF(22 + i * cw, infoY + 66, cw - 10, 38);
                    using (var cp = Theme.RoundedRect(ch, 9)) using (var cb = new SolidBrush(Theme.Mix(Theme.Card, Theme.Background, 0.7f))) g.FillPath(cb, cp);
                    using (var k = new Font("Segoe UI", 8.25f)) TextRenderer.DrawText(g, chips[i].Item1, k, new Point((int)ch.X + 12, (int)ch.Y + 3), Theme.MutedText, TextFormatFlags.NoPadding);
                    using (var vv = new Font("Segoe UI Semibold", 9f)) TextRenderer.DrawText(g, chips[i].Item2, vv, new Rectangle((int)ch.X + 12, (int)ch.Y + 18, (int)ch.Width - 18, 18), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                }

                // Güvenlik
                Color amber = Color.FromArgb(214, 130, 0);
                // The note card's fill is the card colour tinted toward amber. The tint is
                // stronger in the dark theme (0.12) than in the light one (0.07).
                PaintCard(g, new RectangleF(0.5f, noteY + 0.5f, LW - 1.5f, noteH - 1), Theme.Mix(Theme.Card, amber, Theme.Dark ? 0.12f : 0.07f), Theme.Mix(Theme.Card, amber, 0.35f), 14f);
                using (var gf = new Font("Segoe MDL2 Assets", 17f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, "\uE7BA", gf, new Rectangle(20, noteY, 28, noteH), amber, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var nf = new Font("Segoe UI", 9f)) TextRenderer.DrawText(g, "Güvenliğiniz için yalnızca resmî WELRETOR Security yetkilileriyle iletişime geçin. Hızlı Yardım bağlantı kodunuzu teyit edilmemiş kimseyle paylaşmayınız.", nf, new Rectangle(58, noteY + 14, LW - 76, noteH - 20), Theme.Dark ? Theme.Mix(amber, Color.White, 0.55f) : Theme.Mix(amber, Color.Black, 0.45f), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);

                // Robot
                if (W >= 900)
                {
                    // The panel is drawn only in the wide case, inside the 400-pixel column that
                    // layout reserved. It starts 20 pixels right of the left column.
                    var card = new RectangleF(LW + 20.5f, 8.5f, 399f, cv.Height - 14);
                    using (var cp = Theme.RoundedRect(card, 16))
                    {
                        using (var sb = new SolidBrush(Color.White)) g.FillPath(sb, cp);
                        using (var bp = new Pen(Theme.CardBorder)) g.DrawPath(bp, cp);
                    }
                    var img = ResImage("support_robot.png", ref _supportImg);
                    // When no image comes back, only the empty white panel is drawn.
                    if (img != null)
                    {
                        // The smaller of the two ratios fits the whole image inside the panel with
                        // 18 pixels free on each side and keeps its aspect ratio. The image is
                        // then centred.
                        float scale = Math.Min((card.Width - 36) / img.Width, (card.Height - 36) / img.Height);
                        float iw = img.Width * scale, ih = img.Height * scale;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, card.X + (card.Width - iw) / 2, card.Y + (card.Height - ih) / 2, iw, ih);
                    }
                }
            };
            root.Controls.Add(cv);
            // Setting a starting width and calling layout once positions the buttons before the
            // first Resize event arrives.
            cv.Width = 900; layout();
            return root;
        }

        // ==================== BROWSER GUARD ====================

        static bool IsElevated()
        {
            // Any failure while reading the identity or role is reported as not elevated.
            try { return new System.Security.Principal.WindowsPrincipal(
                        System.Security.Principal.WindowsIdentity.GetCurrent())
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // Koruma açık mı? Test modunda görünmez koruyucu süreç, üretimde servis
        static bool GuardActive()
        {
            // In test mode, the guard counts as active when another process with the same
            // executable name has no main window. The current process is excluded by id, and a
            // process that throws while being read is counted as no match. The processes read are
            // disposed before returning.
            if (BrowserLockConfig.TestMode)
            {
                Process[] ps = Native.SameExeProcesses(); int me; using (Process cur = Process.GetCurrentProcess()) me = cur.Id;
                try { return ps.Any(p => { try { return p.Id != me && p.MainWindowHandle == IntPtr.Zero; } catch { return false; } }); }
                finally { foreach (Process p in ps) p.Dispose(); }
            }
            // Outside test mode, the answer comes only from the service check.
            return BrowserGuardService.Running();
        }

        Control MakeBrowserLockPage()
        {
            var root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, AutoScroll = true };
            // build is declared first and assigned afterwards so that the lambda can hand itself
            // to BuildBrowserLockCanvas. That lets the canvas ask for a full rebuild.
            Action build = null;
            build = () =>
            {
                root.SuspendLayout();
                // The children are copied into a list before disposal, so disposing them does not
                // change the collection being enumerated. Clear then empties whatever remains.
                foreach (Control k in root.Controls.Cast<Control>().ToList()) k.Dispose();
                root.Controls.Clear();
                var canvas = BuildBrowserLockCanvas(build);
                canvas.Location = new Point(28, 20);
                // This uses the same width rule as the resize handler, with a minimum of 860
                // pixels, so a rebuilt canvas matches the current window.
                canvas.Width = Math.Max(860, root.ClientSize.Width - 56);
                root.Controls.Add(canvas);
                root.ResumeLayout();
            };
            // Resizing only widens or narrows the existing canvas. It never triggers a rebuild.
            root.Resize += (s, e) => { foreach (Control c in root.Controls) c.Width = Math.Max(860, root.ClientSize.Width - 56); };
            build();
            return root;
        }
    }
}
