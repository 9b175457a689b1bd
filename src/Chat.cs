/*
 * Chat plumbing outside the window. ChatClient speaks HTTP + JSON to the chat server
 * (Accounts.ChatUrl): a background thread long-polls POST /poll (the first poll of each
 * connection answers at once, so Connected is known right away) and raises OnMessage, OnNudge and
 * OnPhoto on that thread, OnStatus whenever the connection comes or goes, and polls again after
 * 3 s when a request fails, until Stop. Send, Nudge and SendPhoto post at once and return what
 * the server reported ("delivered", or "offline" when the number is not connected; "failed" when
 * the server could not be reached). Every request carries the account token and the own phone.
 * ChatStore keeps the history of each own phone on this computer as one JSON line per message;
 * AvatarStore keeps square PNG profile photos, own ones by e-mail and peers' by phone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElmeZo
{
    internal class ChatMessage
    {
        public string Mid, Peer, PeerName, Text, Status;   // Status: delivered | offline | failed | recv
        public long Ts;                                     // Unix ms, UTC
        public bool Outgoing;
    }

    internal class ChatClient
    {
        public event Action<ChatMessage> OnMessage;
        public event Action<bool> OnStatus;
        public event Action<string, string> OnNudge;
        public event Action<string, string, byte[]> OnPhoto;

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly string url, token, phone;
        volatile bool running, connected;
        HttpWebRequest pollReq;

        public bool Connected { get { return connected; } }

        public ChatClient(string url, string token, string phone)
        {
            this.url = (url ?? "").TrimEnd('/');
            this.token = token ?? "";
            this.phone = AuthStore.NormPhone(phone);
        }

        public void Start()
        {
            if (running) return;
            running = true;
            new Thread(Loop) { IsBackground = true, Name = "chat-poll" }.Start();
        }

        public void Stop()
        {
            running = false;
            connected = false;
            try { HttpWebRequest r = pollReq; if (r != null) r.Abort(); } catch { }
        }

        void Loop()
        {
            while (running)
            {
                // Until connected the poll asks for an immediate answer, so Connected comes at once.
                Dictionary<string, object> body = new Dictionary<string, object>();
                if (!connected) body["wait"] = 0;
                Dictionary<string, object> r = Call("poll", body, 40000, true);
                if (!running) break;
                SetConnected(r != null);
                if (r == null) { Thread.Sleep(3000); continue; }
                IEnumerable evs = r.ContainsKey("events") ? r["events"] as IEnumerable : null;
                if (evs == null) continue;
                foreach (object o in evs)
                {
                    Dictionary<string, object> e = o as Dictionary<string, object>;
                    if (e == null) continue;
                    string type = Str(e, "type"), from = Str(e, "from"), name = Str(e, "name");
                    try
                    {
                        if (type == "msg" && OnMessage != null)
                            OnMessage(new ChatMessage { Mid = Str(e, "mid"), Ts = Convert.ToInt64(e.ContainsKey("ts") ? e["ts"] : NowMs()),
                                Outgoing = false, Peer = from, PeerName = name, Text = Str(e, "text"), Status = "recv" });
                        else if (type == "nudge" && OnNudge != null) OnNudge(from, name);
                        else if (type == "photo" && OnPhoto != null) OnPhoto(from, name, Convert.FromBase64String(Str(e, "png")));
                    }
                    catch { }
                }
            }
        }

        void SetConnected(bool on)
        {
            if (connected == on) return;
            connected = on;
            try { if (OnStatus != null) OnStatus(on); } catch { }
        }

        public ChatMessage Send(string to, string myName, string text)
        {
            ChatMessage m = new ChatMessage { Mid = Guid.NewGuid().ToString("N"), Ts = NowMs(), Outgoing = true,
                Peer = AuthStore.NormPhone(to), Text = text, Status = "failed" };
            Dictionary<string, object> r = Call("send", new Dictionary<string, object> {
                { "to", m.Peer }, { "name", myName }, { "text", text }, { "mid", m.Mid }, { "ts", m.Ts } }, 15000);
            if (r != null) m.Status = Str(r, "status");
            return m;
        }

        /// <summary>Dürtme: karşı tarafın penceresini öne getirir; iletildiyse true.</summary>
        public bool Nudge(string to, string myName)
        {
            return Delivered(Call("nudge", new Dictionary<string, object> { { "to", AuthStore.NormPhone(to) }, { "name", myName } }, 15000));
        }

        public bool SendPhoto(string to, string myName, byte[] png)
        {
            return Delivered(Call("photo", new Dictionary<string, object> {
                { "to", AuthStore.NormPhone(to) }, { "name", myName }, { "png", Convert.ToBase64String(png) } }, 30000));
        }

        static bool Delivered(Dictionary<string, object> r) { return r != null && Str(r, "status") == "delivered"; }

        Dictionary<string, object> Call(string path, Dictionary<string, object> body, int timeout, bool isPoll = false)
        {
            try
            {
                body["phone"] = phone;
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "/" + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = req.ReadWriteTimeout = timeout;
                req.Headers["Authorization"] = "Bearer " + token;
                // The open long-poll holds one connection, so sends need more than the default two.
                req.ServicePoint.ConnectionLimit = 16;
                req.ServicePoint.Expect100Continue = false;
                if (isPoll) pollReq = req;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Json.DeserializeObject(rd.ReadToEnd()) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
    }

    // Yerel sohbet geçmişi: bu bilgisayarda, her kendi numara için ayrı dosya (satır başına bir mesaj).
    internal static class ChatStore
    {
        static readonly object gate = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static string FileOf(string myPhone)
        {
            return Path.Combine(Path.GetDirectoryName(Settings.UserIniPath), "chat", AuthStore.NormPhone(myPhone) + ".jsonl");
        }

        public static void Append(string myPhone, ChatMessage m)
        {
            if (m == null || AuthStore.NormPhone(myPhone).Length == 0) return;
            lock (gate)
            {
                try
                {
                    string f = FileOf(myPhone);
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    File.AppendAllText(f, Json.Serialize(m) + "\n", Encoding.UTF8);
                }
                catch { }
            }
        }

        static List<ChatMessage> All(string myPhone)
        {
            List<ChatMessage> list = new List<ChatMessage>();
            lock (gate)
            {
                try
                {
                    string f = FileOf(myPhone);
                    if (File.Exists(f))
                        foreach (string l in File.ReadAllLines(f, Encoding.UTF8))
                            try { ChatMessage m = l.Length > 0 ? Json.Deserialize<ChatMessage>(l) : null; if (m != null && m.Peer != null) list.Add(m); } catch { }
                }
                catch { }
            }
            return list;
        }

        /// <summary>Bir kişiyle olan konuşma, eskiden yeniye.</summary>
        public static List<ChatMessage> Conversation(string myPhone, string peer)
        {
            return All(myPhone).Where(m => m.Peer == peer).OrderBy(m => m.Ts).ToList();
        }

        /// <summary>Her kişinin son mesajı, en yeni konuşma başta; PeerName bilinen son adla doldurulur.</summary>
        public static List<ChatMessage> Latest(string myPhone)
        {
            return All(myPhone).GroupBy(m => m.Peer).Select(g =>
            {
                List<ChatMessage> l = g.OrderBy(m => m.Ts).ToList();
                ChatMessage last = l[l.Count - 1];
                if (string.IsNullOrEmpty(last.PeerName)) last.PeerName = l.Select(m => m.PeerName).LastOrDefault(n => !string.IsNullOrEmpty(n));
                return last;
            }).OrderByDescending(m => m.Ts).ToList();
        }
    }

    // Profil fotoğrafları: kendi hesaplar e-postayla, sohbet kişileri telefonla (kare PNG).
    internal static class AvatarStore
    {
        static readonly Dictionary<string, Tuple<DateTime, Image>> cache = new Dictionary<string, Tuple<DateTime, Image>>();
        static string Dir { get { return Path.Combine(Path.GetDirectoryName(Settings.UserIniPath), "avatars"); } }

        static string OwnFile(string email)
        {
            string e = (email ?? "").Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars()) e = e.Replace(c, '_');
            return Path.Combine(Dir, e + ".png");
        }
        static string PeerFile(string phone) { return Path.Combine(Dir, "tel_" + AuthStore.NormPhone(phone) + ".png"); }

        // Called on every paint: the image is read again only when the file changed.
        static Image Read(string f)
        {
            try
            {
                if (!File.Exists(f)) return null;
                DateTime t = File.GetLastWriteTimeUtc(f);
                lock (cache)
                {
                    Tuple<DateTime, Image> c;
                    if (cache.TryGetValue(f, out c) && c.Item1 == t) return c.Item2;
                    Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(f)));
                    cache[f] = Tuple.Create(t, img);
                    return img;
                }
            }
            catch { return null; }
        }

        static void Forget(string f) { lock (cache) cache.Remove(f); }

        public static Image Load(string email) { return Read(OwnFile(email)); }

        /// <summary>Kişiden gelen fotoğraf; yoksa bu bilgisayarda o numaralı hesabın kendi fotoğrafı.</summary>
        public static Image LoadByPhone(string phone)
        {
            Image img = Read(PeerFile(phone));
            if (img != null) return img;
            AuthUser u = AuthStore.FindByPhone(phone);
            return u != null ? Load(u.Email) : null;
        }

        /// <summary>Görseli ortadan kare kırpar, en çok 256 px PNG olarak saklar.</summary>
        public static bool Save(string email, string path)
        {
            try
            {
                using (Image src = Image.FromFile(path))
                {
                    int s = Math.Min(src.Width, src.Height), n = Math.Min(s, 256);
                    using (Bitmap b = new Bitmap(n, n))
                    {
                        using (Graphics g = Graphics.FromImage(b))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, new Rectangle(0, 0, n, n), new Rectangle((src.Width - s) / 2, (src.Height - s) / 2, s, s), GraphicsUnit.Pixel);
                        }
                        string f = OwnFile(email);
                        Directory.CreateDirectory(Dir);
                        Forget(f);
                        b.Save(f, ImageFormat.Png);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static void Delete(string email)
        {
            string f = OwnFile(email);
            Forget(f);
            try { File.Delete(f); } catch { }
        }

        public static void SavePeerBytes(string phone, byte[] png)
        {
            if (png == null || AuthStore.NormPhone(phone).Length == 0) return;
            try { string f = PeerFile(phone); Directory.CreateDirectory(Dir); Forget(f); File.WriteAllBytes(f, png); } catch { }
        }

        public static byte[] OwnPhotoBytes(string email)
        {
            try { string f = OwnFile(email); return File.Exists(f) ? File.ReadAllBytes(f) : null; } catch { return null; }
        }
    }
}
