/*
 * Runs the agent on a sample card folder, or with no card, and checks through its HTTP answers and
 * console output that it lists the reader, reads the identity, address and certificate files, and
 * signs after the PIN dialog. Each test builds its own Agent, so its process and PIN counter start
 * fresh, and answers are compared with the bytes of the same card folder.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace VeltaNix.Tests {
    public class BelgianCardTests {
        [Fact]
        public async Task ListsTheReaderOnlyWhenThereIsOne() {
            // The scoped using block stops this agent before the card-less one starts, and that
            // one must answer every reader-dependent endpoint with the same error.
            using (var agent = new Agent("card-be")) {
                Assert.Contains("Lecteur : Stand-in Reader 0", agent.Output);
                var health = await agent.Json(HttpMethod.Get, "/health");
                Assert.Equal(new[] { "Stand-in Reader 0" }, health.GetProperty("readers").EnumerateArray().Select(r => r.GetString()));
            }
            using var none = new Agent(null);
            Assert.Contains("Aucun lecteur détecté", none.Output);
            Assert.Equal(0, (await none.Json(HttpMethod.Get, "/health")).GetProperty("readers").GetArrayLength());
            Assert.Equal("Aucun lecteur de cartes détecté.", (await none.Json(HttpMethod.Post, "/read-eid", "{}")).GetProperty("error").GetString());
            Assert.Equal("Aucun lecteur de cartes détecté.", (await none.Json(HttpMethod.Get, "/eid-cert")).GetProperty("error").GetString());
        }

        [Fact]
        public async Task ReadsTheIdentityAndAddressFiles() {
            using (var agent = new Agent("card-be")) {
                var eid = await agent.Json(HttpMethod.Post, "/read-eid", "{}");
                Assert.True(eid.GetProperty("ok").GetBoolean());
                Assert.Equal(Agent.B64("card-be", "DF014031"), eid.GetProperty("identityB64").GetString());
                Assert.Equal(Agent.B64("card-be", "DF014033"), eid.GetProperty("addressB64").GetString());
                byte[] atr = Agent.CardFile("card-be", "atr");
                // The agent reports the ATR as hex pairs joined by spaces, so the dashes of
                // BitConverter.ToString become spaces: bytes 3B 98 give "3B-98", then "3B 98".
                Assert.Equal(BitConverter.ToString(atr).Replace("-", " "), eid.GetProperty("atr").GetString());
                var log = eid.GetProperty("log").EnumerateArray().Select(l => l.GetString()).ToList();
                Assert.Contains("SELECT 4031 -> SW 9000", log);
                Assert.Contains("SELECT 4033 -> SW 9000", log);
            }
            // A card the agent cannot connect to must yield ok false and the PC/SC error text.
            using var empty = new Agent("card-missing");
            var noCard = await empty.Json(HttpMethod.Post, "/read-eid", "{}");
            Assert.False(noCard.GetProperty("ok").GetBoolean());
            Assert.Equal("Connexion à la carte (carte insérée ?) : erreur PC/SC 0x8010000C", noCard.GetProperty("error").GetString());
        }

        [Fact]
        public async Task ReadsTheSigningCertificateAndChain() {
            using var agent = new Agent("card-be");
            var cert = await agent.Json(HttpMethod.Get, "/eid-cert");
            Assert.Equal("belpic", cert.GetProperty("provider").GetString());
            Assert.Equal(Agent.B64("card-be", "DF005039"), cert.GetProperty("certB64").GetString());
            // Assert.Equal on sequences compares order, so the chain must come back as DF00503A
            // then DF00503B.
            Assert.Equal(new[] { Agent.B64("card-be", "DF00503A"), Agent.B64("card-be", "DF00503B") },
                cert.GetProperty("chainB64").EnumerateArray().Select(c => c.GetString()));
            Assert.Contains("MSE SET algo=01 cle=82 -> SW 9000", cert.GetProperty("log").EnumerateArray().Select(l => l.GetString()));
        }

        [Fact]
        public async Task SignsWithThePinTypedInTheDialog() {
            using var agent = new Agent("card-be");
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("contrat"));
            // Sign returns only after its dialog is answered, so each call here finishes before
            // the next opens a dialog.
            var signed = await agent.Sign(digest, "belpic", "", "1234");
            byte[] cert = Agent.CardFile("card-be", "DF005039");
            Assert.True(Agent.Verifies(signed.GetProperty("signatureB64").GetString(), digest, cert));

            // The expected counts show that cancelling with Escape costs no try: the first wrong
            // PIN after it still leaves two.
            Assert.Equal("Signature annulée sur le poste.", (await agent.Sign(digest, "belpic", "", null)).GetProperty("error").GetString());
            Assert.Equal("Code PIN incorrect — 2 essai(s) restant(s).", (await agent.Sign(digest, "belpic", "", "9999")).GetProperty("error").GetString());
            // This answer is not checked; the wrong PIN only brings the count from two to one so
            // the next reaches zero.
            await agent.Sign(digest, "belpic", "", "9999");
            Assert.Equal("Code PIN incorrect — 0 essai(s) restant(s).", (await agent.Sign(digest, "belpic", "", "9999")).GetProperty("error").GetString());
            // At zero tries even the right PIN is refused, as the card is blocked.
            Assert.StartsWith("Carte bloquée (PIN)", (await agent.Sign(digest, "belpic", "", "1234")).GetProperty("error").GetString());
        }
    }
}
