/*
 * Runs the agent on a card folder that the direct reads do not recognise, with the PKCS#11 module
 * from stubs/out passed by --pkcs11, and checks that reading the certificate and signing fall back
 * to that module. A module path with no file behind it shows the refusal when no fallback is
 * available.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace VeltaNix.Tests {
    public class Pkcs11Tests {
        static readonly string Module = Path.Combine(Agent.Stubs, "libstandin-pkcs11.so");

        [Fact]
        public async Task ReadsTheCertificateThroughTheMiddlewareWhenTheCardIsNotBelgian() {
            using (var agent = new Agent("card-other", "--pkcs11", Module)) {
                var cert = await agent.Json(HttpMethod.Get, "/eid-cert");
                var log = cert.GetProperty("log").EnumerateArray().Select(l => l.GetString()).ToList();
                // The log must show the direct SELECT failing before the module is used, so the
                // fallback is proven rather than assumed.
                Assert.Contains("SELECT 5039 -> SW 6A82", log);
                Assert.Contains(log, l => l.StartsWith("Lecture directe impossible"));
                Assert.Equal("pkcs11", cert.GetProperty("provider").GetString());
                Assert.Equal(Agent.B64("card-other", "sign.der"), cert.GetProperty("certB64").GetString());
                // The certificate id is the base64 of the ASCII text "sign"; the signing test
                // builds the same value to pass as certIdB64.
                Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("sign")), cert.GetProperty("certIdB64").GetString());
                Assert.Equal(new[] { Agent.B64("card-other", "ca.der") }, cert.GetProperty("chainB64").EnumerateArray().Select(c => c.GetString()));
            }
            using var noModule = new Agent("card-other", "--pkcs11", Path.Combine(Agent.Stubs, "absent.so"));
            var refused = await noModule.Json(HttpMethod.Get, "/eid-cert");
            Assert.False(refused.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Carte non reconnue et aucun middleware installé.", refused.GetProperty("error").GetString());
        }

        [Fact]
        public async Task SignsThroughTheMiddlewareWithThePinTypedInTheDialog() {
            using var agent = new Agent("card-other", "--pkcs11", Module);
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("contrat"));
            string certId = Convert.ToBase64String(Encoding.ASCII.GetBytes("sign"));
            var signed = await agent.Sign(digest, "pkcs11", certId, "1234");
            byte[] cert = Agent.CardFile("card-other", "sign.der");
            Assert.True(Agent.Verifies(signed.GetProperty("signatureB64").GetString(), digest, cert));

            // Unlike the direct path, a wrong PIN here reports no remaining count; after three
            // wrong PINs even the right one is refused as blocked.
            Assert.Equal("Code PIN incorrect.", (await agent.Sign(digest, "pkcs11", certId, "9999")).GetProperty("error").GetString());
            await agent.Sign(digest, "pkcs11", certId, "9999");
            await agent.Sign(digest, "pkcs11", certId, "9999");
            Assert.StartsWith("Carte bloquée (trop d'essais)", (await agent.Sign(digest, "pkcs11", certId, "1234")).GetProperty("error").GetString());
        }
    }
}
