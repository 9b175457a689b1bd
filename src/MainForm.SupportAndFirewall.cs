/*
 * Builds the main window's support-contact panels and bars from one shared city and phone table,
 * shows a step-by-step check dialog, and runs a dialog that opens an inbound TCP firewall port for
 * one of two fixed proxy executables. MakeSupportPanel, MakeSupportBar and MakeSupportBarModern
 * all read SupportPhones. The modern bar builds one MakeContactCard tile per row and also assigns
 * the shared lblWinSec and icoWinSec fields. The firewall dialog validates the port and checks
 * that the executable exists, then awaits DoOpenFirewallPort, which writes a temporary cmd script
 * of netsh commands, runs it and deletes it. ListNetAdapters separately collects the running
 * Ethernet and Wi-Fi adapters with their IPv4 index, address, mask and gateway.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ElmeZo
{
    internal partial class MainForm : Form
        {

        /// <summary>
        /// Assigned in MakeSupportBarModern and replaced on every call, so code that reads it must
        /// run after that bar has been built. It starts with fixed green "Aktif" text, not a
        /// queried state.
        /// </summary>
        private Label lblWinSec;
        /// <summary>
        /// Created in the same step as lblWinSec, so the icon and the label always come from the
        /// same bar instance.
        /// </summary>
        private PictureBox icoWinSec;

        // ==================================================================
        // Destek Hatları — şehir ve telefon numarası.
        // ==================================================================
        private static readonly string[,] SupportPhones = new[,] {
            { "Trabzon", "0500 000 0 001" },
            { "Giresun", "0500 000 0 002" },
            { "Ordu",    "0500 000 0 003" },
            { "Samsun",  "0500 000 0 004" }
        };

        /// <summary>
        /// Returns a right-docked card 500 px wide. The alpha values 38 and 70 on the fill and the
        /// border let the form background show through.
        /// </summary>
        private Control MakeSupportPanel()
        {
            // Sağ tarafta duran yarı saydam destek bilgi kartı.
            var cardW = 500;
            var root = new CardPanel { Dock = DockStyle.Right, Width = cardW, Radius = 12, Fill = Color.FromArgb(38, 255, 255, 255), Border = Color.FromArgb(70, 255, 255, 255), Padding = new Padding(14, 8, 10, 6) };

            var head = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.Transparent };
            head.Controls.Add(new Label { Text = "Destek işlemleri için bizi arayınız", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft });
            // The icon is added after the label. WinForms docks the control with the highest index
            // first, so the Left-docked picture takes its 24 px and the Fill label gets the rest.
            head.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 24, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uE717', 18, Color.White) });

            // Three equal columns and two rows hold the entries. Each entry's cell comes from its
            // index, as the loop below shows.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 3, RowCount = 2, BackColor = Color.Transparent };
            for (int c = 0; c < 3; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < SupportPhones.GetLength(0); i++)
            {
                // Column i % 3 and row i / 3. With four entries, Trabzon, Giresun and Ordu fill
                // row 0 and Samsun sits alone in column 0 of row 1. Each label shows "city:
                // number".
                grid.Controls.Add(new Label { Text = SupportPhones[i, 0] + ":  " + SupportPhones[i, 1], AutoSize = true, Margin = new Padding(0, 1, 0, 1), Font = new Font("Segoe UI Semibold", 9.25f), ForeColor = Color.White, BackColor = Color.Transparent }, i % 3, i / 3);
            }

            // The Fill-docked note takes whatever height is left under the 24 px header and the 40
            // px grid.
            var note = new Label { Text = "Lütfen destek işlemleri için bilgisayarınızda uzak masaüstü programı AnyDesk hazır olsun ve bağlantı kodunu paylaşabilecek durumda olun.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.75f), ForeColor = Color.FromArgb(255, 224, 138), BackColor = Color.Transparent };
            // The controls are added in reverse visual order. The head, added last, docks first at
            // the very top, the grid goes below it, and the note, added first, fills the
            // remainder.
            root.Controls.Add(note); root.Controls.Add(grid); root.Controls.Add(head);
            return root;
        }

        // Alt destek çubuğu: destek telefonları, kırmızı güvenlik uyarısı
        // ve AnyDesk notu.
        private Control MakeSupportBar()
        {
            // One blue is shared by the glyph, the "Destek Hattı:" label and the 4 px stripe
            // painted on the left edge.
            var blue = Color.FromArgb(21, 101, 192);
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.FromArgb(237, 242, 249), Padding = new Padding(18, 0, 18, 2) };
            // Each paint draws a 1 px top separator and a 4 px stripe down the full bar height.
            // Both read the bar's current size, so they follow resizes. The pen and the brush are
            // disposed on every paint.
            bar.Paint += (s, e) => {
                using (var pen = new Pen(Color.FromArgb(214, 224, 236))) e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
                using (var accent = new SolidBrush(blue)) e.Graphics.FillRectangle(accent, 0, 1, 4, bar.Height);
            };

            // 1. satır: telefonlar
            var phones = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
            phones.Controls.Add(new PictureBox { Width = 26, Height = 26, Margin = new Padding(0, 1, 2, 0), BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uE717', 18, blue) });
            phones.Controls.Add(new Label { Text = "Destek Hattı:", AutoSize = true, Margin = new Padding(0, 5, 6, 0), Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = blue, BackColor = Color.Transparent });
            // Only column 1 of the table is used here, so this bar shows numbers without city
            // names.
            for (int i = 0; i < SupportPhones.GetLength(0); i++)
            {
                // A bullet separator goes before every number except the first, so four numbers
                // give three bullets. WrapContents = false keeps everything on one line, even when
                // it overflows.
                if (i > 0) phones.Controls.Add(new Label { Text = "•", AutoSize = true, Margin = new Padding(4, 5, 4, 0), Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(170, 185, 205), BackColor = Color.Transparent });
                phones.Controls.Add(new Label { Text = SupportPhones[i, 1], AutoSize = true, Margin = new Padding(0, 5, 0, 0), Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Theme.Text, BackColor = Color.Transparent });
            }

            // 2. satır: güvenlik uyarısı
            var anydeskRow = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
            // AutoEllipsis cuts the long warning with "…" instead of wrapping when the 22 px row
            // is too narrow. The full text is not available anywhere else in this bar.
            anydeskRow.Controls.Add(new Label { Text = "Güvenliğiniz için, resmî destek numaralarımız dışında hiç kimseye bilgisayarınıza dosya yükletmeyin ve uzaktan bağlantı kodunuzu kesinlikle paylaşmayın.", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9f), ForeColor = Color.FromArgb(197, 48, 48), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(26, 0, 0, 0), AutoEllipsis = true });
            // Added after the label, so this icon docks first at the left and the warning label
            // fills the rest of the row.
            anydeskRow.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 26, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uEA18', 15, Color.FromArgb(197, 48, 48)) });

            // 3. satır: AnyDesk notu
            var anydeskNoteRow = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent };
            anydeskNoteRow.Controls.Add(new Label { Text = "Uzaktan destek için AnyDesk programını hazır bulundurun ve gerektiğinde bağlantı kodunuzu paylaşabilecek durumda olun.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(176, 96, 20), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(26, 0, 0, 0), AutoEllipsis = true });
            anydeskNoteRow.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 26, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uE7F4', 15, Color.FromArgb(176, 96, 20)) });

            // The Top-docked rows stack in reverse order of adding. The phones row, added last,
            // lands at the top, then the note row, then the warning row. This gives 34 + 22 + 22 =
            // 78 px inside the 96 px bar.
            bar.Controls.Add(anydeskRow);
            bar.Controls.Add(anydeskNoteRow);
            bar.Controls.Add(phones);
            return bar;
        }


        /// <summary>
        /// Builds the taller bottom bar: a header line, one equal-width contact card per
        /// SupportPhones row, and a bottom area with the Windows Security status on the right and a
        /// shortened safety warning whose full text is in a tooltip.
        /// </summary>
        private Control MakeSupportBarModern() {
            var accent = Color.FromArgb(37, 211, 102);

            var bar = new Panel {
                Dock = DockStyle.Bottom, Height = 124,
                BackColor = Color.FromArgb(246, 248, 252),
                Padding = new Padding(18, 5, 18, 6), Tag = "surface"
            };
            // Only a single 1 px top line in the theme's card border colour is painted. The pen is
            // created and disposed on every paint.
            bar.Paint += (s, e) => {
                using (var cb = new Pen(Theme.CardBorder))
                    e.Graphics.DrawLine(cb, 0, 0, bar.Width, 0);
            };

            // Üst başlık satırı
            var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 22, WrapContents = false, BackColor = Color.Transparent };
            header.Controls.Add(new Label { Text = "●", AutoSize = true, ForeColor = accent, Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 3, 6, 0), BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = "Destek Hatlarımız", Tag = "title", AutoSize = true, Font = new Font("Segoe UI Semibold", 9.75f), ForeColor = Color.FromArgb(31, 41, 55), Margin = new Padding(0, 2, 10, 0), BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = "Destek işlemleri için bu numaralardan bizlere ulaşım sağlayınız.", Tag = "muted", AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Theme.MutedText, Margin = new Padding(0, 4, 0, 0), BackColor = Color.Transparent });

            // Orta: her destek hattı için bir kart, eşit genişlikte sütunlar.
            int phoneGap = 7;
            // The column count follows the table's row count, so adding a phone row adds a card
            // without other changes. With four rows, each column gets 100f / 4 = 25 %.
            int phoneCount = SupportPhones.GetLength(0);
            var phoneGrid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 46, ColumnCount = phoneCount, RowCount = 1, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 2) };
            for (int c = 0; c < phoneCount; c++) phoneGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / phoneCount));
            for (int i = 0; i < phoneCount; i++) {
                var tile = MakeContactCard(SupportPhones[i, 0], SupportPhones[i, 1], accent);
                // Every card except the last gets a 7 px right margin, so gaps fall only between
                // the cards. This replaces the 8 px margin that MakeContactCard sets.
                tile.Dock = DockStyle.Fill; tile.Margin = new Padding(0, 0, i < phoneCount - 1 ? phoneGap : 0, 0);
                // The explicit cell (i, 0) keeps the cards in table order in the single row.
                phoneGrid.Controls.Add(tile, i, 0);
            }

            // Alt: Windows Güvenliği durumu ve güvenlik uyarısı
            var securityRow = new Panel { Dock = DockStyle.Bottom, Height = 22, BackColor = Color.Transparent };
            var winColor = Color.FromArgb(16, 160, 100);
            // The status block is a fixed 222 px on the right of the security row. Its label fills
            // the space beside the 24 px icon.
            var winWrap = new Panel { Dock = DockStyle.Right, Width = 222, BackColor = Color.Transparent };
            // Writing the fields here means that a second call to this method points them at the
            // new controls, not the old ones.
            icoWinSec = new PictureBox { Dock = DockStyle.Left, Width = 24, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uEA18', 16, winColor) };
            lblWinSec = new Label { Dock = DockStyle.Fill, Text = "Windows Güvenliği: Aktif", Font = new Font("Segoe UI Semibold", 9f), ForeColor = winColor, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            winWrap.Controls.Add(lblWinSec); winWrap.Controls.Add(icoWinSec);
            securityRow.Controls.Add(winWrap);

            // fullWarning is shown only in the tooltip. shortWarning is the shorter text that
            // is actually displayed, and AutoEllipsis trims it further when space runs out.
            const string fullWarning = "Güvenliğiniz için resmî destek numaralarımız dışında kimseye bilgisayarınıza dosya yükletmeyin ve uzaktan bağlantı kodunuzu paylaşmayın. Uzaktan destek için AnyDesk programını hazır bulundurun.";
            const string shortWarning = "Güvenliğiniz için resmî numaralarımız dışında kimseye dosya yükletmeyin, uzaktan bağlantı kodunuzu paylaşmayın.";
            var redRow = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 3, 0, 0) };
            var redText = new Label { Dock = DockStyle.Fill, BackColor = Color.Transparent, Text = shortWarning, Font = new Font("Segoe UI", 8.75f), ForeColor = Color.FromArgb(120, 72, 72), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0), AutoEllipsis = true };
            // The tooltip appears after 300 ms and stays up to 20 s, long enough to read the full
            // warning. The instance is not stored anywhere.
            new ToolTip { AutoPopDelay = 20000, InitialDelay = 300, ReshowDelay = 100 }.SetToolTip(redText, fullWarning);
            redRow.Controls.Add(redText);
            // Added after the label, so the warning icon docks first at the left.
            redRow.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 24, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.CenterImage, Image = GlyphImage('\uE7BA', 16, Color.FromArgb(197, 48, 48)) });

            // Docking order: the header, added last, goes to the top, phoneGrid goes under it and
            // securityRow to the bottom. redRow, added first, fills what remains: 124 − 11 padding
            // − 22 − 46 − 22 = 23 px.
            bar.Controls.Add(redRow);
            bar.Controls.Add(securityRow);
            bar.Controls.Add(phoneGrid);
            bar.Controls.Add(header);
            return bar;
        }

        /// <summary>
        /// Returns a 192×42 card with a painted round icon on the left and two text lines. Callers
        /// that dock it Fill override that size. The icon colour comes from the local iconGreen.
        /// </summary>
        private Control MakeContactCard(string name, string number, Color green)
        {
            // Yuvarlak köşeli kart: solda yeşil telefon ikonu, sağda
            // şehir adı ve telefon numarası (iki satırlı).
            var card = new CardPanel { Size = new Size(192, 42), Margin = new Padding(0, 0, 8, 0), Radius = 10, Padding = new Padding(7, 0, 4, 0) };

            var iconGreen = Color.FromArgb(22, 150, 90);
            var icon = new Panel { Dock = DockStyle.Left, Width = 28, BackColor = Color.Transparent };
            // The circle and the glyph are painted by hand on every Paint rather than loaded as an
            // image. The font, brush and format are created and disposed inside the handler.
            icon.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 28 px circle starts at x 1 and is centred vertically. For a 42 px high
                // panel, its top is (42 − 28) / 2 = 7.
                var bubbleRect = new RectangleF(1, (icon.Height - 28) / 2f, 28, 28);
                // Theme.Mix combines the card colour with iconGreen at a factor of 0.18 to give
                // the tint behind the glyph.
                using (var b = new SolidBrush(Theme.Mix(Theme.Card, iconGreen, 0.18f))) g.FillEllipse(b, bubbleRect);
                // Segoe MDL2 Assets telefon glifi (E717).
                using (Font glyphFont = new Font("Segoe MDL2 Assets", 13, GraphicsUnit.Pixel))
                using (var glyphBrush = new SolidBrush(iconGreen))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("\uE717", glyphFont, glyphBrush, bubbleRect, fmt);
            };

            var textWrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var nameLbl = new Label { Dock = DockStyle.Top, Height = 17, Text = name, Font = new Font("Segoe UI", 8.25f), Tag = "muted", ForeColor = Theme.MutedText, TextAlign = ContentAlignment.BottomLeft, BackColor = Color.Transparent, Padding = new Padding(4, 0, 0, 0) };
            var numLbl = new Label { Dock = DockStyle.Fill, Text = number, Font = new Font("Segoe UI Semibold", 9.5f), Tag = "title", ForeColor = Theme.Text, TextAlign = ContentAlignment.TopLeft, BackColor = Color.Transparent, Padding = new Padding(4, 0, 0, 0), AutoEllipsis = true };
            textWrap.Controls.Add(numLbl); textWrap.Controls.Add(nameLbl); // numLbl first = fills remaining space
            // textWrap is added before the icon, so the icon docks first at the left and textWrap
            // fills the rest of the card.
            card.Controls.Add(textWrap);
            card.Controls.Add(icon);
            return card;
        }


        // Adım adım kontrol penceresini gösterir.
        private void ShowChecks(string title, Tuple<string, Func<CheckResult>>[] steps)
        {
            // The title, the Log method, this form's icon and the ordered steps go to CheckForm.
            // The using block disposes the dialog once ShowDialog returns.
            using (var f = new CheckForm(title, Log, Icon, steps))
            {
                // Theming runs before the dialog is shown. ShowDialog(this) makes it modal to this
                // window until it closes.
                Theme.AutoTheme(f);
                f.ShowDialog(this);
            }
        }

        // Embedded brand logo (CCproxy / Eylem Proxy) PNG, decoded into WinForms Image
        // for the per-proxy firewall buttons. Returns null if the resource is missing so
        // the caller can silently omit the logo rather than crash.
        private static Image LoadAppLogo(string resName)
        {
            try
            {
                // The bytes are copied into a MemoryStream because Image.FromStream needs its
                // stream to stay open for the image's lifetime, while the resource stream is
                // disposed at the end of this using.
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream(resName))
                    if (s != null) return Image.FromStream(new System.IO.MemoryStream(ReadAll(s)));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a fixed-size modal dialog in code, wires the button handlers and shows it. All
        /// state lives in local controls captured by the lambdas, and the using block disposes the
        /// dialog after it closes.
        /// </summary>
        private void ShowFirewallPortDialog()
        {
            // An anonymous object bundles the theme colours plus three fixed accents. The handlers
            // read them by name, for example theme.Green and theme.Red for the status line.
            var theme = new { Bg = Theme.Background, Panel = Color.Transparent, Card = Theme.Card, Border = Theme.CardBorder, Text = Theme.Text, Muted = Theme.MutedText,
                Teal = Color.FromArgb(0,137,123), Green = Color.FromArgb(16,160,100), Red = Color.FromArgb(205,50,50) };
            using (var dlg = new Form {
                Text = "Güvenlik Duvarı Port Açma", Icon = Icon, Font = new Font("Segoe UI", 10F), BackColor = theme.Bg, ForeColor = theme.Text,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(452, 360)
            })
            {
                var head = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.Transparent };
                // The header is painted by hand: a rounded tinted box at (18, 10), a glyph centred
                // in it, and the title drawn at x 60.
                head.Paint += (s, e) => {
                    var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    var box = new Rectangle(18, 10, 34, 34);
                    using (var b = new SolidBrush(Theme.Mix(theme.Card, theme.Teal, 0.14f))) g.FillRoundedRectangle(b, box, 11);
                    using (var t = new SolidBrush(theme.Teal)) using (var gf = new Font("Segoe MDL2 Assets", 15, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) g.DrawString("\uEA18", gf, t, new Rectangle(18, 10, 34, 34), sf);
                    using (var b = new SolidBrush(theme.Text)) using (var tf = new Font("Segoe UI Semibold", 13)) g.DrawString("Güvenlık Duvarı Port Açma", tf, b, 60, 15);
                };
                head.Resize += (s, e) => { };

                var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(22, 16, 22, 14) };

                var desc = new Label { Dock = DockStyle.Top, Height = 40, Tag = "muted", ForeColor = theme.Muted, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F),
                    Text = "Seçtiğiniz uygulama için bir TCP portunu Windows Güvenlik Duvarı'nda gelen kural olarak açar (tüm profiller + kenar geçişi)." };

                var appLabel = new Label { Dock = DockStyle.Top, Height = 24, Text = "Uygulama", Tag = "title", ForeColor = theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.Transparent };

                // CCproxy and Eylem Proxy radios, each with its brand logo at the left.
                // The Dock = Fill radio goes in first so the docked logo on the left
                // is laid out before the radio takes the remaining space.
                var rbCc = new RadioButton { Text = "CCproxy  (C:\\CCProxy\\CCProxy.exe)", Dock = DockStyle.Fill, Checked = true, ForeColor = theme.Text, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5F), TextAlign = ContentAlignment.MiddleLeft };
                // A 46 px row with a 46 px wide logo gives a square logo slot. Zoom keeps the
                // logo's aspect ratio inside it.
                var ccRow = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 2) };
                ccRow.Controls.Add(rbCc);
                // LoadAppLogo may return null, in which case the PictureBox simply stays empty and
                // the radio keeps its place.
                ccRow.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 46, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = LoadAppLogo("ElmeZo.logo_ccproxy.png") });

                var rbEylem = new RadioButton { Text = "Eylem Proxy  (C:\\Program Files\\Eylem Proxy\\EylemProxy.exe)", Dock = DockStyle.Fill, ForeColor = theme.Text, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5F), TextAlign = ContentAlignment.MiddleLeft };
                // The two radios sit in separate rows, so each one clears the other itself.
                rbCc.CheckedChanged += (s, e) => { if (rbCc.Checked) rbEylem.Checked = false; };
                rbEylem.CheckedChanged += (s, e) => { if (rbEylem.Checked) rbCc.Checked = false; };
                var eylemRow = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 2) };
                eylemRow.Controls.Add(rbEylem);
                eylemRow.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 46, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = LoadAppLogo("ElmeZo.logo_eylemproxy.png") });

                var portRow = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.Transparent, Padding = new Padding(0,8,0,0) };
                var portLabel = new Label { Dock = DockStyle.Left, Width = 94, Text = "Port numarası", Tag = "title", ForeColor = theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
                // MaxLength 5 only limits typing. Values such as 99999 still fit, so the range
                // check in the click handler is what enforces 1–65535.
                var txtPort = new TextBox { Dock = DockStyle.Left, Width = 120, Font = new Font("Segoe UI", 11.0F), BorderStyle = BorderStyle.FixedSingle, MaxLength = 5 };
                // The text box is added first, so the label docks at the far left and the box sits
                // to its right.
                portRow.Controls.Add(txtPort); portRow.Controls.Add(portLabel);

                // Starts empty. The click handler writes the progress, success and error text into
                // it, with colours from the theme object.
                var status = new Label { Dock = DockStyle.Top, Height = 26, Text = "", Font = new Font("Segoe UI", 9F), BackColor = Color.Transparent, ForeColor = theme.Muted };

                var footer = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.Transparent, Padding = new Padding(22, 8, 22, 12) };
                // The footer's Right-docked controls are laid out from the last added. Kapat ends
                // up at the far right, then the 8 px spacer, then Port Aç to its left.
                var btnPortOk = new Button { Dock = DockStyle.Right, Width = 120, Height = 34, Text = "Port Aç", Font = new Font("Segoe UI Semibold", 10) };
                var btnPortCancel = new Button { Dock = DockStyle.Right, Width = 92, Height = 34, Text = "Kapat", Font = new Font("Segoe UI", 10), Margin = new Padding(0, 0, 8, 0) };
                var spacer = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent };
                UiFx.StyleButton(btnPortOk, true); UiFx.StyleButton(btnPortCancel, false);
                btnPortCancel.Click += (s, e) => dlg.Close();
                footer.Controls.Add(btnPortOk); footer.Controls.Add(spacer); footer.Controls.Add(btnPortCancel);

                btnPortOk.Click += async (s, e) => {
                    // The text is trimmed before parsing, so " 8080 " is accepted. "70000" parses
                    // but fails the > 65535 check, and "abc" fails TryParse. In each failure case
                    // the user is warned and focus returns to the box.
                    int port; if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535) { UiMsg.Warn("Geçersiz port numarası (1-65535)."); txtPort.Focus(); return; }
                    string exePath = rbCc.Checked ? @"C:\CCProxy\CCProxy.exe" : @"C:\Program Files\Eylem Proxy\EylemProxy.exe";
                    // The executable must exist before any firewall change is attempted, because
                    // the rule is tied to this program path.
                    if (!System.IO.File.Exists(exePath)) { UiMsg.Warn(exePath + "  bulunamadı.\nSeçili uygulamanın kurulu olduğundan emin olun."); return; }
                    string portStr = port.ToString();
                    // The rule name joins a fixed prefix, the port and a tag for the chosen
                    // program, so each program and port pair has its own rule. DoOpenFirewallPort
                    // deletes exactly this name before adding it again.
                    string ruleName = ("Eylem-Proxy-TCP-" + portStr + " " + (rbCc.Checked ? "(CCProxy)" : "(EylemProxy)"));
                    // Both buttons stay disabled while the script runs, so another click cannot
                    // start a second run until the await finishes.
                    btnPortOk.Enabled = false; btnPortCancel.Enabled = false;
                    status.Text = "Ayarlar uygulanıyor..."; status.ForeColor = theme.Muted;
                    // Awaiting keeps the UI thread free. The lines after it run back on the UI
                    // thread, so updating the status label there is allowed.
                    bool ok = await DoOpenFirewallPort(ruleName, exePath, portStr);
                    if (ok) { status.Text = "Port açıldı"; status.ForeColor = theme.Green; }
                    else { status.Text = "Port açılırken hata"; status.ForeColor = theme.Red; }
                    btnPortOk.Enabled = true; btnPortCancel.Enabled = true;
                    // The program is taken from ruleName, fixed before the await, so switching the
                    // radio meanwhile does not change it. The log line names the program, the port
                    // and the result.
                    Log("Guvenlik duvari port acma: " + (ruleName.EndsWith("(CCProxy)") ? "CCProxy" : "EylemProxy") + " port " + portStr + " -> " + (ok ? "BASARILI" : "HATA"));
                };

                // Body children are added bottom-first. desc, added last, docks at the top,
                // followed by the label, both program rows, the port row and the status line.
                body.Controls.Add(status); body.Controls.Add(portRow); body.Controls.Add(eylemRow); body.Controls.Add(ccRow); body.Controls.Add(appLabel); body.Controls.Add(desc);
                // head and footer are added after body, so they dock first at the top and the
                // bottom and body fills the space between them.
                dlg.Controls.Add(body); dlg.Controls.Add(footer); dlg.Controls.Add(head);
                Theme.AutoTheme(dlg); dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs a fixed three-line netsh script through cmd and awaits its completion; true only
        /// when cmd exits with 0, i.e. the add-rule line succeeded. The temporary file name uses
        /// Environment.TickCount so that separate runs get different names.
        /// </summary>
        private async Task<bool> DoOpenFirewallPort(string ruleName, string exePath, string port)
        {
            // Sil + Ekle sıralı netsh komutlarını geçici bir cmd dosyasıyla çalıştırır.
            // Yönetici değilsek runas ile (yükseltme istenir) görünür pencerede; yöneticiysek gizli cmd ile.
            string batPath = Path.GetTempPath() + "\\eylemcc_fw_" + Environment.TickCount + ".cmd";
            int rc = -1;
            // The script deletes the rule with this exact name and the older name made of only the
            // prefix and port, then adds the new rule. Rerunning with the same port therefore
            // replaces the rule instead of duplicating it.
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Output of the deletes goes to nul, since a rule that does not exist yet is the
            // normal case on a first run.
            sb.AppendLine("netsh advfirewall firewall delete rule name=\"" + ruleName + "\" >nul 2>&1");
            sb.AppendLine("netsh advfirewall firewall delete rule name=\"Eylem-Proxy-TCP-" + port + "\" >nul 2>&1");
            // The new rule allows inbound TCP on the given local port only for the given program
            // path. Only its standard output is discarded, so its error text is not sent to nul.
            sb.AppendLine("netsh advfirewall firewall add rule name=\"" + ruleName + "\" program=\"" + exePath + "\" dir=in action=allow protocol=tcp localport=" + port + " >nul");
            // The script is written with encoding 857 and not with WriteAllText's default UTF-8.
            File.WriteAllText(batPath, sb.ToString(), Encoding.GetEncoding(857));
            if (!IsAdmin())
            {
                // Verb "runas" only takes effect with UseShellExecute = true, which also opens a
                // normal visible console window.
                var psi = new ProcessStartInfo("cmd.exe", "/C \"" + batPath + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal, Verb = "runas" };
                // Any exception from starting or waiting is swallowed (rc stays -1), so control
                // always reaches the cleanup step below.
                try { rc = await RunAndWait(psi); } catch { }
            }
            else
            {
                // Already elevated, this branch runs cmd without a window and without the shell,
                // with both output streams redirected.
                var psi = new ProcessStartInfo("cmd.exe", "/C \"" + batPath + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                try { rc = await RunAndWait(psi); } catch { }
            }
            // The temporary script is removed once the process has ended. A failed delete is
            // ignored and leaves the file in the temp folder.
            try { File.Delete(batPath); } catch { }
            return rc == 0;
        }

        // ==================================================================
        // Çalışır durumdaki fiziksel ağ adaptörleri (Ethernet / Wi-Fi).
        // Index = IPv4 arayüz indeksi.
        // ==================================================================
        private static List<NetAdapterInfo> ListNetAdapters()
        {
            // The list is returned even if enumeration throws part-way, so callers can get a
            // partial or empty list but never null.
            var list = new List<NetAdapterInfo>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only wired and 802.11 adapters pass, so loopback, tunnel and other interface
                    // types are skipped.
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                    // Adapters that are not Up, such as disconnected ones, are left out.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var ipProps = ni.GetIPProperties(); int idx;
                    // Any exception while reading the IPv4 properties skips the adapter, so every
                    // listed entry has a real IPv4 index.
                    try { idx = ipProps.GetIPv4Properties().Index; } catch { continue; }
                    string ip = ""; string mask = "";
                    // Only the first IPv4 unicast address is kept. The loop breaks right after it,
                    // whether or not reading its mask works.
                    foreach (var ua in ipProps.UnicastAddresses)
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ip = ua.Address.ToString();
                            // If IPv4Mask throws, Mask stays "" while Ip is already set.
                            try { mask = ua.IPv4Mask.ToString(); break; } catch { break; }
                        }
                    string gw = "";
                    // The first non-null IPv4 gateway is taken. An adapter without one gets
                    // Gateway "".
                    foreach (var ga in ipProps.GatewayAddresses)
                        if (ga.Address != null && ga.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        { gw = ga.Address.ToString(); break; }
                    string type = ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet" : "WiFi";
                    // Display reads "Ethernet  —  name   [ip]", or "WiFi …". When no IPv4 address
                    // was found, the bracket part is left out.
                    list.Add(new NetAdapterInfo { Display = type + "  —  " + ni.Name + (string.IsNullOrEmpty(ip) ? "" : "   [" + ip + "]"), Index = idx, Name = ni.Name, Ip = ip, Mask = mask, Gateway = gw });
                }
            }
            catch { }
            return list;
        }
    }
}
