/*
 * Builds the About page as a scrolling panel holding one fixed-height canvas that is mostly drawn
 * by hand in a Paint handler; only the three bottom action buttons are real child controls. A
 * layout closure works out the button positions and the nine feature card rectangles from the
 * canvas width. It runs once at construction and again whenever the outer panel is resized. The
 * same rectangles are used for painting and for mouse hit-testing, and a shared hovered index sets
 * highlight colours, cursor and repaints. Clicking a card navigates to the section named by its
 * title, and the chat card first requires a successful login check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace ElmeZo {
    internal partial class MainForm : Form {
        /// <summary>
        /// Fills a rounded tile with the card colour tinted toward the accent, using a stronger
        /// tint in the dark theme (0.22 against 0.12), then centres one icon-font glyph in the
        /// accent colour over it.
        /// </summary>
        private static void PaintGlyphTile(Graphics g, RectangleF r, Color accent, char glyph, float glyphPx, float radius) {
            using (GraphicsPath p = Theme.RoundedRect(r, radius))
            using (SolidBrush br = new SolidBrush(Theme.Mix(Theme.Card, accent, Theme.Dark ? 0.22f : 0.12f)))
                g.FillPath(br, p);
            using (Font f = new Font("Segoe MDL2 Assets", glyphPx, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, glyph.ToString(), f, Rectangle.Round(r), accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// Sayfadaki birincil/outline düğmeler için kart formunda düğme.
        private Button CardButton(string text, char glyph, bool primary, int width) {
            // Height is always 40, and only the width varies per button. Primary buttons pass the
            // accent, lighter and darker mixes of it, a 0 width value and Color.White. Outline
            // buttons pass card-based tints, 1.2 where primary passes 0, and the accent where
            // primary passes white.
            Button b = new Button();
            b.Size = new Size(width, 40);
            b.Cursor = Cursors.Hand;
            b.Font = new Font(primary ? "Segoe UI Semibold" : "Segoe UI", 9.75f);
            Color accent = Theme.Primary;
            if (primary) {
                MakeFlatRoundButton(b, 10, Theme.Card, accent,
                    Theme.Mix(accent, Color.White, 0.1f), Theme.Mix(accent, Color.Black, 0.15f), accent,
                    0f, Color.White, text, glyph, 14);
            } else {
                MakeFlatRoundButton(b, 10, Theme.Card, Theme.Card,
                    Theme.Mix(Theme.Card, accent, 0.06f), Theme.Mix(Theme.Card, accent, 0.12f), Theme.Mix(Theme.Card, accent, 0.4f),
                    1.2f, accent, text, glyph, 14);
            }
            return b;
        }

        /// <summary>
        /// Shows the last-write time of the running executable as the build date, formatted
        /// day.month.year. Any exception while reading it yields "-", so the tile never stays
        /// blank.
        /// </summary>
        private static string BuildDateText() {
            try { return File.GetLastWriteTime(Application.ExecutablePath).ToString("dd.MM.yyyy"); }
            catch { return "-"; }
        }

        /// <summary>
        /// Shell execution hands both web URLs and mailto links to the user's default handler. Any
        /// failure to launch is swallowed, so a click then does nothing visible.
        /// </summary>
        private static void OpenUrl(string url) {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Returns the page root, and the caller owns it. The closures below capture the canvas,
        /// the feature arrays and the hover slot, so they share state for the page's whole
        /// lifetime.
        /// </summary>
        private Control MakeAboutPage() {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Background;
            root.AutoScroll = true;
            // The canvas height is fixed at 686, just below the footer strip that ends at about
            // 681.5, so the root's AutoScroll can show it all when the window is short.
            DbPanel cv = new DbPanel();
            cv.Location = new Point(28, 20);
            cv.BackColor = Theme.Background;
            cv.Height = 686;

            string osEdition, osDetail;
            WindowsInfo(out osEdition, out osDetail);
            // Each tuple holds the glyph, the label, the value text and the accent colour. The OS
            // value adds the separator and id only when id is non-empty.
            var tiles = new[] {
                Tuple.Create('\uE8EC', "Sürüm", AppVersion, Color.FromArgb(37, 99, 235)),
                Tuple.Create('\uE787', "Derleme tarihi", BuildDateText(), Color.FromArgb(0, 137, 123)),
                Tuple.Create('\uE770', "İşletim sistemi", osEdition + (string.IsNullOrEmpty(osDetail) ? "" : " · " + osDetail), Color.FromArgb(103, 58, 183)),
                Tuple.Create('\uE7F8', "Bilgisayar", Environment.MachineName, Color.FromArgb(226, 98, 28))};
            // Each tuple holds the title, the glyph, the description and the accent colour. The
            // title is also the navigation target passed on click, so renaming one changes where
            // that card leads.
            var feats = new[] {
                Tuple.Create("Kurulum ve Güncelleme", '\uE896', "Gerekli programları tek tıkla kurar, günceller.", Color.FromArgb(30, 100, 200)),
                Tuple.Create("Ağ ve İnternet", '\uE774', "Bağlantı, hız ve ağ güvenliği testleri.", Color.FromArgb(0, 137, 123)),
                Tuple.Create("Sistem Kontrolleri", '\uEA18', "Donanım, disk ve güvenlik durumunu denetler.", Color.FromArgb(103, 58, 183)),
                Tuple.Create("Bakım ve Optimizasyon", '\uE713', "Gereksiz dosyaları temizler, sistemi hızlandırır.", Color.FromArgb(226, 98, 28)),
                Tuple.Create("Klasör Kilidi", '\uE72E', "Klasörleri şifreyle kilitler ya da AES-256 ile şifreler.", Color.FromArgb(21, 101, 192)),
                Tuple.Create("Tarayıcı Kilidi", '\uE774', "Chrome, Edge, Firefox ve Brave'i şifreyle korur.", Color.FromArgb(79, 70, 229)),
                Tuple.Create("Sohbet", '\uE8BD', "Kayıtlı kullanıcılarla uçtan uca şifreli mesajlaşma.", Color.FromArgb(219, 39, 119)),
                Tuple.Create("İşlem Kayıtları", '\uE7C3', "Yapılan tüm işlemlerin tarihli kaydını gösterir.", Color.FromArgb(71, 85, 105)),
                Tuple.Create("Destek", '\uE95B', "E-posta ve Hızlı Yardım ile uzaktan destek.", Color.FromArgb(8, 145, 178))};
            // Filled by layout and read by both painting and hit-testing. Until layout runs, every
            // entry is an empty rectangle that no point hits.
            Rectangle[] featRects = new Rectangle[feats.Length];
            // Single-slot holder for the hovered card index, shared by the paint and mouse
            // handlers; -1 means no card is hovered.
            int[] hot = new[] { -1 };

            // Alt eylem düğmeleri
            Button bWeb = CardButton("Web Sitesi", '\uE774', true, 150);
            Button bMail = CardButton("E-posta Gönder", '\uE715', false, 160);
            Button bKvkk = CardButton("KVKK Metni", '\uE8A5', false, 140);
            bWeb.Click += delegate { OpenUrl("https://www.segatasecurity.com"); };
            bMail.Click += delegate { OpenUrl("mailto:admin@segatasecurity.com"); };
            bKvkk.Click += delegate { ShowKvkkDialog(false); };
            cv.Controls.Add(bWeb); cv.Controls.Add(bMail); cv.Controls.Add(bKvkk);

            // Must run after every width change and before the next paint or mouse event, or the
            // cards are drawn and hit-tested at stale positions.
            Action layout = () => {
                int w = cv.Width, y = 626;
                bWeb.Location = new Point(20, y);
                bMail.Location = new Point(bWeb.Right + 10, y);
                bKvkk.Location = new Point(bMail.Right + 10, y);
                // There are three columns with a 20 px margin on each side and two 14 px gaps. At
                // the minimum width of 860, cw = (860-40-28)/3 = 264 and the columns start at x
                // 20, 298 and 576. The rows start at y 354, 432 and 510, so the last row ends at
                // 578, inside the panel that ends at 593.5.
                int cw = (w - 40 - 28) / 3;
                for (int i = 0; i < feats.Length; i++)
                    featRects[i] = new Rectangle(20 + (i % 3) * (cw + 14), 354 + (i / 3) * 78, cw, 68);
            };
            root.Resize += delegate {
                // The canvas width follows the root minus its 28 px left and right margins, but
                // never drops below 860. Narrower windows scroll horizontally instead of squeezing
                // the cards.
                cv.Width = Math.Max(860, root.ClientSize.Width - 56);
                layout();
                cv.Invalidate();
            };

            // The painting order is the header band, logo plaque, header text and chips, the four
            // info tiles, the feature panel and cards, and then the footer strip behind the
            // buttons.
            cv.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int w = cv.Width;

                // Marka şeridi (koyu kurumsal)
                RectangleF band = new RectangleF(0.5f, 0.5f, w - 1.5f, 184);
                // The gradient runs horizontally across a 0..w by 184 rectangle, so its colours
                // span the band's full width at any canvas size.
                using (GraphicsPath p = Theme.RoundedRect(band, 16)) {
                    using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, w, 184),
                        Color.FromArgb(18, 44, 86), Color.FromArgb(25, 104, 200), 0f))
                        g.FillPath(lg, p);
                    // Clipping to the rounded band keeps the decorative circles and the amber line
                    // inside its corners. The previous clip is restored afterwards so later
                    // drawing is not confined to the band.
                    Region oldClip = g.Clip;
                    g.SetClip(p);
                    using (SolidBrush soft = new SolidBrush(Color.FromArgb(18, 255, 255, 255))) {
                        g.FillEllipse(soft, w - 300, -120, 380, 380);
                        g.FillEllipse(soft, w - 170, 60, 260, 260);
                    }
                    // A 4 px strip at y 180 marks the bottom edge of the 184 px band.
                    using (SolidBrush amber = new SolidBrush(Color.FromArgb(214, 170, 92)))
                        g.FillRectangle(amber, 0, 180, w, 4);
                    g.Clip = oldClip; oldClip.Dispose();
                }

                // Logo plakası
                RectangleF ph = new RectangleF(30, 28, 150, 126);
                using (GraphicsPath p = Theme.RoundedRect(ph, 14))
                using (SolidBrush wb = new SolidBrush(Color.White)) g.FillPath(wb, p);
                // If the first image name yields null, the second is tried, and both calls pass
                // the same cache field. When neither yields an image, only the white plaque is
                // drawn.
                Image plaque = ResImage("logo_plaque.png", ref _plaqueImg) ?? ResImage("logo.png", ref _plaqueImg);
                if (plaque != null) {
                    // The image is fitted inside the plaque with 10 px horizontal and 8 px
                    // vertical insets while keeping its aspect ratio. For example, a 300x200 image
                    // scales by min(130/300, 110/200) ≈ 0.433 to about 130x87 and is centred.
                    float scale = Math.Min((ph.Width - 20) / plaque.Width, (ph.Height - 16) / plaque.Height);
                    float dw = plaque.Width * scale, dh = plaque.Height * scale;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(plaque, ph.X + (ph.Width - dw) / 2, ph.Y + (ph.Height - dh) / 2, dw, dh);
                }

                using (Font f1 = new Font("Segoe UI Semibold", 22f))
                    TextRenderer.DrawText(g, AuthIssuer, f1, new Point(206, 34), Color.White, TextFormatFlags.NoPadding);
                using (Font f2 = new Font("Segoe UI", 10.5f))
                    TextRenderer.DrawText(g, "Dijital Dünyada Güvendesiniz.", f2, new Point(208, 80), Color.FromArgb(226, 190, 120), TextFormatFlags.NoPadding);
                using (Font f3 = new Font("Segoe UI", 9.5f))
                    TextRenderer.DrawText(g, "Sistem bakımı, kontrolü, kurulum ve güvenlik aracı",
                        f3, new Point(208, 104), Color.FromArgb(200, 218, 244), TextFormatFlags.NoPadding);
                // The x position of the next chip, which advances by each chip's width plus a 10
                // px gap.
                int px = 208;
                using (Font cf = new Font("Segoe UI Semibold", 8.75f)) {
                    var chips = new[] { Tuple.Create('\uE73E', "Sürüm 2.9.130"), Tuple.Create('\uE895', "Otomatik güncelleme"), Tuple.Create('\uE72E', "Yerel ve şifreli veri") };
                    foreach (var ch in chips) {
                        Size ts = TextRenderer.MeasureText(g, ch.Item2, cf, Size.Empty, TextFormatFlags.NoPadding);
                        // Each chip is its measured text width plus 40: the glyph sits in a 16 px
                        // slot at x+9 and the text starts at x+28, vertically centred in the 28 px
                        // height.
                        RectangleF r = new RectangleF(px, 134, ts.Width + 40, 28);
                        using (GraphicsPath p = Theme.RoundedRect(r, 14)) {
                            using (SolidBrush b = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) g.FillPath(b, p);
                            using (Pen pe = new Pen(Color.FromArgb(60, 255, 255, 255))) g.DrawPath(pe, p);
                        }
                        using (Font gf = new Font("Segoe MDL2 Assets", 11, GraphicsUnit.Pixel))
                            TextRenderer.DrawText(g, ch.Item1.ToString(), gf, new Rectangle((int)r.X + 9, (int)r.Y, 16, (int)r.Height),
                                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(g, ch.Item2, cf, new Point((int)r.X + 28, (int)r.Y + (28 - ts.Height) / 2),
                            Color.White, TextFormatFlags.NoPadding);
                        px += (int)r.Width + 10;
                    }
                }

                // Metadata kartları (4, eşit)
                int cw = (w - 42) / 4;
                // Four equal tiles share the width with three 14 px gaps, which is why 42 is
                // subtracted. At w = 860, cw = 204 and the tiles start at 0.5, 218.5, 436.5 and
                // 654.5, so the last one ends near 857.5.
                for (int i = 0; i < tiles.Length; i++) {
                    var t = tiles[i];
                    // The half-pixel offsets and the one-pixel-narrower width place the card
                    // outlines on pixel centres so the antialiased borders stay sharp.
                    RectangleF r = new RectangleF(i * (cw + 14) + 0.5f, 200.5f, cw - 1, 85);
                    PaintCard(g, r, Theme.Card, Theme.CardBorder, 12);
                    PaintGlyphTile(g, new RectangleF(r.X + 16, r.Y + 21, 44, 44), t.Item4, t.Item1, 19f, 11f);
                    using (Font lf = new Font("Segoe UI", 8.75f))
                        TextRenderer.DrawText(g, t.Item2, lf, new Point((int)r.X + 74, (int)r.Y + 22), Theme.MutedText, TextFormatFlags.NoPadding);
                    using (Font vf = new Font("Segoe UI Semibold", 10.5f))
                        TextRenderer.DrawText(g, t.Item3, vf, new Rectangle((int)r.X + 74, (int)r.Y + 42, (int)r.Width - 84, 24),
                            Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                }

                // Yetenek listesi (tablo)
                RectangleF panel = new RectangleF(0.5f, 302.5f, w - 1.5f, 291);
                PaintCard(g, panel, Theme.Card, Theme.CardBorder, 14);
                using (Font hf = new Font("Segoe UI Semibold", 11.0f))
                    TextRenderer.DrawText(g, "Neler yapabilir?", hf, new Point(22, 320), Theme.Text, TextFormatFlags.NoPadding);
                for (int i = 0; i < feats.Length; i++) {
                    var f = feats[i];
                    Rectangle r = featRects[i];
                    RectangleF cr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
                    // The hovered card gets a light accent tint and a stronger accent border.
                    // Other cards get a card-to-background mix and the normal border.
                    PaintCard(g, cr, hot[0] == i ? Theme.Mix(Theme.Card, f.Item4, 0.07f) : Theme.Mix(Theme.Card, Theme.Background, 0.5f),
                        hot[0] == i ? Theme.Mix(Theme.Card, f.Item4, 0.45f) : Theme.CardBorder, 11);
                    PaintGlyphTile(g, new RectangleF(r.X + 12, r.Y + 13, 42, 42), f.Item4, f.Item2, 18f, 10f);
                    using (Font tf = new Font("Segoe UI Semibold", 9.75f))
                        TextRenderer.DrawText(g, f.Item1, tf, new Rectangle(r.X + 66, r.Y + 14, r.Width - 96, 20),
                            Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    using (Font df = new Font("Segoe UI", 8.5f))
                        TextRenderer.DrawText(g, f.Item3, df, new Rectangle(r.X + 66, r.Y + 36, r.Width - 80, 18),
                            Theme.MutedText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    // A small arrow glyph at the card's right edge takes the card's accent colour
                    // only while that card is hovered.
                    using (Font af = new Font("Segoe MDL2 Assets", 10, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, "\uE76C", af, new Rectangle(r.Right - 28, r.Y + 14, 16, 20),
                            hot[0] == i ? f.Item4 : Theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                // Alt bilgi şeridi
                PaintCard(g, new RectangleF(0.5f, 610.5f, w - 1.5f, 71), Theme.Card, Theme.CardBorder, 14);
                // Both footer lines are measured first so that they can be right-aligned 22 px
                // from the canvas edge, keeping the left side free for the buttons at y 626.
                using (Font footerFont = new Font("Segoe UI", 8.75f)) {
                    string c1 = "Copyright © 2026 WELRETOR Security";
                    string c2 = "www.segatasecurity.com · admin@segatasecurity.com";
                    Size z1 = TextRenderer.MeasureText(g, c1, footerFont, Size.Empty, TextFormatFlags.NoPadding);
                    Size z2 = TextRenderer.MeasureText(g, c2, footerFont, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, c1, footerFont, new Point(w - 22 - z1.Width, 627), Theme.Text, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, c2, footerFont, new Point(w - 22 - z2.Width, 648), Theme.MutedText, TextFormatFlags.NoPadding);
                }
            };

            // Etkileşim: yetenek kartları
            Func<Point, int> hit = pt => {
                // Returns the first rectangle that contains the point, or -1 when none does. The
                // rectangles never overlap, so at most one can match.
                for (int i = 0; i < featRects.Length; i++) if (featRects[i].Contains(pt)) return i;
                return -1;
            };
            // Repaints and switches the cursor only when the hovered index changes, not on every
            // mouse move.
            cv.MouseMove += delegate(object s, MouseEventArgs e) {
                int h = hit(e.Location);
                if (h != hot[0]) { hot[0] = h; cv.Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; cv.Invalidate(); }
            };
            // Clears the highlight when the pointer leaves the canvas, since no further MouseMove
            // arrives to reset it.
            cv.MouseLeave += delegate {
                if (hot[0] >= 0) { hot[0] = -1; cv.Invalidate(); }
            };
            cv.MouseClick += delegate(object s, MouseEventArgs e) {
                int h = hit(e.Location);
                if (h < 0) return;
                string target = feats[h].Item1;
                // The chat card navigates only when EnsureLoggedIn returns true. Every other card
                // navigates straight away.
                if (target == "Sohbet" && !EnsureLoggedIn()) return;
                NavigateTo(target);
            };

            root.Controls.Add(cv);
            // Sets the starting width and lays out once so the cards have real positions before
            // the first Resize event or paint.
            cv.Width = 860;
            layout();
            return root;
        }
    }
}
