using License;
using License.Library;
using License.Library.Exceptions;
using License.Requests;
using License.Responses;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xunit;
using Lizenz = License.Library.License;

namespace Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Body of a refusal from the server, with status 403 and its message, used both signed and
        /// unsigned below.
        /// </summary>
        private const string Refusal = "{\"status_code\":403,\"message\":\"Lizenz abgelehnt\"}";

        /// <summary>
        /// Builds a complete license in memory. Feature 5 appears twice, with amounts 2 and 3, so
        /// the tests can check that the counts are summed: GetFeatureCount(5) is expected to be 5.
        /// </summary>
        private static Lizenz NewLicense(LicenseTypes type, DateTime runsUntil) => new Lizenz
        {
            Key = "KEY-1",
            Active = true,
            RunsUntil = runsUntil,
            UpdatesUntil = runsUntil,
            CustomerName = "Firma",
            CustomerEmail = "a.b@firma.de",
            CustomerId = 7,
            Version = new Version(1, 2, 3, 4),
            LicenseType = new LicenseType { LicenseTypeId = (int)type, Name = type.ToString(), TimeLimited = type != LicenseTypes.Vollversion },
            Software = new Software { SoftwareId = 3, Name = "AnhangExporter" },
            Features = new List<LicenseFeature>
            {
                new LicenseFeature { Id = 1, FeatureId = 5, Amount = 2, Name = "Postfach", License = "KEY-1" },
                new LicenseFeature { Id = 2, FeatureId = 5, Amount = 3, Name = "Postfach", License = "KEY-1" },
                new LicenseFeature { Id = 3, FeatureId = 6, Amount = 1, Name = "Drucken", License = "KEY-1" }
            }
        };

        /// <summary>
        /// Speichert die Lizenz unter einem eigenen Namen und lädt sie mit einem neuen Manager
        /// </summary>
        private static Manager Store(string name, Lizenz license)
        {
            // The registry root is static, so it is set before any Manager is created.
            Manager.RegistryBase = Registry.CurrentUser;
            license.Write(new RegistryManager(Registry.CurrentUser).CreateRegistryKey("SOFTWARE", name));
            return new Manager(name, "SOFTWARE");
        }

        /// <summary>
        /// Spielt den Lizenzserver für eine Anfrage: answer bekommt den rand Wert der Anfrage
        /// </summary>
        private static Task<string> Serve(Func<string, (HttpStatusCode Status, string Body)> answer)
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped straight away
            // so that HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Sends every later APIClient call to this listener until another test changes the
            // base again.
            APIClient.Base = $"http://127.0.0.1:{port}/v2/";
            return Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // The request body is form encoded. Its rand value goes to answer, which lets a
                // reply be signed with the salt the client expects.
                var (status, body) = answer(HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())["rand"]);
                context.Response.StatusCode = (int)status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
                // The listener stops after one request, so each Serve call handles a single
                // exchange. The returned path shows which endpoint was called.
                listener.Stop();
                return context.Request.Url.AbsolutePath;
            });
        }

        /// <summary>
        /// Builds a signed reply: the URL-encoded JSON, then the marker, then the Base64 SHA-256 of
        /// the JSON plus the salt. With salt "abc", the hash is taken over json + "abc".
        /// </summary>
        private static string Signed(string json, string salt) =>
            HttpUtility.UrlEncode(json) + "<HASH>" + Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(json + salt)));

        private static readonly ActivateRequest Request = new ActivateRequest { License = "KEY-1", HardwareId = "HW", Version = new Version(1, 0, 0, 0) };

        [Fact]
        public async Task Lizenz_WirdGespeichertGeladenUndGeprüft()
        {
            DateTime runsUntil = DateTime.Today.AddDays(30);
            var manager = Store("Vollversion", NewLicense(LicenseTypes.Vollversion, runsUntil));
            Assert.Equal(("KEY-1", "a.b@firma.de", runsUntil, new Version(1, 2, 3, 4)), (manager.Lizenz.Key, manager.Lizenz.CustomerEmail, manager.Lizenz.RunsUntil, manager.Lizenz.Version));
            Assert.Equal(("Vollversion", "AnhangExporter", 3), (manager.Lizenz.LicenseType.Name, manager.Lizenz.Software.Name, manager.Lizenz.Features.Count));
            Assert.True(manager.HasIntegrity());

            // Points the client at a loopback address with no listener, so validation of the full
            // version runs without a server.
            APIClient.Base = "http://127.0.0.1:1/v2/";
            await manager.ValidateAsync();
            Assert.True(manager.IsValid());
            Assert.Equal(5, manager.GetFeatureCount(5));
            Assert.Equal(1, manager.GetFeatureCount(6));

            // Changes the stored amount of one feature directly in the registry. A freshly loaded
            // manager must then fail the integrity check.
            new RegistryManager(Registry.CurrentUser).WriteValue(9, "SOFTWARE", "Vollversion", "Features", "1", "Amount");
            Assert.False(new Manager("Vollversion", "SOFTWARE").HasIntegrity());
        }

        [Fact]
        public void Testversion_AblaufRegeln()
        {
            // A trial that ran out yesterday counts as expired and not as a demo, with 0 days and
            // 0 features left.
            var abgelaufen = Store("TestAbgelaufen", NewLicense(LicenseTypes.Testversion, DateTime.Today.AddDays(-1)));
            Assert.True(abgelaufen.HasExpired());
            Assert.False(abgelaufen.IstDemo());
            Assert.Equal(0, abgelaufen.GetRemainingDays());
            Assert.Equal(0, abgelaufen.GetFeatureCount(5));

            // A trial running for 10 more days counts as a demo and reports exactly 10 remaining
            // days.
            var laufend = Store("TestLaufend", NewLicense(LicenseTypes.Testversion, DateTime.Today.AddDays(10)));
            Assert.True(laufend.IstDemo());
            Assert.Equal(10, laufend.GetRemainingDays());
        }

        [Fact]
        public async Task DeactivateAsync_EntferntLizenz()
        {
            // After deactivation, a new manager reading the same key finds no license.
            await Store("Deaktivieren", NewLicense(LicenseTypes.Vollversion, DateTime.Today)).DeactivateAsync();
            Assert.Null(new Manager("Deaktivieren", "SOFTWARE").Lizenz);
        }

        [Fact]
        public async Task ActivateAsync_AblehnungWirdGemeldetUndNichtsGespeichert()
        {
            Manager.RegistryBase = Registry.CurrentUser;
            var manager = new Manager("Aktivieren", "SOFTWARE");
            var served = Serve(rand => (HttpStatusCode.OK, Signed(Refusal, rand)));

            // The refusal arrives with HTTP 200 and a valid hash, so the 403 inside the JSON must
            // become an ApiException.
            var error = await Assert.ThrowsAsync<ApiException>(() => manager.ActivateAsync(Request));
            Assert.Equal((403, "Lizenz abgelehnt"), (error.Status, error.Message));
            // The cast reads the message through the base Exception type, which must match the
            // ApiException member.
            Assert.Equal("Lizenz abgelehnt", ((Exception)error).Message);
            Assert.Equal("/v2/license/activate", await served);
            // A refused activation must leave nothing in the registry.
            Assert.Null(new Manager("Aktivieren", "SOFTWARE").Lizenz);
        }

        [Fact]
        public async Task ValidateAsync_AbgelaufeneTestversionFragtServer()
        {
            // A trial that expired three days ago makes ValidateAsync ask the validate endpoint.
            // The refusal must then leave the license invalid.
            var manager = Store("TestServer", NewLicense(LicenseTypes.Testversion, DateTime.Today.AddDays(-3)));
            var served = Serve(rand => (HttpStatusCode.OK, Signed(Refusal, rand)));

            await Assert.ThrowsAsync<ApiException>(() => manager.ValidateAsync());
            Assert.Equal("/v2/license/validate", await served);
            Assert.False(manager.IsValid());
        }

        [Fact]
        public async Task ValidateAsync_AbgelaufeneTestversionOhneServerWirdVerlängert()
        {
            var manager = Store("TestOffline", NewLicense(LicenseTypes.Testversion, DateTime.Today.AddDays(-1)));
            // With no server reachable, an expired trial is extended to today plus
            // API_ADD_DAYS_IF_UNAVAILABLE and Erneuert becomes 1. The extended license must still
            // pass the integrity check after reloading.
            APIClient.Base = "http://127.0.0.1:1/v2/";
            await manager.ValidateAsync();

            var geladen = new Manager("TestOffline", "SOFTWARE");
            Assert.True(geladen.HasIntegrity());
            Assert.Equal((DateTime.Today.AddDays(LicenseDefinitions.API_ADD_DAYS_IF_UNAVAILABLE), 1), (geladen.Lizenz.RunsUntil, geladen.Lizenz.Erneuert));
            await geladen.ValidateAsync();
            Assert.True(geladen.IsValid());
            // The time of this renewal is stored under the software name from the license, not
            // under the test's own key.
            Assert.NotNull(new RegistryManager(Registry.CurrentUser).GetValue("SOFTWARE", "AnhangExporter", "Letzteapierneuerung"));
        }

        [Fact]
        public async Task APIClient_PrüftAntworten()
        {
            // Only used for Decoder. The activation calls use their own clients.
            using var client = new APIClient();
            // A hash built with the wrong salt must be rejected.
            _ = Serve(rand => (HttpStatusCode.OK, Signed(Refusal, "falsch")));
            await Assert.ThrowsAsync<InvalidResponseHashException>(() => new APIClient().ActivateAsync<LicenseResponse>(Request));
            // An unsigned body has no hash part and must count as an invalid response.
            _ = Serve(rand => (HttpStatusCode.OK, Refusal));
            await Assert.ThrowsAsync<LicenseResponseInvalidException>(() => new APIClient().ActivateAsync<LicenseResponse>(Request));
            // A 403 status with an empty body is reported as a blocked IP.
            _ = Serve(rand => (HttpStatusCode.Forbidden, string.Empty));
            await Assert.ThrowsAsync<LicenseIpBlockedException>(() => new APIClient().ActivateAsync<LicenseResponse>(Request));
            Assert.Equal("Grüße \"x\"", client.Decoder("Gr\\u00fc\\u00dfe \\u0022x\\u0022"));
        }

        [Fact]
        public void IstEmail()
        {
            Assert.True("a.b@firma.de".IstEmail());
            Assert.False("a@b".IstEmail());
            // A long input without an at sign runs on a worker task. It must give false within
            // five seconds rather than hang.
            var ohneAt = Task.Run(() => new string('a', 40).IstEmail());
            Assert.True(ohneAt.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(ohneAt.Result);
        }
    }
}
