using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Api
{
    /// <summary>
    /// Instances hold only the three events and raise them; the routing state, the device id and
    /// the config task are static, so every instance, including the throwaway ones LoadConfig
    /// creates, sees and changes the same values.
    /// </summary>
    public class RenmeLinClient
    {
        /// <summary>
        /// Address of the JSON document that GetApiConfig deserializes into ApiConfig; its IPs list
        /// is what fills API_BASE_BACKUPS.
        /// </summary>
        private static readonly string AWS_CONFIG = Setting("ConfigUrl", "https://s3.amazonaws.com/evdalix/bluebear/config2.json");

        /// <summary>
        /// The primary API root ends in "/core/", and the relative endpoint names below are
        /// appended to it directly, so an appSettings override must keep the trailing slash or the
        /// joined URL runs the two parts together.
        /// </summary>
        private static readonly string API_BASE = Setting("ApiBase", "https://evdalix.example/core/");

        private static readonly string API_BASE_STAGING = Setting("ApiBaseStaging", "https://staging.evdalix.example/core/");

        private static readonly string API_BASE_STREAMING_BASE = Setting("StreamingBase", "https://stream.evdalix.example/");

        /// <summary>
        /// Query templates filled by string.Format; the streaming base is prepended before
        /// formatting, and callers escape user and password with Uri.EscapeDataString before they
        /// fill the slots, while the on flag is always the literal "true" or "false".
        /// </summary>
        private const string API_STREAMING_BLOCKS = "dashboard/blocks?user={0}&password={1}";

        private const string API_SET_FILTER = "dashboard/setFilter?on={0}&user={1}&password={2}";

        private const string API_SET_SINGLE_FILTER = "dashboard/setFilter?on={0}&filter={1}&user={2}&password={3}";

        private const string API_GET_FILTER = "dashboard/getFilter?user={0}&password={1}";

        private const string API_GET_APPMESSAGE = "dashboard/getInAppMessage?username={0}&password={1}";

        /// <summary>
        /// Endpoint names without slots; each is appended to GetApiBase() at request time, so they
        /// follow the primary address or whichever backup is current.
        /// </summary>
        private const string API_POST_REG = "register";

        private const string API_POST_CREATE_ACCOUNT = "createAccount";

        private const string API_POST_UPDATE_TWITTER = "twitter/updateId";

        private const string API_GET_TOKEN = "getLoginToken";

        private const string API_SEND_VERIFICATION_EMAIL = "resendConfirmationEmail";

        private const string API_UPLOAD_LOGS = "uploadLogs";

        private const string API_STATUS = "status";

        private const string API_IS_VPN_CONNECTED = "isVPNConnected";

        /// <summary>
        /// Website root used by GetDomainBase; unlike the API roots it carries no "/core/" segment.
        /// </summary>
        private static readonly string DOMAIN_BASE = Setting("DomainBase", "https://evdalix.example/");

        private static readonly string DOMAIN_BASE_STAGING = Setting("DomainBaseStaging", "https://staging.evdalix.example/");

        /// <summary>
        /// The program's appSettings may point an address elsewhere; the constant is the default.
        /// </summary>
        private static string Setting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// Set by GetStream when it starts and checked before each line it reads; clearing it from
        /// elsewhere stops the read loop after the current blocking read returns.
        /// </summary>
        public static bool IsStreamEnabled { get; set; }

        /// <summary>
        /// True only while LoadConfig's VerifyAllowedIps pass is walking the backups; CanCallApi
        /// returns false for that whole time.
        /// </summary>
        public static bool IsCheckingForIps = false;

        /// <summary>
        /// Set when LoadConfig starts a config fetch and cleared on each path where the chain ends,
        /// whether by failure, by a null probe result or after the probe continuation runs.
        /// </summary>
        public static bool IsDownloadingConfig = false;

        public static List<string> API_BASE_BACKUPS = new List<string>();

        /// <summary>
        /// Fallback streaming roots read by GetApiStreamingBase at index 0; only consulted while
        /// IsDomainBlocked is true.
        /// </summary>
        public static List<string> API_BASE_STREAMING_BACKUPS = new List<string>();

        /// <summary>
        /// When true, the base getters switch from the configured roots to the first backup entry;
        /// LoadConfig is the only place that sets or clears it.
        /// </summary>
        public static bool IsDomainBlocked = false;

        /// <summary>
        /// Time of the last LoadConfig start; it starts at DateTime.MinValue, so the first
        /// LoadConfig call always passes the two-minute throttle.
        /// </summary>
        public static DateTime LoadingConfigUpdated;

        /// <summary>
        /// Computed once by the first constructor and then shared; the empty string marks "not yet
        /// computed".
        /// </summary>
        private static string deviceId = string.Empty;

        /// <summary>
        /// The task LoadConfig returns; because the continuations inside it block on the nested
        /// probe tasks, it completes only after the whole fetch, probe and backup walk has
        /// finished. It is null until LoadConfig first runs.
        /// </summary>
        private static Task configTask;

        /// <summary>
        /// Outside production the staging root is always used; in production the primary root is
        /// used unless IsDomainBlocked is set, in which case the first backup wins.
        /// </summary>
        public static string GetApiBase()
        {
            string result;
            if (!Utils.IsProd)
            {
                result = RenmeLinClient.API_BASE_STAGING;
            }
            else if (!RenmeLinClient.IsDomainBlocked)
            {
                result = RenmeLinClient.API_BASE;
            }
            else if (RenmeLinClient.API_BASE_BACKUPS != null && RenmeLinClient.API_BASE_BACKUPS.Count != 0)
            {
                // Index 0 is whichever backup VerifyAllowedIps last left at the front, so this
                // follows the outcome of the most recent probe pass.
                result = RenmeLinClient.API_BASE_BACKUPS[0];
            }
            else
            {
                // Blocked with no backups left, as after VerifyAllowedIps has removed every entry,
                // still falls back to the primary root rather than returning nothing.
                result = RenmeLinClient.API_BASE;
            }
            return result;
        }

        /// <summary>
        /// Same choice as GetApiBase but for website-relative paths such as the in-app message
        /// endpoint; a backup entry is turned into a site root by stripping its "/core" segment.
        /// </summary>
        public static string GetDomainBase()
        {
            string result;
            if (!Utils.IsProd)
            {
                result = RenmeLinClient.DOMAIN_BASE_STAGING;
            }
            else if (!RenmeLinClient.IsDomainBlocked)
            {
                result = RenmeLinClient.DOMAIN_BASE;
            }
            else if (RenmeLinClient.API_BASE_BACKUPS != null && RenmeLinClient.API_BASE_BACKUPS.Count != 0)
            {
                result = RenmeLinClient.API_BASE_BACKUPS[0].Replace("/core", "");
            }
            else
            {
                result = RenmeLinClient.DOMAIN_BASE;
            }
            return result;
        }

        /// <summary>
        /// Unlike the other two getters this never checks Utils.IsProd, so staging builds still
        /// reach the production streaming root unless an appSettings override points it elsewhere.
        /// </summary>
        private static string GetApiStreamingBase()
        {
            string result;
            if (!RenmeLinClient.IsDomainBlocked)
            {
                result = RenmeLinClient.API_BASE_STREAMING_BASE;
            }
            else if (RenmeLinClient.API_BASE_STREAMING_BACKUPS != null && RenmeLinClient.API_BASE_STREAMING_BACKUPS.Count != 0)
            {
                result = RenmeLinClient.API_BASE_STREAMING_BACKUPS[0];
            }
            else
            {
                result = RenmeLinClient.API_BASE_STREAMING_BASE;
            }
            return result;
        }

        /// <summary>
        /// Declared for registration results; the methods here do not raise it, although
        /// RaiseRegisterComplete is available for that.
        /// </summary>
        public event RegisterComplete OnRegisterComplete;

        private void RaiseRegisterComplete(object sender, TBHttpResult<Registration> e)
        {
            if (this.OnRegisterComplete != null)
            {
                this.OnRegisterComplete(sender, e);
            }
        }

        /// <summary>
        /// Raised from GetStream once per record with a non-null Category, on the thread that
        /// called GetStream.
        /// </summary>
        public event StreamTracked OnStreamTracked;

        private void RaiseOnStreamTracked(object sender, TBHttpResult<StreamData> e)
        {
            if (this.OnStreamTracked != null)
            {
                this.OnStreamTracked(sender, e);
            }
        }

        /// <summary>
        /// Raised once when GetStream's read fails, after IsStreamEnabled has been cleared,
        /// carrying the exception.
        /// </summary>
        public event StreamFailed OnStreamFailed;

        private void RaiseOnStreamFailed(object sender, Exception e)
        {
            if (this.OnStreamFailed != null)
            {
                this.OnStreamFailed(sender, e);
            }
        }

        /// <summary>
        /// Every construction checks the shared deviceId, so only the first instance pays for
        /// FingerPrint.Value().
        /// </summary>
        public RenmeLinClient()
        {
            if (RenmeLinClient.deviceId == string.Empty)
            {
                RenmeLinClient.deviceId = FingerPrint.Value();
            }
        }

        public static void Init()
        {
            // The callback goes on ServicePointManager, so it applies to the HTTPS requests made
            // through the process's ServicePoint-based handlers, and it is installed before
            // LoadConfig so the config fetch already uses it.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RenmeLinClient.ValidateCertificate);
            RenmeLinClient.LoadConfig();
        }

        /// <summary>
        /// Starts at most one fetch-and-probe chain per two minutes; a call inside that window logs
        /// and returns the earlier configTask, which may already be complete.
        /// </summary>
        public static Task LoadConfig()
        {
            // Throttle check: a call one minute after the last start gets the previous task back,
            // while a call three minutes after it starts a new chain and replaces configTask.
            if (RenmeLinClient.LoadingConfigUpdated.AddMinutes(2.0) < DateTime.Now)
            {
                Logger.Log("LoadConfig...", Logger.LogType.Network);
                // Raised before the task starts so CanCallApi turns false immediately, not only
                // once the fetch is in flight.
                RenmeLinClient.IsDownloadingConfig = true;
                RenmeLinClient.LoadingConfigUpdated = DateTime.Now;
                // The continuation runs whether GetApiConfig succeeds or faults; GetApiConfig
                // itself catches its exceptions and returns a result with Error set and Result
                // null, which the check below treats as failure.
                RenmeLinClient.configTask = new RenmeLinClient().GetApiConfig().ContinueWith(delegate (Task<TBHttpResult<RenmeLin.Models.ApiConfig>> task)
                {
                    // Requires a non-faulted task, a wrapper and a deserialized config; an empty
                    // or non-JSON body leaves Result null and takes the else branch.
                    if (task.Status != TaskStatus.Faulted && task.Result != null && task.Result.Result != null)
                    {
                        // Guards against the list having been set to null from outside, since it
                        // is a public field.
                        if (RenmeLinClient.API_BASE_BACKUPS == null)
                        {
                            RenmeLinClient.API_BASE_BACKUPS = new List<string>();
                        }
                        foreach (string ip in task.Result.Result.IPs ?? new List<string>())
                        {
                            // A later run of LoadConfig adds only the addresses not listed yet.
                            if (!RenmeLinClient.API_BASE_BACKUPS.Contains("https://" + ip + "/core/"))
                                RenmeLinClient.API_BASE_BACKUPS.Add("https://" + ip + "/core/");
                        }
                        // The probe runs against GetApiBase() as it stands now, so with
                        // IsDomainBlocked already true it tests the current first backup rather
                        // than the primary root.
                        new RenmeLinClient().DownloadEvdaLix().ContinueWith(delegate (Task<TBHttpResult<bool>> task2)
                          {
                              // Cleared before the probe result is examined, so CanCallApi is
                              // gated only by IsCheckingForIps during the backup walk below.
                              RenmeLinClient.IsDownloadingConfig = false;
                              if (task2.Result != null)
                              {
                                  if (task2.Result.Result)
                                  {
                                      // A successful probe clears the blocked flag only if the
                                      // address just tested is the primary root; if a backup
                                      // answered, IsDomainBlocked stays true and routing keeps
                                      // using that backup.
                                      if (RenmeLinClient.GetApiBase().Contains(RenmeLinClient.API_BASE))
                                      {
                                          Logger.Log("IsDomainBlocked: false", Logger.LogType.Network);
                                          RenmeLinClient.IsDomainBlocked = false;
                                      }
                                  }
                                  else
                                  {
                                      // A failed probe marks the domain blocked before the walk
                                      // starts, so the walk's probes go to API_BASE_BACKUPS[0]
                                      // instead of the primary root.
                                      Logger.Log("IsDomainBlocked: true", Logger.LogType.Network);
                                      RenmeLinClient.IsDomainBlocked = true;
                                      RenmeLinClient.IsCheckingForIps = true;
                                      Logger.Log("VerifyAllowedIps...", Logger.LogType.Network);
                                      // Wait makes this continuation, and so configTask, finish
                                      // only after the walk, which is what lets Signup and
                                      // Register await LoadConfig and then call a verified
                                      // address.
                                      new RenmeLinClient().VerifyAllowedIps().ContinueWith(delegate (Task<TBHttpResult<bool>> task3)
                                      {
                                          RenmeLinClient.IsCheckingForIps = false;
                                          Logger.Log("verified allowed IPS", Logger.LogType.Network);
                                          if (RenmeLinClient.API_BASE_BACKUPS != null && RenmeLinClient.API_BASE_BACKUPS.Count != 0)
                                          {
                                              Logger.Log("IP available " + RenmeLinClient.API_BASE_BACKUPS[0], Logger.LogType.Network);
                                          }
                                          else
                                          {
                                              Logger.Log("ALL IPS blocked", Logger.LogType.Network);
                                          }
                                      }).Wait();
                                  }
                              }
                              else
                              {
                                  Logger.Log("DownloadEvdaLix result null", Logger.LogType.Network);
                              }
                          }).Wait();
                    }
                    else
                    {
                        // Failure path of the config fetch: the backups list and IsDomainBlocked
                        // are left as they were and no probe runs.
                        Logger.Log("AWS: Couldn't get config", Logger.LogType.Warning);
                        if (task.Exception != null)
                        {
                            IEnumerator<Exception> enumerator = task.Exception.InnerExceptions.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                Exception current = enumerator.Current;
                                Logger.LogException(current, Logger.LogType.Error);
                            }
                        }
                        // Cleared here too so a failed fetch does not leave CanCallApi stuck at
                        // false.
                        RenmeLinClient.IsDownloadingConfig = false;
                    }
                });
            }
            else
            {
                // The time logged is when the earlier chain started, not when it finished.
                Logger.Log(string.Format("TB config already updated at {0}", RenmeLinClient.LoadingConfigUpdated), Logger.LogType.Network);
            }
            return RenmeLinClient.configTask;
        }

        /// <summary>
        /// Accepts any certificate the platform already trusts; otherwise accepts only a server
        /// chain that ends at the CA certificate bundled under Assets in the app directory.
        /// </summary>
        private static bool ValidateCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            bool result;
            // A chain that validates normally is accepted without reading the bundled file.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                result = true;
            }
            else
            {
                // Loaded on every failing handshake; a missing or unreadable file makes the
                // X509Certificate2 constructor throw inside the callback.
                X509Certificate2 x509Certificate = new X509Certificate2(Utils.GetAppDirectory() + "Assets\\CA");
                X509Chain x509Chain = new X509Chain();
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                // AllowUnknownCertificateAuthority lets Build succeed for a root that is not in
                // the machine store; the thumbprint comparison below is what limits acceptance to
                // the bundled root.
                x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                x509Chain.ChainPolicy.VerificationTime = DateTime.Now;
                // A zero timeout stops Build from fetching intermediate or issuer certificates
                // over the network, so the chain is built from the server certificate, the extra
                // store and local stores only.
                x509Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
                x509Chain.ChainPolicy.ExtraStore.Add(x509Certificate);
                // The last chain element is the root; acceptance requires both a successful Build
                // and that root's thumbprint matching the bundled certificate exactly.
                if (x509Chain.Build(new X509Certificate2(cert)) && x509Chain.ChainElements[x509Chain.ChainElements.Count - 1].Certificate.Thumbprint == x509Certificate.Thumbprint)
                {
                    result = true;
                }
                else
                {
                    Logger.Log("Untrusted certificate", Logger.LogType.Network);
                    Logger.Log(string.Format("Subject: {0}", cert.Subject), Logger.LogType.Network);
                    Logger.Log(string.Format("Issuer: {0}", cert.Issuer), Logger.LogType.Network);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// False while either the config download or the backup walk is in progress, so callers can
        /// hold back API calls until routing has settled.
        /// </summary>
        public static bool CanCallApi()
        {
            bool result;
            if (!RenmeLinClient.IsCheckingForIps && !RenmeLinClient.IsDownloadingConfig)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Walks the backups from the front while IsDomainBlocked is set: probes
        /// API_BASE_BACKUPS[0] and drops it on failure until one answers "ok" or the list is empty.
        /// Result is true in both cases, so callers read the list, not the result, to see what
        /// survived.
        /// </summary>
        public async Task<TBHttpResult<bool>> VerifyAllowedIps()
        {
            // Loop ends with an empty list when every backup fails; GetApiBase then falls back to
            // the primary root.
            while (RenmeLinClient.API_BASE_BACKUPS.Count != 0)
            {
                // DownloadEvdaLix builds its URL from GetApiBase(), which, with the blocked flag
                // set, returns the current index 0, so each pass tests a different backup.
                TBHttpResult<bool> downloadTBB = await new RenmeLinClient().DownloadEvdaLix();
                if (downloadTBB.Result)
                {
                    break;
                }
                // Removing only after a failed probe keeps the first working backup at index 0 for
                // all later calls.
                RenmeLinClient.API_BASE_BACKUPS.RemoveAt(0);
            }
            // Returned regardless of outcome; LoadConfig's continuation logs whether an IP is left
            // by checking the list.
            return new TBHttpResult<bool>
            {
                Result = true
            };
        }

        /// <summary>
        /// Reachability probe of the current API root's status endpoint: true only when the body is
        /// exactly "ok", false for any other body, status code or exception.
        /// </summary>
        public async Task<TBHttpResult<bool>> DownloadEvdaLix()
        {
            Logger.Log("Download EvdaLix", Logger.LogType.API);
            WebRequestHandler handler = new WebRequestHandler();
            // No-cache policy makes each probe go to the server, so an earlier response cannot
            // mark a blocked address as reachable.
            handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpClient httpClient = new HttpClient(handler);
            // CultureInfo.DefaultThreadCurrentUICulture is null unless the application has set it,
            // so this line needs it set before any request is made.
            httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
            try
            {
                // The root is read at call time, so the same method probes the primary, staging or
                // a backup root depending on IsProd, IsDomainBlocked and the list.
                HttpResponseMessage response = await httpClient.GetAsync(RenmeLinClient.GetApiBase() + API_STATUS);
                Logger.Log("Download EvdaLix StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                string responseBody = await response.Content.ReadAsStringAsync();
                // The status code is logged but not checked; an error page whose body is "ok"
                // would still count as success, and any other body counts as failure.
                if (response != null && responseBody != string.Empty && responseBody == "ok")
                {
                    return new TBHttpResult<bool>
                    {
                        Result = true
                    };
                }
                return new TBHttpResult<bool>
                {
                    Result = false
                };
            }
            catch (Exception e)
            {
                Logger.Log("Ip check failed for " + RenmeLinClient.GetApiBase(), Logger.LogType.Error);
                Logger.LogException(e, Logger.LogType.Error);
                return new TBHttpResult<bool>
                {
                    Result = false
                };
            }
        }

        /// <summary>
        /// Three outcomes: true or false from the "connected" field of the JSON body, or null when
        /// the body is blank, the field is missing, or the request, parse or conversion throws.
        /// </summary>
        public async Task<TBHttpResult<bool?>> IsVPNConnected()
        {
            Logger.Log("IsVPNConnected", Logger.LogType.API);
            WebRequestHandler handler = new WebRequestHandler();
            handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpClient httpClient = new HttpClient(handler);
            httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(RenmeLinClient.GetApiBase() + API_IS_VPN_CONNECTED);
                Logger.Log("IsVPNConnected StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                string responseBody = await response.Content.ReadAsStringAsync();
                // A blank body skips parsing and yields null rather than letting JObject.Parse
                // throw.
                if (response != null && !string.IsNullOrWhiteSpace(responseBody))
                {
                    JObject json = JObject.Parse(responseBody);
                    // Value<bool>() throws for a value that cannot convert to bool, which lands in
                    // the catch and yields null.
                    if (json["connected"] != null)
                    {
                        return new TBHttpResult<bool?>
                        {
                            Result = json["connected"].Value<bool>()
                        };
                    }
                }
                return new TBHttpResult<bool?>
                {
                    Result = null
                };
            }
            catch (Exception e)
            {
                Logger.Log("Ip check failed for " + RenmeLinClient.GetApiBase(), Logger.LogType.Error);
                Logger.LogException(e, Logger.LogType.Error);
                return new TBHttpResult<bool?>
                {
                    Result = null
                };
            }
        }

        /// <summary>
        /// Fetches and deserializes the remote config; the status code is only logged, so an error
        /// body that is not valid JSON throws and is returned in Error, while an empty body
        /// deserializes to null.
        /// </summary>
        public async Task<TBHttpResult<RenmeLin.Models.ApiConfig>> GetApiConfig()
        {
            try
            {
                Logger.Log("GetApiConfig", Logger.LogType.API);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                // This URL is fixed and never goes through GetApiBase, so the config is still
                // reachable when the API roots are blocked.
                HttpResponseMessage response = await httpClient.GetAsync(AWS_CONFIG);
                Logger.Log("GetApiConfig StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                string responseBody = await response.Content.ReadAsStringAsync();
                // JsonConvert returns null for an empty body, and LoadConfig treats a null Result
                // as a failed fetch.
                RenmeLin.Models.ApiConfig config = JsonConvert.DeserializeObject<RenmeLin.Models.ApiConfig>(responseBody);
                return new TBHttpResult<RenmeLin.Models.ApiConfig>
                {
                    Result = config
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<RenmeLin.Models.ApiConfig>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Reads the current filter state from the streaming root and times the round trip;
        /// failures, including a body that is not valid FilterSwitch JSON, come back in Error.
        /// </summary>
        public async Task<TBHttpResult<FilterSwitch>> GetFilter(string user, string password)
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                // The Host header is fixed to the streaming host name, so a request sent to a
                // backup IP still names that host.
                httpClient.DefaultRequestHeaders.Host = "stream.evdalix.example";
                Logger.Log("[GetFilter]: GetAsync...", Logger.LogType.Verbose);
                // The streaming base is concatenated with the template before formatting, so the
                // base itself must contain no braces.
                HttpResponseMessage response = await httpClient.GetAsync(string.Format(RenmeLinClient.GetApiStreamingBase() + API_GET_FILTER, Uri.EscapeDataString(user), Uri.EscapeDataString(password)));
                Logger.Log("GetAsync StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                Logger.Log("[GetFilter]: ReadAsStringAsync...", Logger.LogType.Verbose);
                string responseBody = await response.Content.ReadAsStringAsync();
                Logger.Log("[GetFilter]: Deserialize...", Logger.LogType.Verbose);
                FilterSwitch filters = JsonConvert.DeserializeObject<FilterSwitch>(responseBody);
                sw.Stop();
                Logger.Log("filter call took: " + sw.ElapsedMilliseconds, Logger.LogType.API);
                return new TBHttpResult<FilterSwitch>
                {
                    Result = filters
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<FilterSwitch>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Fetches the in-app message from the site root; a non-200 status gives Result null
        /// without Error, and only exceptions set Error.
        /// </summary>
        public async Task<TBHttpResult<AppMessage>> GetAppMessage(string user, string password)
        {
            try
            {
                AppMessage appMsg = null;
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.DefaultRequestHeaders.Add("Version", "p" + Assembly.GetEntryAssembly().GetName().Version.ToString() + " / " + Utils.GetOSFriendlyName());
                // Passing the root through Uri keeps a trailing slash, so the relative template
                // joins as "<root>dashboard/getInAppMessage?...".
                Uri baseUri = new Uri(RenmeLinClient.GetDomainBase());
                Logger.Log("[GetAppMessage]: GetAsync...", Logger.LogType.Verbose);
                HttpResponseMessage response = await httpClient.GetAsync(string.Format(baseUri.ToString() + API_GET_APPMESSAGE, Uri.EscapeDataString(user), Uri.EscapeDataString(password)));
                Logger.Log("GetAsync StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                // Only an exact 200 is parsed; other 2xx codes are treated like failures and
                // return a null message.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Logger.Log("[GetAppMessage]: ReadAsStringAsync...", Logger.LogType.Verbose);
                    string responseBody = await response.Content.ReadAsStringAsync();
                    Logger.Log("[GetAppMessage]: Deserialize...", Logger.LogType.Verbose);
                    appMsg = JsonConvert.DeserializeObject<AppMessage>(responseBody);
                }
                return new TBHttpResult<AppMessage>
                {
                    Result = appMsg
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<AppMessage>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Blocks the calling thread for the life of the stream: it opens a GET with no timeout,
        /// reads line by line and raises OnStreamTracked for each record, and returns when the
        /// server ends the stream, IsStreamEnabled is cleared, or an error occurs.
        /// </summary>
        public void GetStream(string user, string password)
        {
            // Set before connecting so another thread can cancel by clearing it; it is checked
            // only between lines, after EndOfStream has returned.
            RenmeLinClient.IsStreamEnabled = true;
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.DefaultRequestHeaders.Host = "stream.evdalix.example";
                // Minus one millisecond is HttpClient's infinite timeout, so a long-lived stream
                // is not cut off after the default timeout.
                httpClient.Timeout = TimeSpan.FromMilliseconds(-1.0);
                Logger.Log("GetStream", Logger.LogType.Verbose);
                try
                {
                    // .Result blocks until the response headers arrive; an HTTP failure is wrapped
                    // in an AggregateException, which the catch below reports like any other
                    // error.
                    using (StreamReader streamReader = new StreamReader(httpClient.GetStreamAsync(RenmeLinClient.GetApiStreamingBase() + string.Format(API_STREAMING_BLOCKS, Uri.EscapeDataString(user), Uri.EscapeDataString(password))).Result))
                    {
                        while (!streamReader.EndOfStream)
                        {
                            // Checked after EndOfStream, which itself blocks until data arrives,
                            // so a cancel takes effect only once the next line or the end of the
                            // stream shows up.
                            if (!RenmeLinClient.IsStreamEnabled)
                            {
                                break;
                            }
                            string text = streamReader.ReadLine();
                            if (!string.IsNullOrEmpty(text))
                            {
                                // Drops any prefix before the first brace, so "data: {...}"
                                // becomes "{...}"; a non-empty line with no brace makes IndexOf
                                // return -1, Substring throw, and the stream end through the
                                // catch.
                                text = text.Substring(text.IndexOf("{"));
                                StreamData streamData = JsonConvert.DeserializeObject<StreamData>(text);
                                // Records that deserialize without a Category are skipped
                                // silently, as is a line that deserializes to null.
                                if (streamData != null && streamData.Category != null)
                                {
                                    this.RaiseOnStreamTracked(this, new TBHttpResult<StreamData>
                                    {
                                        Result = streamData
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Cleared before raising OnStreamFailed, so a handler that checks
                    // IsStreamEnabled sees the stream as stopped.
                    RenmeLinClient.IsStreamEnabled = false;
                    Logger.LogException(e, Logger.LogType.Error);
                    this.RaiseOnStreamFailed(this, e);
                }
            }
        }

        /// <summary>
        /// Uploads a feedback text plus one attached file as multipart form data; Result is true
        /// whenever the POST completes, whatever the status code, and false on any exception,
        /// including a missing attachment.
        /// </summary>
        public async Task<TBHttpResult<bool>> SendLog(string user, string text, FileInfo attachment)
        {
            try
            {
                Logger.Log("SendLog", Logger.LogType.API);
                // Same version string format as the Version header in GetAppMessage.
                string v = "p" + Assembly.GetEntryAssembly().GetName().Version.ToString() + " / " + Utils.GetOSFriendlyName();
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                using (HttpClient httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                    httpClient.DefaultRequestHeaders.Host = "evdalix.example";
                    // The boundary is fixed; a body part containing that exact text would break
                    // the multipart framing.
                    using (MultipartFormDataContent content = new MultipartFormDataContent("SVHTTPRequestBoundary"))
                    {
                        content.Add(new StringContent(user), "username");
                        content.Add(new StringContent(v), "v");
                        content.Add(new StringContent(text), "feedback");
                        // The whole file is copied into memory, and then into a second array,
                        // before sending, so memory use grows with the attachment size.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (Stream fs = attachment.OpenRead())
                            {
                                fs.CopyTo(ms);
                                byte[] streamBytes = ms.ToArray();
                                content.Add(new StreamContent(new MemoryStream(streamBytes, 0, streamBytes.Length)), "data", attachment.Name);
                                // The upload goes to the current API root, so it follows a backup
                                // address while the domain is blocked.
                                using (HttpResponseMessage response = await httpClient.PostAsync(RenmeLinClient.GetApiBase() + API_UPLOAD_LOGS, content))
                                {
                                    Logger.Log("SendLog StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                                    await response.Content.ReadAsStringAsync();
                                }
                            }
                        }
                    }
                }
                // Reached after any completed response, so a 4xx or 5xx upload still reports true;
                // only the log line shows the status.
                return new TBHttpResult<bool>
                {
                    Result = true
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<bool>
                {
                    Result = false
                };
            }
        }

        /// <summary>
        /// Turns filtering on or off for the account on the streaming root and returns the server's
        /// resulting FilterSwitch; a body that is not valid JSON comes back in Error.
        /// </summary>
        public async Task<TBHttpResult<FilterSwitch>> SetFilter(bool isEnabled, string user, string password)
        {
            try
            {
                Logger.Log("SetFilter", Logger.LogType.API);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.DefaultRequestHeaders.Host = "stream.evdalix.example";
                // The bool is written as the literal "true" or "false" into the on slot, and the
                // credentials are escaped before insertion.
                HttpResponseMessage response = await httpClient.GetAsync(string.Format(RenmeLinClient.GetApiStreamingBase() + API_SET_FILTER, isEnabled ? "true" : "false", Uri.EscapeDataString(user), Uri.EscapeDataString(password)));
                Logger.Log("SetFilter StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                string responseBody = await response.Content.ReadAsStringAsync();
                FilterSwitch f = JsonConvert.DeserializeObject<FilterSwitch>(responseBody);
                return new TBHttpResult<FilterSwitch>
                {
                    Result = f
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<FilterSwitch>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Same as SetFilter but for one named filter; filter fills the second slot as given,
        /// without escaping, so the caller supplies a query-safe value.
        /// </summary>
        public async Task<TBHttpResult<FilterSwitch>> SetSingleFilter(bool isEnabled, string filter, string user, string password)
        {
            try
            {
                Logger.Log("SetSingleFilter", Logger.LogType.API);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.DefaultRequestHeaders.Host = "stream.evdalix.example";
                // Slots in template order: on flag, filter name, user, password.
                HttpResponseMessage response = await httpClient.GetAsync(string.Format(RenmeLinClient.GetApiStreamingBase() + API_SET_SINGLE_FILTER, isEnabled ? "true" : "false", filter, Uri.EscapeDataString(user), Uri.EscapeDataString(password)));
                Logger.Log("SetSingleFilter StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                string responseBody = await response.Content.ReadAsStringAsync();
                FilterSwitch f = JsonConvert.DeserializeObject<FilterSwitch>(responseBody);
                return new TBHttpResult<FilterSwitch>
                {
                    Result = f
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<FilterSwitch>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Asks the API to send the confirmation email again; Result is true once any response
        /// arrives, with the status only logged, and Error is set only on exceptions.
        /// </summary>
        public async Task<TBHttpResult<bool>> ResendVerificationEmail(string user, string password)
        {
            try
            {
                Logger.Log("ResendVerificationEmail", Logger.LogType.API);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                // The login goes in the form field named "email", not "user" as in the other form
                // posts.
                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
                postData.Add(new KeyValuePair<string, string>("email", user));
                postData.Add(new KeyValuePair<string, string>("password", password));
                HttpContent content = new FormUrlEncodedContent(postData);
                HttpResponseMessage response = await httpClient.PostAsync(RenmeLinClient.GetApiBase() + API_SEND_VERIFICATION_EMAIL, content);
                Logger.Log("ResendVerificationEmail StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                await response.Content.ReadAsStringAsync();
                return new TBHttpResult<bool>
                {
                    Result = true
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<bool>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Exchanges credentials for a login token: a 2xx response whose body contains "PASS"
        /// yields the string in its "details" field; every other outcome yields an empty string,
        /// with Error set only when an exception occurred.
        /// </summary>
        public async Task<TBHttpResult<string>> GetDeepLinkToken(string user, string password)
        {
            try
            {
                Logger.Log("API call getDeepLink Token", Logger.LogType.API);
                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
                postData.Add(new KeyValuePair<string, string>("username", user));
                postData.Add(new KeyValuePair<string, string>("password", password));
                HttpContent content = new FormUrlEncodedContent(postData);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpclient = new HttpClient(handler);
                httpclient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpclient.Timeout = TimeSpan.FromSeconds(30.0);
                HttpResponseMessage response = await httpclient.PostAsync(RenmeLinClient.GetApiBase() + API_GET_TOKEN, content);
                Logger.Log("GetDeepLinkToken StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                // Non-success statuses are logged and return an empty token rather than an error.
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    // A substring test, not a field check: "PASS" anywhere in the body, even
                    // inside another value, leads to parsing.
                    if (responseBody.Contains("PASS"))
                    {
                        JObject json = JObject.Parse(responseBody);
                        // A missing "details" field makes the indexer return null and Value throw,
                        // which the catch turns into Error with an empty Result.
                        string token = json["details"].Value<string>();
                        return new TBHttpResult<string>
                        {
                            Result = token
                        };
                    }
                    return new TBHttpResult<string>
                    {
                        Result = string.Empty
                    };
                }
                Logger.Log(string.Format("failed with Status code: {0}", response.StatusCode), Logger.LogType.Verbose);
                return new TBHttpResult<string>
                {
                    Result = string.Empty
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<string>
                {
                    Error = e,
                    Result = string.Empty
                };
            }
        }

        /// <summary>
        /// Posts a social account id for the user; true only for a 2xx response whose body contains
        /// "PASS", false otherwise, and exceptions give false with no Error set.
        /// </summary>
        public async Task<TBHttpResult<bool>> UpdateTwitter(string user, string password, string twitterID)
        {
            try
            {
                Logger.Log("API call twitter", Logger.LogType.API);
                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
                postData.Add(new KeyValuePair<string, string>("user", user));
                postData.Add(new KeyValuePair<string, string>("password", password));
                postData.Add(new KeyValuePair<string, string>("id", twitterID));
                HttpContent content = new FormUrlEncodedContent(postData);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.Timeout = TimeSpan.FromSeconds(30.0);
                HttpResponseMessage response = await httpClient.PostAsync(RenmeLinClient.GetApiBase() + API_POST_UPDATE_TWITTER, content);
                Logger.Log("UpdateTwitter StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (responseBody.Contains("PASS"))
                    {
                        return new TBHttpResult<bool>
                        {
                            Result = true
                        };
                    }
                    return new TBHttpResult<bool>
                    {
                        Result = false
                    };
                }
                Logger.Log(string.Format("failed with Status code: {0}", response.StatusCode), Logger.LogType.Verbose);
                return new TBHttpResult<bool>
                {
                    Result = false
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                // Unlike most methods here, the exception is logged but not returned, so callers
                // cannot tell a network failure from a rejected request.
                return new TBHttpResult<bool>
                {
                    Result = false
                };
            }
        }

        /// <summary>
        /// Creates an account and returns the deserialized SigninResponse for a 2xx reply, Result
        /// null for other statuses, and Error for exceptions.
        /// </summary>
        public async Task<TBHttpResult<SigninResponse>> Signup(User user)
        {
            try
            {
                // Needs configTask to be set, meaning Init or LoadConfig has run; otherwise
                // reading IsCompleted throws and the call returns with Error. If the two-minute
                // throttle is still active, LoadConfig hands back the existing task instead of
                // starting a new probe.
                if (RenmeLinClient.IsDomainBlocked || !RenmeLinClient.configTask.IsCompleted)
                {
                    await RenmeLinClient.LoadConfig();
                }
                Logger.Log("API call signup", Logger.LogType.API);
                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
                postData.Add(new KeyValuePair<string, string>("email", user.Email));
                postData.Add(new KeyValuePair<string, string>("firstName", user.FirstName));
                postData.Add(new KeyValuePair<string, string>("password", user.Password));
                postData.Add(new KeyValuePair<string, string>("v", "p" + Assembly.GetEntryAssembly().GetName().Version.ToString() + " / " + Utils.GetOSFriendlyName()));
                if (!string.IsNullOrEmpty(user.TwitterID))
                {
                    // The id is escaped with Uri.EscapeDataString before FormUrlEncodedContent
                    // encodes the whole body again, so the server receives the escaped text form
                    // of the id.
                    postData.Add(new KeyValuePair<string, string>("twitterId", Uri.EscapeDataString(user.TwitterID)));
                }
                // The json flag asks for a JSON reply, which the success path deserializes
                // directly.
                postData.Add(new KeyValuePair<string, string>("json", "1"));
                HttpContent content = new FormUrlEncodedContent(postData);
                WebRequestHandler handler = new WebRequestHandler();
                handler.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpClient httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.Timeout = TimeSpan.FromSeconds(30.0);
                HttpResponseMessage response = await httpClient.PostAsync(RenmeLinClient.GetApiBase() + API_POST_CREATE_ACCOUNT, content);
                Logger.Log("Signup StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    SigninResponse result = JsonConvert.DeserializeObject<SigninResponse>(responseBody);
                    return new TBHttpResult<SigninResponse>
                    {
                        Result = result
                    };
                }
                Logger.Log(string.Format("failed with Status code: {0}", response.StatusCode), Logger.LogType.Verbose);
                // A non-success status returns a null result with no Error, so callers must check
                // both fields.
                return new TBHttpResult<SigninResponse>
                {
                    Result = null
                };
            }
            catch (Exception e)
            {
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<SigninResponse>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Registers the device for a user and country, then turns the reply's CountryMap into
        /// Country objects and normalizes DataAllowed into LocalDataRemaining; non-success statuses
        /// return Result null, and exceptions, including parse failures below, return Error.
        /// </summary>
        public async Task<TBHttpResult<Registration>> Register(string username, string password, int country)
        {
            try
            {
                // Same routing precondition as Signup: configTask must already exist, and a
                // blocked domain or unfinished config makes the call wait for LoadConfig first.
                if (RenmeLinClient.IsDomainBlocked || !RenmeLinClient.configTask.IsCompleted)
                {
                    await RenmeLinClient.LoadConfig();
                }
                Logger.Log("API call register", Logger.LogType.API);
                Logger.Log("API call DeviceID: " + RenmeLinClient.deviceId, Logger.LogType.API);
                List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>();
                postData.Add(new KeyValuePair<string, string>("user", username));
                postData.Add(new KeyValuePair<string, string>("password", password));
                postData.Add(new KeyValuePair<string, string>("v", "p" + Assembly.GetEntryAssembly().GetName().Version.ToString() + " / " + Utils.GetOSFriendlyName()));
                postData.Add(new KeyValuePair<string, string>("country", country.ToString()));
                postData.Add(new KeyValuePair<string, string>("json", "1"));
                postData.Add(new KeyValuePair<string, string>("deviceId", RenmeLinClient.deviceId));
                // Together with json=1 this requests a JSON reply that includes a token; the
                // shared deviceId identifies this machine.
                postData.Add(new KeyValuePair<string, string>("getToken", "1"));
                HttpContent content = new FormUrlEncodedContent(postData);
                // Built without the no-cache handler the other calls use, so this request follows
                // the platform's default caching behaviour.
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("openvpn-version", "jan_2015");
                httpClient.DefaultRequestHeaders.Add("Accept-Language", CultureInfo.DefaultThreadCurrentUICulture.TwoLetterISOLanguageName);
                httpClient.Timeout = TimeSpan.FromSeconds(30.0);
                Logger.Log("post content started", Logger.LogType.API);
                Logger.Log("api register call started on: " + RenmeLinClient.GetApiBase() + API_POST_REG, Logger.LogType.Verbose);
                HttpResponseMessage response = await httpClient.PostAsync(RenmeLinClient.GetApiBase() + API_POST_REG, content);
                Logger.Log("Register StatusCode: " + response.StatusCode.ToString(), Logger.LogType.API);
                Logger.Log("post content done", Logger.LogType.API);
                if (response.IsSuccessStatusCode)
                {
                    Logger.Log("read content started", Logger.LogType.API);
                    string responseBody = await response.Content.ReadAsStringAsync();
                    Logger.Log("read content done", Logger.LogType.API);
                    Logger.Log("deserializing", Logger.LogType.API);
                    Registration result = JsonConvert.DeserializeObject<Registration>(responseBody);
                    Logger.Log("deserialized object", Logger.LogType.API);
                    // A "FAILURE" status skips all post-processing and returns the raw
                    // deserialized object, so Countries and LocalDataRemaining keep whatever the
                    // deserializer left.
                    if (result.Status != "FAILURE")
                    {
                        if (result != null && result.CountryMap != null)
                        {
                            result.Countries = new ObservableCollection<Country>();
                            // Each entry is read as a pair: element 0 is the country code and
                            // element 1 holds the numeric id in its Value.
                            foreach (dynamic entry in result.CountryMap)
                            {
                                if (entry[0] != null)
                                {
                                    dynamic code = entry[0].ToString();
                                    if (code != "")
                                    {
                                        // RegionInfo accepts ISO codes, and "UK" is not one, so it
                                        // is rewritten to "GB" before the lookup.
                                        if (code == "UK")
                                        {
                                            code = "GB";
                                        }
                                        // An unrecognized code makes the RegionInfo constructor
                                        // throw ArgumentException, which aborts the whole
                                        // registration into the catch.
                                        RegionInfo region = new RegionInfo(code);
                                        if (region != null)
                                        {
                                            // int.Parse on the second element's Value throws for a
                                            // non-numeric id, with the same effect as a bad
                                            // country code.
                                            result.Countries.Add(new Country(int.Parse(entry[1].Value), code, region.DisplayName));
                                        }
                                    }
                                }
                            }
                        }
                        Logger.Log("country map", Logger.LogType.API);
                        // Trace: "-1" parses below zero, so DataAllowed becomes "0" and
                        // LocalDataRemaining 0, then TryParse reads 0 and assigns 0 again; "500"
                        // skips the reset and TryParse assigns 500.
                        long dataAllowed = -1L;
                        // long.Parse throws for a null or non-numeric DataAllowed, ending the call
                        // in the catch.
                        if (long.Parse(result.DataAllowed) < 0L)
                        {
                            result.DataAllowed = "0";
                            result.LocalDataRemaining = 0L;
                        }
                        // After the Parse above has succeeded, this always overwrites the -1 start
                        // value with the parsed amount.
                        long.TryParse(result.DataAllowed, out dataAllowed);
                        if (dataAllowed != -1L)
                        {
                            result.LocalDataRemaining = dataAllowed;
                        }
                    }
                    Logger.Log("Returning registered user", Logger.LogType.Verbose);
                    return new TBHttpResult<Registration>
                    {
                        Result = result
                    };
                }
                // Non-success statuses return Result null without Error, matching Signup.
                Logger.Log(string.Format("failed with Status code: {0}", response.StatusCode), Logger.LogType.Verbose);
                return new TBHttpResult<Registration>
                {
                    Result = null
                };
            }
            catch (Exception e)
            {
                Logger.Log("register exception", Logger.LogType.Verbose);
                Logger.Log(e.Message, Logger.LogType.API);
                Logger.LogException(e, Logger.LogType.API);
                return new TBHttpResult<Registration>
                {
                    Error = e
                };
            }
        }

        /// <summary>
        /// Handler signature for OnRegisterComplete; the other two delegates below match
        /// OnStreamTracked and OnStreamFailed.
        /// </summary>
        public delegate void RegisterComplete(object sender, TBHttpResult<Registration> e);

        public delegate void StreamTracked(object sender, TBHttpResult<StreamData> e);

        public delegate void StreamFailed(object sender, Exception e);
    }
}
