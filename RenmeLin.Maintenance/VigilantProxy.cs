/*
 * Listens on a loopback port the OS picks, and starts accepting in the constructor, so Port is
 * valid as soon as an instance exists. Each connection gets its own task, which logs the request
 * line, reads past the headers, answers 403 with a fixed page and closes. Stop ends the accept
 * loop, because the pending accept then throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RenmeLin.Common;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// Vigilant mode's HTTP proxy on 127.0.0.1: while the tunnel is not up, every request gets an
    /// error page instead of being sent on.
    /// </summary>
    public class VigilantProxy
    {
        private const string PAGE = "<html><head><title>EvdaLix</title></head><body><h1>EvdaLix Vigilant mode</h1>"
            + "<p>Your connection is blocked until EvdaLix is connected again.</p></body></html>";

        /// <summary>
        /// Port 0 asks the OS for any free port, which the constructor reads back into Port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; private set; }

        public VigilantProxy()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The task is not awaited, so a slow client does not delay the next accept. Refuse
                // catches its own errors.
                Task.Run(() => Refuse(client));
            }
        }

        private static async Task Refuse(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    Logger.Log("Vigilant proxy refused: " + await reader.ReadLineAsync(), Logger.LogType.PROXY);
                    // Reads header lines until the blank line, or null at end of stream, before
                    // replying. A request body is not read.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

                    byte[] page = Encoding.UTF8.GetBytes(PAGE);
                    // Content-Length counts UTF-8 bytes, not characters. Connection: close fits
                    // the using block, which closes the socket after the write.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                        + page.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(page, 0, page.Length);
                }
                catch (Exception ex)
                {
                    Logger.Log("Vigilant proxy: " + ex.Message, Logger.LogType.PROXY);
                }
            }
        }
    }
}
