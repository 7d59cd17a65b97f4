// Stand-in for the OpenVPN host program (openvpn.exe), for runs and tests here. It opens no tunnel and
// talks only on 127.0.0.1. It reads the arguments OpenVPNManager passes, listens on the --management
// port, then prints its first stdout line; the rest of its log goes to the --log file. After "hold
// release" it asks for the 'Auth' username/password, reports the states of a connection to the first
// --remote, a quarter of a second apart as a tunnel being negotiated does, and, once CONNECTED,
// sends >BYTECOUNT every N seconds ("bytecount N"), counting 4096 bytes read and 1024 written per
// second connected. Acceptance rule: an empty username or password is refused
// (">PASSWORD:Verification Failed: 'Auth'", then EXITING,auth-failure at once, and it exits); any
// other is accepted. "signal SIGHUP"/"SIGUSR1" restarts on the next --remote; "signal SIGTERM"/"SIGINT",
// or the manager closing the connection, ends it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OpenVPN
{
    class Program
    {
        static readonly List<string[]> remotes = new List<string[]>();
        static int remoteIndex;
        static string proto = "udp";
        static bool hold, askPassword, logOn, stateOn, waitingHold, waitingPassword, connected;
        static string username, password;
        static string state;
        static DateTime connectedAt;
        static Timer byteTimer;
        static TextWriter log = Console.Out;
        static StreamWriter client;

        static void Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--management": port = int.Parse(args[i + 2]); break;
                    case "--remote": remotes.Add(new[] { args[i + 1], args[i + 2], i + 3 < args.Length && !args[i + 3].StartsWith("--") ? args[i + 3] : null }); break;
                    case "--proto": proto = args[i + 1]; break;
                    case "--log": log = new StreamWriter(args[i + 1], false) { AutoFlush = true }; break;
                    case "--management-hold": hold = true; break;
                    // A file name after --auth-user-pass is ignored here, so the stub always asks
                    // over the management port, whereas openvpn.exe reads the username and
                    // password from that file when one is given.
                    case "--auth-user-pass": askPassword = true; break;
                }
            }

            // The stub listens on loopback whatever address comes after --management; openvpn.exe
            // binds the address it is given.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            string first = "OpenVPN stand-in: MANAGEMENT: TCP Socket listening on [AF_INET]127.0.0.1:" + port;
            Console.WriteLine(first);
            if (log != Console.Out) Log(first);
            SetState("CONNECTING", "");

            using (var tcp = listener.AcceptTcpClient())
            {
                listener.Stop();
                var reader = new StreamReader(tcp.GetStream());
                client = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                Send(">INFO:OpenVPN Management Interface Version 1 -- type 'help' for more info");
                if (hold) Hold(); else Start();

                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        Command(Split(line));
                }
                catch (IOException)
                { }
            }
        }

        static void Command(List<string> c)
        {
            string cmd = c.Count > 0 ? c[0] : "";
            string arg = c.Count > 1 ? c[1] : "";
            if (cmd == "state" && c.Count == 1)
            {
                Send(state);
                Send("END");
            }
            else if ((cmd == "state" || cmd == "log") && (arg == "on" || arg == "off"))
            {
                if (cmd == "state") stateOn = arg == "on"; else logOn = arg == "on";
                Send("SUCCESS: real-time " + cmd + " notification set to " + arg.ToUpper());
            }
            else if (cmd == "hold" && arg == "release")
            {
                Send("SUCCESS: hold release succeeded");
                if (waitingHold)
                {
                    waitingHold = false;
                    Start();
                }
            }
            else if (cmd == "bytecount" && c.Count == 2)
            {
                int n = int.Parse(arg);
                if (byteTimer != null) byteTimer.Dispose();
                byteTimer = n > 0 ? new Timer(ByteCount, null, n * 1000, n * 1000) : null;
                Send("SUCCESS: bytecount interval changed");
            }
            else if ((cmd == "username" || cmd == "password") && c.Count == 3 && arg == "Auth")
            {
                if (cmd == "username") username = c[2]; else password = c[2];
                Send("SUCCESS: 'Auth' " + cmd + " entered, but not yet verified");
                if (waitingPassword && username != null && password != null)
                {
                    waitingPassword = false;
                    Establish();
                }
            }
            else if (cmd == "signal" && (arg == "SIGTERM" || arg == "SIGINT"))
            {
                Send("SUCCESS: signal " + arg + " thrown");
                SetState("EXITING", arg);
                Environment.Exit(0);
            }
            else if (cmd == "signal" && (arg == "SIGHUP" || arg == "SIGUSR1"))
            {
                Send("SUCCESS: signal " + arg + " thrown");
                connected = false;
                SetState("RECONNECTING", arg);
                remoteIndex = (remoteIndex + 1) % remotes.Count;
                if (hold) Hold(); else Start();
            }
            else
            {
                Send("ERROR: unknown command, enter 'help' for more options");
            }
        }

        static void Hold()
        {
            waitingHold = true;
            Send(">HOLD:Waiting for hold release:0");
        }

        static void Start()
        {
            Negotiate("CONNECTING", "");
            if (askPassword && password == null)
            {
                waitingPassword = true;
                Send(">PASSWORD:Need 'Auth' username/password");
            }
            else
                Establish();
        }

        static void Establish()
        {
            string[] remote = remotes[remoteIndex];
            string p = (remote[2] ?? proto).ToUpper().StartsWith("TCP") ? "TCP" : "UDP";
            Log(p == "TCP" ? "TCP connection established with [AF_INET]" + remote[0] + ":" + remote[1]
                : "UDP link remote: [AF_INET]" + remote[0] + ":" + remote[1]);
            Negotiate("WAIT", "");
            Negotiate("AUTH", "");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Log("AUTH: Received control message: AUTH_FAILED");
                Send(">PASSWORD:Verification Failed: 'Auth'");
                SetState("EXITING", "auth-failure");
                Environment.Exit(1);
            }
            Negotiate("GET_CONFIG", "");
            Negotiate("ASSIGN_IP", "");
            Negotiate("CONNECTED", "SUCCESS", remote[0], remote[1]);
            Log("Initialization Sequence Completed");
            connectedAt = DateTime.UtcNow;
            connected = true;
        }

        static void ByteCount(object o)
        {
            if (!connected) return;
            long seconds = (long)(DateTime.UtcNow - connectedAt).TotalSeconds;
            Send(">BYTECOUNT:" + seconds * 4096 + "," + seconds * 1024);
        }

        // A tunnel being negotiated goes from state to state over a moment.
        static void Negotiate(string name, string detail, string remoteHost = "", string remotePort = "")
        {
            Thread.Sleep(250);
            SetState(name, detail, remoteHost, remotePort);
        }

        // time,state,detail,local IP,remote IP,remote port,local address,local port,local IPv6
        static void SetState(string name, string detail, string remoteHost = "", string remotePort = "")
        {
            // The local IP field stays empty even in CONNECTED, where openvpn.exe gives the tunnel
            // address it was assigned.
            state = string.Format("{0},{1},{2},,{3},{4},,,", Now(), name, detail, remoteHost, remotePort);
            Log("MANAGEMENT: >STATE:" + state);
            if (stateOn) Send(">STATE:" + state);
        }

        static void Log(string message)
        {
            lock (log) log.WriteLine(DateTime.Now.ToString("ddd MMM d HH:mm:ss yyyy") + " " + message);
            if (logOn) Send(">LOG:" + Now() + ",," + message);
        }

        static void Send(string line)
        {
            try
            {
                lock (client) client.WriteLine(line);
            }
            catch (IOException)
            {
                Environment.Exit(0);
            }
        }

        static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        // Splits a management command into words; quotes group words and a backslash escapes the next character.
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '\\' && i + 1 < line.Length) { word.Append(line[++i]); any = true; }
                else if (ch == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(ch); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
