using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// One display and one keyboard answer the PIN dialogs: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaNix.Tests {
    /// <summary>The agent started as the README starts it: under Mono, with the stand-ins of stubs/out.</summary>
    sealed class Agent : IDisposable {
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = Path.Combine(Root, "stubs", "out");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public readonly int Port;
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();

        /// <summary>Starts the agent on CARD, a folder of stubs/out (null: STANDIN_CARD unset), and waits for its banner.</summary>
        public Agent(string card, params string[] args) : this(card, FreePort(), args) { }

        public Agent(string card, int port, params string[] args) {
            Port = port;
            var psi = new ProcessStartInfo("mono") {
                WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "TelreVikConnect.exe"));
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add(port.ToString());
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["LD_LIBRARY_PATH"] = Stubs;
            psi.Environment["LD_PRELOAD"] = Path.Combine(Stubs, "libkernel32.so");
            psi.Environment.Remove("STANDIN_CARD");
            if (card != null) psi.Environment["STANDIN_CARD"] = Path.Combine(Stubs, card);
            Process = Process.Start(psi);
            Process.StandardInput.Close();
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // The banner ends with the middleware line; a failed start ends the process.
            for (int i = 0; i < 300 && !Output.Contains("iddleware") && !Process.HasExited; i++) Thread.Sleep(100);
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public Task<HttpResponseMessage> Send(HttpMethod method, string path, string origin = null, string body = null) {
            var req = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + path);
            if (origin != null) req.Headers.Add("Origin", origin);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return Http.SendAsync(req);
        }

        public async Task<JsonElement> Json(HttpMethod method, string path, string body = null) {
            var resp = await Send(method, path, null, body);
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Asks for a signature of DIGEST and answers the PIN dialog as a user does, with xdotool:
        /// types PIN and Return, or presses Escape when PIN is null.
        /// </summary>
        public async Task<JsonElement> Sign(byte[] digest, string provider, string certIdB64, string pin) {
            var answer = Json(HttpMethod.Post, "/sign-hash", "{\"digestB64\":\"" + Convert.ToBase64String(digest) +
                "\",\"docTitle\":\"Contrat\",\"provider\":\"" + provider + "\",\"certIdB64\":\"" + certIdB64 + "\"}");
            // The dialog's title, "TelreVik Connect — signature par carte d'identité": xdotool matches
            // WM_NAME, where Mono writes the UTF-8 bytes as Latin-1, so the pattern keeps to ASCII.
            Xdotool("search", "--sync", "--onlyvisible", "--name", "^TelreVik Connect .+ signature par carte d'identit");
            Thread.Sleep(500);  // the dialog gives the focus to the PIN box once shown
            if (pin != null) Xdotool("type", "--delay", "30", pin);
            Xdotool("key", pin != null ? "Return" : "Escape");
            return await answer;
        }

        /// <summary>True when SIGNATURE is the RSA PKCS#1 SHA-256 signature of DIGEST by the certificate CERT's key.</summary>
        public static bool Verifies(string signatureB64, byte[] digest, byte[] cert) {
            using RSA key = X509CertificateLoader.LoadCertificate(cert).GetRSAPublicKey();
            return key.VerifyHash(digest, Convert.FromBase64String(signatureB64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>The bytes of FILE in the sample card CARD of stubs/out.</summary>
        public static byte[] CardFile(string card, string file) => File.ReadAllBytes(Path.Combine(Stubs, card, file));

        public static string B64(string card, string file) => Convert.ToBase64String(CardFile(card, file));

        static void Xdotool(params string[] args) {
            using var p = Process.Start(new ProcessStartInfo("xdotool", args));
            if (!p.WaitForExit(30000)) { p.Kill(); throw new TimeoutException("xdotool " + string.Join(" ", args)); }
        }

        static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindRoot() {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "src", "VeltaNix.csproj"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public void Dispose() {
            try { Process.Kill(); } catch (InvalidOperationException) { }
            Process.WaitForExit();
            Process.Dispose();
        }
    }
}
