/*
 * Runs a console agent that listens on the loopback address and serves a small JSON API for a
 * smart-card reader. The API offers a health check, a read of two identity files, a fetch of the
 * signing certificate with its chain, and signing of a 32-byte digest after a PIN prompt. Main
 * parses arguments, fills the origin allow-list, starts the listener, logs reader and middleware
 * status, then handles one request at a time. Handle filters by Origin, answers preflight, and
 * dispatches by method and path to EidReader, Pkcs11Card and PinDialog, with Json building the
 * bodies. The certificate route stores a key id that a later signing call reuses when the client
 * sends none.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;

namespace VeltaNix {
  static class Program {
    const string Version = "1.0.0";
    /// <summary>
    /// Default port; --port replaces it only when the next argument parses as an integer.
    /// </summary>
    static int port = 17564;
    static bool dev = false;
    /// <summary>
    /// Module path from --pkcs11, passed to every FindModule call; null leaves the choice to
    /// FindModule.
    /// </summary>
    static string forcedModule = null;
    /// <summary>
    /// Exact-match list of Origin header values, filled once in Main before the listener starts and
    /// read on each request.
    /// </summary>
    static List<string> allowedOrigins = new List<string>();
    /// <summary>
    /// Second element of the chain from the last middleware certificate fetch; null until such a
    /// fetch succeeds.
    /// </summary>
    static byte[] lastCertId = null;

    static void Info(string s) { Console.WriteLine(s); }
    static void Ok(string s) { Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine(s); Console.ResetColor(); }
    static void Warn(string s) { Console.ForegroundColor = ConsoleColor.Yellow; Console.WriteLine(s); Console.ResetColor(); }
    static void Err(string s) { Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine(s); Console.ResetColor(); }
    static void Dim(string s) { Console.ForegroundColor = ConsoleColor.DarkGray; Console.WriteLine(s); Console.ResetColor(); }

    [STAThread]
    static int Main(string[] args) {
      Console.Title = "TelreVik Connect";
      try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
      // Flags are compared lower-cased, so --PORT also works. A value flag with nothing after it
      // is ignored, and unknown arguments are skipped; for example, --port 18000 --dev sets port
      // 18000 and turns on dev mode.
      for (int i = 0; i < args.Length; i++) {
        string a = args[i].ToLowerInvariant();
        if ((a == "--port" || a == "-port") && i + 1 < args.Length) { int p; if (int.TryParse(args[++i], out p)) port = p; }
        else if (a == "--dev" || a == "-dev") dev = true;
        else if ((a == "--pkcs11" || a == "-pkcs11") && i + 1 < args.Length) forcedModule = args[++i];
      }
      allowedOrigins.Add("https://app.telrevik.example");
      allowedOrigins.Add("https://www.telrevik.example");
      if (dev) { allowedOrigins.Add("http://localhost:3000"); allowedOrigins.Add("http://localhost:3002"); }

      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      // Start fails when the port is already taken; the agent then waits for a key so the message
      // stays readable, and exits with 1.
      try { listener.Start(); }
      catch (Exception e) {
        Err("  Impossible de démarrer sur 127.0.0.1:" + port + ".");
        Err("  " + e.Message);
        Warn("  TelreVik Connect est peut-être déjà lancé : vérifiez vos fenêtres ouvertes.");
        Console.WriteLine();
        Console.WriteLine("  Appuyez sur une touche pour fermer…");
        Console.ReadKey(true);
        return 1;
      }

      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.Cyan;
      Console.WriteLine("  TelreVik Connect v" + Version + " — agent carte d'identité");
      Console.ResetColor();
      Dim("  Agent démarré sur 127.0.0.1:" + port + " — laissez cette fenêtre ouverte.");
      Dim("  Pour arrêter : fermez la fenêtre.");
      if (dev) Warn("  Mode développement : sites locaux autorisés.");

      // Startup detection only informs: failures become warnings, and each request detects readers
      // again.
      try {
        string[] rs = EidReader.ListReaders();
        if (rs.Length > 0) Ok("  Lecteur : " + string.Join(", ", rs));
        else Warn("  Aucun lecteur détecté — branchez le lecteur, la détection est refaite à chaque opération.");
      } catch (Exception e) { Warn("  Interface carte à puce indisponible : " + e.Message); }

      string mod = null;
      try { mod = Pkcs11Card.FindModule(forcedModule); } catch { }
      if (mod != null) Ok("  Middleware détecté : " + mod);
      else Dim("  Aucun middleware détecté (nécessaire pour les cartes non belges).");
      Console.WriteLine();

      // Requests are served one after another on this thread, so an open PIN dialog holds up every
      // other request. GetContext throwing ends the loop, and Main returns 0.
      while (listener.IsListening) {
        HttpListenerContext ctx;
        try { ctx = listener.GetContext(); } catch { break; }
        try { Handle(ctx); }
        catch (Exception e) {
          Err("✗ " + e.Message);
          // Unhandled errors still answer 200 with ok false, the same shape the routes use. Send
          // can fail if the response was already closed.
          try { Send(ctx, 200, "{\"ok\":false,\"error\":" + Json.Esc(e.Message) + "}"); } catch { }
        }
      }
      return 0;
    }

    /// <summary>
    /// Writes the body as UTF-8 with an explicit length, then closes the response, so it is called
    /// at most once per request.
    /// </summary>
    static void Send(HttpListenerContext ctx, int status, string json) {
      byte[] b = Encoding.UTF8.GetBytes(json);
      ctx.Response.StatusCode = status;
      ctx.Response.ContentType = "application/json; charset=utf-8";
      ctx.Response.ContentLength64 = b.Length;
      ctx.Response.OutputStream.Write(b, 0, b.Length);
      ctx.Response.Close();
    }

    static void Handle(HttpListenerContext ctx) {
      HttpListenerRequest req = ctx.Request;
      // CORS / Private Network Access : seules les origines autorisées sont reflétées.
      string origin = req.Headers["Origin"];
      // CORS headers are echoed only for listed origins. A request without an Origin header gets
      // no CORS headers but continues to routing.
      if (origin != null && allowedOrigins.Contains(origin)) {
        ctx.Response.Headers.Add("Access-Control-Allow-Origin", origin);
        ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        ctx.Response.Headers.Add("Access-Control-Allow-Headers", "content-type");
        ctx.Response.Headers.Add("Access-Control-Allow-Private-Network", "true");
        ctx.Response.Headers.Add("Vary", "Origin");
      }
      if (origin != null && !allowedOrigins.Contains(origin)) {
        Send(ctx, 403, "{\"ok\":false,\"error\":\"Origine non autorisée.\"}");
        Warn("· requête refusée — origine non autorisée : " + origin);
        return;
      }
      // Preflight gets 204 with the headers set above, before any path check.
      if (req.HttpMethod == "OPTIONS") { ctx.Response.StatusCode = 204; ctx.Response.Close(); return; }

      string path = req.Url.AbsolutePath;

      // Health never reports failure: a reader or middleware error leaves an empty reader list or
      // a null pkcs11 field.
      if (req.HttpMethod == "GET" && path == "/health") {
        string[] rs = new string[0];
        try { rs = EidReader.ListReaders(); } catch { }
        string mod = null;
        try { mod = Pkcs11Card.FindModule(forcedModule); } catch { }
        Send(ctx, 200, "{\"ok\":true,\"agent\":\"telrevik-connect\",\"version\":" + Json.Esc(Version) +
          ",\"readers\":" + Json.ArrOfStrings(rs) + ",\"pkcs11\":" + (mod == null ? "null" : Json.Esc(mod)) + "}");
        Dim("· /health (" + (origin ?? "") + ") — lecteurs : " + string.Join(", ", rs) + (mod != null ? " · middleware : " + Path.GetFileName(mod) : ""));
        return;
      }

      if (req.HttpMethod == "POST" && path == "/read-eid") {
        // Only the first reader is used. Both reads write the same atr variable, so the response
        // carries the value from the second read.
        string[] rs = EidReader.ListReaders();
        if (rs.Length == 0) { Send(ctx, 200, "{\"ok\":false,\"error\":\"Aucun lecteur de cartes détecté.\"}"); return; }
        List<string> log = new List<string>();
        string atr;
        byte[] identity = EidReader.ReadFileIn(rs[0], new byte[] { 0xDF, 0x01 }, new byte[] { 0x40, 0x31 }, out atr, log);
        byte[] address = EidReader.ReadFileIn(rs[0], new byte[] { 0xDF, 0x01 }, new byte[] { 0x40, 0x33 }, out atr, log);
        Send(ctx, 200, "{\"ok\":true,\"reader\":" + Json.Esc(rs[0]) + ",\"atr\":" + Json.Esc(atr) +
          ",\"identityB64\":" + Json.Esc(Convert.ToBase64String(identity)) +
          ",\"addressB64\":" + Json.Esc(Convert.ToBase64String(address)) +
          ",\"log\":" + Json.ArrOfStrings(log) + "}");
        Ok("✓ /read-eid — " + rs[0] + " (" + (identity.Length + address.Length) + " octets lus)");
        return;
      }

      // Carte belge native : certificat de signature + CAs, lus directement.
      if (req.HttpMethod == "GET" && path == "/eid-cert") {
        // Any exception from these three reads or from PrepareSignatureKey switches to the
        // middleware path in the catch.
        string[] rs = EidReader.ListReaders();
        if (rs.Length == 0) { Send(ctx, 200, "{\"ok\":false,\"error\":\"Aucun lecteur de cartes détecté.\"}"); return; }
        List<string> log = new List<string>();
        string atr;
        try {
          byte[] cert = EidReader.ReadFileIn(rs[0], new byte[] { 0xDF, 0x00 }, new byte[] { 0x50, 0x39 }, out atr, log);
          byte[] ca1 = EidReader.ReadFileIn(rs[0], new byte[] { 0xDF, 0x00 }, new byte[] { 0x50, 0x3A }, out atr, log);
          byte[] ca2 = EidReader.ReadFileIn(rs[0], new byte[] { 0xDF, 0x00 }, new byte[] { 0x50, 0x3B }, out atr, log);
          // Prépare dès maintenant la clé de signature de la carte.
          EidReader.PrepareSignatureKey(rs[0], log);
          Send(ctx, 200, "{\"ok\":true,\"provider\":\"belpic\",\"reader\":" + Json.Esc(rs[0]) + ",\"atr\":" + Json.Esc(atr) +
            ",\"certB64\":" + Json.Esc(Convert.ToBase64String(cert)) +
            ",\"chainB64\":[" + Json.Esc(Convert.ToBase64String(ca1)) + "," + Json.Esc(Convert.ToBase64String(ca2)) + "]" +
            ",\"log\":" + Json.ArrOfStrings(log) + "}");
          Dim("· /eid-cert — carte belge, certificat lu (" + cert.Length + " o)");
        } catch (Exception e) {
          log.Add("Lecture directe impossible (" + e.Message + ") — essai via le middleware.");
          string mod = Pkcs11Card.FindModule(forcedModule);
          if (mod == null) {
            Send(ctx, 200, "{\"ok\":false,\"error\":\"Carte non reconnue et aucun middleware installé. Installez le middleware officiel de votre pays.\",\"log\":" + Json.ArrOfStrings(log) + "}");
            Err("✗ /eid-cert — carte inconnue, aucun middleware");
          } else {
            // chain[0] is the signing certificate and chain[1] its key id; entries from index 2
            // are returned as the chain. The reader reported is still rs[0].
            byte[][] chain = Pkcs11Card.GetSignatureCertChain(mod, log);
            List<string> intermediates = new List<string>();
            for (int i = 2; i < chain.Length; i++) intermediates.Add(Convert.ToBase64String(chain[i]));
            // Kept for later /sign-hash calls that omit certIdB64.
            lastCertId = chain[1];
            Send(ctx, 200, "{\"ok\":true,\"provider\":\"pkcs11\",\"module\":" + Json.Esc(mod) + ",\"reader\":" + Json.Esc(rs[0]) +
              ",\"certB64\":" + Json.Esc(Convert.ToBase64String(chain[0])) +
              ",\"certIdB64\":" + Json.Esc(Convert.ToBase64String(chain[1])) +
              ",\"chainB64\":" + Json.ArrOfStrings(intermediates) +
              ",\"log\":" + Json.ArrOfStrings(log) + "}");
            Dim("· /eid-cert — via middleware (" + Path.GetFileName(mod) + ")");
          }
        }
        return;
      }

      // Signature d'une empreinte SHA-256. Le PIN est saisi dans une fenêtre du poste.
      if (req.HttpMethod == "POST" && path == "/sign-hash") {
        // A missing digestB64 becomes an empty string, which decodes to zero bytes and fails the
        // length check.
        string input = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        string digestB64 = Json.Field(input, "digestB64");
        string title = Json.Field(input, "docTitle");
        string provider = Json.Field(input, "provider");
        string certIdB64 = Json.Field(input, "certIdB64");
        byte[] digest;
        try { digest = Convert.FromBase64String(digestB64 ?? ""); }
        catch { Send(ctx, 200, "{\"ok\":false,\"error\":\"Empreinte illisible.\"}"); return; }
        // A SHA-256 hash in base64 is 44 characters and decodes to 32 bytes; anything else is
        // rejected before the PIN is asked for.
        if (digest.Length != 32) { Send(ctx, 200, "{\"ok\":false,\"error\":\"Empreinte SHA-256 attendue (32 octets).\"}"); return; }
        string[] rs = EidReader.ListReaders();
        if (rs.Length == 0) { Send(ctx, 200, "{\"ok\":false,\"error\":\"Aucun lecteur de cartes détecté.\"}"); return; }
        // The dialog blocks this thread, and a null return means the user cancelled.
        string pin = PinDialog.Ask(string.IsNullOrEmpty(title) ? "(document TelreVik)" : title);
        if (pin == null) { Send(ctx, 200, "{\"ok\":false,\"error\":\"Signature annulée sur le poste.\"}"); return; }
        List<string> log = new List<string>();
        try {
          byte[] sig;
          // Only the exact string pkcs11 selects the middleware. Any other or missing provider
          // signs the raw 32-byte digest through direct card commands.
          if (provider == "pkcs11") {
            string mod = Pkcs11Card.FindModule(forcedModule);
            if (mod == null) throw new Exception("Aucun middleware installé sur ce poste.");
            byte[] prefix = new byte[] { 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            // The middleware receives the 19-byte prefix followed by the digest, 51 bytes in all.
            byte[] di = new byte[prefix.Length + 32];
            Array.Copy(prefix, 0, di, 0, prefix.Length);
            Array.Copy(digest, 0, di, prefix.Length, 32);
            // An explicit certIdB64 overrides the stored id. Invalid base64 throws here and is
            // reported by the catch below.
            byte[] certId = string.IsNullOrEmpty(certIdB64) ? lastCertId : Convert.FromBase64String(certIdB64);
            sig = Pkcs11Card.Sign(mod, certId, di, pin, log);
          } else {
            sig = EidReader.SignHash(rs[0], digest, pin, log);
          }
          // The PIN reference is cleared on both the success and failure paths.
          pin = null;
          Send(ctx, 200, "{\"ok\":true,\"signatureB64\":" + Json.Esc(Convert.ToBase64String(sig)) + ",\"log\":" + Json.ArrOfStrings(log) + "}");
          Ok("✓ /sign-hash — signature carte produite (" + sig.Length + " o)");
          foreach (string l in log) Dim("    " + l);
        } catch (Exception e) {
          pin = null;
          Send(ctx, 200, "{\"ok\":false,\"error\":" + Json.Esc(e.Message) + ",\"log\":" + Json.ArrOfStrings(log) + "}");
          Err("✗ /sign-hash — " + e.Message);
          // On failure, the card exchange log is sent back to the client and also printed to the
          // console.
          Warn("  Journal des échanges avec la carte (à transmettre au support) :");
          foreach (string l in log) Dim("    " + l);
        }
        return;
      }

      // Any other method and path pair, such as GET /read-eid, gets 404.
      Send(ctx, 404, "{\"ok\":false,\"error\":\"Endpoint inconnu.\"}");
    }
  }
}
