/*
 * Runs an external OpenVPN process and controls it over its TCP management interface on the
 * loopback address. The shared instance from GetInstance picks a server and starts the process on
 * a background thread. It then connects to the management port and starts two threads: a reader
 * that turns each incoming line into status events, and a sender that drains a command queue
 * guarded by sendLock. Credentials are sent only when the process asks with a >PASSWORD line.
 * Disconnect sends SIGTERM, stops both threads, closes the socket, cleans routes and kills the
 * process if it is still running. A one-shot timer started by Connect hands control to
 * StatusChecker, which retries a connection still stuck in Connecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using RenmeLin.Models;
using RenmeLin.VPN.Arguments;
using RenmeLin.Common;
using System.Text.RegularExpressions;
using System.Linq;

namespace RenmeLin.VPN
{
    public class OpenVPNManager : IDisposable
    {
        public delegate void VPNStatusChanged(object sender, VPNEventArgs e);
        public event VPNStatusChanged OnVPNStatusChangedEvent;

        public delegate void VPNInternalStatusChanged(object sender, VPNInternalEventArgs e);
        public event VPNInternalStatusChanged OnVPNInternalStatusChangedEvent;

        public delegate void ByteCountReceived(object sender, EventArgs e);
        public event ByteCountReceived OnByteCountReceivedEvent;

        public delegate void DefaultVPNChanged(object sender, VPNServerEventArgs e);
        public event DefaultVPNChanged OnDefaultVPNChanged;

        public delegate void AuthFailure(object sender, EventArgs e);
        public event AuthFailure OnAuthFailure;

        /// <summary>
        /// Created on the first GetInstance call and returned by every later one. The process field
        /// is static too, and commandLineOpen disposes and replaces it on each start.
        /// </summary>
        private static OpenVPNManager singletonInstance = null;
        private static Process openVpnProcess = null;

        string HOST = "127.0.0.1";
        /// <summary>
        /// Incremented in commandLineOpen before each launch, so the first process listens on 5679,
        /// the next on 5680, and so on. connectToManagementInterface reads the value that the
        /// latest launch was given.
        /// </summary>
        int MANAGEMENT_PORT = 5678;
        private TcpClient tcpClient = null;

        private StreamReader reader = null;
        private StreamWriter writer = null;

        private Thread readerThread = null;
        private Thread sendThread = null;

        /// <summary>
        /// Holds the last raw &gt;BYTECOUNT line. Handlers of OnByteCountReceivedEvent read it
        /// through GetBytecountString.
        /// </summary>
        private string bytecountString = "";

        /// <summary>
        /// Guards sendList and is the monitor that AddToSend pulses and GetNextFromSendList waits
        /// on. Because it is static, it is shared across instances.
        /// </summary>
        private static Object sendLock = new Object();

        /// <summary>
        /// Set just before the reader thread starts and cleared when readerLoop ends. While it is
        /// false, Send only logs the command and drops it.
        /// </summary>
        private bool connected = false;

        /// <summary>
        /// Position of SelectedServer in servers. Repeated Connect calls advance it, and [AF_INET]
        /// lines re-sync it.
        /// </summary>
        private int selectedServerIndex;

        private List<VPNServer> servers;

        private List<string> sendList = new List<string>();
        private List<string> receivedList = new List<string>();

        /// <summary>
        /// One-shot timeout created by Connect. It is disposed when Connected is raised and again
        /// in Disconnect.
        /// </summary>
        private Timer timerTimeOut;

        private OpenVPNManager() { }
        private void initialize()
        { }

        /// <summary>
        /// Builds the instance lazily and sets CurrentStatus to None before returning it for the
        /// first time.
        /// </summary>
        public static OpenVPNManager GetInstance()
        {
            if (singletonInstance == null)
            {
                singletonInstance = new OpenVPNManager();
                singletonInstance.initialize();
                singletonInstance.CurrentStatus = VPNStatus.None;
            }
            return singletonInstance;
        }

        /// <summary>
        /// CurrentStatus is updated at once on the calling thread, but handlers run on a
        /// thread-pool task so the reader thread is not blocked by them. The task reads
        /// CurrentStatus when it runs, not e.State, and when that is Connected it disposes the
        /// timeout and raises OnDefaultVPNChanged with SelectedServer.
        /// </summary>
        private void RaiseVPNStatusChanged(VPNEventArgs e)
        {
            CurrentStatus = e.State;
            Task.Factory.StartNew(() =>
            {
                if (OnVPNStatusChangedEvent != null)
                {
                    OnVPNStatusChangedEvent(this, e);
                }
                if (CurrentStatus == VPNStatus.Connected)
                {
                    // In UI test mode Connected is raised before Connect creates the timer.
                    if (timerTimeOut != null)
                        timerTimeOut.Dispose();
                    RaiseDefaultVPNChanged(new VPNServerEventArgs(SelectedServer));
                }
                return;
            });
        }

        /// <summary>
        /// Unlike RaiseVPNStatusChanged, this raiser and the ones below invoke handlers
        /// synchronously on the calling thread, which for management messages is the reader thread.
        /// </summary>
        private void RaiseVPNInternalStatusChanged(VPNInternalEventArgs e)
        {
            if (OnVPNInternalStatusChangedEvent != null)
            {
                OnVPNInternalStatusChangedEvent(this, e);
            }
        }

        private void RaiseByteCountReceivedEvent(EventArgs e)
        {
            if (OnByteCountReceivedEvent != null)
            {
                OnByteCountReceivedEvent(this, e);
            }
        }

        private void RaiseDefaultVPNChanged(VPNServerEventArgs e)
        {
            if (OnDefaultVPNChanged != null)
            {
                OnDefaultVPNChanged(this, e);
            }
        }

        private void RaiseAuthFailure(EventArgs e)
        {
            if (OnAuthFailure != null)
            {
                OnAuthFailure(this, e);
            }
        }

        public bool Intellibear { get; set; }
        public bool ScrambleBear { get; set; }
        public string ObfsproxyKey { get; set; }

        /// <summary>
        /// Kept so that the parameterless Connect and the reply to a &gt;PASSWORD request can reuse
        /// the last credentials given.
        /// </summary>
        string pin { set; get; }
        string password { set; get; }

        public bool IsForceTcp { get; set; }

        public VPNStatus CurrentStatus { get; set; }

        public VPNServer SelectedServer { get; private set; }

        /// <summary>
        /// Reconnects with the stored values. It does nothing until the full overload has set pin,
        /// password and servers at least once. Because the same list instance is passed back, the
        /// full overload moves on to the next server.
        /// </summary>
        public void Connect()
        {
            if (pin != null && password != null && servers != null)
				Connect(servers, pin, password, Intellibear, ScrambleBear, ObfsproxyKey);
        }


        /// <summary>
        /// Stores the credentials and picks a server. Unless UITestMode is set, it starts the
        /// process thread and reports Connecting. It then arms an 80-second timeout. The Connect
        /// call returns before the process or the management connection is up.
        /// </summary>
        public void Connect(List<VPNServer> _servers, string pin, string pass, bool intellibear, bool scramblebear, string obfsproxyKey)
        {
            Logger.Log(string.Format("OpenVPNManager: connect pin: {0} pass: {1} ", pin, "***"), Logger.LogType.Verbose);
            this.pin = pin;
            password = pass;
            this.Intellibear = intellibear;
            this.ScrambleBear = scramblebear;

            bool serversChanged = false;
            // serversChanged ends up true when a different list instance is passed in. That resets
            // selection to the first server. Passing the same instance again advances to the next
            // server instead.
            if (_servers != servers)
            {
                serversChanged = true;
                servers = _servers;
            }

            // Forced TCP always takes the first non-UDP entry and leaves selectedServerIndex
            // unchanged. SelectedServer is null if the list has no TCP server, and Connect then
            // reports Error.
            if (IsForceTcp)
                SelectedServer = servers.FirstOrDefault(e => e.IsUdp == false);
            else if (SelectedServer == null || serversChanged)
            {
                selectedServerIndex = 0;
                SelectedServer = servers.FirstOrDefault();
            }
            else
            {
                // Round robin over the list: with three servers and index 2, (2 + 1) % 3 = 0, so
                // selection wraps back to the first.
                selectedServerIndex = (selectedServerIndex + 1) % servers.Count();
                SelectedServer = servers[selectedServerIndex];
            }

            if (SelectedServer == null)
            {
                Logger.Log("no server to connect to", Logger.LogType.Error);
                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Error));
                return;
            }

            Logger.Log(string.Format("selected server: {0} port: {1} isUdp: {2}", SelectedServer.Host, SelectedServer.Port, SelectedServer.IsUdp), Logger.LogType.Verbose);

            // Outside test mode the real connection runs on a background thread. In test mode
            // Connected is reported at once and no process is started.
            if (Common.Utils.UITestMode == null)
            {
                Thread t = new Thread(startConnection);
                t.Name = "Process Thread";
                t.IsBackground = true;
                t.Start();

                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Connecting));
            }
            else
            {
                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Connected));
            }

            // Due time 80000 ms and period 0 make the timer fire once. The AutoResetEvent is only
            // passed as state for StatusChecker to set; nothing here waits on it.
            var autoEvent = new AutoResetEvent(false);
            var checker = new StatusChecker(this);
            TimerCallback tcb = checker.CheckStatus;
            timerTimeOut = new Timer(tcb, autoEvent, 80000, 0);
        }

        private void startConnection()
        {
            // Kills any process left with the same name before a new one is started.
            Common.Utils.FindAndKillProcess(OpenVPNManager.GetProcessName());

            try
            {
                // Clearing the queue first drops commands left from an earlier session before the
                // new send thread starts.
                sendList.Clear();

                commandLineOpen();

                Logger.Log("now connecting to managment interface");
                connectToManagementInterface();

                sendThread = new Thread(SendLoop);
                sendThread.Name = "sendToManamentInterface Thread";
                sendThread.IsBackground = true;
                sendThread.Start();

                // Queued in order and sent first-in first-out. --management-hold in the arguments
                // keeps the process waiting until "hold release" arrives, and "bytecount 2" asks
                // for a byte count report every two seconds.
                AddToSend("state");
                AddToSend("log on");
                AddToSend("state on");
                AddToSend("hold release");
                AddToSend("bytecount 2");
            }
            catch (Exception e)
            {
                // Any failure while starting, including one rethrown by commandLineOpen, is
                // reported as status None.
                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.None));
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Builds the command line and starts the process. Its first standard output line is read
        /// before returning.
        /// </summary>
        private void commandLineOpen()
        {
            try
            {
                Logger.Log("Starting command line");
                if (openVpnProcess != null)
                    openVpnProcess.Dispose();
                openVpnProcess = new Process();
                openVpnProcess.StartInfo.CreateNoWindow = true;
                openVpnProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                openVpnProcess.EnableRaisingEvents = true;
                MANAGEMENT_PORT++;

                Logger.Log("Management interface port: " + MANAGEMENT_PORT);
                Logger.Log("Connecting to: " + SelectedServer.Host + " port: " + SelectedServer.Port, Logger.LogType.Verbose);

                // The selected server goes first and the rest follow in list order. For example, A
                // with port 1194 over UDP selected and B with port 443 over TCP gives " --remote A
                // 1194 udp --remote B 443 tcp". With ScrambleBear, every entry uses port 3389 and
                // tcp.
                string serversAndPorts = string.Empty;
                serversAndPorts += " --remote " + SelectedServer.Host + " " + (ScrambleBear ? "3389" : SelectedServer.Port) + " "
                                    + (((SelectedServer.IsUdp) && (!ScrambleBear)) ? "udp" : "tcp");

                foreach (VPNServer server in servers)
                {
                    // Reference comparison, so only the selected object itself is skipped; an
                    // equal duplicate entry would still be listed.
                    if (server != SelectedServer)
                        serversAndPorts += " --remote " + server.Host + " " + (ScrambleBear ? "3389" : server.Port) + " "
                                            + (((server.IsUdp) && (!ScrambleBear)) ? "udp" : "tcp");
                }

                Logger.Log("servers and ports arguments: " + serversAndPorts);

                string devNodeName = TapManager.GetNodeName();
                Logger.Log("Dev node: " + devNodeName);
                // The Intellibear variant adds --route-nopull and leaves out --block-outside-dns
                // and --redirect-gateway def1. The rest of the two strings is the same. --dev-node
                // is added only for a non-blank node name, and --win-sys only when
                // NetworkHelper.CanSetIpv6 returns false.
                if (Intellibear)
                {
                    openVpnProcess.StartInfo.Arguments = string.Format("--client --dev tun " + serversAndPorts + " --resolv-retry infinite --nobind --log log.txt " +
                                                                        "--persist-key --persist-tun --ca \"{0}\" --cert \"{1}\" --key \"{2}\" " +
                                                                        "--ns-cert-type server --verb 5 --management 127.0.0.1 " + MANAGEMENT_PORT +
                                                                        " --management-hold --auth-user-pass --management-query-passwords " +
                                                                        "--comp-lzo --hand-window 40 " +
                                                                        "--script-security 3 --cipher AES-256-CBC --auth SHA256 --route-delay 2 --route-method exe --route-nopull --register-dns " +
                                                                        (String.IsNullOrWhiteSpace(devNodeName) ? "" : "--dev-node \"" + devNodeName + "\" ") +
                                                                        (NetworkHelper.CanSetIpv6(devNodeName) ? "" : string.Format("--win-sys \"{0}\" ", GetExePath())) +
                                                                        (ScrambleBear ? "--proto tcp --socks-proxy 127.0.0.1 45578 --socks-proxy-retry " : ""),
                                                                        GetAuthPath() + "ca.crt", GetAuthPath() + "key.crt", GetAuthPath() + "key.key");
                }
                else
                {
                    openVpnProcess.StartInfo.Arguments = string.Format("--client --dev tun " + serversAndPorts + " --resolv-retry infinite --nobind --log log.txt " +
                                                                        "--persist-key --persist-tun --ca \"{0}\" --cert \"{1}\" --key \"{2}\" " +
                                                                        "--ns-cert-type server --verb 5 --management 127.0.0.1 " + MANAGEMENT_PORT +
                                                                        " --management-hold --auth-user-pass --management-query-passwords " +
                                                                        "--comp-lzo --hand-window 40 " +
                                                                        "--script-security 3 --cipher AES-256-CBC --auth SHA256 --block-outside-dns --route-delay 2 --route-method exe --redirect-gateway def1 --register-dns " +
                                                                        (String.IsNullOrWhiteSpace(devNodeName) ? "" : "--dev-node \"" + devNodeName + "\" ") +
                                                                        (NetworkHelper.CanSetIpv6(devNodeName) ? "" : string.Format("--win-sys \"{0}\" ", GetExePath())) +
                                                                        (ScrambleBear ? "--proto tcp --socks-proxy 127.0.0.1 45578 --socks-proxy-retry " : ""),
                                                                        GetAuthPath() + "ca.crt", GetAuthPath() + "key.crt", GetAuthPath() + "key.key");
                }

                Logger.Log("ARGUMENTS: " + openVpnProcess.StartInfo.Arguments);

                openVpnProcess.StartInfo.FileName = GetVPNPath();

                // UseShellExecute must be false for standard output to be redirected.
                openVpnProcess.StartInfo.UseShellExecute = false;
                openVpnProcess.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                openVpnProcess.StartInfo.RedirectStandardOutput = true;
                openVpnProcess.Exited += openVpnProcess_Exited;

                openVpnProcess.OutputDataReceived += OpenVpnProcess_OutputDataReceived;
                openVpnProcess.Start();

                // ReadLine blocks until the process prints a line or closes its output. Because of
                // this, startConnection does not try the management port before then.
                var line = openVpnProcess.StandardOutput.ReadLine();
                Logger.Log("tunnel.exe output: " + line);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // startConnection reports the failure instead of connecting to a port nothing
                // listens on.
                throw;
            }
        }

        private void OpenVpnProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(e.Data))
                Logger.Log(e.Data);
        }

        private static string GetBinPath()
        {
            // Relative folder of the executable: under v3 it is chosen by bitness (64 or 32);
            // otherwise it is the v2 OpenSSL folder.
            return Utils.IsAdapterV3 ? "\\v3\\" + (Utils.Is64bit() ? "64\\" : "32\\") : "\\v2\\OpenSSL\\";
        }

        private static string GetExePath()
        {
            // Absolute folder passed to --win-sys. It is chosen by adapter version and bitness,
            // like GetBinPath, but uses different folder names for v2.
            return Utils.IsAdapterV3 ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\V3\\" + (Utils.Is64bit() ? "64" : "32") : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\V2\\OpenSSL\\" + (Utils.Is64bit() ? "x64" : "x86");
        }

        private static string GetAuthPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Auth\\";
        }

        public static string GetVPNPath()
        {
            // Full path of openvpn.exe or vpn.exe. GetProcessName must give the same name without
            // the extension, so the kill and wait helpers find this process.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + OpenVPNManager.GetBinPath() + (Utils.IsAdapterV3 ? "openvpn.exe" : "vpn.exe");
        }

        private void openVpnProcess_Exited(object sender, EventArgs e)
        {
            Logger.Log("exited process");
        }

        public static String GetProcessName()
        {
            return Utils.IsAdapterV3 ? "openvpn" : "vpn";
        }

        /// <summary>
        /// Reader and writer share one socket stream. connected is set before the reader thread
        /// starts, so replies triggered by the first incoming lines can be written. On failure the
        /// exception is logged and Disconnect runs, after which Send only logs whatever
        /// startConnection queues.
        /// </summary>
        public void connectToManagementInterface()
        {
            Logger.Log("Connecting to management interface");

            tcpClient = new System.Net.Sockets.TcpClient();
            try
            {
                tcpClient.Connect(HOST, MANAGEMENT_PORT);
                reader = new StreamReader(tcpClient.GetStream());
                writer = new StreamWriter(tcpClient.GetStream());

                readerThread = new Thread(readerLoop);
                readerThread.Name = "management interface reader thread";
                readerThread.IsBackground = true;

                connected = true;
                Logger.Log("Connected to management interface");

                readerThread.Start();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                this.Disconnect();
            }
        }

        public string GetBytecountString()
        {
            return this.bytecountString;
        }

        /// <summary>
        /// Runs until the stream ends. A null from ReadLine means the peer closed the connection;
        /// it is turned into an IOException so that this exit logs and falls through to Disconnect.
        /// An abort from Disconnect is rethrown by the runtime after its catch block, so the
        /// closing lines run on the IOException path and not after an abort.
        /// </summary>
        private void readerLoop()
        {
            try
            {
                while (true)
                {
                    if (reader == null)
                    {
                        Logger.Log("reader is null...");
                        return;
                    }

                    string input = reader.ReadLine();

                    if (input == null)
                    {
                        throw new IOException("Got null");
                    }

                    // BYTECOUNT lines, which arrive every two seconds, are kept out of the log.
                    // TLS error lines get the selected server's Display value appended.
                    if (!input.Contains("BYTECOUNT"))
                    {
                        string s = input;
                        if (input.ToLower().Contains("tls error"))
                        {
                            s = s + " - IP: " + SelectedServer.Display;
                        }
                        Logger.Log("Got: \"" + s + "\"", Logger.LogType.Verbose);
                    }
                    processReceivedMessage(input);
                }
            }
            catch (ThreadAbortException e)
            {
                Logger.Log("readerThread died: ThreadAbortException");
                Logger.LogException(e);
            }
            catch (IOException e)
            {
                Logger.Log("readerThread died: IOException: " + e.Message, Logger.LogType.Verbose);
                Logger.LogException(e);
            }
            Logger.Log("Connection closed by server");
            // Cleared before Disconnect so that its SIGTERM is only logged and not written to the
            // closed stream.
            this.connected = false;
            Disconnect();
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for spaces and quotes are not
        /// doubled again. For example, a"b c becomes a\"b\ c. Null is returned unchanged.
        /// </summary>
        private static string EscapeManagementValue(string value)
        {
            if (value == null)
                return value;
            value = value.Replace("\\", "\\\\");
            value = value.Replace(" ", "\\ ");
            value = value.Replace("\"", "\\\"");
            return value;
        }

        /// <summary>
        /// Checks run in a fixed order and most matches return early, so moving a branch changes
        /// which status a line yields. &gt;BYTECOUNT is handled first, and a &gt;PASSWORD request
        /// queues the username and password in that order. Exceptions are logged, so one bad line
        /// does not end the reader thread.
        /// </summary>
        private void processReceivedMessage(string s)
        {
            try
            {
                if (s.StartsWith(">BYTECOUNT"))
                {
                    this.bytecountString = s;
                    RaiseByteCountReceivedEvent(EventArgs.Empty);
                    return;
                }

                if (s.Contains(">CONNECTING"))
                {
                    RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Connecting));
                }
                else if (s.StartsWith(">PASSWORD"))
                {
                    AddToSend("username \"Auth\" \"" + EscapeManagementValue(pin) + "\"");
                    AddToSend("password \"Auth\" \"" + EscapeManagementValue(password) + "\"");
                }
                else
                {
                    // A reset connection is answered with SIGHUP. This check runs before the
                    // >STATE branches, so it applies to any line containing that text.
                    if (s.IndexOf("WSAECONNRESET") != -1)
                    {
                        AddToSend("signal SIGHUP");
                    }

                    if (s.StartsWith(">STATE:"))
                    {
                        // RECONNECTING also contains CONNECTING, so it is excluded here and left
                        // to the branch below.
                        if (s.Contains("CONNECTING") && !s.Contains("RECONNECTING"))
                        {
                            RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Connecting));
                            return;
                        }
                        else if (s.Contains("WAIT"))
                        {
                            RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Configuring));
                            return;
                        }
                        else if (s.Contains("AUTH"))
                        {
                            RaiseVPNInternalStatusChanged(new VPNInternalEventArgs(VPNInternalEventArgs.VPNInternalStatus.AUTH));
                            return;
                        }
                        else if (s.Contains("GET_CONFIG"))
                        {
                            RaiseVPNInternalStatusChanged(new VPNInternalEventArgs(VPNInternalEventArgs.VPNInternalStatus.CONFIG));
                            return;
                        }
                        else if (s.Contains("CONNECTED,ERROR"))
                        {
                            Logger.Log("Detected CONNECTED,ERROR - reconnecting");
							NetworkHelper.ResetNetworkInterface();
                            Disconnect();
                            return;
                        }
                        else if (s.Contains("CONNECTED"))
                        {
                            RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Connected));
                            return;
                        }
                        else if (s.Contains("EXITING"))
                        {
                            // An EXITING state with auth-failure becomes AuthFailure; any other
                            // exit becomes None.
                            if (s.Contains("auth-failure"))
                                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.AuthFailure));

                            else
                                RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.None));

                            return;
                        }
                        else if (s.Contains("RECONNCECTING") || s.Contains("RECONNECTING"))
                        {
                            Logger.Log(s);
                            RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Reconnecting));
                            return;
                        }

                    }

                    // Every >STATE line that contains RECONNECTING returns above, so this hold
                    // release is sent only for other lines containing that word.
                    if (s.Contains("RECONNECTING"))
                    {
                        AddToSend("hold release");
                    }

                    // Finds the remote the process actually used and makes it SelectedServer,
                    // keeping the round-robin index in step. The match runs from the first dotted
                    // quad to the end of the line and must split on ':' into exactly two parts.
                    // For example, text ending in ":443 ..." gives port "443" from its leading
                    // digits, and a line that contains TCP means isUdp is false.
                    if (s.Contains("[AF_INET]"))
                    {
						var ip = Regex.Match(s, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}.*").Value;
						if (!string.IsNullOrWhiteSpace(ip))
						{
							var ipAndPort = ip.Split(':');
							if (ipAndPort.Count() == 2)
							{
								var host = ipAndPort[0];
								var port = Regex.Match(ipAndPort[1], @"^\d*").Value;
								var isUdp = true;
								if (s.Contains("TCP"))
									isUdp = false;

								var server = servers.FirstOrDefault(e => e.Host == host && e.Port == port && e.IsUdp == isUdp);
								if (server != null)
								{
									SelectedServer = server;
									selectedServerIndex = servers.IndexOf(SelectedServer);
								}
							}
						}
					}

                    // When the adapter is busy, it disconnects, resets the interface and
                    // reconnects with the stored values. That reconnect moves on to the next
                    // server in the list.
                    if (s.Contains("FATAL") && s.Contains("TAP-Windows adapters on this system are currently in use"))
                    {
                        Logger.Log("Reset TAP-Windows adapters");
                        Disconnect();
                        NetworkHelper.ResetNetworkInterface();
                        Connect();
                    }
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.ASSERT);
            }
        }

        private static string MaskForLog(string command)
        {
            // Any command that starts with "password " is logged as a fixed masked string; all
            // other commands are logged as they are.
            return command != null && command.StartsWith("password ") ? "password \"Auth\" \"***\"" : command;
        }

        /// <summary>
        /// Appends to the queue and wakes one thread waiting in GetNextFromSendList. It can be
        /// called from any thread.
        /// </summary>
        public void AddToSend(string s)
        {
            lock (sendLock)
            {
                this.sendList.Add(s);
                Logger.Log("Send List Size: " + sendList.Count);
                Monitor.Pulse(sendLock);
            }
        }

        /// <summary>
        /// Runs on the send thread until it is aborted, and it sends commands one at a time with a
        /// 10 ms pause between them. The abort from Disconnect is caught by the general catch and
        /// logged.
        /// </summary>
        public void SendLoop()
        {
            try
            {
                while (true)
                {
                    string s = GetNextFromSendList();
                    Send(s);
                    Logger.Log("Send to Management Interface Processed: " + MaskForLog(s));
                    Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.ASSERT);
            }
        }

        /// <summary>
        /// Blocks while the queue is empty. The count is checked again after each wake-up, and the
        /// oldest command is removed first.
        /// </summary>
        public string GetNextFromSendList()
        {
            lock (sendLock)
            {
                while (this.sendList.Count == 0)
                {
                    Logger.Log("Waiting for Send to Management interface in vector...");
                    Monitor.Wait(sendLock);
                }
                Logger.Log("Waiting ");
                string nextString = this.sendList[0];
                this.sendList.RemoveAt(0);
                return nextString;
            }
        }

        /// <summary>
        /// Locking on the writer keeps a direct Send from Disconnect and one from the send thread
        /// from interleaving on the stream. Write errors are logged, and the command is lost.
        /// </summary>
        public void Send(string s)
        {
            if (this.connected)
            {
                if (writer == null)
                {
                    return;
                }
                lock (writer)
                {
                    try
                    {
                        writer.WriteLine(s);
                        writer.Flush();
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        Logger.Log("Could not send to MI: IOException. Connection closed?");
                    }
                }
            }
            else
            {
                Logger.Log("Trying to send, but disconnected or null: \"" + MaskForLog(s) + "\"");
            }
        }

        private static bool IsSafeCommandArgument(string value)
        {
            // Returns true for null or empty strings, or for strings containing none of the listed
            // shell and line-break characters.
            return string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '!', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Runs scripts\removeVPNRoute.bat with the server host and the adapter name through
        /// ConsoleProcess, then sends exit. If either argument fails the character check, the
        /// script is skipped. Any exception, including one from a null SelectedServer, is
        /// swallowed.
        /// </summary>
        private void CleanRouteTable()
        {
            try
            {
                Logger.Log("clean routing table...");
                ConsoleProcess console = new ConsoleProcess((process, args) =>
                {
                    Logger.Log(args.Data);
                });
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!IsSafeCommandArgument(this.SelectedServer.Host) || !IsSafeCommandArgument(TapManager.TapName))
                {
                    Logger.Log("clean routing table skipped: unsafe characters in arguments");
                    return;
                }
                string cmd = string.Format("\"{0}\\scripts\\removeVPNRoute.bat\" {1} {2}", path, this.SelectedServer.Host, TapManager.TapName);
                console.Run(cmd);
                console.Run("exit");
            }
            catch
            { }

        }

        /// <summary>
        /// The order of steps matters: dispose the timeout, report Disconnecting, send SIGTERM
        /// straight to the socket, stop the threads, close the streams, report None or Error, clean
        /// routes, and finally wait for the process to exit or kill it. It can run on the reader
        /// thread itself, from readerLoop or from a CONNECTED,ERROR state.
        /// </summary>
        public void Disconnect(bool withError = false)
        {
            if (timerTimeOut != null)
            {
                timerTimeOut.Dispose();
            }

            Logger.Log("Closing openVPN instance with SIGTERM");
            RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Disconnecting));

            try
            {
                // Sent at once: the send thread is aborted below, before it could take it from the
                // queue.
                Send("signal SIGTERM");

                Logger.Log("Disconnecting from management interface");

                // A thread that is not skipped here would abort itself and stop Disconnect partway
                // through.
                if ((readerThread != null) && !Thread.CurrentThread.Equals(readerThread))
                {
                    readerThread.Abort();
                }

                if ((sendThread != null) && !Thread.CurrentThread.Equals(sendThread))
                {
                    sendThread.Abort();
                }

                if (reader != null) reader.Close();
                reader = null;

                if (writer != null) writer.Close();
                writer = null;

                if (tcpClient != null)
                {
                    tcpClient.Close();
                    // A later connect creates its own client.
                    tcpClient = null;
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
            finally
            {
                // The final status is raised even if closing threw. withError chooses Error
                // instead of None.
                if (!withError)
                    RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.None));
                else
                    RaiseVPNStatusChanged(new VPNEventArgs(VPNStatus.Error));
            }

            CleanRouteTable();
            WaitAndKillOpenVpn(500);
        }

        /// <summary>
        /// Polls every 100 ms for a process with the managed name until none is left or the delay
        /// has passed. With 500 ms that allows about five checks. task.Result blocks the caller
        /// until then. If the process is still running, it is killed by name.
        /// </summary>
        private void WaitAndKillOpenVpn(int millisecondsDelay)
        {
            try
            {
                using (var cts = new CancellationTokenSource(millisecondsDelay))
                {
                    var token = cts.Token;

                    var task = Task.Run(async () =>
                    {
                        var pName = GetProcessName();
                        while (Process.GetProcessesByName(pName).Count() > 0)
                        {
                            if (token.IsCancellationRequested)
                                return false;

                            Logger.Log(String.Format("waiting {0}...", pName), Logger.LogType.Verbose);
                            await Task.Delay(100);
                        }
                        Logger.Log(String.Format("no process {0}", pName), Logger.LogType.Verbose);
                        return true;
                    }, token);

                    if (!task.Result)
                    {
                        Logger.Log("killing openvpn...", Logger.LogType.Verbose);
                        Utils.FindAndKillProcess(GetProcessName());
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.ASSERT);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Timer callback target for the timeout that Connect arms. It retries a connection that is
    /// still in Connecting and gives up after the fourth timeout in a row.
    /// </summary>
    public class StatusChecker
    {
        private OpenVPNManager manager;
        /// <summary>
        /// Static, so the count carries over between the new checker that each Connect call
        /// creates.
        /// </summary>
        private static int nbAttempts;

        public StatusChecker(OpenVPNManager _manager)
        {
            manager = _manager;
        }

        // This method is called by the timer delegate.
        public void CheckStatus(Object stateInfo)
        {
            // Only the Connecting status is acted on. The first three timeouts disconnect and call
            // Connect again, raising the count to 1, 2 and 3, and each call arms a new timer for
            // the next server. The fourth timeout disconnects, resets the count to 0 and stops
            // retrying.
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            Logger.Log("Checking status VPN");
            if (manager.CurrentStatus == VPNStatus.Connecting)
            {
                if (nbAttempts < 3)
                {
                    nbAttempts++;
                    manager.Disconnect();
                    manager.Connect();
                    autoEvent.Set();
                }
                else
                {
                    nbAttempts = 0;
                    manager.Disconnect();
                    autoEvent.Set();
                }
            }
        }
    }
}
