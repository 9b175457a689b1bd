/*
 * The "Klasör Kilidi" page: one card per stored folder with its mode and state, and buttons to
 * add a folder (ShowAddFolderLock), unlock it (AskFolderPassword + UnlockFolderEntry), lock it
 * again and remove it from the list. A "partial" folder (a stopped or partly failed run) offers
 * both directions, and running either again finishes the rest. Only an unlocked folder can be
 * removed, since its salt is needed to decrypt it. The page rebuilds itself after every action.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeZo
{
    partial class MainForm
    {
        Control MakeFolderLockPage()
        {
            var root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, AutoScroll = true, Padding = new Padding(28, 20, 28, 20) };
            Action build = null;
            build = () =>
            {
                root.SuspendLayout();
                foreach (Control k in root.Controls.Cast<Control>().ToList()) k.Dispose();
                root.Controls.Clear();
                var head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.Background };
                head.Controls.Add(new Label { Text = "Klasör Kilidi", Location = new Point(0, 0), AutoSize = true, Tag = "title", Font = new Font("Segoe UI Semibold", 16f), ForeColor = Theme.Text });
                head.Controls.Add(new Label { Text = "Klasörleri erişim kilidiyle kilitleyin ya da AES-256 ile şifreleyin. Şifre kaydedilmez.", Location = new Point(2, 38), AutoSize = true, Tag = "muted", ForeColor = Theme.MutedText });
                var bAdd = CardButton("Klasör Ekle", '\uE710', true, 150);
                bAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right; bAdd.Location = new Point(head.Width - 150, 8);
                bAdd.Click += (s, e) => {
                    string path, mode, pw;
                    if (!ShowAddFolderLock(out path, out mode, out pw)) return;
                    // Stored before any file changes, so the salt is never lost with files already encrypted.
                    var fe = FolderLockCore.NewEntry(path, mode, pw);
                    FolderLockStore.Upsert(fe);
                    LockFolderEntry(fe, pw); build();
                };
                head.Controls.Add(bAdd);
                var list = FolderLockStore.Load();
                if (list.Count == 0)
                    root.Controls.Add(new Label { Text = "Henüz korunan klasör yok. \"Klasör Ekle\" ile başlayın.", Dock = DockStyle.Top, Height = 40, Tag = "muted", ForeColor = Theme.MutedText });
                // Top-docked rows stack in reverse, so the list is added backwards and the header last.
                for (int i = list.Count - 1; i >= 0; i--) { root.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 }); root.Controls.Add(FolderLockRow(list[i], build)); }
                root.Controls.Add(head);
                root.ResumeLayout();
            };
            build();
            return root;
        }

        private Control FolderLockRow(FolderLockEntry fe, Action rebuild)
        {
            bool locked = fe.State == "locked", partial = fe.State == "partial";
            string stateText = locked ? "Kilitli" : partial ? "Yarım kaldı — işlemi tekrar başlatın" : "Kilit açık";
            Color stateColor = locked ? FlBlue : partial ? FlAmber : FlGreen;
            var row = new DbPanel { Dock = DockStyle.Top, Height = 76, Width = 1000, BackColor = Theme.Background };
            row.Paint += (s, e) => {
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                PaintCard(g, new RectangleF(0.5f, 0.5f, row.Width - 1.5f, row.Height - 1.5f), Theme.Card, Theme.CardBorder, 12f);
                using (var gf = new Font("Segoe MDL2 Assets", 20f, GraphicsUnit.Pixel)) TextRenderer.DrawText(g, locked ? "\uE72E" : "\uE785", gf, new Rectangle(16, 20, 36, 36), stateColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var tf = new Font("Segoe UI Semibold", 11f)) TextRenderer.DrawText(g, fe.Name + "   ·   " + (fe.IsEnc ? "Şifreleme (AES-256)" : "Erişim kilidi"), tf, new Point(62, 12), Theme.Text, TextFormatFlags.NoPadding);
                using (var pf = new Font("Segoe UI", 9f)) {
                    TextRenderer.DrawText(g, Theme.TruncatePath(fe.Path, pf, Math.Max(120, row.Width - 480)), pf, new Point(62, 34), Theme.MutedText, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, stateText, pf, new Point(62, 52), stateColor, TextFormatFlags.NoPadding);
                }
            };
            // Buttons sit right to left: Kaldır, then Kilitle and/or Kilidi Aç as the state allows.
            int x = -12;
            Action<Button, Action> put = (b, act) => {
                x -= b.Width + 8; b.Anchor = AnchorStyles.Top | AnchorStyles.Right; b.Location = new Point(row.Width + x + 8, 18);
                b.Click += (s, e) => { act(); rebuild(); }; row.Controls.Add(b);
            };
            put(CardButton("Kaldır", '\uE74D', false, 100), () => {
                if (fe.State != "unlocked") { MessageBox.Show(this, "Önce kilidi açın; kilitli klasör listeden kaldırılamaz.", "Klasör Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show(this, fe.Path + "\r\n\r\nListeden kaldırılsın mı?", "Klasör Kilidi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                FolderLockStore.Remove(fe.Path); Log("Klasör Kilidi: listeden kaldırıldı — " + fe.Path + ".");
            });
            if (!locked) put(CardButton("Kilitle", '\uE72E', !partial, 112), () => {
                string pw = AskFolderPassword(fe, "Kilitle", "Klasörü yeniden kilitlemek için şifrenizi girin.");
                if (pw != null) LockFolderEntry(fe, pw);
            });
            if (locked || partial) put(CardButton("Kilidi Aç", '\uE785', true, 120), () => {
                string pw = AskFolderPassword(fe, "Kilidi Aç", "Klasörün kilidini açmak için şifrenizi girin.");
                if (pw != null) UnlockFolderEntry(fe, pw);
            });
            return row;
        }

        // The lock side of UnlockFolderEntry: ACL at once, or an encrypting run through RunFolderOp.
        private bool LockFolderEntry(FolderLockEntry fe, string pw)
        {
            if (!fe.IsEnc) {
                try { FolderLockCore.AclLock(fe.Path); fe.State = "locked"; FolderLockStore.Upsert(fe);
                      Log("Klasör Kilidi: kilitlendi — " + fe.Path + "."); return true; }
                catch (Exception ex) { MessageBox.Show(this, "Kilitlenemedi:\r\n" + ex.Message, "Klasör Kilidi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            }
            var r = RunFolderOp("Şifreleniyor", fe, (prog, cancel) => FolderLockCore.EncryptFolder(fe, pw, prog, cancel));
            fe.State = r.Complete ? "locked" : "partial";
            FolderLockStore.Upsert(fe);
            Log("Klasör Kilidi: şifrelendi — " + fe.Path + " (" + r.Done + "/" + r.Total + " dosya" + (r.Failed > 0 ? ", " + r.Failed + " hata" : "") + (r.Cancelled ? ", durduruldu" : "") + ").");
            ReportFolderOp(r, true);
            return r.Complete;
        }
    }
}
