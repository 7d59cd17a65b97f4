/*
 * Writes timestamped messages to the console and to an XML trace file where each entry is
 * encrypted with machine-scoped DPAPI and Base64 encoded. One lock serializes all trace file
 * access. TraceOnFile loads or creates the active file ending in "now", appends a log element,
 * saves it, and once it reaches 500 KB ArchiveLog renames it with a tick-count suffix and prunes
 * the oldest trace file. GetLogFiles reads trace files from the log directory and the application
 * directory into memory streams for callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace RenmeLin.Common {
    public static class Logger {
        /// <summary>
        /// Serializes every read and write of the trace files between TraceOnFile and GetLogFiles.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly string _publicKey = "<RSAKeyValue><Modulus>q+LgluM1GjnDazYE8B74I6OCWl9/HcGCClrZaMzreWCwmIEy1KPl4fwsAO5nlr/GStpPh/wDp/L4VV9RLrmDPDkjzGxmrfd+UWlgegXf7Uv+YJGlljyMgvphxLEXo5I17r6inUxjyeSSCxpknKAs8Kse5Q6UAey73Yqcxm4UFF8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Number of trace files ArchiveLog tolerates after a rotation; past this, the oldest one
        /// is deleted.
        /// </summary>
        private const int NB_LOG_ARCHIVE = 1;
        /// <summary>
        /// Rotation threshold in kilobytes; 500 * 1024 = 512000 bytes.
        /// </summary>
        private const int FILE_SIZE_KB = 500;
        /// <summary>
        /// Used by GetLogPath to build file names; GetLogFiles and ArchiveLog search with a fixed
        /// trace_ pattern.
        /// </summary>
        public static string LOG_PREFIX = "trace_";
        /// <summary>
        /// Empty until the first GetDirectoryPath call fills it with the application data
        /// directory; assign it before logging to place files elsewhere.
        /// </summary>
        public static string LOG_DIR = "";

        public static void InitializeConsole() {
            ConsoleManager.Show();
        }

        /// <summary>
        /// Formats as "TYPE at : time - message" using the local long time; PROXY entries go only
        /// to the console, all other types also go to the trace file.
        /// </summary>
        public static void Log(string s, LogType type = LogType.OTHER) {
            string log = string.Format("{0} at : {1} - {2}", type.ToString(), DateTime.Now.ToLongTimeString(), s);

            System.Console.WriteLine(log);

            if(type != LogType.PROXY) {
               TraceOnFile(log);
            }
        }

        /// <summary>
        /// The header carries the long date only, not the time of day; the exception details follow
        /// on later lines and go to both the console and the trace file.
        /// </summary>
        public static void LogException(Exception ex, LogType type = LogType.EXCEPTION) {
            string exceptionText = GetExceptionString(ex);
            string wholeLog = string.Format("Exception with {0} at: {1}\n{2}",
                                            type.ToString(),
                                            DateTime.Now.ToLongDateString(),
                                            exceptionText);
            System.Console.WriteLine(wholeLog);
            TraceOnFile(wholeLog);
        }

        /// <summary>
        /// Each directory's files are ordered oldest first by last write, with the log directory's
        /// list before the application directory's. Every file is copied whole into a MemoryStream;
        /// callers own the returned LogFile objects and should dispose them.
        /// </summary>
        public static IEnumerable<LogFile> GetLogFiles() {
            lock(_lock) {
                var files = new List<LogFile>();
                var dirPath = GetDirectoryPath();
                var dir = new DirectoryInfo(dirPath);
                var fileInfos = dir.GetFiles("trace_*.log").OrderBy(e => e.LastWriteTime).ToList();

                // Skipping the application directory when it is the log directory keeps the same
                // files from being listed twice.
                if(dirPath != Utils.GetAppDirectory()) {
                    var dir2 = new DirectoryInfo(Utils.GetAppDirectory());
                    var fileInfos2 = dir2.GetFiles("trace_*.log").OrderBy(e => e.LastWriteTime).ToList();

                    if(fileInfos2 != null && fileInfos2.Count > 0) {
                        fileInfos.AddRange(fileInfos2);
                    }
                }

                foreach(var fileInfo in fileInfos) {
                    MemoryStream memory = new MemoryStream();
                    using(FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read)) {
                        fileStream.CopyTo(memory);
                        files.Add(new LogFile(fileInfo.FullName, memory));
                        // Rewinds after CopyTo so readers start at the beginning; the LogFile
                        // holds this same stream.
                        memory.Position = 0;
                    }
                }

                return files;
            }
        }

        /// <summary>
        /// Each call loads and rewrites the whole XML document, so the cost grows with file size
        /// until rotation.
        /// </summary>
        private static void TraceOnFile(string msg) {
            lock(_lock) {
                try {
                    XDocument doc = null;
                    FileInfo traceFile = GetTraceFile(out doc);
                    AddLog(doc, msg);
                    doc.Save(traceFile.FullName);

                    // FileInfo caches Length from before the save, so Refresh is needed for the
                    // size check to see the new entry.
                    traceFile.Refresh();

                    // Example: once the saved file reaches 512000 bytes it is renamed, and the
                    // next call starts a new active file.
                    if(traceFile.Length >= FILE_SIZE_KB * 1024) {
                        ArchiveLog(traceFile);
                    }

                } catch(System.Xml.XmlException) {
                    // An unparsable active file is deleted so the next call recreates it empty;
                    // the current message is not written. Other exceptions are ignored.
                    FileInfo oldFile = new FileInfo(GetLogPath("now"));
                    if(oldFile != null) {
                        oldFile.Delete();
                    }
                } catch(Exception) {
                }
            }
        }

        /// <summary>
        /// DPAPI at LocalMachine scope lets the entry be decrypted only on the same machine; the
        /// Base64 text becomes a new log element under the root.
        /// </summary>
        private static void AddLog(XDocument doc, string msg) {
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(msg), null, DataProtectionScope.LocalMachine);
            string encryptedString = Convert.ToBase64String(enc);
            doc.Root.Add(new XElement("log", encryptedString));
        }

        /// <summary>
        /// Joins the directory, LOG_PREFIX and date with a backslash; the default "now" names the
        /// active file, while ArchiveLog passes a tick count.
        /// </summary>
        public static string GetLogPath(string date = "now") {
            return string.Format(@"{0}\" + LOG_PREFIX + "{1}.log", GetDirectoryPath(), date);
        }

        public static string GetDirectoryPath() {
            if(string.IsNullOrWhiteSpace(LOG_DIR)) {
                LOG_DIR = Utils.GetApplicationDataDirectory();
            }

            return LOG_DIR;
        }

        /// <summary>
        /// Creates and saves a file with an empty logs root when none exists; otherwise loads it,
        /// preserving whitespace. The returned FileInfo was read before any creation, which is why
        /// TraceOnFile refreshes it.
        /// </summary>
        private static FileInfo GetTraceFile(out XDocument doc) {
            string path = GetLogPath("now");
            var finfo = new FileInfo(path);
            if(!finfo.Exists) {
                doc = new XDocument();
                doc.Add(new XElement("logs"));
                doc.Save(path);
                return finfo;
            }

            doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            return finfo;
        }

        /// <summary>
        /// Renames the active file with the current tick count, then lists trace files oldest
        /// first; with more than NB_LOG_ARCHIVE present, only the single oldest is removed.
        /// Example: two archives after the move means the earlier one is deleted.
        /// </summary>
        private static void ArchiveLog(FileInfo file) {
            string archiveFilePath = GetLogPath(DateTime.Now.Ticks.ToString());
            file.MoveTo(archiveFilePath);
            var dirFiles = file.Directory.GetFiles("trace_*.log").OrderBy(e => e.LastWriteTime).ToList();

            if(dirFiles.Count > NB_LOG_ARCHIVE) {
                var oldest = dirFiles.First();
                oldest.Delete();
            }
        }

        private static byte[] RSAEncrypt(byte[] bytes) {
            var RSA = new RSACryptoServiceProvider();
            RSA.FromXmlString(_publicKey);
            byte[] encryptedBytes = RSA.Encrypt(bytes, true);

            return encryptedBytes;
        }

        /// <summary>
        /// Labels type, source, message and stack trace, then one level of InnerException; empty
        /// source or message and null stack traces are left out.
        /// </summary>
        private static string GetExceptionString(Exception ex) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Exception Type: ");
            sb.AppendLine(ex.GetType().ToString());

            if(!string.IsNullOrWhiteSpace(ex.Source)) {
                sb.AppendLine("Exception Source: ");
                sb.AppendLine(ex.Source);
            }

            if(!string.IsNullOrWhiteSpace(ex.Message)) {
                sb.AppendLine("Exception Message: ");
                sb.AppendLine(ex.Message);
            }

            if(ex.StackTrace != null) {
                sb.AppendLine("Exception StackTrace: ");
                sb.AppendLine(ex.StackTrace);
            }

            if(ex.InnerException != null) {
                sb.AppendLine("InnerException Type: ");
                sb.AppendLine(ex.InnerException.GetType().ToString());

                if(!string.IsNullOrWhiteSpace(ex.InnerException.Source)) {
                    sb.AppendLine("InnerException Source: ");
                    sb.AppendLine(ex.InnerException.Source);
                }

                if(!string.IsNullOrWhiteSpace(ex.InnerException.Message)) {
                    sb.AppendLine("InnerException Message: ");
                    sb.AppendLine(ex.InnerException.Message);
                }

                if(ex.InnerException.StackTrace != null) {
                    sb.AppendLine("InnerException StackTrace: ");
                    sb.AppendLine(ex.InnerException.StackTrace);
                    sb.AppendLine();
                }
            }

            if(ex is AggregateException) {
                sb.AppendLine("AggregateException: ");

                foreach(var innerEx in ((AggregateException)ex).InnerExceptions) {
                    try {
                        sb.AppendLine("InnerExceptions: ");
                        // Recursion also covers nested aggregates; a failure while formatting one
                        // inner exception is ignored so the others still appear.
                        sb.AppendLine(GetExceptionString(innerEx));
                    } catch { }
                }
            }

            return sb.ToString();
        }

        //TYPES
        public enum LogType {
            VPN,
            PROCESS,
            EXCEPTION,
            UNHANDLED_EXCEPTION,
            ADAPTER,
            API,
            CLIENT,
            PROXY,
            PRIVACY,
            OTHER,
            SCRAMBLEBEAR,
            FIREWALL,
            Network,
            Warning,
            Error,
            Verbose,
            ASSERT,
            TASK_MNGR,
            Debug,
            Info,
            Init,
            Variable,
            Constant,
            Limbo,
            Success,
            Fatal,
            VPN_EVENT
        }


        /// <summary>
        /// Pairs a file path with its content stream; Dispose releases the stream.
        /// </summary>
        public class LogFile : IDisposable {
            public Stream Stream { get; private set; }
            public string FileName { get; private set; }
            public LogFile(string filename, Stream stream) {
                this.FileName = filename;
                this.Stream = stream;
            }
            public void Dispose() {
                if(Stream != null) {
                    Stream.Dispose();
                }
            }
        }
    }
}
