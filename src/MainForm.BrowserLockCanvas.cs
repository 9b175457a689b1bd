/*
 * Builds the browser-lock settings screen as one custom-painted panel. A few real controls sit on
 * top of it: the start/stop button, per-browser row buttons, option checkboxes and dropdowns, and
 * the shared-password and failed-attempt buttons. Text, cards and badges are drawn in the Paint
 * handler. All state is read once, when the canvas is built, from BrowserLockConfig.Load and the
 * guard status. Every handler that changes a setting first passes a shared guard check, then
 * writes through the same cfg object, saves it and usually calls rebuild so the caller can swap in
 * a fresh canvas. Vertical geometry is fixed at build time, while horizontal positions are
 * recomputed on every resize by the layout action and the Paint handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Returns a panel whose height depends only on the number of browser definitions. The
        /// canvas never refreshes its captured snapshot (cfg, active, fails, on) by itself; it
        /// relies on rebuild being invoked after changes.
        /// </summary>
        private System.Windows.Forms.Control BuildBrowserLockCanvas(Action rebuild)
        {
            BrowserLockConfig cfg = BrowserLockConfig.Load();
            // Writes are allowed only in test mode or when the process is elevated. Otherwise
            // every guarded handler stops with a warning, and the painted header shows a hint.
            bool canWrite = BrowserLockConfig.TestMode || IsElevated();
            bool active = GuardActive();
            List<BrowserDef> defs = BrowserLockConfig.AllDefs.ToList();
            // Only the number of recorded failures is needed here, for the caption of the failures
            // button.
            int fails = BrowserLockConfig.Fails().Count;

            // ---- Düzen geometrisi ----
            int rowH = 66;
            // Rows stack below a 38 px title strip inside the list card, 66 px each, and the
            // options and info cards follow with 14 px gaps. With five browsers, listH is 38 + 330
            // + 2 = 370, optY is 84 + 370 + 14 = 468, infoY is 468 + 236 + 14 = 718, and the panel
            // height is 718 + 212 + 4 = 934.
            int listTop = 84, listTitleH = 38;
            int listH = listTitleH + rowH * defs.Count + 2;
            int optY = listTop + listH + 14, optH = 236;
            int infoY = optY + optH + 14, infoH = 212;

            // Anchored left and right so the host can stretch it; each width change raises Resize,
            // which repositions the right-aligned controls.
            var cv = new DbPanel
            {
                Height = infoY + infoH + 4, BackColor = Theme.Background,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // Shared precondition for every setting change: the user must pass EnsureLoggedIn and
            // the process must be able to write. A false result tells the caller to abandon the
            // change.
            Func<bool> guard = () =>
            {
                if (!EnsureLoggedIn()) return false;
                if (!canWrite)
                {
                    MessageBox.Show(this, "Tarayıcı Kilidi ayarları yalnızca yönetici yetkisiyle değiştirilebilir.",
                        "Tarayıcı Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                return true;
            };
            // Persists cfg. A failing save is reported and swallowed, so the in-memory cfg can
            // then hold values that are not stored until a later save succeeds.
            Action save = () =>
            {
                try { cfg.Save(); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Ayarlar kaydedilemedi:\r\n" + ex.Message, "Tarayıcı Kilidi",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // ---- Ana düğme ----
            bool on = cfg.Enabled && active;
            // The button's look and caption follow `on`, which needs both the saved Enabled flag
            // and a running guard. An enabled config with a stopped guard therefore shows the
            // start button.
            var main = new Button { Size = new Size(190, 42), Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 10F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            if (on)
                MakeFlatRoundButton(main, 10, Theme.Background, Theme.Background,
                    Theme.Mix(Theme.Background, FlRed, 0.06f), Theme.Mix(Theme.Background, FlRed, 0.12f),
                    Theme.Mix(Theme.Background, FlRed, 0.5f), 1.3f, FlRed, "Korumayı Durdur", '\uE769', 14);
            else
                MakeFlatRoundButton(main, 10, Theme.Background, BlIndigo,
                    Color.FromArgb(99, 90, 240), Color.FromArgb(67, 56, 202), BlIndigo, 0f,
                    Color.White, "Korumayı Başlat", '\uE768', 14);
            // Stopping asks for confirmation first. Starting may prompt for a shared password and
            // then requires at least one protected browser with a usable password.
            main.Click += delegate
            {
                if (!guard()) return;
                if (on)
                {
                    if (MessageBox.Show(this,
                            "Tarayıcı koruması durdurulacak; tarayıcılar şifresiz açılabilecek.\r\n\r\nDevam edilsin mi?",
                            "Tarayıcı Kilidi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Enabled = false is saved before the stop attempt, so the setting reads as
                    // off even if stopping throws. A stop failure is only reported, and the log
                    // entry is still written.
                    cfg.Enabled = false; save();
                    try
                    {
                        if (BrowserLockConfig.TestMode) StopTestAgents();
                        else BrowserGuardService.StopAndRemove();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Koruma hizmeti durdurulamadı:\r\n" + ex.Message, "Tarayıcı Kilidi",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    Log("Tarayıcı Kilidi: koruma durduruldu.");
                }
                else
                {
                    // A shared password is requested only when none exists and no browser has its
                    // own password set. Cancelling the prompt (null) aborts the start with nothing
                    // changed; an entered password is saved at once.
                    if (!cfg.HasShared)
                    {
                        if (!defs.Any(d => cfg.Rule(d.Key).Own && cfg.HasPassword(d.Key)))
                        {
                            string pw = AskNewBrowserPassword("Ortak şifre belirleyin",
                                "Korumaya alınan tüm tarayıcılar için kullanılacak şifre.");
                            if (pw == null) return;
                            cfg.SetShared(pw); save();
                        }
                    }
                    // Needs a browser that is turned on and for which HasPassword is true. For
                    // example, all browsers off, or the on browsers relying on an unset shared
                    // password, stops here with a message and a rebuild, so a shared password just
                    // entered shows as set.
                    if (!defs.Any(d => cfg.Rule(d.Key).On && cfg.HasPassword(d.Key)))
                    {
                        MessageBox.Show(this, "Korunacak tarayıcı yok. En az bir tarayıcıyı korumaya alın.",
                            "Tarayıcı Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        rebuild();
                        return;
                    }
                    // Enabled is saved before the start attempt. If starting throws, the catch
                    // writes false back so the stored flag does not claim protection that never
                    // began.
                    cfg.Enabled = true; save();
                    try
                    {
                        this.UseWaitCursor = true;
                        // In test mode the program relaunches itself with an agent argument
                        // instead of installing the service; cfg.AutoStart is passed only to the
                        // service install.
                        if (BrowserLockConfig.TestMode)
                            // Test: korumaya alınan tarayıcıları denetleyen bir ajan süreci başlat.
                            Process.Start(Application.ExecutablePath, "--browseragent test");
                        else
                            BrowserGuardService.InstallAndStart(cfg.AutoStart);
                        Log("Tarayıcı Kilidi: koruma başlatıldı.");
                    }
                    catch (Exception ex)
                    {
                        cfg.Enabled = false; save();
                        MessageBox.Show(this, "Koruma hizmeti başlatılamadı:\r\n" + ex.Message, "Tarayıcı Kilidi",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally { this.UseWaitCursor = false; }
                }
                // Reached after both stop and start attempts, including failed ones, so the button
                // and header badge show the new state. The guard and a cancelled prompt return
                // before it and leave the canvas unchanged.
                rebuild();
            };
            cv.Controls.Add(main);

            // ---- Tarayıcı satırları ----
            var icons = new Dictionary<string, Image>();
            cv.Disposed += delegate { foreach (Image im in icons.Values) im.Dispose(); };
            // Creates one rule button and one password button per browser definition. Each
            // iteration's closures capture that row's definition and rule.
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                var rule = cfg.Rule(d.Key);
                // Icon extraction is tried only when an executable is found, and any failure is
                // ignored. A browser with no entry in icons is painted with a fallback glyph.
                var exePath = d.FindExe();
                if (exePath != null)
                {
                    try
                    {
                        using (var ic = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
                        using (var ic32 = new Icon(ic, 32, 32))
                        icons[d.Key] = ic32.ToBitmap();
                    }
                    catch { }
                }
                // Button top for row i is listTop + title + i·66 + 15; row 0 sits at 84 + 38 + 15
                // = 137 and row 1 at 203. The value goes into Tag so layout can find these buttons
                // and keep their vertical position.
                int y = listTop + listTitleH + i * rowH + 15;
                // Layout tells this button apart from the password button by its 150 px width, so
                // changing either size also needs the width test in layout changed.
                var bRule = new RoundActionButton
                {
                    Text = rule.On ? "Korumadan çıkar" : "Korumaya al",
                    Primary = !rule.On,
                    Size = new Size(150, 36),
                    Font = new Font("Segoe UI Semibold", 9.25F),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Tag = y
                };
                // Flips protection for this browser only, saves at once and rebuilds so the
                // caption and status badge update.
                bRule.Click += (s, e) =>
                {
                    if (!guard()) return;
                    rule.On = !rule.On;
                    save();
                    rebuild();
                };
                var bPw = new RoundActionButton
                {
                    Text = "Şifre ▾", Primary = false,
                    Size = new Size(96, 36), Font = new Font("Segoe UI Semibold", 9.25F),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right, Tag = y
                };
                // The menu is created on each click and disposed from the message loop once it has
                // closed. Its check marks show whether the browser currently uses the shared
                // password or its own.
                bPw.Click += delegate
                {
                    var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
                    menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
                    var mShared = new ToolStripMenuItem("Ortak şifreyi kullan") { Checked = !rule.Own };
                    mShared.Click += (s, e) =>
                    {
                        if (!guard()) return;
                        // Switches back to the shared password without a prompt. If no shared
                        // password exists, the row's note then reads as not set and is drawn in
                        // amber.
                        cfg.UseShared(d.Key); save();
                        rebuild();
                    };
                    var mOwn = new ToolStripMenuItem(rule.Own ? "Ayrı şifreyi değiştir…" : "Ayrı şifre belirle…")
                    { Checked = rule.Own };
                    mOwn.Click += (s, e) =>
                    {
                        if (!guard()) return;
                        string pw = AskNewBrowserPassword(d.Name + " için şifre",
                            "Yalnızca bu tarayıcıda kullanılacak şifre.");
                        if (pw == null) return;
                        // Only a non-null password from the prompt reaches SetOwn; cancelling
                        // leaves the rule as it was.
                        cfg.SetOwn(d.Key, pw);
                        save();
                        Log("Tarayıcı Kilidi: " + d.Name + " için ayrı şifre belirlendi.");
                        rebuild();
                    };
                    menu.Items.Add(mShared);
                    menu.Items.Add(mOwn);
                    // Opens just below the password button, aligned with its left edge.
                    menu.Show(bPw, new Point(0, bPw.Height + 2));
                };
                cv.Controls.Add(bRule);
                cv.Controls.Add(bPw);
            }

            // ---- Seçenekler kutuları ----
            var chkAuto = new CheckBox { Text = "Bilgisayar açılınca korumayı otomatik başlat", Checked = cfg.AutoStart };
            var chkClose = new CheckBox { Text = "Tarayıcı kapatılıp yeniden açılınca tekrar şifre iste", Checked = cfg.RelockOnClose };
            var chkTotp = new CheckBox { Text = "Şifre unutulursa yönetici Authenticator koduyla açılabilsin", Checked = cfg.AdminTotp };
            var cbIdle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            // Idle relock choices in minutes, where 0 means off. The dropdown index maps directly
            // into this array.
            int[] idleVals = { 0, 5, 10, 15, 30, 60 };
            foreach (var v in idleVals) cbIdle.Items.Add(v == 0 ? "Kapalı" : v + " dakika");
            // A stored value not in the list makes IndexOf return −1, which Math.Max turns into
            // index 0. For example, IdleMinutes 7 displays as off, while cfg keeps 7 until the
            // user picks another entry.
            cbIdle.SelectedIndex = Math.Max(0, Array.IndexOf(idleVals, cfg.IdleMinutes));
            var cbFails = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            int[] failVals = { 3, 5, 10 };
            foreach (var v in failVals) cbFails.Items.Add(v + " deneme");
            // Same mapping for the attempt limit: an unlisted MaxFails such as 4 shows the first
            // entry, 3 attempts.
            cbFails.SelectedIndex = Math.Max(0, Array.IndexOf(failVals, cfg.MaxFails));
            foreach (var c in new Control[] { chkAuto, chkClose, chkTotp })
            {
                c.AutoSize = true; c.BackColor = Theme.Card; c.ForeColor = Theme.Text;
                c.Font = new Font("Segoe UI", 9.75f); c.Cursor = Cursors.Hand;
            }
            foreach (var cb in new[] { cbIdle, cbFails })
            {
                cb.Font = new Font("Segoe UI", 9.5f); cb.BackColor = Theme.Card; cb.ForeColor = Theme.Text;
                cb.FlatStyle = FlatStyle.Flat;
            }
            // While true, the change handlers below return at once. This covers the initial
            // Checked and SelectedIndex values and every programmatic revert after a refused
            // change.
            bool loading = true;
            chkAuto.CheckedChanged += delegate
            {
                if (loading) return;
                // When the guard refuses, the box is flipped back under the loading flag. That
                // keeps the revert from re-entering this handler and brings the UI back in line
                // with cfg.
                if (!guard()) { loading = true; chkAuto.Checked = !chkAuto.Checked; loading = false; return; }
                cfg.AutoStart = chkAuto.Checked; save();
                // The service's start mode is changed only outside test mode, and a failure there
                // is ignored; cfg.AutoStart is already saved either way.
                if (!BrowserLockConfig.TestMode) try { BrowserGuardService.SetAutoStart(cfg.AutoStart); }
                    catch { }
            };
            chkClose.CheckedChanged += delegate
            {
                if (loading) return;
                if (!guard()) { loading = true; chkClose.Checked = !chkClose.Checked; loading = false; return; }
                cfg.RelockOnClose = chkClose.Checked; save();
            };
            chkTotp.CheckedChanged += delegate
            {
                if (loading) return;
                if (!guard()) { loading = true; chkTotp.Checked = !chkTotp.Checked; loading = false; return; }
                // Turning recovery on needs a logged-in user with an authenticator secret; without
                // one, the box silently unchecks itself and cfg is left untouched. Turning it off
                // clears the stored secret by passing null.
                if (chkTotp.Checked)
                {
                    if (authedUser == null || string.IsNullOrEmpty(authedUser.Secret))
                    { loading = true; chkTotp.Checked = false; loading = false; return; }
                    cfg.SetTotpSecret(authedUser.Secret);
                    Log("Tarayıcı Kilidi: " + authedUser.Email + " Authenticator'ı ile açma etkinleştirildi.");
                }
                else cfg.SetTotpSecret(null);
                // Rebuilds so the note under the checkbox switches between its enabled and
                // disabled wording.
                save(); rebuild();
            };
            cbIdle.SelectedIndexChanged += delegate
            {
                if (loading) return;
                // On refusal, the selection is restored from cfg rather than from the previous
                // index, using the same −1 to 0 mapping as the initial setup.
                if (!guard()) { loading = true; cbIdle.SelectedIndex = Math.Max(0, Array.IndexOf(idleVals, cfg.IdleMinutes)); loading = false; return; }
                // The index maps to minutes through idleVals; for example, index 3 stores 15.
                cfg.IdleMinutes = idleVals[cbIdle.SelectedIndex]; save();
            };
            cbFails.SelectedIndexChanged += delegate
            {
                if (loading) return;
                // Same revert-from-cfg pattern as the idle dropdown; index 1 stores a limit of 5.
                if (!guard()) { loading = true; cbFails.SelectedIndex = Math.Max(0, Array.IndexOf(failVals, cfg.MaxFails)); loading = false; return; }
                cfg.MaxFails = failVals[cbFails.SelectedIndex]; save();
            };
            // From this point on, user changes reach the handlers.
            loading = false;

            // Checkbox rows sit at fixed offsets of 32 px from optY. The dropdowns get their
            // positions in layout because they are right-aligned.
            chkAuto.Location = new Point(22, optY + 52);
            chkClose.Location = new Point(22, optY + 84);
            chkTotp.Location = new Point(22, optY + 116);
            cv.Controls.Add(chkAuto);
            cv.Controls.Add(chkClose);
            cv.Controls.Add(chkTotp);
            cv.Controls.Add(cbIdle);
            cv.Controls.Add(cbFails);

            // ---- Alt düğmeler: ortak şifre + başarısız denemeler ----
            var bShared = new RoundActionButton
            {
                Text = cfg.HasShared ? "Ortak şifreyi değiştir" : "Ortak şifre belirle",
                Primary = false, Size = new Size(190, 38), Font = new Font("Segoe UI Semibold", 9.25F)
            };
            // The prompt title depends on whether a shared password already exists. A confirmed
            // password replaces it for every browser that uses the shared one.
            bShared.Click += delegate
            {
                if (!guard()) return;
                string pw = AskNewBrowserPassword(
                    cfg.HasShared ? "Ortak şifreyi değiştir" : "Ortak şifre belirle",
                    "Ortak şifreyi kullanan tüm tarayıcılarda geçerli olur.");
                if (pw == null) return;
                cfg.SetShared(pw); save();
                Log("Tarayıcı Kilidi: ortak şifre güncellendi.");
                rebuild();
            };
            var bFails = new RoundActionButton
            {
                Text = "Başarısız denemeler (" + fails + ")",
                Primary = false, Size = new Size(200, 38), Font = new Font("Segoe UI Semibold", 9.25F)
            };
            // Viewing failures needs only a login, not write access. The rebuild afterwards
            // refreshes the count in the caption.
            bFails.Click += delegate
            {
                if (!EnsureLoggedIn()) return;
                ShowBrowserFails();
                rebuild();
            };
            cv.Controls.Add(bShared);
            cv.Controls.Add(bFails);

            // ---- Yeniden düzenle ----
            Action layout = () =>
            {
                // Recomputes horizontal positions from the current width; vertical positions are
                // constants or come from the rows' Tag values.
                int W = cv.Width;
                main.Location = new Point(W - main.Width, 14);
                foreach (Control c in cv.Controls)
                {
                    // Only the row buttons carry an int Tag. With W = 860, a rule button lands at
                    // x 860 − 18 − 150 = 692 and the 96 px password button at 692 − 10 − 96 = 586.
                    if (c.Tag is int)
                    {
                        int ry = (int)c.Tag;
                        if (c.Width == 150)
                            c.Location = new Point(W - 18 - 150, ry);
                        else
                            c.Location = new Point(W - 18 - 150 - 10 - c.Width, ry);
                    }
                }
                // Each dropdown is right-aligned 22 px from the edge. The Paint handler measures
                // its labels against these same widths, so each label ends 12 px to the left of
                // its dropdown.
                cbIdle.Location = new Point(W - 22 - cbIdle.Width, optY + 52);
                cbFails.Location = new Point(W - 22 - cbFails.Width, optY + 88);
                // Both bottom buttons share one row 56 px above the options card's bottom edge, at
                // optY + 180.
                bShared.Location = new Point(22, optY + optH - 56);
                bFails.Location = new Point(bShared.Right + 10, optY + optH - 56);
            };
            // Invalidate is needed because the painted cards, columns and labels scale with the
            // width.
            cv.Resize += delegate { layout(); cv.Invalidate(); };

            // ---- Çizim (paint) ----
            cv.Paint += (s, e) =>
            {
                // Everything except the real controls is drawn here on each paint, from the values
                // captured when the canvas was built.
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int W = cv.Width;

                // --- Başlık rozeti ---
                using (var rr = Theme.RoundedRect(new RectangleF(0, 10, 48, 48), 12f))
                using (var b = new SolidBrush(BlIndigo)) g.FillPath(b, rr);
                using (Font f = new Font("Segoe MDL2 Assets", 22F, GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, "\uE774", f, new Rectangle(0, 10, 48, 48), Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // A small white disc with a glyph overlaps the lower-right corner of the 48 px
                // header badge.
                using (Font f = new Font("Segoe MDL2 Assets", 11F, GraphicsUnit.Pixel))
                {
                    g.FillEllipse(Brushes.White, 30, 40, 22, 22);
                    TextRenderer.DrawText(g, "\uE72E", f, new Rectangle(30, 40, 22, 22), BlIndigo,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                using (Font f = new Font("Segoe UI Semibold", 17F))
                    TextRenderer.DrawText(g, "Tarayıcı Kilidi", f, new Point(64, 8), Theme.Text, TextFormatFlags.NoPadding);
                // — Etkin durum rozeti (canlı durum) —
                string stateText; Color dotClr;
                // Three states: running (green); enabled in cfg but guard not active (amber,
                // asking for a restart); disabled (muted). The label text keeps the muted color
                // except when running.
                if (on)
                {
                    stateText = "Koruma açık · " + (BrowserLockConfig.TestMode ? "test ajanı çalışıyor" : "arka plan hizmeti çalışıyor");
                    dotClr = FlGreen;
                }
                else if (cfg.Enabled)
                {
                    stateText = "Koruma açık görünüyor ama hizmet çalışmıyor — yeniden başlatın";
                    dotClr = FlAmber;
                }
                else
                {
                    stateText = "Koruma kapalı · tarayıcılar şifresiz açılıyor";
                    dotClr = Theme.MutedText;
                }
                using (var sb = new SolidBrush(dotClr))
                    g.FillEllipse(sb, 65, 44, 8, 8);
                using (Font f = new Font("Segoe UI", 9.25f))
                    TextRenderer.DrawText(g, stateText, f, new Point(79, 40), on ? dotClr : Theme.MutedText, TextFormatFlags.NoPadding);
                // Shown only when writes are refused, matching the guard's warning.
                if (!canWrite)
                    using (Font f = new Font("Segoe UI", 8.5f))
                        TextRenderer.DrawText(g, "Ayarları değiştirmek için programı yönetici olarak çalıştırın.", f,
                            new Point(64, 68), FlAmber, TextFormatFlags.NoPadding);

                // ----- Tarayıcı satırları -----
                PaintCard(g, new RectangleF(0.5f, listTop + 0.5f, W - 1.5f, listH - 1),
                    Theme.Card, Theme.CardBorder, 12f);
                // Başlık satırı
                using (Font f = new Font("Segoe UI Semibold", 8.25f))
                {
                    // Column headers sit at fixed fractions of the width, 36% and 52%. The last
                    // header is measured so it ends 20 px from the right edge, above the action
                    // buttons.
                    TextRenderer.DrawText(g, "TARAYICI", f, new Point(20, listTop + 13), Theme.MutedText, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, "ŞİFRE", f, new Point((int)(W * 0.36), listTop + 13), Theme.MutedText, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, "KORUMA", f, new Point((int)(W * 0.52), listTop + 13), Theme.MutedText, TextFormatFlags.NoPadding);
                    var sz = TextRenderer.MeasureText(g, "İŞLEM", f, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, "İŞLEM", f, new Point(W - 20 - sz.Width, listTop + 13), Theme.MutedText, TextFormatFlags.NoPadding);
                }
                using (Pen p = new Pen(Theme.CardBorder)) g.DrawLine(p, 1, listTop + listTitleH - 1, W - 2, listTop + listTitleH - 1);

                for (int i = 0; i < defs.Count; i++)
                {
                    var d = defs[i];
                    var rule = cfg.Rule(d.Key);
                    // yTop is the row's top edge; the buttons' Tag values are this plus a 15 px
                    // inset.
                    int yTop = listTop + listTitleH + i * rowH;
                    // Separators are drawn only between rows; the last row rests on the card
                    // border.
                    if (i < defs.Count - 1)
                        using (Pen p = new Pen(Theme.CardBorder)) g.DrawLine(p, 16, yTop + rowH - 1, W - 16, yTop + rowH - 1);
                    // Tarayıcı ikonu (yuvarlatılmış kare üzerinde)
                    var iconBox = new RectangleF(18, yTop + 13, 40, 40);
                    // A missing key leaves ic null, which selects the fallback glyph below and the
                    // not-installed caption.
                    Image ic; icons.TryGetValue(d.Key, out ic);
                    using (var rr = Theme.RoundedRect(iconBox, 10f))
                    using (var b = new SolidBrush(Theme.Mix(Theme.Card, d.Accent, 0.1f))) g.FillPath(b, rr);
                    if (ic != null)
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(ic, iconBox.X + 6, iconBox.Y + 6, 28, 28);
                    }
                    else
                        using (var f = new Font("Segoe MDL2 Assets", 17F, GraphicsUnit.Pixel))
                            TextRenderer.DrawText(g, "\uE774", f, Rectangle.Round(iconBox), d.Accent,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // İsim
                    using (Font f = new Font("Segoe UI Semibold", 10.5f))
                        TextRenderer.DrawText(g, d.Name, f, new Point(70, yTop + 14), Theme.Text, TextFormatFlags.NoPadding);
                    // The caption follows whether an icon was obtained, so a browser whose icon
                    // extraction failed is captioned the same as one with no executable.
                    using (Font f = new Font("Segoe UI", 8.5f))
                        TextRenderer.DrawText(g, ic != null ? "Bu bilgisayarda yüklü" : "Yüklü değil — kurulursa da korunur", f,
                            new Point(70, yTop + 37), Theme.MutedText, TextFormatFlags.NoPadding);
                    // Şifre bilgisi
                    string pwNote = rule.Own ? (cfg.HasPassword(d.Key) ? "Ayrı şifre" : "Ayrı şifre yok")
                        : (cfg.HasShared ? "Ortak şifre" : "Ortak şifre belirlenmedi");
                    // The note text depends on the Own flag and on which password is set. The key
                    // glyph and note color depend on HasPassword alone and turn amber whenever the
                    // browser has no usable password.
                    bool hasPw = cfg.HasPassword(d.Key);
                    using (Font f = new Font("Segoe MDL2 Assets", 12F, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, "\uE8D7", f, new Rectangle((int)(W * 0.36), yTop + 22, 18, 22),
                            hasPw ? Theme.MutedText : FlAmber, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    using (Font f = new Font("Segoe UI", 9F))
                        TextRenderer.DrawText(g, pwNote, f, new Point((int)(W * 0.36) + 22, yTop + 25),
                            hasPw ? Theme.Text : FlAmber, TextFormatFlags.NoPadding);
                    // Koruma durumu rozeti
                    string badgeText = rule.On ? (hasPw ? "Korunuyor" : "Şifre gerekli") : "Koruma dışı";
                    // Badge rule: on with a password is green, on without one is amber, and off is
                    // muted.
                    Color badgeColor = rule.On ? (hasPw ? FlGreen : FlAmber) : Theme.MutedText;
                    using (Font f = new Font("Segoe UI Semibold", 8.75f))
                    {
                        Size sz = TextRenderer.MeasureText(g, badgeText, f, Size.Empty, TextFormatFlags.NoPadding);
                        // Pill width grows with the measured label. The icon column starts 8 px in
                        // and is 16 px wide, the text starts at 26, and trailing padding makes the
                        // width text + 34.
                        var pill = new Rectangle((int)(W * 0.52), yTop + rowH / 2 - 13, sz.Width + 34, 26);
                        using (var rr = Theme.RoundedRect(pill, 13f))
                        using (var b = new SolidBrush(Theme.Mix(Theme.Card, badgeColor, 0.13f))) g.FillPath(b, rr);
                        using (Font fi = new Font("Segoe MDL2 Assets", 11F, GraphicsUnit.Pixel))
                            TextRenderer.DrawText(g, rule.On ? "\uE72E" : "\uE785", fi, new Rectangle(pill.X + 8, pill.Y, 16, pill.Height), badgeColor,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        // The text is centred vertically in the 26 px pill. Its color is the
                        // status color moved 30% toward white on the dark theme, or 20% toward
                        // black otherwise.
                        TextRenderer.DrawText(g, badgeText, f, new Point(pill.X + 26, pill.Y + (pill.Height - sz.Height) / 2),
                            Theme.Dark ? Theme.Mix(badgeColor, Color.White, 0.3f) : Theme.Mix(badgeColor, Color.Black, 0.2f), TextFormatFlags.NoPadding);
                    }
                }

                // ----- Seçenekler kartı -----
                PaintCard(g, new RectangleF(0.5f, optY + 0.5f, W - 1.5f, optH - 1), Theme.Card, Theme.CardBorder, 12f);
                using (Font f = new Font("Segoe UI Semibold", 10.5f))
                    TextRenderer.DrawText(g, "Güvenlik politikası", f, new Point(22, optY + 18), Theme.Text, TextFormatFlags.NoPadding);
                using (Font f = new Font("Segoe UI", 9.5f))
                {
                    string t1 = "İşlem yapılmazsa tekrar kilitle";
                    Size z1 = TextRenderer.MeasureText(g, t1, f, Size.Empty, TextFormatFlags.NoPadding);
                    // Each label is right-aligned to end 12 px before its dropdown, using the
                    // dropdown's width. Label baselines sit 4 px below the dropdown tops (56 vs
                    // 52, 92 vs 88).
                    TextRenderer.DrawText(g, t1, f, new Point(W - 22 - cbIdle.Width - 12 - z1.Width, optY + 56), Theme.Text, TextFormatFlags.NoPadding);
                    string t2 = "Hatalı deneme sınırı (sonra tarayıcı kapanır)";
                    Size z2 = TextRenderer.MeasureText(g, t2, f, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, t2, f, new Point(W - 22 - cbFails.Width - 12 - z2.Width, optY + 92), Theme.Text, TextFormatFlags.NoPadding);
                }
                // This note reflects cfg.AdminTotp as captured at build time, which is why the
                // recovery checkbox handler rebuilds.
                using (Font f = new Font("Segoe UI", 8.5f))
                    TextRenderer.DrawText(g, cfg.AdminTotp
                            ? "Yönetici kodu ile açma etkin; her kullanım başarısız denemeler listesine kaydedilir."
                            : "Etkinleştirildiğinde oturum açmış yöneticinin Authenticator uygulaması kullanılır.",
                        f, new Point(40, optY + 140), Theme.MutedText, TextFormatFlags.NoPadding);

                // ----- Nasıl çalışır? kartı (görselli) -----
                PaintCard(g, new RectangleF(0.5f, infoY + 0.5f, W - 1.5f, infoH - 1),
                    Theme.Mix(Theme.Background, BlIndigo, 0.06f), Theme.Mix(Theme.Background, BlIndigo, 0.25f), 12f);
                // _blHero is passed by reference so ResImage can keep the loaded image in that
                // field between paints. The picture fills a 300 px box on the left, focused at 45%
                // of its width.
                DrawCover(g, ResImage("bl_hero.jpg", ref _blHero),
                    new RectangleF(10, infoY + 10, 300, infoH - 20), radius: 10f, focusX: 0.45f);
                // The text column starts at x 330, to the right of the picture.
                int tx = 330;
                using (Font f = new Font("Segoe MDL2 Assets", 15F, GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, "\uE946", f, new Rectangle(tx, infoY + 18, 22, 22), BlIndigo,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (Font f = new Font("Segoe UI Semibold", 10.5f))
                    TextRenderer.DrawText(g, "Nasıl çalışır?", f, new Point(tx + 28, infoY + 19), Theme.Text, TextFormatFlags.NoPadding);
                string txt = "• Korunan tarayıcı açıldığında penceresi gizlenir ve WELRETOR şifre ekranı gösterilir; doğru şifreyle tarayıcı açılır.\n" +
                    "• Koruma, Windows hizmeti olarak çalışır; standart kullanıcılar hizmeti ve şifre ekranını kapatamaz, ayarları göremez.\n" +
                    "• Bilgisayarda yönetici olan kullanıcılar korumayı durdurabilir; şirket bilgisayarlarında çalışanlar standart kullanıcı olmalıdır.";
                // Each single newline becomes a blank line between bullets. The word-wrapped
                // rectangle runs from the text column to 24 px short of the right edge.
                using (Font f = new Font("Segoe UI", 9.25f))
                    TextRenderer.DrawText(g, txt.Replace("\n", "\n\n"), f, new Rectangle(tx + 2, infoY + 52, W - tx - 24, infoH - 60),
                        Theme.MutedText, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            };

            // Sets a starting width before the host resizes the panel; the explicit layout call
            // positions the controls for this width straight away.
            cv.Width = 860;
            layout();
            return cv;
        }
    }
}
