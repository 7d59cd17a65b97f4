// Backend stand-in for runs and tests here: the API (/core/), the streaming host (/dashboard/) and
// the config JSON that RenmeLinClient calls, kept in memory and served on 127.0.0.1.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RenmeLin.Models;

namespace RenmeLin.Stubs
{
    public class Account
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string Password { get; set; }
        public string TwitterId { get; set; }
        public bool Confirmed { get; set; }
        public string ConfirmLink { get; set; }
        public long DataAllowed { get; set; }
        public FilterSwitch Filter { get; set; }
        public AppMessage Message { get; set; }
    }

    public class Upload
    {
        public string User { get; set; }
        public string Text { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// A plain HTTP/1.1 server on a TcpListener: the client sends foreign Host headers
    /// (stream.evdalix.example, evdalix.example), which HttpListener turns away.
    /// </summary>
    public class ApiServer
    {
        private static readonly string[] Codes = { "US", "GB", "CA", "DE", "NL" };

        private TcpListener listener;

        private readonly List<KeyValuePair<string, Stream>> streams = new List<KeyValuePair<string, Stream>>();

        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        public readonly List<Upload> Uploads = new List<Upload>();

        /// <summary>
        /// Served as the config's "ips"; Start adds this server when it is empty.
        /// </summary>
        public List<string> Ips = new List<string>();

        /// <summary>
        /// Addresses whose requests come out of a tunnel; the openvpn stand-in never tunnels, so none by default.
        /// </summary>
        public readonly List<string> Exits = new List<string>();

        public long DataAllowance = 500L * 1024 * 1024;

        /// <summary>
        /// The version update.json announces; a newer one than the client's makes it download setup.exe.
        /// </summary>
        public string UpdateVersion = "2.0.11";

        public int Port { get; private set; }

        public string Base { get { return "http://127.0.0.1:" + Port + "/"; } }

        public static void Main(string[] args)
        {
            ApiServer server = new ApiServer();
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 8787);
            Console.WriteLine("API base {0}core/, domain and streaming base {0}, config {0}config2.json", server.Base);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (Ips != null && Ips.Count == 0)
            {
                Ips.Add("127.0.0.1:" + Port);
            }
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(s => Handle(client));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (streams)
            {
                foreach (KeyValuePair<string, Stream> s in streams)
                {
                    s.Value.Close();
                }
                streams.Clear();
            }
        }

        /// <summary>
        /// Sends a tracked event down the user's open blocks streams while the user's global filter
        /// is on; returns the number of streams reached.
        /// </summary>
        public int Track(string user, StreamData data)
        {
            Account a;
            lock (Accounts)
            {
                Accounts.TryGetValue(user, out a);
            }
            int n = 0;
            if (a == null || !a.Filter.GlobalSwitch)
            {
                return n;
            }
            byte[] line = Encoding.UTF8.GetBytes("data: " + JsonConvert.SerializeObject(data) + "\n");
            lock (streams)
            {
                foreach (KeyValuePair<string, Stream> s in streams.Where(s => s.Key == a.Email).ToList())
                {
                    try
                    {
                        s.Value.Write(line, 0, line.Length);
                        s.Value.Flush();
                        n++;
                    }
                    catch (IOException)
                    {
                        streams.Remove(s);
                        s.Value.Close();
                    }
                }
            }
            return n;
        }

        private void Handle(TcpClient client)
        {
            NetworkStream ns = client.GetStream();
            try
            {
                string[] request = ReadLine(ns).Split(' ');
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while ((line = ReadLine(ns)) != "")
                {
                    int i = line.IndexOf(':');
                    headers[line.Substring(0, i)] = line.Substring(i + 1).Trim();
                }
                byte[] body = new byte[0];
                string length, type;
                if (headers.TryGetValue("Content-Length", out length))
                {
                    if (headers.ContainsKey("Expect"))
                    {
                        Write(ns, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    body = new byte[int.Parse(length)];
                    for (int read = 0, n = 1; read < body.Length && n > 0; read += n)
                    {
                        n = ns.Read(body, read, body.Length - read);
                    }
                }
                headers.TryGetValue("Content-Type", out type);
                string path = request[1];
                Dictionary<string, string> p = new Dictionary<string, string>();
                int q = path.IndexOf('?');
                if (q >= 0)
                {
                    Parse(path.Substring(q + 1), p);
                    path = path.Substring(0, q);
                }
                if (type != null && type.Contains("urlencoded"))
                {
                    Parse(Encoding.UTF8.GetString(body), p);
                }
                int code = 200;
                string reply = Route(request[0] + " " + path, p, body, type, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(), ns, ref code);
                if (reply == null)
                {
                    return;
                }
                byte[] b = Encoding.UTF8.GetBytes(reply);
                Write(ns, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}; charset=utf-8\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                    code, code == 200 ? "OK" : code == 204 ? "No Content" : code == 403 ? "Forbidden" : code == 400 ? "Bad Request" : "Not Found",
                    reply.StartsWith("{") ? "application/json" : "text/plain", b.Length));
                ns.Write(b, 0, b.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine("ApiServer: " + e.Message);
            }
            client.Close();
        }

        /// <summary>
        /// Answers one request; null means the connection stays open as a blocks stream.
        /// </summary>
        private string Route(string route, Dictionary<string, string> p, byte[] body, string type, string remote, NetworkStream ns, ref int code)
        {
            Account a;
            switch (route)
            {
                case "GET /config2.json":
                    return JsonConvert.SerializeObject(new ApiConfig { IPs = Ips });
                case "GET /core/status":
                    return "ok";
                case "GET /update.json":
                    return JsonConvert.SerializeObject(new UpdateInfo(UpdateVersion, Base + "setup.exe"));
                case "GET /setup.exe":
                    return "EvdaLix installer stand-in " + UpdateVersion;
                case "GET /core/isVPNConnected":
                    return JsonConvert.SerializeObject(new { connected = Exits.Contains(remote) });
                case "POST /core/createAccount":
                    return CreateAccount(p);
                case "POST /core/register":
                    return Register(p);
                case "GET /confirm":
                    lock (Accounts)
                    {
                        a = Accounts.Values.FirstOrDefault(x => x.ConfirmLink == Base + "confirm?code=" + Get(p, "code"));
                    }
                    if (a == null)
                    {
                        code = 404;
                        return "Unknown link";
                    }
                    a.Confirmed = true;
                    return "Email confirmed: " + a.Email;
                case "POST /core/resendConfirmationEmail":
                    a = Find(Get(p, "email"), Get(p, "password"));
                    if (a != null && !a.Confirmed)
                    {
                        Mail(a);
                        return Answer("PASS", "Confirmation email sent");
                    }
                    return Answer("FAILURE", a == null ? "Unknown username or password" : "Email already confirmed");
                case "POST /core/getLoginToken":
                    a = Find(Get(p, "username"), Get(p, "password"));
                    return a == null ? Answer("FAILURE", "Unknown username or password") : Answer("PASS", Guid.NewGuid().ToString("N"));
                case "POST /core/twitter/updateId":
                    a = Find(Get(p, "user"), Get(p, "password"));
                    if (a == null)
                    {
                        return Answer("FAILURE", "Unknown username or password");
                    }
                    a.TwitterId = Get(p, "id");
                    return Answer("PASS", a.TwitterId);
                case "POST /core/uploadLogs":
                    Upload u = ReadUpload(body, type);
                    lock (Uploads)
                    {
                        Uploads.Add(u);
                    }
                    Console.WriteLine("Log upload from {0}: {1} ({2}, {3} bytes)", u.User, u.Text, u.FileName, u.Data == null ? 0 : u.Data.Length);
                    return Answer("PASS", "Logs received");
                case "POST /track":
                    return Track(Get(p, "user") ?? "", JsonConvert.DeserializeObject<StreamData>(Encoding.UTF8.GetString(body))).ToString();
            }
            a = Find(Get(p, "user") ?? Get(p, "username"), Get(p, "password"));
            if (a == null && route.StartsWith("GET /dashboard/"))
            {
                code = 403;
                return "";
            }
            switch (route)
            {
                case "GET /dashboard/getFilter":
                    return JsonConvert.SerializeObject(a.Filter);
                case "GET /dashboard/setFilter":
                    bool on = Get(p, "on") == "true";
                    switch (Get(p, "filter"))
                    {
                        case null: a.Filter.GlobalSwitch = on; break;
                        case "facebook": a.Filter.Filters.IsFacebook = on; break;
                        case "ad_block": a.Filter.Filters.IsAdBlock = on; break;
                        case "twitter": a.Filter.Filters.IsTwitter = on; break;
                        case "googleplus": a.Filter.Filters.IsGooglePlus = on; break;
                        case "linkedin": a.Filter.Filters.IsLinkedin = on; break;
                        default: code = 400; return "Unknown filter";
                    }
                    return JsonConvert.SerializeObject(a.Filter);
                case "GET /dashboard/getInAppMessage":
                    if (a.Message == null)
                    {
                        code = 204;
                        return "";
                    }
                    return JsonConvert.SerializeObject(a.Message);
                case "GET /dashboard/blocks":
                    Write(ns, "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nConnection: close\r\n\r\n\n");
                    lock (streams)
                    {
                        streams.Add(new KeyValuePair<string, Stream>(a.Email, ns));
                    }
                    return null;
            }
            code = 404;
            return "Not found";
        }

        private string CreateAccount(Dictionary<string, string> p)
        {
            string email = Get(p, "email"), password = Get(p, "password"), twitter = Get(p, "twitterId");
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                return Answer("FAILURE", "Invalid email address");
            }
            if (string.IsNullOrEmpty(password))
            {
                return Answer("FAILURE", "Password required");
            }
            Account a = new Account
            {
                Email = email,
                FirstName = Get(p, "firstName"),
                Password = password,
                TwitterId = twitter == null ? null : Uri.UnescapeDataString(twitter),
                ConfirmLink = Base + "confirm?code=" + Guid.NewGuid().ToString("N"),
                DataAllowed = DataAllowance,
                Filter = new FilterSwitch { Filters = new FilterSet { IsFacebook = true, IsAdBlock = true, IsTwitter = true, IsGooglePlus = true, IsLinkedin = true } },
                Message = new AppMessage { Title = "Welcome " + Get(p, "firstName"), Body = "Your account " + email + " is ready.", Url = Base, ButtonText = "OK" }
            };
            lock (Accounts)
            {
                if (Accounts.ContainsKey(email))
                {
                    return Answer("FAILURE", "Email already registered");
                }
                Accounts[email] = a;
            }
            Mail(a);
            return Answer("PASS", "Account created");
        }

        private string Register(Dictionary<string, string> p)
        {
            Account a = Find(Get(p, "user"), Get(p, "password"));
            Registration r = new Registration { Status = "FAILURE" };
            if (a == null)
            {
                r.Message = "Unknown username or password";
            }
            else if (!a.Confirmed)
            {
                r.Message = "Email has not been confirmed";
            }
            else
            {
                int country;
                int.TryParse(Get(p, "country"), out country);
                if (country < 0 || country >= Codes.Length)
                {
                    country = 0;
                }
                r.Status = "PASS";
                r.Message = "";
                r.DataAllowed = a.DataAllowed.ToString();
                r.FullVersion = "0";
                r.EmailConfirmed = "1";
                r.TwitterId = a.TwitterId;
                // Ids go as strings: the client reads them with int.Parse(entry[1].Value).
                r.CountryMap = Codes.Select((c, i) => (object)new[] { c, i.ToString() }).ToList();
                r.FastestVPNServers = Codes.ToDictionary(c => c, c => Servers(Array.IndexOf(Codes, c)));
                r.VPNServers = Servers(country);
                r.TargetIp = r.VPNServers[0].Host;
                r.TargetPort = r.VPNServers[0].Port;
                r.VPNProtocol = "udp";
                if (Get(p, "getToken") == "1")
                {
                    r.VPNToken = Guid.NewGuid().ToString("N");
                }
            }
            return JsonConvert.SerializeObject(r, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        private static List<VPNServer> Servers(int country)
        {
            return new List<VPNServer>
            {
                new VPNServer { CountryCode = Codes[country], Host = "127.0.0.1", Port = (1194 + 2 * country).ToString(), IsUdp = true },
                new VPNServer { CountryCode = Codes[country], Host = "127.0.0.1", Port = (1195 + 2 * country).ToString(), IsUdp = false }
            };
        }

        private Account Find(string user, string password)
        {
            Account a;
            lock (Accounts)
            {
                Accounts.TryGetValue(user ?? "", out a);
            }
            return a != null && a.Password == password ? a : null;
        }

        private static void Mail(Account a)
        {
            Console.WriteLine("Mail to {0}: confirm your e-mail at {1}", a.Email, a.ConfirmLink);
        }

        private static string Answer(string result, string details)
        {
            return JsonConvert.SerializeObject(new SigninResponse { Result = result, Details = details });
        }

        private static Upload ReadUpload(byte[] body, string type)
        {
            Encoding latin = Encoding.GetEncoding(28591);
            string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9).Trim('"');
            Upload u = new Upload();
            foreach (string part in latin.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int h = part.IndexOf("\r\n\r\n");
                if (h < 0)
                {
                    continue;
                }
                string head = part.Substring(0, h);
                byte[] value = latin.GetBytes(part.Substring(h + 4, part.Length - h - 6));
                string name = Regex.Match(head, "[; ]name=\"?([^\";\r\n]*)").Groups[1].Value;
                if (name == "username")
                {
                    u.User = Encoding.UTF8.GetString(value);
                }
                else if (name == "feedback")
                {
                    u.Text = Encoding.UTF8.GetString(value);
                }
                else if (name == "data")
                {
                    u.FileName = Regex.Match(head, "filename=\"?([^\";\r\n]*)").Groups[1].Value;
                    u.Data = value;
                }
            }
            return u;
        }

        private static void Parse(string s, Dictionary<string, string> p)
        {
            foreach (string pair in s.Split('&'))
            {
                int i = pair.IndexOf('=');
                if (i > 0)
                {
                    p[WebUtility.UrlDecode(pair.Substring(0, i))] = WebUtility.UrlDecode(pair.Substring(i + 1));
                }
            }
        }

        private static string Get(Dictionary<string, string> p, string key)
        {
            string value;
            return p.TryGetValue(key, out value) ? value : null;
        }

        private static string ReadLine(Stream s)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) != '\n')
            {
                if (c < 0)
                {
                    throw new IOException("connection closed");
                }
                if (c != '\r')
                {
                    line.Append((char)c);
                }
            }
            return line.ToString();
        }

        private static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
            s.Flush();
        }
    }
}
