/*
 * The session half of MainForm that the sign-in, registration and user pages call: the pending
 * requests button, the lock state, the login IP cache, the Kullanıcılar page (one MakeUserRow per
 * account from Accounts.List, adding through ShowUserEditDialog, requests through
 * ShowPendingDialog), the sign-in page's gear (DrawGear, FitCover for its background,
 * ShowAdminTempMenu), the field builders of the register and profile dialogs (AddField, PlaceDialogControl, PlaceOwnerDrawnButton,
 * PaintDoubleBuffered and the OB_ row heights), and the fields of the nested classes SignInHandlers (the sign-in handlers,
 * filled by MakeAuthPage) and LoginInfoStrip (a session info strip).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        Button pendingBtn;                       // Bekleyen Talepler (giriş ve Kullanıcılar sayfasında, Süper Admin'e)
        string loginPublicIp;                    // null = henüz alınmadı, "" = alınamadı
        bool loginIpFetching;
        LockOverlay lockOverlay;
        readonly List<Control> lockDisabled = new List<Control>();
        readonly List<Form> lockHiddenForms = new List<Form>();
        int lockFails;
        System.Windows.Forms.Timer syncTimer;    // bulut eşitlemesi: kurulmadıkça null

        static string AuthIssuer { get { return Mailer.Issuer; } }
        string DisplayNameForLogin { get { return MyName(); } }
        void ShowUserInfo() { ShowProfileDialog(); }

        // Bu bilgisayardaki ilk Süper Admin'in e-postası; yoksa yetkili adresi (adminemail)
        string SeedAdminEmail
        {
            get
            {
                AuthUser a = AuthStore.Load().FirstOrDefault(u => u.Role == AuthRole.SuperAdmin);
                return a != null ? a.Email : Mailer.AdminEmail;
            }
        }

        void UpdatePendingButton()
        {
            if (pendingBtn == null) return;
            List<AuthUser> users = Accounts.List();
            pendingBtn.Text = "Bekleyen Talepler (" + (users == null ? 0 : users.Count(u => u.Status == "Pending")) + ")";
        }

        // ---------- Kullanıcılar sayfası ----------
        Control MakeUsersPage()
        {
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(28, 22, 28, 22) };
            Panel top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.Transparent };
            Label title = new Label { Text = "Kullanıcılar", AutoSize = true, Location = new Point(0, 4), Font = new Font("Segoe UI Semibold", 16f), ForeColor = Theme.Text, BackColor = Color.Transparent };
            Button add = new Button { Text = "Yeni Kullanıcı", Size = new Size(150, 34), Top = 6, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(182, 136, 48), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f), Cursor = Cursors.Hand };
            add.FlatAppearance.BorderSize = 0;
            pendingBtn = new Button { Text = "Bekleyen Talepler (0)", Size = new Size(190, 34), Top = 6, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 48, 74), ForeColor = Color.White, Font = add.Font, Cursor = Cursors.Hand };
            pendingBtn.FlatAppearance.BorderSize = 0;
            Button pend = pendingBtn;
            top.Resize += delegate { add.Left = top.Width - add.Width; pend.Left = add.Left - pend.Width - 10; };
            top.Controls.Add(title); top.Controls.Add(pend); top.Controls.Add(add);
            FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Background };
            Func<int> rowW = () => Math.Max(520, list.ClientSize.Width - 24);
            Action reload = null;
            reload = delegate
            {
                list.Controls.Clear();
                List<AuthUser> users = Accounts.List();
                // null = liste alınamadı (boş liste ise hiç satır yok)
                if (users == null)
                    list.Controls.Add(new Label { Text = "Kullanıcılar alınamadı. " + Accounts.LastError, AutoSize = true, ForeColor = Color.FromArgb(200, 60, 60), Font = new Font("Segoe UI", 10f) });
                else
                    foreach (AuthUser u in users) { Control row = MakeUserRow(u, reload); row.Width = rowW(); list.Controls.Add(row); }
                UpdatePendingButton();
            };
            list.Resize += delegate { foreach (Control c in list.Controls) if (c is Panel) c.Width = rowW(); };
            add.Click += delegate { if (ShowUserEditDialog(null)) reload(); };
            pend.Click += delegate { ShowPendingDialog(); reload(); };
            page.Controls.Add(list); page.Controls.Add(top);
            reload();
            return page;
        }

        // ---------- Giriş sayfası: arka plan, dişli, yönetici menüsü ----------
        /// <summary>The image rectangle that covers r keeping the aspect ratio, centred (edges cut).</summary>
        static RectangleF FitCover(int w, int h, Rectangle r)
        {
            if (w <= 0 || h <= 0) return RectangleF.Empty;
            float s = Math.Max(r.Width / (float)w, r.Height / (float)h);
            return new RectangleF(r.X + (r.Width - w * s) / 2f, r.Y + (r.Height - h * s) / 2f, w * s, h * s);
        }

        /// <summary>A ten-tooth gear with a centre hole, centred in r, in colour c at the given alpha.</summary>
        static void DrawGear(Graphics g, Rectangle r, int alpha, Color c)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, ro = Math.Min(r.Width, r.Height) / 2f - 6, ri = ro * 0.8f;
            if (ro <= 0) return;
            PointF[] pts = new PointF[40];
            for (int i = 0; i < 40; i++)
            {
                // Every four points make one tooth: two on the outer radius, two on the root radius.
                double a = i * Math.PI / 20;
                float rad = (i % 4 == 1 || i % 4 == 2) ? ro : ri;
                pts[i] = new PointF(cx + rad * (float)Math.Cos(a), cy + rad * (float)Math.Sin(a));
            }
            using (GraphicsPath p = new GraphicsPath(FillMode.Alternate))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, c)))
            {
                p.AddPolygon(pts);
                p.AddEllipse(cx - ri * 0.4f, cy - ri * 0.4f, ri * 0.8f, ri * 0.8f);
                g.FillPath(b, p);
            }
        }

        // Dişliye tıklanınca: giriş sayfasındaki yönetici işlemleri
        void ShowAdminTempMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("Kullanıcı Oluştur", null, delegate { ShowCreateUserDialog(); });
            m.Items.Add("Google Authenticator Anahtarı", null, delegate { ShowAuthKeyFlow(); });
            m.Items.Add("Bekleyen Talepler", null, delegate { ShowPendingDialog(); UpdatePendingButton(); }).Enabled = authedUser != null && authedUser.Role == AuthRole.SuperAdmin;
            m.Show(Cursor.Position);
        }

        // ---------- Kayıt / profil formu alanları ----------
        const int OB_FIELD_W = 428, OB_ROW_H = 56, OB_NOTE_H = 14, OB_RULES_H = 164;

        /// <summary>
        /// A rounded h-high field at (x, y), w wide: the caption sits small at its top left and the
        /// text box under it, inset px from the left where the kind's glyph is drawn (M name, E
        /// phone, P e-mail, L password). capW limits the caption width (0 = the field's).
        /// </summary>
        TextBox AddField(Control parent, string caption, int x, int y, int inset, char kind, int maxLen, int h, int w = OB_FIELD_W, int capW = 0)
        {
            string glyph = kind == 'M' ? "\uE77B" : kind == 'E' ? "\uE717" : kind == 'P' ? "\uE715" : "\uE72E";
            Panel f = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.White };
            int tx = inset + 8, cw = capW > 0 ? Math.Min(capW, w - tx - 8) : w - tx - 8;
            Label cap = new Label { Text = caption, Location = new Point(tx, 3), Size = new Size(cw, 15), Font = new Font("Segoe UI", 7.75f), ForeColor = Color.FromArgb(110, 118, 130), BackColor = Color.White };
            TextBox tb = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10.5f), MaxLength = maxLen, Location = new Point(tx, h - 24), Width = w - tx - 10, BackColor = Color.White };
            bool[] foc = { false };
            tb.GotFocus += delegate { foc[0] = true; f.Invalidate(); };
            tb.LostFocus += delegate { foc[0] = false; f.Invalidate(); };
            f.Paint += delegate (object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = RR(new Rectangle(0, 0, f.Width - 1, f.Height - 1), 9))
                using (Pen pen = new Pen(foc[0] ? Color.FromArgb(30, 100, 200) : Color.FromArgb(210, 216, 224), foc[0] ? 1.5f : 1f))
                    e.Graphics.DrawPath(pen, p);
                using (Font gf = new Font("Segoe MDL2 Assets", 11f))
                    TextRenderer.DrawText(e.Graphics, glyph, gf, new Rectangle(4, 0, inset, f.Height), Color.FromArgb(30, 100, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            f.Click += delegate { tb.Focus(); };
            f.Controls.Add(tb); f.Controls.Add(cap); parent.Controls.Add(f);
            return tb;
        }

        /// <summary>Places c; a button becomes flat, borderless and hand-cursored for its own painting.</summary>
        static void PlaceDialogControl(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            Button b = c as Button;
            if (b != null) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Cursor = Cursors.Hand; }
        }

        /// <summary>An owner-drawn button: PlaceDialogControl plus a repaint on every hover and press change.</summary>
        static void PlaceOwnerDrawnButton(Button b, int x, int y, int w, int h)
        {
            PlaceDialogControl(b, x, y, w, h);
            b.MouseEnter += delegate { b.Invalidate(); }; b.MouseLeave += delegate { b.Invalidate(); };
            b.MouseDown += delegate { b.Invalidate(); }; b.MouseUp += delegate { b.Invalidate(); };
        }

        /// <summary>Adds the paint handler to a double-buffered c, so repaints do not flicker.</summary>
        static void PaintDoubleBuffered(Control c, PaintEventHandler h)
        {
            try { typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null); } catch { }
            c.Paint += h;
        }

        // Giriş sayfasının işleyici yarısı: MakeAuthPage doldurur
        private sealed partial class SignInHandlers
        {
            public MainForm mainForm;
            public Color navy, gold, goldDark, mutedC, errRed, okGreen, fbord;
            public int[] step;
            public AuthUser[] cur;
            public LoginResult[] curLogin;
            public bool[] firstAct;
            public string[] actText;
            public TextBox[] emailBoxOut, passBoxOut;
            public Label msg;
            public Panel actBtn, remRow, clearRow, s1, s2, steps;
            public LinkLabel createUserLink;
            public CheckBox chk;
            public CodeBoxes otp;
            public EventHandler act;
        }

        // Oturum bilgi şeridi (giriş IP'si, makine kimliği, giriş zamanı)
        private sealed partial class LoginInfoStrip
        {
            public MainForm owner;
            public Panel panel;
            public Func<int> colW;
            public string localIp, pc, machineId;
            public bool[] copied;
            public DateTime at;
        }
    }
}
