using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RenmeLin.Api;
using RenmeLin.Models;
using RenmeLin.Stubs;
using Xunit;

namespace RenmeLin.Tests
{
    /// <summary>
    /// Starts the backend stand-in on the port that App.config points RenmeLinClient at.
    /// </summary>
    public class ApiServerFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds this fixture once for ApiTests, so this one server and the accounts it
        /// records are shared by all its tests.
        /// </summary>
        public ApiServer Server = new ApiServer();

        public ApiServerFixture()
        {
            // RenmeLinClient sends the program's version, read from the entry assembly, which a
            // test domain lacks: running this assembly's empty Main gives the domain one.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(ApiServerFixture).Assembly.Location);
            // Sets the UI culture that new threads in this domain start with, so threads made
            // without one of their own, such as the stream reader below, use en-US rather than the
            // machine's.
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            Server.Start(18787);
            RenmeLinClient.Init();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        public static void Main()
        {
        }
    }

    public class ApiTests : IClassFixture<ApiServerFixture>
    {
        private readonly ApiServer _server;
        /// <summary>
        /// xUnit makes a new ApiTests for each test, so each test gets its own client while the
        /// fixture's server stays the same.
        /// </summary>
        private readonly RenmeLinClient _client = new RenmeLinClient();

        public ApiTests(ApiServerFixture fixture)
        {
            _server = fixture.Server;
        }

        /// <summary>
        /// Makes an account no other test uses (32 hex digits from the Guid before the domain),
        /// checks the signup passed and confirms it with a plain GET of the link the server stored
        /// for that email; callers keep using the password given here.
        /// </summary>
        private async Task<string> SignUpAndConfirm()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            var signup = await _client.Signup(new User { Email = email, FirstName = "Ann", Password = "Passw0rd!" });
            Assert.Equal("PASS", signup.Result.Result);
            new WebClient().DownloadString(_server.Accounts[email].ConfirmLink);
            return email;
        }

        [Fact]
        public async Task Register_FailsUntilTheEmailIsConfirmedThenGivesServers()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            await _client.Signup(new User { Email = email, FirstName = "Ann", Password = "Passw0rd!" });

            // Before the confirm link is fetched, Register answers with a FAILURE status and a
            // message rather than throwing.
            var before = await _client.Register(email, "Passw0rd!", 0);
            Assert.Equal(APIResult.FAILURE.ToString(), before.Result.Status);
            Assert.Contains("Email has not been confirmed", before.Result.Message);

            new WebClient().DownloadString(_server.Accounts[email].ConfirmLink);
            var after = await _client.Register(email, "Passw0rd!", 1);
            Assert.NotEqual("FAILURE", after.Result.Status);
            Assert.NotEmpty(after.Result.VPNServers);
            Assert.NotEmpty(after.Result.Countries);
            Assert.False(string.IsNullOrEmpty(after.Result.VPNToken));
            Assert.True(after.Result.LocalDataRemaining > 0);

            var wrong = await _client.Register(email, "nope", 0);
            Assert.Contains("Unknown username or password", wrong.Result.Message);
        }

        [Fact]
        public async Task Filters_SetThenRead()
        {
            string email = await SignUpAndConfirm();

            // The global switch is set on and one site filter off; Facebook, never set here, must
            // still read true.
            await _client.SetFilter(true, email, "Passw0rd!");
            await _client.SetSingleFilter(false, "twitter", email, "Passw0rd!");
            var filter = await _client.GetFilter(email, "Passw0rd!");

            Assert.True(filter.Result.GlobalSwitch);
            Assert.False(filter.Result.Filters.IsTwitter);
            Assert.True(filter.Result.Filters.IsFacebook);
        }

        [Fact]
        public async Task Stream_DeliversATrackedEvent()
        {
            string email = await SignUpAndConfirm();
            await _client.SetFilter(true, email, "Passw0rd!");
            StreamData tracked = null;
            _client.OnStreamTracked += (s, e) => tracked = e.Result;

            // GetStream runs on a background thread so the test can go on while it reads, and the
            // run can end even if the call has not returned.
            var reader = new Thread(() => _client.GetStream(email, "Passw0rd!")) { IsBackground = true };
            reader.Start();
            // Track is called again on every poll until it returns more than zero and the handler
            // has set tracked, since the reader thread may not yet be listening when polling
            // starts.
            Assert.True(OpenVPNManagerTests.WaitFor(() => _server.Track(email, new StreamData { Category = "ads", Url = "ads.example" }) > 0 && tracked != null, 10));
            Assert.Equal("ads.example", tracked.Url);
            // IsStreamEnabled is static, so setting it false here reaches every later client too.
            RenmeLinClient.IsStreamEnabled = false;
        }

        [Fact]
        public async Task SendLog_ReachesTheServer()
        {
            string email = await SignUpAndConfirm();
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "diagnostics");

            var result = await _client.SendLog(email, "it does not connect", new FileInfo(path));

            Assert.True(result.Result);
            var upload = _server.Uploads.Find(u => u.User == email);
            Assert.Equal("it does not connect", upload.Text);
            Assert.Equal("diagnostics", System.Text.Encoding.UTF8.GetString(upload.Data));
        }

        [Fact]
        public async Task LoadConfig_WithoutIpsLetsTheApiBeCalledAgain()
        {
            // The shared server's Ips are kept here and restored in finally, as the class's other
            // tests use the same server.
            var ips = _server.Ips;
            _server.Ips = null;
            try
            {
                RenmeLinClient.LoadingConfigUpdated = DateTime.MinValue;
                await RenmeLinClient.LoadConfig();
                Assert.True(RenmeLinClient.CanCallApi());
            }
            finally
            {
                _server.Ips = ips;
            }
        }

        [Fact]
        public async Task BlockedDomain_DropsDeadBackupsFallsBackAndReportsServerDown()
        {
            string email = await SignUpAndConfirm();
            try
            {
                RenmeLinClient.IsDomainBlocked = true;
                RenmeLinClient.API_BASE_BACKUPS = new List<string> { "http://127.0.0.1:1/core/", _server.Base + "core/" };
                await _client.VerifyAllowedIps();

                Assert.Equal(new[] { _server.Base + "core/" }, RenmeLinClient.API_BASE_BACKUPS);
                Assert.Equal(_server.Base + "core/", RenmeLinClient.GetApiBase());
                Assert.NotEmpty((await _client.Register(email, "Passw0rd!", 0)).Result.VPNServers);

                RenmeLinClient.API_BASE_BACKUPS = new List<string> { "http://127.0.0.1:1/core/" };
                // With only a dead backup left, Register gives a null Result and sets Error
                // instead of throwing.
                var down = await _client.Register(email, "Passw0rd!", 0);
                Assert.Null(down.Result);
                Assert.NotNull(down.Error);
            }
            finally
            {
                // Both statics are put back even when an assert fails, since the client class is
                // shared with the other tests.
                RenmeLinClient.IsDomainBlocked = false;
                RenmeLinClient.API_BASE_BACKUPS = new List<string>();
            }
        }
    }
}
