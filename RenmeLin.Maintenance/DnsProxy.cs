/*
 * Implements the DNS library's request resolver, so the DnsServer it owns hands each incoming
 * query to Resolve. Resolve forwards the query over UDP to either the VPN-side resolver or the
 * local resolver. The domain list is normalized once in the constructor. Resolve then matches the
 * first question's name against it and picks a side from the mode. Start blocks until the server
 * is listening or gives up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DNS.Client.RequestResolver;
using DNS.Protocol;
using DNS.Server;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// The IntelliBear DNS proxy: each query goes to the VPN server's resolver or to the adapter's
    /// own one, as the mode and the domain list (one domain a line, subdomains included) say.
    /// </summary>
    public class DnsProxy : IRequestResolver, IDisposable
    {
        private readonly IRequestResolver _vpnResolver;
        private readonly IRequestResolver _localResolver;
        private readonly DnsMode _mode;
        private readonly List<string> _domains;
        private readonly DnsLog _log;
        private readonly DnsServer _server;

        public DnsProxy(IPEndPoint vpnResolver, IPEndPoint localResolver, DnsMode mode, IEnumerable<string> domains, DnsLog log)
        {
            _vpnResolver = new UdpRequestResolver(vpnResolver);
            _localResolver = new UdpRequestResolver(localResolver);
            _mode = mode;
            // Each line is trimmed, has a trailing dot removed and is lowercased, and blank lines
            // are dropped. For example, " Example.COM. " becomes "example.com".
            _domains = domains.Select(d => d.Trim().TrimEnd('.').ToLowerInvariant()).Where(d => d.Length > 0).ToList();
            _log = log;
            _server = new DnsServer(this);
            // Server errors are always logged, and full responses are logged only at Verbose
            // level.
            _server.Errored += (s, e) => Logger.Log("DNS proxy: " + e.Exception.Message, Logger.LogType.Error);
            if (log == DnsLog.Verbose)
                _server.Responded += (s, e) => Logger.Log("DNS proxy: " + e.Response, Logger.LogType.Verbose);
        }

        /// <summary>
        /// True once the proxy listens on the end point.
        /// </summary>
        public bool Start(IPEndPoint endPoint)
        {
            var listening = new TaskCompletionSource<bool>();
            // Listening completes the task with true, and the end of the Listen task completes it
            // with false. TrySetResult lets whichever happens first decide.
            _server.Listening += (s, e) => listening.TrySetResult(true);
            _server.Listen(endPoint).ContinueWith(t => listening.TrySetResult(false));
            // Returns false when nothing is decided within 5000 ms, or when Listen ended before
            // listening.
            return listening.Task.Wait(5000) && listening.Task.Result;
        }

        public Task<IResponse> Resolve(IRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only the first question is looked at. With no question the name is "", which matches
            // no entry because empty entries were removed.
            string name = request.Questions.Count > 0 ? request.Questions[0].Name.ToString().ToLowerInvariant() : "";
            // An entry matches itself or any subdomain: with "example.com", both "example.com" and
            // "a.example.com" match, while "badexample.com" does not, because a dot is required.
            bool listed = _domains.Any(d => name == d || name.EndsWith("." + d));
            // Normal always tunnels, and Inclusion tunnels only listed names. Any other mode
            // tunnels only unlisted names.
            bool tunnel = _mode == DnsMode.Normal || (_mode == DnsMode.Inclusion) == listed;
            // A line is written for every query unless the log level is Error.
            if (_log != DnsLog.Error)
                Logger.Log(string.Format("DNS proxy: {0} via {1}", name, tunnel ? "VPN" : "adapter"), Logger.LogType.Info);
            return (tunnel ? _vpnResolver : _localResolver).Resolve(request, cancellationToken);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
