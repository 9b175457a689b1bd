/*
 * Keeps state and handlers for owner-drawn controls; each Paint handler reads fields that other
 * handlers change before calling Invalidate. FlatButtonPainter tracks hover and press in hv and
 * paints a rounded gradient button with the optional glyph and text centred together.
 * SearchBoxState tracks focus for the search frame's border and shows the clear button only while
 * there is text. RequestFormPainter holds the request form's controls and colours and paints its header, field
 * captions, country-code box and a six-segment password strength bar driven by score[0].
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeZo
{
    partial class MainForm : Form
    {
        // Yuvarlak köşeli, degrade dolgulu düğme (isteğe bağlı simge + metin)
        private sealed class FlatButtonPainter
        {
            public bool[] hv;               // [0] fare üstünde · [1] basılı
            public Button b;
            public int radius;
            /// <summary>
            /// behind fills the area outside the rounded corners, so the corners blend with the
            /// parent.
            /// </summary>
            public Color behind;
            public Color fill;
            public Color fillHover;
            public Color fillDown;
            public Color border;
            public float borderW;
            public Color fg;
            public string text;
            public char glyph;
            public int glyphSize;

            public void OnMouseEnter(object s, EventArgs e)
            {
                hv[0] = true;
                b.Invalidate();
            }

            public void OnMouseLeave(object s, EventArgs e)
            {
                // Leaving also clears the pressed flag, so dragging off the button does not leave
                // it drawn as pressed.
                hv[0] = false;
                hv[1] = false;
                b.Invalidate();
            }

            public void OnMouseDown(object s, MouseEventArgs e)
            {
                hv[1] = true;
                b.Invalidate();
            }

            public void OnMouseUp(object s, MouseEventArgs e)
            {
                hv[1] = false;
                b.Invalidate();
            }

            public void OnPaint(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(behind);
                // Pressed takes priority over hover, and hover over the normal fill.
                Color c = hv[1] ? fillDown : hv[0] ? fillHover : fill;
                var rect = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
                using (GraphicsPath path = MainForm.RR(rect, radius))
                {
                    // The bottom colour is each channel minus 14, floored at 0; for example
                    // (200,170,60) becomes (186,156,46). The 90° brush runs this from top to
                    // bottom. dark is always fully opaque.
                    Color dark = Color.FromArgb(Math.Max(0, c.R - 14), Math.Max(0, c.G - 14), Math.Max(0, c.B - 14));
                    using (var br = new LinearGradientBrush(new Rectangle(0, 0, b.Width, b.Height), c, dark, 90f))
                        g.FillPath(br, path);
                    if (borderW > 0f)
                        using (var pen = new Pen(border, borderW))
                            g.DrawPath(pen, path);
                }
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                int glyphW = 0;
                const int gap = 8;
                Font glyphFont = null;
                Font font = b.Font;
                // '\0' means no glyph. The glyph size is given in pixels, not points.
                if (glyph != '\0')
                {
                    glyphFont = new Font("Segoe MDL2 Assets", glyphSize, FontStyle.Regular, GraphicsUnit.Pixel);
                    glyphW = TextRenderer.MeasureText(g, glyph.ToString(), glyphFont, Size.Empty, TextFormatFlags.NoPadding).Width;
                }
                int textW = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
                // The glyph and text are centred as one block. Example: a 200 px button, 16 px
                // glyph and 80 px text give total 104, x = 48, and the text starts at 72.
                int total = textW + (glyphW > 0 ? glyphW + gap : 0);
                int x = (b.Width - total) / 2;
                if (glyphFont != null)
                {
                    Size gs = TextRenderer.MeasureText(g, glyph.ToString(), glyphFont, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, glyph.ToString(), glyphFont, new Point(x, (b.Height - gs.Height) / 2), fg, TextFormatFlags.NoPadding);
                    x += glyphW + gap;
                    // Only the glyph font is created here, so only it is disposed; b.Font belongs
                    // to the button.
                    glyphFont.Dispose();
                }
                Size ts = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
                // The text is drawn 1 px above true vertical centre.
                TextRenderer.DrawText(g, text, font, new Point(x, (b.Height - ts.Height) / 2 - 1), fg, TextFormatFlags.NoPadding);
            }
        }

        // Temizleme düğmeli, odakta mavi çerçeveli arama kutusu
        private sealed class SearchBoxState
        {
            public Panel fp;
            public TextBox tb;
            public Button clr;
            public bool[] foc;

            public void OnClearClick(object s, EventArgs e)
            {
                tb.Clear();
                tb.Focus();
            }

            public void OnTextChanged(object s, EventArgs e)
            {
                // Clearing the text also raises TextChanged, so the clear button hides itself
                // after a click.
                clr.Visible = tb.Text.Length > 0;
            }

            public void OnEnter(object s, EventArgs e)
            {
                foc[0] = true;
                fp.Invalidate();
            }

            public void OnLeave(object s, EventArgs e)
            {
                foc[0] = false;
                fp.Invalidate();
            }

            public void OnPaintFrame(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = MainForm.RR(new Rectangle(0, 0, fp.Width - 1, fp.Height - 1), 9))
                {
                    using (var br = new SolidBrush(Color.White)) g.FillPath(br, path);
                    // A focused box gets a 1.6 px blue border; an unfocused one gets a 1 px grey
                    // border.
                    using (var pen = new Pen(foc[0] ? Color.FromArgb(66, 139, 229) : Color.FromArgb(210, 216, 224), foc[0] ? 1.6f : 1f))
                        g.DrawPath(pen, path);
                }
            }
        }

        // Kullanıcı oluşturma talebi / ilk Süper Admin formu
        private sealed partial class RequestFormPainter
        {
            public Color navy;
            public Color gold;
            public Color mutedC;
            public Color errRed;
            public bool first;
            public Form dlg;
            public Panel head;
            public Panel body;
            public Color iconBlue;
            public Color okGreen;
            public Color ruleGray;
            public Color capNavy;
            public TextBox tbFirst;
            public TextBox tbLast;
            public Panel cc;
            public TextBox tbPhone;
            public TextBox email;
            public TextBox pass;
            public int[] score;
            public Panel bar;
            public Label strength;
            public bool[] met;
            public string[] ruleTexts;
            public Panel rules;
            public ComboBox cmbGender;
            public Panel rolePanel;
            public Panel kv;
            public CheckBox chkKvkk;
            public Label msg;
            public Panel footer;
            public MainForm mainForm;

            public void PaintHeader(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // A horizontal gradient with a 3 px gold strip at the bottom edge.
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, head.Width, head.Height), navy, Color.FromArgb(21, 101, 192), 0f))
                    g.FillRectangle(br, 0, 0, head.Width, head.Height);
                using (var br = new SolidBrush(gold))
                    g.FillRectangle(br, 0, head.Height - 3, head.Width, 3);
                MainForm.DrawBrandLockup(g, 26, head.Height / 2 - 1);
                // A divider at x 236 with 18 px margins top and bottom separates the brand from
                // the title.
                using (var pen = new Pen(Color.FromArgb(90, 255, 255, 255)))
                    g.DrawLine(pen, 236, 18, 236, head.Height - 18);
                // The title and subtitle start at x 254. Width - 266 leaves a 12 px right margin,
                // and first picks which texts are used.
                using (var f = new Font("Segoe UI Semibold", 15f))
                    TextRenderer.DrawText(g, first ? "İlk Kullanıcı (Süper Admin)" : "Kullanıcı Oluşturma Talebi", f,
                        new Rectangle(254, 16, head.Width - 266, 26), Color.White, TextFormatFlags.NoPadding);
                using (var f = new Font("Segoe UI", 9f))
                    TextRenderer.DrawText(g, first ? "İlk kullanıcı doğrudan Süper Admin olarak açılır." : "Bilgilerinizi girin; talebiniz yetkili onayına iletilir.", f,
                        new Rectangle(254, 46, head.Width - 266, 18), Color.FromArgb(205, 220, 245), TextFormatFlags.NoPadding);
            }

            // Simge + alan başlığı
            public void AddCaption(int cx, int cy, char glyph, string text)
            {
                // The icon label is 22x20 at (cx, cy), and the caption text starts 26 px to the
                // right, 1 px lower, to line up with it.
                body.Controls.Add(new Label { Text = glyph.ToString(), Location = new Point(cx, cy), Size = new Size(22, 20), Font = new Font("Segoe MDL2 Assets", 11.5f), ForeColor = iconBlue, BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter });
                body.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(cx + 26, cy + 1), ForeColor = capNavy, Font = new Font("Segoe UI Semibold", 9.75f), BackColor = Color.White });
            }

            // Ülke kodu kutusu (bayrak + "+90")
            public void PaintCountryCode(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Same frame shape and grey border as the unfocused search box, on a slightly grey
                // fill.
                using (GraphicsPath path = MainForm.RR(new Rectangle(0, 0, cc.Width - 1, cc.Height - 1), 9))
                {
                    using (var br = new SolidBrush(Color.FromArgb(247, 249, 252))) g.FillPath(br, path);
                    using (var pen = new Pen(Color.FromArgb(210, 216, 224))) g.DrawPath(pen, path);
                }
                // The 26x18 flag is vertically centred at x 11. A white disc with a red disc drawn
                // 3 px to its right over it leaves a crescent, with a star to its right.
                var flag = new Rectangle(11, (cc.Height - 18) / 2, 26, 18);
                using (var br = new SolidBrush(Color.FromArgb(227, 10, 23))) g.FillRectangle(br, flag);
                using (var br = new SolidBrush(Color.White)) g.FillEllipse(br, flag.X + 4, flag.Y + 4, 10, 10);
                using (var br = new SolidBrush(Color.FromArgb(227, 10, 23))) g.FillEllipse(br, flag.X + 7, flag.Y + 4, 9, 9);
                using (var f = new Font("Segoe UI", 7.5f))
                    TextRenderer.DrawText(g, "★", f, new Rectangle(flag.X + 13, flag.Y + 1, 13, 15), Color.White, TextFormatFlags.NoPadding);
                // "+90" starts at x 43, just right of the flag. The last glyph sits in the
                // rightmost 22 px.
                using (var f = new Font("Segoe UI Semibold", 10.5f))
                    TextRenderer.DrawText(g, "+90", f, new Rectangle(43, 0, 34, cc.Height), Color.FromArgb(40, 50, 66), TextFormatFlags.VerticalCenter);
                using (var f = new Font("Segoe MDL2 Assets", 7f))
                    TextRenderer.DrawText(g, '\uE70D'.ToString(), f, new Rectangle(cc.Width - 22, 0, 18, cc.Height), Color.FromArgb(120, 128, 140), TextFormatFlags.VerticalCenter);
            }

            public void TogglePassword(object s, EventArgs e)
            {
                // Only the masking changes; no icon is updated here.
                pass.UseSystemPasswordChar = !pass.UseSystemPasswordChar;
            }

            // Şifre gücü çubuğu (6 dilim)
            public void PaintStrengthBar(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int segs = 6;
                int gap = 5;
                // Six segments share the width minus five 5 px gaps. Example: 310 px gives (310 -
                // 25) / 6 = 47 px each; the remainder of the integer division is left empty on the
                // right.
                int w = (bar.Width - (segs - 1) * gap) / segs;
                // Scores up to 2 are red, 3 and 4 amber, and anything higher okGreen.
                Color on = score[0] <= 2 ? Color.FromArgb(220, 70, 70) : score[0] <= 4 ? Color.FromArgb(230, 160, 40) : okGreen;
                // The number of lit segments is ceil(score / 5 × 6): scores 1 to 5 light 2, 3, 4,
                // 5 and 6 segments, and 0 lights none. Higher values cannot light more than the
                // six that are drawn.
                int lit = (int)Math.Ceiling(score[0] / 5d * segs);
                for (int i = 0; i < segs; i++)
                {
                    using (var br = new SolidBrush(i < lit ? on : Color.FromArgb(226, 230, 236)))
                    using (GraphicsPath path = MainForm.RR(new Rectangle(i * (w + gap), 0, w, 6), 3))
                        g.FillPath(br, path);
                }
            }
        }
    }
}
