/*
 * Checks the agent's HTTP surface: the health answer and banner, a second start on a taken port,
 * Origin filtering with its CORS and private-network preflight headers, and early refusal of bad
 * digests and unknown paths. Each agent gets a free port unless a clash is wanted.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace VeltaNix.Tests {
    public class HttpSurfaceTests {
        [Fact]
        public async Task StartsOnItsPortAndAnswersHealth() {
            string module = System.IO.Path.Combine(Agent.Stubs, "libstandin-pkcs11.so");
            using var agent = new Agent(null, "--pkcs11", module);
            var health = await agent.Json(HttpMethod.Get, "/health");
            Assert.True(health.GetProperty("ok").GetBoolean());
            Assert.Equal("telrevik-connect", health.GetProperty("agent").GetString());
            Assert.Equal("1.0.0", health.GetProperty("version").GetString());
            Assert.Equal(module, health.GetProperty("pkcs11").GetString());
            Assert.Contains("Middleware détecté : " + module, agent.Output);

            // Reusing the first agent's port makes this start fail; the constructor returns once
            // the process exits, and the test then expects exit code 1 and the error line.
            using var second = new Agent(null, agent.Port);
            Assert.True(second.Process.WaitForExit(20000));
            Assert.Equal(1, second.Process.ExitCode);
            Assert.Contains("Impossible de démarrer sur 127.0.0.1:" + agent.Port + ".", second.Output);
        }

        [Fact]
        public async Task OnlyAllowedOriginsPass() {
            using var agent = new Agent(null);
            // An allowed origin is echoed back in Access-Control-Allow-Origin, not replaced by a
            // wildcard.
            var allowed = await agent.Send(HttpMethod.Get, "/health", "https://app.telrevik.example");
            Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
            Assert.Equal("https://app.telrevik.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // The OPTIONS preflight gets 204 with the allowed methods and the private-network
            // header a browser asks for before a page reaches a loopback address.
            var preflight = await agent.Send(HttpMethod.Options, "/sign-hash", "https://app.telrevik.example");
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal("GET, POST, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

            var unknown = await agent.Send(HttpMethod.Get, "/health", "https://evil.example");
            Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
            Assert.Contains("Origine non autorisée.", await unknown.Content.ReadAsStringAsync());
            // A localhost origin is refused by default and, below, accepted only by an agent
            // started with --dev.
            Assert.Equal(HttpStatusCode.Forbidden, (await agent.Send(HttpMethod.Get, "/health", "http://localhost:3000")).StatusCode);

            using var dev = new Agent(null, "--dev");
            var local = await dev.Send(HttpMethod.Get, "/health", "http://localhost:3000");
            Assert.Equal(HttpStatusCode.OK, local.StatusCode);
            Assert.Equal("http://localhost:3000", local.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public async Task SignHashRefusesABadDigestBeforeAnyDialog() {
            using var agent = new Agent("card-be");
            // Json is used rather than Sign, so nothing answers a dialog; had the agent opened
            // one, the request would stall until the client's 60-second timeout.
            var unreadable = await agent.Json(HttpMethod.Post, "/sign-hash", "{\"digestB64\":\"pas*du*base64\"}");
            Assert.Equal("Empreinte illisible.", unreadable.GetProperty("error").GetString());
            // This value is well-formed base64 of the wrong length, so decoding succeeds and the
            // length check refuses it.
            var shortDigest = await agent.Json(HttpMethod.Post, "/sign-hash", "{\"digestB64\":\"AAECAwQFBgcICQoLDA0ODw==\"}");
            Assert.Equal("Empreinte SHA-256 attendue (32 octets).", shortDigest.GetProperty("error").GetString());

            var unknown = await agent.Send(HttpMethod.Get, "/inconnu");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Contains("Endpoint inconnu.", await unknown.Content.ReadAsStringAsync());
        }
    }
}
