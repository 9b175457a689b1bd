/*
 * Builds the folder-protection screens on the main form: an add-folder dialog that collects a
 * folder, a mode and a password, a password prompt that stays open after wrong tries, and a
 * progress window that runs encryption or decryption on a pool thread. All three dialogs start
 * from one shared shell with a painted gradient header. UnlockFolderEntry either unlocks by ACL at
 * once or runs a decrypt through RunFolderOp, then stores the entry's new state, logs the counts
 * and hands unfinished results to ReportFolderOp. The progress window and its worker share
 * one-element arrays for counts, the stop flag and the done flag, and a UI timer polls the done
 * flag to close the window. A cached resource-image loader and cover-style drawing helpers follow
 * at the end.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("2.9.130.0")]

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        // ---------- Klasör Kilidi: arayüz ----------

        private bool UnlockFolderEntry(FolderLockEntry e, string pw) {
            // Entries that are not encrypted are unlocked by ACL in one step, and pw is not used
            // on this branch.
            if (!e.IsEnc) {
                // State is set and stored only after AclUnlock returns normally; if it throws, the
                // entry and the store stay as they were and the user sees the message instead.
                try { FolderLockCore.AclUnlock(e.Path); e.State = "unlocked"; FolderLockStore.Upsert(e);
                      Log("Klasör Kilidi: kilit açıldı — " + e.Path + "."); return true; }
                catch (Exception ex) { MessageBox.Show(this, "Kilit açılamadı:\r\n" + ex.Message, "Klasör Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            } else {
            // Blocks here until the modal progress window closes; the delegate only forwards the
            // progress and cancel callbacks from RunFolderOp to DecryptFolder.
            var r = RunFolderOp("Şifre çözülüyor", e, delegate (Action<int, int, string> prog, Func<bool> cancel) {
                return FolderLockCore.DecryptFolder(e, pw, prog, cancel);
            });
            // Any result short of Complete, whether cancelled, with failed files or from a caught
            // exception, is stored as "partial" rather than "unlocked".
            e.State = r.Complete ? "unlocked" : "partial";
            FolderLockStore.Upsert(e);
            // Example: 40 of 50 files done, 2 failures and a press on Durdur log "(40/50 dosya, 2
            // hata, durduruldu)"; a clean run logs just "(50/50 dosya)".
            Log("Klasör Kilidi: şifre çözüldü — " + e.Path + " (" + r.Done + "/" + r.Total + " dosya" + (r.Failed > 0 ? ", " + r.Failed + " hata" : "") + (r.Cancelled ? ", durduruldu" : "") + ").");
            // false selects the decrypt wording in the message.
            ReportFolderOp(r, false);
            // Callers get true only for a complete run; a partial decrypt returns false even
            // though the state was saved.
            return r.Complete;
            }
        }

        /// <summary>
        /// A complete result shows nothing. A cancelled result takes priority over failures and
        /// gives done/total with a hint that re-running finishes the rest.
        /// </summary>
        private void ReportFolderOp(FolderOpResult r, bool encrypt) {
            if (r.Complete) return;
            // Only the first 10 error lines are listed; with 25 failures the message still says 25
            // but shows ten lines.
            string msg = r.Cancelled
                ? "İşlem durduruldu: " + r.Done + " / " + r.Total + " dosya " + (encrypt ? "şifrelendi" : "çözüldü") + ". Aynı işlemi tekrar başlatarak kalanları tamamlayabilirsiniz."
                : r.Failed + " dosya işlenemedi (açık olabilir ya da erişilemiyor):\r\n\r\n" + string.Join("\r\n", System.Linq.Enumerable.Take(r.Errors, 10)) + "\r\n\r\nDosyaları kapatıp işlemi tekrar başlatın.";
            MessageBox.Show(this, msg, "Klasör Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Tüm özel pencere diyalogları için ortak gövde: başlık yine mavi şeritte,
        // gövde beyaz — koyu diyalog bırakan bir pencere kalmıyor.
        private Form FolderDialogShell(string title, string subtitle, Size client) {
            // Fixed-size dialog centred on the caller, without min/max buttons or a taskbar entry;
            // callers add their own body and footer panels after this returns.
            var dlg = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = client, BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
            // If copying the icon fails, the dialog keeps its default icon.
            try { dlg.Icon = this.Icon; } catch { }
            // The header is transparent because its Paint handler draws the whole area itself.
            var head = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.Transparent };
            head.Paint += delegate (object s, PaintEventArgs e) {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Angle 0 gives a left-to-right gradient from FlNavy to FlBlue across the full
                // header.
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, head.Width, head.Height), FlNavy, FlBlue, 0f)) g.FillRectangle(br, 0, 0, head.Width, head.Height);
                // A 3-pixel accent strip along the bottom edge; with a height of 66 it covers rows
                // 63 to 65.
                using (var acc = new SolidBrush(Color.FromArgb(214, 170, 92))) g.FillRectangle(acc, 0, head.Height - 3, head.Width, 3);
                // başlık rozeti
                var tileR = new RectangleF(20f, 13f, 38f, 38f);
                // A white fill at alpha 40 gives a soft rounded tile behind the glyph.
                using (var tp = Theme.RoundedRect(tileR, 10f)) using (var tb = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(tb, tp);
                using (var gf = new Font("Segoe MDL2 Assets", 18f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, "\uE72E", gf, Rectangle.Round(tileR), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var tf = new Font("Segoe UI Semibold", 13.5f)) TextRenderer.DrawText(g, title, tf, new Point(70, 12), Color.White, TextFormatFlags.NoPadding);
                // The subtitle box is the header width minus 84, and EndEllipsis cuts long paths
                // instead of letting them run past the right edge.
                using (var sf = new Font("Segoe UI", 8.75f)) TextRenderer.DrawText(g, subtitle, sf, new Rectangle(71, 38, head.Width - 84, 18), Color.FromArgb(200, 218, 244), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            };
            // The header is added first; callers then add a Fill body and bring it to front so it
            // docks last and takes only the space left below the header.
            dlg.Controls.Add(head);
            return dlg;
        }

        // Yeni klasör ekleme. Klasör seçimi dosya gezgini değil klasör seçicidir.
        private bool ShowAddFolderLock(out string path, out string mode, out string pw) {
            // Out parameters must be set before any return, so a cancelled dialog yields false
            // with path and pw null and mode "acl".
            path = null; mode = "acl"; pw = null;
            // The anonymous handlers cannot assign out parameters, so they write these locals,
            // which are copied out after the dialog closes.
            string outPath = null, outMode = "acl", outPw = null; bool ok = false;
            var dlg = FolderDialogShell("Klasör Ekle", "Korumak istediğiniz klasörü seçin ve bir şifre belirleyin.", new Size(580, 560));
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            // BringToFront makes the Fill body dock after the header and the footer, so it sits
            // between them without being covered.
            dlg.Controls.Add(body); body.BringToFront();
            Color cap = Color.FromArgb(32, 52, 78), muted = Color.FromArgb(110, 118, 130);
            // addCaption adds a caption label at x 26 and the given y, all in the same caption style.
            Action<int, string> addCaption = delegate (int y, string t) { body.Controls.Add(new Label { Text = t, Location = new Point(26, y), AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = cap, BackColor = Color.White }); };

            addCaption(14, "Klasör");
            // Read-only, so the path can only come from the folder picker.
            var tbPath = RoundInput(body, 26, 38, 420, 42, false, 14); tbPath.ReadOnly = true; tbPath.BackColor = Color.White;
            var bBrowse = new Button { Size = new Size(100, 42), Location = new Point(454, 38), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.5f) };
            MakeFlatRoundButton(bBrowse, 10, Color.White, Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.2f, Color.FromArgb(60, 70, 86), "Gözat", '\uE838', 13);
            body.Controls.Add(bBrowse);
            // Shows the text returned by Validate, or the empty-path message; it is cleared again
            // when a new pick passes validation.
            var pathMsg = new Label { Location = new Point(26, 84), Size = new Size(528, 18), Font = new Font("Segoe UI", 8.5f), ForeColor = FlRed, BackColor = Color.White };
            body.Controls.Add(pathMsg);

            addCaption(108, "Koruma yöntemi");
            // One-element array, so the card paint and click handlers share and change the chosen
            // mode; it holds "acl" or "enc".
            string[] sel = new string[] { "acl" };
            // mkCard places a card at the given x on the row at y 132; its key is compared with
            // sel[0] on every paint to draw the selected look.
            Func<int, string, string, string, char, Panel> mkCard = delegate (int x, string key, string t1, string t2, char gl) {
                var c = new DbPanel { Location = new Point(x, 132), Size = new Size(260, 70), BackColor = Color.White, Cursor = Cursors.Hand };
                c.Paint += delegate (object s, PaintEventArgs e) {
                    var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // on drives the fill, a border of 2 instead of 1 pixel, the glyph colour and
                    // the filled radio dot.
                    bool on = (sel[0] == key);
                    var r = new RectangleF(1f, 1f, c.Width - 2.5f, c.Height - 2.5f);
                    using (var p = Theme.RoundedRect(r, 10f))
                    {
                        using (var fl = new SolidBrush(on ? Color.FromArgb(240, 246, 254) : Color.White)) g.FillPath(fl, p);
                        using (var bd = new Pen(on ? FlBlue : Color.FromArgb(214, 220, 228), on ? 2f : 1f)) g.DrawPath(bd, p);
                    }
                    using (var gf = new Font("Segoe MDL2 Assets", 17f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, gl.ToString(), gf, new Rectangle(14, 14, 24, 24), (on ? FlBlue : muted), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    using (var t1f = new Font("Segoe UI Semibold", 10f)) TextRenderer.DrawText(g, t1, t1f, new Point(46, 14), cap, TextFormatFlags.NoPadding);
                    using (var t2f = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(g, t2, t2f, new Rectangle(46, 37, c.Width - 56, 30), muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    // Radio ring of 14x14 near the top right; the 7x7 dot inset by 3.5 sits
                    // exactly in its centre (3.5 + 7 + 3.5 = 14).
                    var rb = new RectangleF(c.Width - 26, 12, 14, 14);
                    using (var bp = new Pen(on ? FlBlue : Color.FromArgb(190, 198, 210), 1.6f)) g.DrawEllipse(bp, rb);
                    if (on) using (var fl = new SolidBrush(FlBlue)) g.FillEllipse(fl, rb.X + 3.5f, rb.Y + 3.5f, 7f, 7f);
                };
                body.Controls.Add(c); return c;
            };
            // Cards at x 26 and 294 with width 260 leave an 8-pixel gap and line up with the two
            // password boxes below.
            var cAcl = mkCard(26, "acl", "Erişim kilidi", "Anında kilitlenir, dosyalara dokunulmaz.", '\uE72E');
            var cEnc = mkCard(294, "enc", "Şifreleme (AES-256)", "En güçlü koruma; büyük klasörde zaman alır.", '\uE8D7');

            addCaption(218, "Şifre");
            body.Controls.Add(new Label { Text = "Şifre tekrar", Location = new Point(294, 218), AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = cap, BackColor = Color.White });
            var tbPw = RoundInput(body, 26, 242, 260, 42, true, 14);
            var tbPw2 = RoundInput(body, 294, 242, 260, 42, true, 14);
            // The same label is used for the hint and for errors; an error switches it to red.
            var pwMsg = new Label { Location = new Point(26, 288), Size = new Size(528, 18), Font = new Font("Segoe UI", 8.5f), ForeColor = muted, BackColor = Color.White, Text = "En az 6 karakter. Şifre kaydedilmez; unutmayın." };
            body.Controls.Add(pwMsg);
            // Hidden until encryption is chosen; its checkbox must be ticked before an encrypting
            // lock is accepted.
            var warn = new DbPanel { Location = new Point(26, 314), Size = new Size(528, 86), BackColor = Color.White, Visible = false };
            warn.Paint += delegate (object s, PaintEventArgs e) {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var p = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, warn.Width - 1.5f, warn.Height - 1.5f), 10f)) {
                    using (var fl = new SolidBrush(Color.FromArgb(255, 247, 230))) g.FillPath(fl, p);
                    using (var bd = new Pen(Color.FromArgb(240, 205, 140))) g.DrawPath(bd, p);
                }
                using (var gf = new Font("Segoe MDL2 Assets", 15f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, "\uE7BA", gf, new Rectangle(12, 10, 22, 22), FlAmber, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var tf = new Font("Segoe UI Semibold", 9f)) TextRenderer.DrawText(g, "Şifre unutulursa dosyalar kurtarılamaz.", tf, new Point(40, 12), Color.FromArgb(140, 80, 0), TextFormatFlags.NoPadding);
                using (var sf = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(g, "SEGATA şifreyi saklamaz ve sıfırlayamaz. İşlem sırasında programı kapatmayın.", sf, new Point(40, 32), Color.FromArgb(140, 90, 20), TextFormatFlags.NoPadding);
            };
            // The checkbox background matches the warning fill so it blends into the panel.
            var chkAck = new CheckBox { Text = "Anladım, şifreyi güvenli bir yerde saklayacağım.", Location = new Point(40, 54), AutoSize = true, BackColor = Color.FromArgb(255, 247, 230), ForeColor = Color.FromArgb(120, 70, 0), Font = new Font("Segoe UI", 9f) };
            warn.Controls.Add(chkAck);
            body.Controls.Add(warn);

            // Both cards are repainted so the old choice loses its highlight; the warning shows
            // only for "enc".
            Action pick = delegate () { cAcl.Invalidate(); cEnc.Invalidate(); warn.Visible = (sel[0] == "enc"); };
            cAcl.Click += delegate { sel[0] = "acl"; pick(); };
            cEnc.Click += delegate { sel[0] = "enc"; pick(); };

            bBrowse.Click += delegate {
                using (var fb = new FolderBrowserDialog { Description = "Korumak istediğiniz klasörü seçin", ShowNewFolderButton = false }) {
                    if (fb.ShowDialog(dlg) == DialogResult.OK) {
                        tbPath.Text = fb.SelectedPath;
                        // Checked right after picking against the stored list loaded fresh; a null
                        // result means the folder passed, and the message is cleared.
                        var v = FolderLockCore.Validate(fb.SelectedPath, FolderLockStore.Load());
                        pathMsg.Text = v == null ? "" : v;
                    }
                }
            };

            // alt şerit: sağ, Figma tonlarında, şerit tabanına yaslı Kilitle ve Vazgeç
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Color.FromArgb(248, 250, 253) };
            // One-pixel separator along the top of the footer.
            footer.Paint += delegate (object s, PaintEventArgs e) { using (var p = new Pen(Color.FromArgb(226, 231, 238))) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            var bOk = new Button { Size = new Size(150, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f) };
            MakeFlatRoundButton(bOk, 11, Color.FromArgb(248, 250, 253), FlBlue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), FlBlue, 0f, Color.White, "Kilitle", '\uE72E', 14);
            var bCancel = new Button { Size = new Size(112, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(bCancel, 11, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
            // The right edge of OK sits at 556, 24 px from the dialog edge; Cancel goes 10 px to
            // its left, at 556 − 150 − 10 − 112 = 284.
            bOk.Location = new Point(556 - bOk.Width, 12);
            bCancel.Location = new Point(bOk.Left - 10 - bCancel.Width, 12);
            bCancel.Click += delegate { dlg.Close(); };
            // Checks run in order: path, length, match, then the encryption acknowledgement; the
            // first failure shows its message and returns, leaving the dialog open.
            bOk.Click += delegate {
                string verr = FolderLockCore.Validate(tbPath.Text, FolderLockStore.Load());
                // For an empty path this message replaces whatever Validate returned.
                if (string.IsNullOrEmpty(tbPath.Text)) verr = "Önce bir klasör seçin.";
                if (verr != null) { pathMsg.Text = verr; return; }
                if (tbPw.Text.Length < 6) { pwMsg.ForeColor = FlRed; pwMsg.Text = "Şifre en az 6 karakter olmalı."; tbPw.Focus(); return; }
                if (tbPw.Text != tbPw2.Text) { pwMsg.ForeColor = FlRed; pwMsg.Text = "Şifreler eşleşmiyor."; tbPw2.Focus(); return; }
                if (sel[0] == "enc" && !chkAck.Checked) { pwMsg.ForeColor = FlRed; pwMsg.Text = "Şifreleme için uyarıyı onaylayın."; return; }
                // Trailing backslashes are trimmed before returning, e.g. "D:\Data\" becomes
                // "D:\Data".
                outPath = tbPath.Text.TrimEnd('\\'); outMode = sel[0]; outPw = tbPw.Text; ok = true; dlg.Close();
            };
            footer.Controls.Add(bOk); footer.Controls.Add(bCancel);
            dlg.Controls.Add(footer);
            // A form shown with ShowDialog is not disposed by Close, so it is disposed here after
            // the modal loop ends.
            dlg.ShowDialog(this); dlg.Dispose();
            // ok is set only by a successful OK click; Vazgeç or closing from the title bar leaves
            // it false.
            if (!ok) return false;
            path = outPath; mode = outMode; pw = outPw; return true;
        }

        // Şifre sorma. Yanlış denemede açık tutarak tekrar sorar.
        private string AskFolderPassword(FolderLockEntry e, string actionText, string hint) {
            // result stays null unless a password is verified, so null tells the caller the prompt
            // was cancelled; fails counts wrong tries in this dialog only.
            string result = null; int fails = 0;
            var dlg = FolderDialogShell(actionText, e.Name + "  ·  " + e.Path, new Size(460, 270));
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            dlg.Controls.Add(body); body.BringToFront();
            body.Controls.Add(new Label { Text = hint, Location = new Point(26, 16), Size = new Size(408, 20), Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(60, 70, 86), BackColor = Color.White });
            var tb = RoundInput(body, 26, 42, 408, 44, true, 14);
            var msg = new Label { Location = new Point(26, 90), Size = new Size(408, 18), Font = new Font("Segoe UI", 8.75f), ForeColor = FlRed, BackColor = Color.White };
            body.Controls.Add(msg);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(248, 250, 253) };
            var bOk = new Button { Size = new Size(150, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10f) };
            MakeFlatRoundButton(bOk, 10, Color.FromArgb(248, 250, 253), FlBlue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), FlBlue, 0f, Color.White, actionText, '\uE785', 14);
            var bCancel = new Button { Size = new Size(110, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(bCancel, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
            bOk.Location = new Point(436 - bOk.Width, 12);
            bCancel.Location = new Point(bOk.Left - 10 - bCancel.Width, 12);
            // Shared by the button and the Enter key; a wrong password keeps the dialog open and
            // selects the text for retyping.
            Action tryIt = delegate {
                if (!FolderLockCore.VerifyPassword(e, tb.Text)) {
                    fails++;
                    // The message escalates with the count: first try, second try, then the same
                    // final warning from the third try on.
                    msg.Text = fails == 1 ? "Şifre hatalı." : (fails == 2 ? "Şifre hatalı. Şifrenizi unutmuş olabilirsiniz." : "Şifre hatalı — dosyalar kurtarılamaz.");
                    tb.SelectAll(); tb.Focus(); return;
                }
                // The typed text is returned only after VerifyPassword accepts it.
                result = tb.Text; dlg.Close();
            };
            bOk.Click += delegate { tryIt(); };
            bCancel.Click += delegate { dlg.Close(); };
            // SuppressKeyPress keeps the Enter key from being processed further by the text box
            // once tryIt has handled it.
            tb.KeyDown += delegate (object s, KeyEventArgs a) { if (a.KeyCode == Keys.Return) { a.SuppressKeyPress = true; tryIt(); } };
            footer.Controls.Add(bOk); footer.Controls.Add(bCancel);
            dlg.Controls.Add(footer);
            // Enter also triggers OK when focus is on another control.
            dlg.AcceptButton = bOk;
            // Focus is set on Shown because controls cannot take focus before the form is visible.
            dlg.Shown += delegate { tb.Focus(); };
            dlg.ShowDialog(this);
            dlg.Dispose();
            return result;
        }

        // Uzun süren işlem — pencere KAPATILAMAZ; işlem bitene dek (ya da Durdur'a
        // basılana dek) ekranda kalır. Ana programda genel opBusy ile de kilitlenir —
        // başka sekmeye geçip ikinci bir işlem başlatılamaz, çakışma olmaz.
        private FolderOpResult RunFolderOp(string title, FolderLockEntry e, Func<Action<int, int, string>, Func<bool>, FolderOpResult> work) {
            // One-element arrays are shared between the UI handlers and the worker: stop and done
            // flags, current and total counts, and the current file name; result is written by the
            // worker.
            FolderOpResult result = null; bool[] stop = new bool[] { false }; bool[] done = new bool[] { false }; int[] cur = new int[] { 0 }, tot = new int[] { 0 }; string[] file = new string[] { "Dosyalar hazırlanıyor…" };
            var dlg = FolderDialogShell(title, e.Name + "  ·  " + e.Path, new Size(500, 250));
            // No control box means no title-bar close button; the FormClosing handler cancels any
            // other close until done is set.
            dlg.ControlBox = false;
            var body = new DbPanel { Dock = DockStyle.Fill, BackColor = Color.White };
            dlg.Controls.Add(body); body.BringToFront();
            body.Paint += delegate (object s, PaintEventArgs ev) {
                var g = ev.Graphics;
                // Amber while no file has been counted, blue from the first reported file on.
                Color col = cur[0] == 0 ? FlAmber : (FlBlue);
                // With no total, pct is 0; for 30 of 120 files it is 0.25, drawn as "25%".
                double pct = tot[0] <= 0 ? 0 : (double)cur[0] / tot[0];
                Theme.DrawProgressBar(g, new Rectangle(32, 84, body.Width - 64, 10), col, pct);
                // Until a total is reported, only the status text is drawn, in a larger font,
                // instead of the counts.
                if (tot[0] > 0) {
                    using (Font f = new Font("Segoe UI Semibold", 9.25f)) TextRenderer.DrawText(g, (int)(pct * 100) + "%", f, new Rectangle(32, 65, body.Width - 64, 18), col, TextFormatFlags.Right);
                    using (Font f = new Font("Segoe UI Semibold", 13f)) TextRenderer.DrawText(g, "Dosya " + cur[0] + " / " + tot[0], f, new Rectangle(32, 107, body.Width - 64, 26), Color.FromArgb(32, 52, 78), TextFormatFlags.NoPadding);
                    using (Font f = new Font("Segoe UI", 9f)) TextRenderer.DrawText(g, Theme.TruncatePath(file[0] ?? "", f, body.Width - 64), f, new Rectangle(32, 136, body.Width - 64, 34), Color.FromArgb(107, 119, 135), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                } else using (Font f = new Font("Segoe UI Semibold", 11f)) TextRenderer.DrawText(g, file[0] ?? "", f, new Rectangle(32, 106, body.Width - 64, 34), Color.FromArgb(32, 52, 78), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(248, 250, 253) };
            var btnStop = new Button { Size = new Size(120, 40), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(btnStop, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Durdur", '\uE71A', 12);
            btnStop.Location = new Point(476 - btnStop.Width, 10);
            // Stop only sets the flag that the cancel callback returns; the work ends whenever it
            // next checks it. Disabling the button blocks a second press.
            btnStop.Click += delegate { stop[0] = true; btnStop.Enabled = false; };
            footer.Controls.Add(btnStop);
            dlg.Controls.Add(footer);

            // kapatma yasak; "Durdur" hariç her şey kapalı (hem ana hem klon)
            dlg.FormClosing += delegate (object s, FormClosingEventArgs fe) { if (!done[0]) fe.Cancel = true; };
            // Polls every 120 ms on the UI thread, repaints the progress the worker reported and
            // closes the dialog once done is true, so paint and close always happen on the UI thread.
            var tick = new System.Windows.Forms.Timer { Interval = 120 };
            // Close succeeds here because done is already true, so the FormClosing handler no
            // longer cancels it.
            tick.Tick += delegate { body.Invalidate(); if (done[0]) { tick.Stop(); dlg.Close(); } };
            // The earlier busy flag is saved so it can be restored afterwards instead of being
            // cleared.
            bool wasBusy = opBusy;
            // Work starts only once the dialog is on screen, so early progress reports have a
            // visible window to repaint.
            dlg.Shown += delegate {
                opBusy = true; tick.Start();
                // A null file name is stored as an empty string.
                Action<int, int, string> prog = delegate (int c2, int t2, string f2) { cur[0] = c2; tot[0] = t2; file[0] = f2 ?? ""; };
                Func<bool> cancel = delegate () { return stop[0]; };
                ThreadPool.QueueUserWorkItem(delegate {
                    try { result = work(prog, cancel); }
                    catch (Exception ex) { result = new FolderOpResult(); result.Add("—", ex.Message); }
                    // done is set after result in both paths, so the timer closes the dialog only
                    // once a result exists.
                    done[0] = true;
                });
            };
            dlg.ShowDialog(this);
            // Timer and dialog are disposed only after the modal loop has returned.
            tick.Dispose(); dlg.Dispose();
            opBusy = wasBusy;
            // A null result, possible only if work returns null, is treated as a cancelled run.
            return result ?? new FolderOpResult { Cancelled = true };
        }
        // ---------- Klasör Kilidi: tasarım kaynakları (önbellekli) ----------
        internal static System.Drawing.Image ResImage(string name, ref System.Drawing.Image cache)
        { if (cache != null) return cache; try { using (var st = typeof(MainForm).Assembly.GetManifestResourceStream("ElmeZo." + name)) { if (st != null) cache = System.Drawing.Image.FromStream(new System.IO.MemoryStream(ReadAll(st))); } } catch { } return cache; }
        // Görseli kırparak (cover) alana doldurur; kenarları radius ile yuvarlatır. focusX = yatay odak (0..1).
        internal static void DrawCover(System.Drawing.Graphics g, System.Drawing.Image img, System.Drawing.RectangleF dst, float radius, float focusX)
        {
            // s is the larger of the two scale ratios, so the image covers the whole target; sw×sh
            // is the source area used. Example: an 800×400 image into 200×200 gives s = 0.5, sw =
            // sh = 400.
            if (img == null) return; float s = Math.Max(dst.Width / img.Width, dst.Height / img.Height); float sw = dst.Width / s, sh = dst.Height / s;
            // The crop is centred on focusX of the image width and clamped inside it, and centred
            // vertically. In the example, focusX 0.5 gives sx = min(400, 200) = 200 and sy = 0.
            float sx = Math.Max(0, Math.Min(img.Width - sw, img.Width * focusX - sw / 2)), sy = (img.Height - sh) / 2;
            // The current clip is saved so rounding the corners does not affect later drawing.
            System.Drawing.Region oldClip = g.Clip;
            // The rounded path is intersected with the existing clip, not put in its place.
            if (radius > 0) using (var p = Theme.RoundedRect(dst, radius)) g.SetClip(p, System.Drawing.Drawing2D.CombineMode.Intersect);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, dst, new System.Drawing.RectangleF(sx, sy, sw, sh), System.Drawing.GraphicsUnit.Pixel);
            g.Clip = oldClip;
        }
        /// <summary>
        /// Fills a rounded card and draws its border only when the border alpha is above zero, so a
        /// fully transparent colour means no outline.
        /// </summary>
        private static void PaintCard(System.Drawing.Graphics g, System.Drawing.RectangleF r, System.Drawing.Color fill, System.Drawing.Color border, float radius)
        { using (var p = Theme.RoundedRect(r, radius)) { using (var b = new System.Drawing.SolidBrush(fill)) g.FillPath(b, p); if (border.A > 0) using (var q = new System.Drawing.Pen(border)) g.DrawPath(q, p); } }
    }
}
