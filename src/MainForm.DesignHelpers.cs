/*
 * Supplies MainForm with static painting helpers and a modal sign-up form built entirely in code.
 * DrawGlossyLock, DrawSparkle and DrawBrandLockup paint straight onto a Graphics that the caller
 * passes in. MakeFlatRoundButton and RoundInput instead attach event handlers that keep small
 * captured bool arrays as hover, press or focus state, and they repaint whenever that state
 * changes. ShowRegisterDialog lays out a header, a scrolling body of labelled RoundInput fields, a
 * live password-strength bar with a rule checklist, a consent box and a footer, then shows them
 * modally over this form. Every element sits at a fixed pixel offset taken from a running y value,
 * so moving one row means updating the offsets computed after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Management;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElmeZo
{
    // MainForm partial - tasarim yardimcilari (ikon/kilit/logo/kayit penceresi)
    internal partial class MainForm : Form
    {
        // Cam kilit ikonu: govde + yarim daire kulp + anahtar deligi
        internal static void DrawGlossyLock(Graphics g, Rectangle r)
        {
            // Every size is scaled from r.Width and r.Height is never read, so a non-square
            // rectangle still gets a square lock anchored at its top-left. For example, with s =
            // 64 the shackle radius is 14.08 with a 7.36 stroke, and the 44.8 by 33.28 body starts
            // 25.6 px down.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = r.Width; float cx = r.X + s / 2f;
            Color cTop = Color.FromArgb(86, 158, 240), cBot = Color.FromArgb(32, 104, 206), cRim = Color.FromArgb(66, 120, 190);
            // kulp (U sekilli halka)
            float arcR = s * 0.22f; float arcTop = r.Y + s * 0.04f, legTo = r.Y + s * 0.46f;
            // The shackle is drawn before the body, and its legs run down to 0.46s while the body
            // starts at 0.4s, so the body fill covers the leg ends.
            using (Pen rp = new Pen(cRim, s * 0.115f))
            {
                rp.StartCap = LineCap.Round; rp.EndCap = LineCap.Round;
                // A start of 180 and a sweep of 180 give the upper half circle, and both legs
                // start at arcTop + arcR, which are the two ends of that arc.
                g.DrawArc(rp, cx - arcR, arcTop, arcR * 2, arcR * 2, 180, 180);
                g.DrawLine(rp, cx - arcR, arcTop + arcR, cx - arcR, legTo);
                g.DrawLine(rp, cx + arcR, arcTop + arcR, cx + arcR, legTo);
            }
            // govde
            float bw = s * 0.7f, bh = s * 0.52f; float bx = cx - bw / 2f, by = r.Y + s * 0.4f;
            // The gradient rectangle is one pixel taller than the body at top and bottom, so the
            // int-truncated path stays inside it and does not pick up the brush's tiled repeat at
            // the edges.
            using (GraphicsPath bp = RR(new Rectangle((int)bx, (int)by, (int)bw, (int)bh), (int)(s * 0.14f)))
            using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(bx, by - 1, bw, bh + 2), cTop, cBot, 90f))
            { g.FillPath(lb, bp); }
            // cam parlama (ust yarı)
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(55, 255, 255, 255)))
            using (GraphicsPath gp = RR(new Rectangle((int)(bx + bw * 0.12f), (int)(by + bh * 0.1f), (int)(bw * 0.76f), (int)(bh * 0.3f)), (int)(bh * 0.14f)))
                g.FillPath(sb, gp);
            // anahtar deligi (beyaz daire + gövde)
            float kd = s * 0.075f; float ky = by + bh * 0.36f;
            // The keyhole is a circle of radius kd centred at 36% of body height, plus a trapezoid
            // that narrows from 0.55kd at the circle centre to 0.30kd at 76% of body height.
            using (SolidBrush wb = new SolidBrush(Color.White))
            {
                g.FillEllipse(wb, cx - kd, ky - kd, kd * 2, kd * 2);
                g.FillPolygon(wb, new[] { new PointF(cx - kd * 0.55f, ky), new PointF(cx + kd * 0.55f, ky), new PointF(cx + kd * 0.30f, by + bh * 0.76f), new PointF(cx - kd * 0.30f, by + bh * 0.76f) });
            }
        }

        /// <summary>
        /// Clears b.Text and flattens the button so all of its visible content comes from the Paint
        /// handler, which draws the text argument. Every call adds new handlers, so calling it
        /// twice on one button stacks both paint passes.
        /// </summary>
        internal static void MakeFlatRoundButton(Button b, int radius, Color behind, Color fill, Color fillHover, Color fillDown, Color border, float borderW, Color fg, string text, char glyph, int glyphSize)
        {
            b.Text = ""; b.FlatStyle = FlatStyle.Flat; b.BackColor = behind;
            // Hover and pressed colours are set to the background colour so the stock flat
            // highlight never shows a square box around the rounded shape.
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = behind; b.FlatAppearance.MouseDownBackColor = behind;
            b.UseVisualStyleBackColor = false;
            // FlatButtonPainter (MainForm.Painters.cs) keeps the hover/press state and paints the
            // rounded fill with the glyph and text centred together.
            var fp = new FlatButtonPainter { hv = new bool[2], b = b, radius = radius, behind = behind, fill = fill, fillHover = fillHover,
                fillDown = fillDown, border = border, borderW = borderW, fg = fg, text = text ?? "", glyph = glyph, glyphSize = glyphSize };
            b.MouseEnter += fp.OnMouseEnter; b.MouseLeave += fp.OnMouseLeave;
            b.MouseDown += fp.OnMouseDown; b.MouseUp += fp.OnMouseUp;
            b.Paint += fp.OnPaint;
        }

        /// <summary>
        /// Builds an eight-point star that alternates between four tips at distance R on the axes
        /// and four inner points at 0.22R on the diagonals. With R = 15, the inner points sit 3.3
        /// px from the centre on each axis.
        /// </summary>
        private static void DrawSparkle(Graphics g, float cx, float cy, float R, Color col)
        {
            float r2 = R * 0.22f;
            PointF[] pts = { new PointF(cx, cy - R), new PointF(cx + r2, cy - r2), new PointF(cx + R, cy), new PointF(cx + r2, cy + r2), new PointF(cx, cy + R), new PointF(cx - r2, cy + r2), new PointF(cx - R, cy), new PointF(cx - r2, cy - r2) };
            using (SolidBrush sb = new SolidBrush(col)) g.FillPolygon(sb, pts);
        }

        /// <summary>
        /// Returns the x coordinate just past the wordmark. For x = 30, tx is 76 and the result is
        /// 76 plus the measured width of the title. The title is drawn at tx - 2, so the returned
        /// edge is 2 px beyond the drawn text. The SmoothingMode and TextRenderingHint set on the
        /// caller's Graphics are left in place afterwards.
        /// </summary>
        internal static int DrawBrandLockup(Graphics g, int x, int cy)
        {
            Color cGold = Color.FromArgb(214, 170, 92);
            Color cSub = Color.FromArgb(198, 150, 70);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (Pen arcPen = new Pen(Color.FromArgb(235, 240, 248), 3.4f))
            {
                arcPen.StartCap = LineCap.Round; arcPen.EndCap = LineCap.Round;
                // Two 26 px arcs of 170 degrees each, with the second rotated by 180 degrees and
                // shifted by (6, 12), form the interlocking mark. The sparkle is then painted over
                // its centre.
                g.DrawArc(arcPen, x + 2, cy - 19, 26, 26, 120, 170);
                g.DrawArc(arcPen, x + 8, cy - 7, 26, 26, 300, 170);
            }
            DrawSparkle(g, x + 18, cy, 15f, cGold);
            int tx = x + 46;
            using (Font fw = new Font("Segoe UI", 16f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "WELRETOR", fw, new Point(tx - 2, cy - 19), Color.White, TextFormatFlags.NoPadding);
                int bw = TextRenderer.MeasureText(g, "WELRETOR", fw, Size.Empty, TextFormatFlags.NoPadding).Width;
                using (Font fs = new Font("Segoe UI", 8.5f, FontStyle.Regular))
                {
                    string spaced = "S E C U R I T Y";
                    // The spaced subtitle is placed 25 px below the title's top edge, aligned to
                    // tx rather than tx - 2.
                    TextRenderer.DrawText(g, spaced, fs, new Point(tx, cy + 6), cSub, TextFormatFlags.NoPadding);
                }
                return tx + bw;
            }
        }

        /// <summary>
        /// Returns the TextBox, whose Parent is the bordered Panel. ShowRegisterDialog relies on
        /// that parent to add its own button to the password field.
        /// </summary>
        private TextBox RoundInput(Control parent, int x, int y, int w, int h, bool pw, int leftInset)
        {
            Panel fp = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.White };
            TextBox tb = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11.5f), UseSystemPasswordChar = pw };
            // Centres the borderless box vertically using its PreferredHeight, with a minimum of 3
            // px from the top.
            tb.Location = new Point(leftInset, Math.Max(3, (h - tb.PreferredHeight) / 2));
            // Leaves 36 px on the right for the clear button, which is 24 px wide at w - 31 and so
            // ends 7 px before the panel edge.
            tb.Width = w - leftInset - 36;
            Button clr = new Button
            {
                Size = new Size(24, 24), Location = new Point(w - 31, (h - 24) / 2), FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, Cursor = Cursors.Hand, TabStop = false,
                Image = GlyphImage('\uE711', 13, Color.FromArgb(150, 156, 166))
            };
            clr.FlatAppearance.BorderSize = 0; clr.FlatAppearance.MouseOverBackColor = Color.White; clr.Visible = false;
            clr.Click += (s, e) => { tb.Text = ""; tb.Focus(); };
            // The clear button is shown only while the box has text and has focus. The focus
            // handlers below keep this in sync when focus moves without the text changing.
            tb.TextChanged += (s, e) => { clr.Visible = tb.Text.Length > 0 && tb.Focused; };
            bool[] foc = { false };
            tb.GotFocus += (s, e) => { foc[0] = true; fp.Invalidate(); clr.Visible = tb.Text.Length > 0; };
            tb.LostFocus += (s, e) => { foc[0] = false; fp.Invalidate(); clr.Visible = false; };
            fp.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                bool focused = foc[0];
                // The focused border uses GateGold at 1.4 px, and the unfocused border is gray at
                // 1 px. The foc flag is flipped by the focus events, which then invalidate the
                // panel.
                using (Pen pen = new Pen(focused ? GateGold : Color.FromArgb(197, 203, 212), focused ? 1.4f : 1f))
                using (GraphicsPath p = RoundRectPath(new Rectangle(0, 0, fp.Width - 1, fp.Height - 1), 7))
                    e.Graphics.DrawPath(pen, p);
            };
            fp.Controls.Add(tb); fp.Controls.Add(clr); parent.Controls.Add(fp);
            return tb;
        }

        /// <summary>
        /// Non-empty prefill values are copied into the e-mail and password boxes after every
        /// handler is attached.
        /// </summary>
        private void ShowRegisterDialog(string prefillEmail, string prefillPw)
        {
            Color navy = Color.FromArgb(28, 48, 74);
            Color gold = Color.FromArgb(182, 136, 48);
            Color mutedC = Color.FromArgb(124, 126, 132);
            Color boxLine = Color.FromArgb(221, 215, 204);
            Color errRed = Color.FromArgb(200, 60, 60);
            // first is true only when _regForcePreview equals 1. It switches the footer hint and
            // the caption of the main button.
            bool first = _regForcePreview >= 0 && _regForcePreview == 1;

            // The client width of 684 must match dlgW below, because the footer buttons are
            // right-aligned using that constant.
            Form dlg = new Form { Text = "Kullanıcı Oluştur", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(684, 814), BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
            // Any failure while copying this form's icon is ignored, and the dialog keeps its
            // default icon.
            try { dlg.Icon = Icon; } catch { }
            Panel head = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Color.Transparent };
            head.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawBrandLockup(e.Graphics, 30, 30);
                using (Pen ln = new Pen(boxLine)) e.Graphics.DrawLine(ln, 0, 76, head.Width, 76);
            };
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true };

            Color iconBlue = Color.FromArgb(21, 101, 192);
            Color okGreen = Color.FromArgb(34, 170, 90);
            Color ruleGray = Color.FromArgb(176, 182, 192);
            Color capNavy = Color.FromArgb(32, 52, 78);
            // L is the left column and R = L + 328 is the right column, so two w = 304 fields
            // leave a 24 px gap. R + w = 658 = L + cw, so full-width fields end at the same right
            // edge. y is the running top of the current row.
            int L = 26, w = 304, R = L + 328, cw = 632, ihh = 44, lbl = 24, y = 16;

            // alan etiketi: ikon + metin
            Action<int, int, char, string> fl = (x, yy, ic, tx) =>
            {
                // Each field caption is an icon label in Segoe MDL2 Assets plus a semibold text
                // label, both in iconBlue, placed just above the input.
                Label il = new Label { Text = ic.ToString(), Location = new Point(x, yy + 3), Size = new Size(20, 20), Font = new Font("Segoe MDL2 Assets", 9.5f), ForeColor = iconBlue, BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
                Label t = new Label { Text = tx, AutoSize = true, Location = new Point(x + 22, yy + 1), ForeColor = iconBlue, Font = new Font("Segoe UI Semibold", 9.5f), BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
                body.Controls.Add(il); body.Controls.Add(t);
            };
            // Each row advances by 84 px: a 24 px caption band, a 44 px input and a 16 px gap.
            int lh = lbl + ihh + 16; // satir yuksekligi
            fl(L, y, '\uE77B', "İsim"); TextBox tbFirst = RoundInput(body, L, y + lbl, w, ihh, false, 14);
            fl(R, y, '\uE77B', "Soyisim"); TextBox tbLast = RoundInput(body, R, y + lbl, w, ihh, false, 14);
            y += lh;
            fl(L, y, '\uE717', "GSM (Cep Telefonu)");
            Label flag = new Label { Text = '\uE946'.ToString(), Location = new Point(L + 160, y + 1), Size = new Size(16, 16), Font = new Font("Segoe MDL2 Assets", 8.5f), ForeColor = Color.FromArgb(120, 150, 200), BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter }; body.Controls.Add(flag);
            // The 96 px panel left of the phone box only draws a rounded border. The phone input
            // starts 8 px after it, at L + 104, and is cw - 104 = 528 wide, so it ends at the
            // shared right edge.
            Panel cc = new Panel { Location = new Point(L, y + lbl), Size = new Size(96, ihh), BackColor = Color.White };
            cc.Paint += (s, e) => { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (Pen pen = new Pen(Color.FromArgb(197, 203, 212))) { Rectangle rr = new Rectangle(0, 0, cc.Width - 1, cc.Height - 1); using (GraphicsPath p = RoundRectPath(rr, 7)) e.Graphics.DrawPath(pen, p); } };
            body.Controls.Add(cc);
            TextBox tbPhone = RoundInput(body, L + 104, y + lbl, cw - 104, ihh, false, 14);
            y += lh;
            fl(L, y, '\uE715', "E-posta Adresi");
            TextBox email = RoundInput(body, L, y + lbl, cw, ihh, false, 14);
            y += lh;

            // The password row's top is kept because the rule checklist on the right and the
            // strength bar below both hang off it.
            int passY = y;
            int passInY = y + lbl;
            fl(L, passY, '\uE72E', "Şifre");
            TextBox pass = RoundInput(body, L, passInY, w, ihh, true, 14);
            Panel passPanel = pass.Parent as Panel;
            // Narrows the password box to w - 80 = 224 so the eye button at w - 64 fits before the
            // clear button at w - 31.
            pass.Width = w - 14 - 66;
            Button eye = new Button { Size = new Size(26, 24), Location = new Point(w - 64, (ihh - 24) / 2), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand, TabStop = false, Image = GlyphImage('\uE7B3', 15, Color.FromArgb(120, 128, 140)) };
            eye.FlatAppearance.BorderSize = 0; eye.FlatAppearance.MouseOverBackColor = Color.White;
            // Toggles masking and swaps the glyph to match the new masking state.
            eye.Click += (s, e) =>
            {
                pass.UseSystemPasswordChar = !pass.UseSystemPasswordChar;
                eye.Image = GlyphImage(pass.UseSystemPasswordChar ? '\uE7B3' : '\uE7B4', 15, Color.FromArgb(120, 128, 140));
            };
            // The eye button is placed inside the password field's panel and brought to the front
            // of that panel's z-order.
            if (passPanel != null) { passPanel.Controls.Add(eye); eye.BringToFront(); }

            // score[0] is shared between the TextChanged handler, which writes it, and the bar's
            // Paint handler, which reads it. The 212 px bar leaves the right 92 px of the column
            // for the strength label.
            int[] score = new int[1]; Panel bar = new Panel { Location = new Point(L, passInY + ihh + 8), Size = new Size(w - 92, 6), BackColor = Color.White };
            bar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color[] cols = { Color.FromArgb(218, 222, 228), Color.FromArgb(230, 60, 60), Color.FromArgb(230, 60, 60), Color.FromArgb(200, 150, 30), Color.FromArgb(50, 175, 58), Color.FromArgb(2, 136, 60) };
                // The score is clamped to 0..5 so it always indexes cols safely.
                int k = Math.Max(0, Math.Min(5, score[0]));
                using (GraphicsPath p = RR(new Rectangle(0, 0, bar.Width - 1, 5), 3))
                using (SolidBrush sb = new SolidBrush(cols[0]))
                    e.Graphics.FillPath(sb, p);
                // Fill width is proportional to the score. For example, a score of 3 on a 212 px
                // bar fills 211 * 3 / 5 = 126 px in amber.
                int fw = (bar.Width - 1) * k / 5;
                if (fw > 0)
                {
                    using (GraphicsPath p = RR(new Rectangle(0, 0, fw, 5), 3))
                    using (SolidBrush sb = new SolidBrush(cols[k]))
                        e.Graphics.FillPath(sb, p);
                }
            };
            body.Controls.Add(bar);
            Label strength = new Label { Location = new Point(L + w - 92, passInY + ihh + 2), Size = new Size(92, 16), Font = new Font("Segoe UI Semibold", 9f), BackColor = Color.White, TextAlign = ContentAlignment.MiddleRight, Text = "" };
            body.Controls.Add(strength);
            // met holds one flag per rule, in ruleTexts order. It is written by TextChanged and
            // read by the checklist's Paint handler.
            bool[] met = new bool[5];
            string[] ruleTexts = { "En az 8 karakter olmalı", "Büyük harf içermeli", "Küçük harf içermeli", "Rakam içermeli", "Özel karakter içerebilir (!@#$%...)" };
            Panel rules = new Panel { Location = new Point(R, passY - 2), Size = new Size(w, 170), BackColor = Color.White };
            rules.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Font f = new Font("Segoe UI", 9.25f))
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Rows are 30 px apart starting at 12, so the fifth 20 px circle ends at
                        // 152 and fits within the 170 px panel.
                        int cy = 12 + i * 30;
                        Rectangle circ = new Rectangle(0, cy, 20, 20);
                        using (SolidBrush sb = new SolidBrush(met[i] ? okGreen : Color.White)) e.Graphics.FillEllipse(sb, circ);
                        using (Pen pen = new Pen(met[i] ? okGreen : ruleGray, 1)) e.Graphics.DrawEllipse(pen, circ);
                        if (met[i])
                        {
                            // Draws a white tick of two strokes inside the green circle.
                            using (Pen cp = new Pen(Color.White, 2.2f)) { cp.StartCap = LineCap.Round; cp.EndCap = LineCap.Round; e.Graphics.DrawLines(cp, new[] { new PointF(6, cy + 11), new PointF(9, cy + 14), new PointF(13.5f, cy + 7.5f) }); }
                        }
                        using (SolidBrush sb = new SolidBrush(met[i] ? Color.FromArgb(34, 34, 34) : Color.FromArgb(86, 92, 104))) e.Graphics.DrawString(ruleTexts[i], f, sb, 32, cy + 1);
                    }
                }
            };
            body.Controls.Add(rules);
            // This handler is attached before the prefill assignment further down, so a prefilled
            // password is scored as soon as it is set.
            pass.TextChanged += (s, e) =>
            {
                string pw = pass.Text;
                int n = 0;
                // Each test adds one point. For "abc12345": length 8, lowercase and digit give n =
                // 3, which shows "Orta" in amber and fills three fifths of the bar.
                if (pw.Length >= 8) n++;
                if (pw.Any(char.IsUpper)) n++;
                if (pw.Any(char.IsLower)) n++;
                if (pw.Any(char.IsDigit)) n++;
                // Any character that is not a letter or digit counts here, including a space.
                if (pw.Any(ch => !char.IsLetterOrDigit(ch))) n++;
                score[0] = Math.Min(n, 5);
                // Repeats the same five tests in rule order so the checklist matches the score.
                met[0] = pw.Length >= 8; met[1] = pw.Any(char.IsUpper); met[2] = pw.Any(char.IsLower); met[3] = pw.Any(char.IsDigit); met[4] = pw.Any(ch => !char.IsLetterOrDigit(ch));
                string[] levels = { "", "Zayıf", "Zayıf", "Orta", "Güçlü", "Mükemmel" };
                Color[] levelCols = { Color.FromArgb(218, 222, 228), Color.FromArgb(230, 60, 60), Color.FromArgb(230, 60, 60), Color.FromArgb(200, 150, 30), Color.FromArgb(50, 175, 58), Color.FromArgb(2, 136, 60) };
                // levels and levelCols are indexed by the same score, so label text and colour
                // always agree with the bar.
                strength.Text = levels[score[0]]; strength.ForeColor = levelCols[score[0]];
                rules.Invalidate(); bar.Invalidate();
            };
            // The row advances by the checklist's 170 px height rather than the input height,
            // because the checklist is the tallest element in the password row.
            y += lbl + 170 + 14;
            fl(L, y, '\uE716', "Cinsiyet (Opsiyonel)");
            // A drop-down list starting at index 0 always yields one of the three items, and the
            // first item is the default.
            ComboBox cmbGender = new ComboBox { Location = new Point(L, y + lbl + 1), Width = w, Height = ihh, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11f), FlatStyle = FlatStyle.Flat };
            cmbGender.Items.AddRange(new object[] { "Belirtmek istemiyorum", "Kadın", "Erkek" }); cmbGender.SelectedIndex = 0; body.Controls.Add(cmbGender);
            fl(R, y, '\uE72E', "Rol");
            body.Controls.Add(new Label { Text = '\uE946'.ToString(), Location = new Point(R + w - 18, y + 1), Size = new Size(16, 16), Font = new Font("Segoe MDL2 Assets", 8.5f), ForeColor = Color.FromArgb(120, 150, 200), BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter });
            // custom rol chip (bg + border)
            Panel rolePanel = new Panel { Location = new Point(R, y + lbl), Size = new Size(w, ihh), BackColor = Color.White };
            rolePanel.Paint += (s, e) => { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (SolidBrush bg = new SolidBrush(Color.FromArgb(244, 247, 252))) { Rectangle rr = new Rectangle(0, 0, rolePanel.Width - 1, rolePanel.Height - 1); using (GraphicsPath fillPath = RoundRectPath(rr, 8)) e.Graphics.FillPath(bg, fillPath); using (Pen pen = new Pen(Color.FromArgb(197, 203, 212))) { using (GraphicsPath borderPath = RoundRectPath(rr, 8)) e.Graphics.DrawPath(pen, borderPath); } } };
            body.Controls.Add(rolePanel);
            body.Controls.Add(new Label { Text = '\uE946'.ToString(), Location = new Point(R, y + lbl + ihh + 6), Size = new Size(14, 14), Font = new Font("Segoe MDL2 Assets", 7.5f), ForeColor = Color.FromArgb(140, 146, 156), BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter });
            body.Controls.Add(new Label { Text = "Rol ataması yetkili tarafından yapılacaktır.", AutoSize = true, Location = new Point(R + 18, y + lbl + ihh + 6), ForeColor = Color.FromArgb(130, 136, 146), Font = new Font("Segoe UI", 8.25f), BackColor = Color.White });
            y += lbl + ihh + 26;

            // The consent box is 74 px tall with a tinted rounded fill. Its child controls use
            // transparent backgrounds so the fill shows through.
            Panel kv = new Panel { Location = new Point(L, y), Size = new Size(cw, 74), BackColor = Color.White };
            kv.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(255, 238, 210))) { Rectangle cr = new Rectangle(0, 0, kv.Width - 1, kv.Height - 1); using (GraphicsPath pgp = RoundRectPath(cr, 8)) e.Graphics.FillPath(sb, pgp); }
            };
            CheckBox chkKvkk = new CheckBox { AutoSize = true, Location = new Point(16, 12), ForeColor = capNavy, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 9.75f), Text = "KVKK Aydınlatma Metni'ni okudum, kabul ediyorum." };
            Label kTxt = new Label { AutoSize = false, Location = new Point(38, 34), Size = new Size(cw - 54, 16), Text = "Kişisel verileriniz, 6698 sayılı Kişisel Verilerin Korunması Kanunu (KVKK) kapsamında işlenmektedir.", Font = new Font("Segoe UI", 8.25f), ForeColor = Color.FromArgb(110, 118, 130), BackColor = Color.Transparent };
            Label doc = new Label { Text = '\uE8A5'.ToString(), Location = new Point(38, 52), Size = new Size(16, 16), Font = new Font("Segoe MDL2 Assets", 9f), ForeColor = gold, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            LinkLabel kLink = new LinkLabel { AutoSize = true, Text = "KVKK Aydınlatma Metni'ni Göster", Font = new Font("Segoe UI Semibold", 9f), LinkColor = gold, ActiveLinkColor = Color.FromArgb(150, 110, 40), BackColor = Color.Transparent, Location = new Point(56, 52) };
            // With AutoCheck off, the Checked state changes only through the Click handler on the
            // next line.
            chkKvkk.AutoCheck = false; chkKvkk.Cursor = Cursors.Hand;
            chkKvkk.Click += (s, e) => chkKvkk.Checked = !chkKvkk.Checked;
            // The link opens the privacy text by calling ShowKvkkWindow.
            kLink.Click += (s, e) => ShowKvkkWindow();
            kv.Controls.Add(chkKvkk); kv.Controls.Add(kTxt); kv.Controls.Add(doc); kv.Controls.Add(kLink); body.Controls.Add(kv);
            y += 74 + 10;

            Label msg = new Label { AutoSize = false, Location = new Point(L, y), Size = new Size(cw, 18), ForeColor = errRed, Font = new Font("Segoe UI Semibold", 8.75f), BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
            body.Controls.Add(msg);

            // Only non-empty prefill values replace the empty boxes.
            if (!string.IsNullOrEmpty(prefillEmail)) email.Text = prefillEmail;
            if (!string.IsNullOrEmpty(prefillPw)) pass.Text = prefillPw;

            // Buttons are right-aligned from this width: ok at 684 - 24 - 188 = 472, and cancel 12
            // px to its left at 356.
            int dlgW = 684;
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(248, 249, 251) };
            footer.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen ln = new Pen(boxLine)) e.Graphics.DrawLine(ln, 0, 0, footer.Width, 0);
            };
            Label infoIcon = new Label { Text = '\uE946'.ToString(), Location = new Point(24, 22), Size = new Size(20, 20), Font = new Font("Segoe MDL2 Assets", 12f), ForeColor = Color.FromArgb(120, 150, 200), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            Label info = new Label { Text = first ? "Tüm alanlar zorunludur. İlk kullanıcı doğrudan oluşturulur." : "Tüm alanlar zorunludur. Talebiniz yetkili onayına iletilir.", AutoSize = false, Location = new Point(48, 23), Size = new Size(330, 18), ForeColor = Color.FromArgb(120, 128, 140), Font = new Font("Segoe UI", 8.5f), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.Add(infoIcon); footer.Controls.Add(info);
            Button ok = new Button { Text = "  " + (first ? "Kullanıcıyı Oluştur" : "Talebi Gönder"), Size = new Size(188, 40), Location = new Point(dlgW - 24 - 188, 12), FlatStyle = FlatStyle.Flat, BackColor = gold, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10.5f), Cursor = Cursors.Hand, Image = GlyphImage('\uE724', 16, Color.White), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft };
            // Clips the button to a rounded region from RR. Any failure is ignored and the button
            // stays rectangular.
            ok.FlatAppearance.BorderSize = 0; try { using (GraphicsPath po = RR(new Rectangle(0, 0, ok.Width, ok.Height), 9)) ok.Region = new Region(po); } catch { }
            Button cancel = new Button { Text = "  Kapat", Size = new Size(104, 40), Location = new Point(dlgW - 24 - 188 - 12 - 104, 12), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(70, 80, 95), Font = new Font("Segoe UI", 10.5f), Cursor = Cursors.Hand, Image = GlyphImage('\uE711', 14, Color.FromArgb(90, 98, 112)), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(205, 211, 220);
            cancel.Click += (s, e) => dlg.Close();
            try { using (GraphicsPath pc = RR(new Rectangle(0, 0, cancel.Width, cancel.Height), 9)) cancel.Region = new Region(pc); } catch { }
            footer.Controls.Add(ok); footer.Controls.Add(cancel);
            // The main button only closes the dialog. Because it is the AcceptButton, pressing
            // Enter in a field also closes it.
            ok.Click += (s, e) => { dlg.Close(); };
            dlg.AcceptButton = ok;
            // The Fill panel is added first so that the footer and head, added after it, claim
            // their edges before the body takes the remaining space.
            dlg.Controls.Add(body); dlg.Controls.Add(footer); dlg.Controls.Add(head);
            // When an e-mail was prefilled, focus goes to the phone box once the dialog appears.
            if (!string.IsNullOrEmpty(prefillEmail)) dlg.Shown += (s, e) => { tbPhone.Focus(); };
            // Blocks until the dialog closes, with this form as its owner, and is disposed then.
            using (dlg) dlg.ShowDialog(this);
        }

    }
}
