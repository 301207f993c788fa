/*
 * Talks to a smart card through the Windows PC/SC API to list readers, read a file by path and
 * produce a signature with the card's signing key. Each public operation opens its own context and
 * card connection and releases both in finally blocks, so no handle outlives a call. Commands are
 * raw APDUs sent with SCardTransmit. Transport failures go through Check and throw. The card's
 * status word, always taken from the last two bytes of a response, drives retries, chaining and
 * errors. SignHash runs MseSet, a PIN VERIFY and TryPso one after another on a single connection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VeltaNix {
    /// <summary>
    /// Accès PC/SC (winscard.dll presente sous Windows) pour lire un fichier
    /// de la carte d'identité électronique belge (eID) et signer avec sa clé.
    ///
    /// Lecture : SELECT du fichier par chemin, puis READ BINARY jusqu'à
    /// épuisement des données (SW 9000 / 6282).
    /// </summary>
    internal static class EidReader {
        // --- Constantes PC/SC ---
        private const uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// Shared mode lets other applications keep using the reader while a connection is held
        /// here.
        /// </summary>
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_PROTOCOL_T0 = 0x00000001;
        private const uint SCARD_PROTOCOL_T1 = 0x00000002;
        /// <summary>
        /// Passed to SCardDisconnect so the card is left as it is, neither reset nor powered down.
        /// </summary>
        private const uint SCARD_LEAVE_CARD = 0;
        /// <summary>
        /// Attribute id passed to SCardGetAttrib in ReadFileIn to fetch the card's ATR bytes.
        /// </summary>
        private const uint SCARD_ATTR_ATR_STRING = 0x00090303;

        /// <summary>
        /// Sequential layout mirrors the native two-uint header, which is why callers set
        /// cbPciLength to 8, the byte size of these two fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr r1, IntPtr r2, out IntPtr ctx);
        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr ctx);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr ctx, byte[] groups, byte[] readers, ref uint size);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr ctx, string reader, uint share, uint protocols, out IntPtr card, out uint activeProtocol);
        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr card, uint disposition);
        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr card, ref SCARD_IO_REQUEST sendPci, byte[] send, uint sendLen, IntPtr recvPci, byte[] recv, ref uint recvLen);
        [DllImport("winscard.dll")]
        private static extern int SCardGetAttrib(IntPtr card, uint attrId, byte[] attr, ref uint attrLen);

        /// <summary>
        /// Turns any nonzero PC/SC return code into an exception carrying the operation name. For
        /// example, rc 0x8010002E under "ListReaders" gives "ListReaders : erreur PC/SC
        /// 0x8010002E". Card status words are not checked here; callers test those themselves.
        /// </summary>
        private static void Check(int rc, string op) {
            if (rc != 0) {
                throw new Exception(op + " : erreur PC/SC 0x" + rc.ToString("X8"));
            }
        }

        /// <summary>
        /// Uses the two-call pattern: a first call with a null buffer returns the needed size, and
        /// a second fills a buffer of that size with NUL-separated reader names. Each non-empty
        /// name is returned.
        /// </summary>
        public static string[] ListReaders() {
            IntPtr ctx;
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx), "EstablishContext");
            try {
                uint size = 0;
                int rc = SCardListReaders(ctx, null, null, ref size);
                // Having no reader is not treated as an error; the caller gets an empty array
                // instead of an exception.
                if (rc == unchecked((int)0x8010002E)) return new string[0]; // SCARD_E_NO_READERS_AVAILABLE
                Check(rc, "ListReaders(taille)");
                byte[] buf = new byte[size];
                Check(SCardListReaders(ctx, null, buf, ref size), "ListReaders");
                // The size includes the terminating NULs, which become empty strings after the
                // split and are dropped in the loop below.
                string raw = Encoding.ASCII.GetString(buf, 0, (int)size);
                List<string> list = new List<string>();
                foreach (string r in raw.Split(new char[] { '\0' })) {
                    if (r.Length > 0) list.Add(r);
                }
                return list.ToArray();
            } finally {
                // Runs even when a Check above throws, so the context is not leaked.
                SCardReleaseContext(ctx);
            }
        }

        /// <summary>
        /// Lit le fichier identifié par son identifiant dans le répertoire
        /// 3F00/DF01 (carte belge). Retourne le contenu complet du fichier.
        /// </summary>
        public static byte[] ReadFile(string reader, byte[] fileId, out string atr, List<string> log) {
            // Fixes the directory to DF01, so the selected path is 3F00, DF01, then fileId.
            return ReadFileIn(reader, new byte[] { 0xDF, 0x01 }, fileId, out atr, log);
        }

        /// <summary>Sélectionne la clé privée de SIGNATURE (MSE key reference 82).</summary>
        public static void PrepareSignatureKey(string reader, List<string> log) {
            // Checks only that the card accepts MSE SET with algorithm 01 on a throwaway
            // connection, and throws otherwise. SignHash does not rely on this call, because it
            // sends its own MSE SET on its own connection.
            IntPtr ctx;
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx), "EstablishContext");
            try {
                IntPtr card;
                uint prot;
                Check(SCardConnect(ctx, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out card, out prot), "Connexion");
                try {
                    // The protocol is the one negotiated by SCardConnect. The value 8 is the
                    // struct's size.
                    SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST(); pci.dwProtocol = prot; pci.cbPciLength = 8;
                    int sw = MseSet(card, ref pci, 0x01, log);
                    if (sw != 0x9000) {
                        throw new Exception("Clé de signature indisponible (SW " + sw.ToString("X4") + ").");
                    }
                } finally {
                    SCardDisconnect(card, SCARD_LEAVE_CARD);
                }
            } finally {
                SCardReleaseContext(ctx);
            }
        }

        /// <summary>
        /// Patches the algorithm byte into the fixed MSE SET template, so algo 0x08 turns byte 7
        /// into 08, and returns the status word without throwing so each caller decides what a
        /// refusal means.
        /// </summary>
        private static int MseSet(IntPtr card, ref SCARD_IO_REQUEST pci, byte algo, List<string> log) {
            byte[] mse = new byte[] { 0x00, 0x22, 0x41, 0xB6, 0x05, 0x04, 0x80, 0x00, 0x84, 0x82 };
            mse[7] = algo;
            // 258 bytes holds up to 256 data bytes plus the two status bytes.
            byte[] resp = new byte[258]; uint rlen = 258;
            Check(SCardTransmit(card, ref pci, mse, (uint)mse.Length, IntPtr.Zero, resp, ref rlen), "MSE SET");
            // The status word is the last two bytes, so a response ending 90 00 gives 0x9000.
            int sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
            log.Add("MSE SET algo=" + algo.ToString("X2") + " cle=82 -> SW " + sw.ToString("X4"));
            return sw;
        }

        /// <summary>
        /// Soumet les données dans PSO COMPUTE DIGITAL SIGNATURE : d'abord Lc
        /// seul, puis avec Le=0x00 si la carte répond 6700, puis avec le Le
        /// imposé si elle répond 6Cxx ; récupère ensuite les octets restants via
        /// GET RESPONSE (61xx).
        /// Retourne le SW final ; remplit outSig avec les octets accumulés.
        /// </summary>
        private static int TryPso(IntPtr card, ref SCARD_IO_REQUEST pci, byte[] data, List<byte> outSig, List<string> log) {
            // Lc is a single byte, so data must fit in 255 bytes. The 32-byte digest and the
            // 51-byte DigestInfo both fit.
            byte[] pso = new byte[5 + data.Length];
            pso[0] = 0x00; pso[1] = 0x2A; pso[2] = 0x9E; pso[3] = 0x9A;
            pso[4] = (byte)data.Length;
            Array.Copy(data, 0, pso, 5, data.Length);
            byte[] resp = new byte[600]; uint rlen = 600;
            Check(SCardTransmit(card, ref pci, pso, (uint)pso.Length, IntPtr.Zero, resp, ref rlen), "PSO");
            int sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
            log.Add("  PSO Lc=" + data.Length + " sans Le -> SW " + sw.ToString("X4") + " (" + (rlen - 2) + " o)");
            // When the card reports 6700, the same command is resent with a trailing Le of 00.
            if (sw == 0x6700) {
                byte[] pso2 = new byte[pso.Length + 1];
                Array.Copy(pso, 0, pso2, 0, pso.Length);
                pso2[pso2.Length - 1] = 0x00;
                resp = new byte[600]; rlen = 600;
                Check(SCardTransmit(card, ref pci, pso2, (uint)pso2.Length, IntPtr.Zero, resp, ref rlen), "PSO/Le");
                sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
                log.Add("  PSO avec Le=00 -> SW " + sw.ToString("X4") + " (" + (rlen - 2) + " o)");
            }
            // Tested after the 6700 branch, so it can also follow that retry. A 6Cxx status
            // carries the length to ask for, for example 6C80 leads to a resend with Le 0x80.
            if ((sw >> 8) == 0x6C) {
                byte[] pso3 = new byte[pso.Length + 1];
                Array.Copy(pso, 0, pso3, 0, pso.Length);
                pso3[pso3.Length - 1] = (byte)(sw & 0xFF);
                resp = new byte[600]; rlen = 600;
                Check(SCardTransmit(card, ref pci, pso3, (uint)pso3.Length, IntPtr.Zero, resp, ref rlen), "PSO/6C");
                sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
                log.Add("  PSO Le imposé -> SW " + sw.ToString("X4") + " (" + (rlen - 2) + " o)");
            }
            // Only the data from the last of these up to three commands is kept. Responses
            // replaced by a retry are discarded.
            for (int i = 0; i < (int)rlen - 2; i++) outSig.Add(resp[i]);
            // Each 61xx means xx more bytes are waiting. GET RESPONSE asks for exactly xx bytes
            // and is repeated until another status arrives. For example, 6180 followed by 9000
            // appends 128 more bytes.
            while ((sw >> 8) == 0x61) {
                byte[] gr = new byte[] { 0x00, 0xC0, 0x00, 0x00, (byte)(sw & 0xFF) };
                resp = new byte[600]; rlen = 600;
                Check(SCardTransmit(card, ref pci, gr, 5, IntPtr.Zero, resp, ref rlen), "GET RESPONSE");
                sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
                for (int j = 0; j < (int)rlen - 2; j++) outSig.Add(resp[j]);
                log.Add("  GET RESPONSE -> SW " + sw.ToString("X4") + " (total " + outSig.Count + " o)");
            }
            // outSig may already hold bytes even when this status is not 9000, so callers must
            // test both.
            return sw;
        }

        /// <summary>
        /// Signe le condensé SHA-256 (32 o) avec la clé privée de signature de
        /// la carte belge : MSE SET, VERIFY PIN, puis essais successifs de
        /// plusieurs algorithmes et formats (DigestInfo ou empreinte brute)
        /// jusqu'à obtenir une signature.
        /// </summary>
        public static byte[] SignHash(string reader, byte[] digest, string pin, List<string> log) {
            // Every step runs on one connection. A PIN failure throws at once, while each refused
            // signature variant only moves on to the next one.
            IntPtr ctx;
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx), "EstablishContext");
            try {
                IntPtr card;
                uint prot;
                Check(SCardConnect(ctx, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out card, out prot), "Connexion");
                try {
                    SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST(); pci.dwProtocol = prot; pci.cbPciLength = 8;
                    int swInit = MseSet(card, ref pci, 0x01, log);
                    if (swInit != 0x9000) {
                        throw new Exception("MSE SET : SW " + swInit.ToString("X4"));
                    }

                    // PIN de signature en BCD, paddé à 8 octets en 0xFF.
                    byte[] pinField = new byte[8];
                    // The first byte packs 0x20 with the digit count, so a 5-digit PIN gives 0x25.
                    pinField[0] = (byte)(0x20 | pin.Length);
                    for (int i = 1; i < 8; i++) pinField[i] = 0xFF;
                    // Packs two digits per byte, high nibble first; a lone last digit keeps F in
                    // its low nibble. For example, "12345" yields 25 12 34 5F FF FF FF FF.
                    for (int i = 0; i < pin.Length; i++) {
                        int byteIdx = 1 + i / 2;
                        int v = pin[i] - '0';
                        if ((i % 2) == 0) pinField[byteIdx] = (byte)((v << 4) | 0x0F);
                        else pinField[byteIdx] = (byte)((pinField[byteIdx] & 0xF0) | v);
                    }
                    byte[] verify = new byte[] { 0x00, 0x20, 0x00, 0x01, 0x08,
                        pinField[0], pinField[1], pinField[2], pinField[3], pinField[4], pinField[5], pinField[6], pinField[7] };
                    byte[] vr = new byte[258];
                    uint vrlen = 258;
                    Check(SCardTransmit(card, ref pci, verify, (uint)verify.Length, IntPtr.Zero, vr, ref vrlen), "VERIFY PIN");
                    // Clears the PIN copies right after a successful transmit, before any
                    // status-dependent throw below.
                    Array.Clear(pinField, 0, pinField.Length);
                    Array.Clear(verify, 0, verify.Length);
                    int sw = (vr[vrlen - 2] << 8) | vr[vrlen - 1];
                    log.Add("VERIFY PIN -> SW " + sw.ToString("X4"));
                    if (sw != 0x9000) {
                        // The low nibble of 63Cx is the number of tries left, so 63C2 reports 2
                        // remaining attempts.
                        if ((sw & 0xFFF0) == 0x63C0) throw new Exception("Code PIN incorrect — " + (sw & 0xF) + " essai(s) restant(s).");
                        if (sw == 0x6983) throw new Exception("Carte bloquée (PIN) — déblocage nécessaire auprès de la commune.");
                        throw new Exception("VERIFY PIN : SW " + sw.ToString("X4"));
                    }

                    // PKCS#1 v1.5 SHA-256 DigestInfo (51 o).
                    byte[] sha256DerPrefix = new byte[] { 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
                    // Prefix plus digest gives 19 + 32 = 51 bytes for a SHA-256 digest, which
                    // matches the sizes written in the log.
                    byte[] digestInfo = new byte[sha256DerPrefix.Length + digest.Length];
                    Array.Copy(sha256DerPrefix, 0, digestInfo, 0, sha256DerPrefix.Length);
                    Array.Copy(digest, 0, digestInfo, sha256DerPrefix.Length, digest.Length);

                    // Variantes essayées dans l'ordre : algorithme MSE et format
                    // des données (DigestInfo ou empreinte brute).
                    byte[] algosToTry = new byte[] { 0x01, 0x01, 0x08, 0x04, 0x02 };
                    bool[] sendsDigestInfo = new bool[] { true, false, false, false, true };
                    for (int attempt = 0; attempt < algosToTry.Length; attempt++) {
                        byte mseAlgo = algosToTry[attempt];
                        byte[] payload = sendsDigestInfo[attempt] ? digestInfo : digest;
                        log.Add("Essai " + (attempt + 1) + "/" + algosToTry.Length + " : algo=" + mseAlgo.ToString("X2")
                            + (sendsDigestInfo[attempt] ? " + DigestInfo (51 o)" : " + empreinte brute (32 o)"));

                        // Renvoie le MSE SET avec l'algorithme de cette tentative.
                        int mseSw = MseSet(card, ref pci, mseAlgo, log);
                        // A refused algorithm is logged and skipped; no signature is attempted
                        // with it.
                        if (mseSw != 0x9000) {
                            log.Add("  (algorithme refusé par la carte, essai suivant)");
                            continue;
                        }

                        // PSO COMPUTE DIGITAL SIGNATURE, puis GET RESPONSE tant que la carte répond 61xx.
                        List<byte> sigChunks = new List<byte>();
                        int psoSw = TryPso(card, ref pci, payload, sigChunks, log);
                        // Success needs both 9000 and at least one signature byte; anything else
                        // falls through to the next variant.
                        if (psoSw == 0x9000 && sigChunks.Count > 0) {
                            log.Add("OK : signature produite (" + sigChunks.Count + " o) avec algo=" + mseAlgo.ToString("X2"));
                            return sigChunks.ToArray();
                        }
                    }
                    // Reached only after all five variants have failed.
                    throw new Exception("La carte a refusé toutes les variantes de signature connues — transmettez le journal au support TelreVik.");
                } finally {
                    SCardDisconnect(card, SCARD_LEAVE_CARD);
                }
            } finally {
                SCardReleaseContext(ctx);
            }
        }

        /// <summary>
        /// Lecture générique d'un fichier : SELECT par chemin complet
        /// (3F00 + répertoire + fichier) puis READ BINARY par blocs de 0xF8
        /// jusqu'à la fin du fichier.
        /// </summary>
        public static byte[] ReadFileIn(string reader, byte[] df, byte[] fileId, out string atr, List<string> log) {
            IntPtr ctx;
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx), "EstablishContext");
            try {
                IntPtr card;
                uint prot;
                Check(SCardConnect(ctx, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out card, out prot), "Connexion à la carte (carte insérée ?)");
                try {
                    // If the attribute cannot be read, atr becomes an empty string instead of
                    // causing an exception.
                    byte[] atrBuf = new byte[36];
                    uint atrLen = 36;
                    // Bytes are formatted as space-separated hex pairs, so bytes 0x01 0xAB become
                    // "01 AB".
                    atr = (SCardGetAttrib(card, SCARD_ATTR_ATR_STRING, atrBuf, ref atrLen) == 0)
                        ? BitConverter.ToString(atrBuf, 0, (int)atrLen).Replace("-", " ")
                        : "";

                    SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST();
                    pci.dwProtocol = prot;
                    pci.cbPciLength = 8;

                    // SELECT par chemin depuis 3F00 : 00 A4 08 0C + chemin.
                    {
                        // With a two-byte fileId AA BB, the path is 3F 00 DF 01 AA BB and Lc is 6.
                        byte[] path = new byte[2 + df.Length + fileId.Length];
                        path[0] = 0x3F; path[1] = 0x00;
                        Array.Copy(df, 0, path, 2, df.Length);
                        Array.Copy(fileId, 0, path, 2 + df.Length, fileId.Length);
                        byte[] sel = new byte[5 + path.Length];
                        sel[0] = 0x00; sel[1] = 0xA4; sel[2] = 0x08; sel[3] = 0x0C;
                        sel[4] = (byte)path.Length;
                        Array.Copy(path, 0, sel, 5, path.Length);
                        byte[] resp = new byte[258];
                        uint rlen = 258;
                        Check(SCardTransmit(card, ref pci, sel, (uint)sel.Length, IntPtr.Zero, resp, ref rlen), "SELECT");
                        int sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
                        log.Add("SELECT " + BitConverter.ToString(fileId).Replace("-", "") + " -> SW " + sw.ToString("X4"));
                        // Any status other than 9000 stops the read before any READ BINARY is
                        // sent.
                        if (sw != 0x9000) {
                            throw new Exception("SELECT refusé (SW " + sw.ToString("X4") + ") — carte non reconnue.");
                        }
                    }

                    List<byte> data = new List<byte>();
                    // Each read first asks for 0xF8 (248) bytes. A 6Cxx answer can lower this for
                    // all later reads.
                    byte le = 0xF8;
                    int offset = 0;
                    // The offset goes into P1 masked with 0x7F and into P2, giving 15 bits. For
                    // example, offset 300 gives P1 01 and P2 2C, and the loop stops before offset
                    // could pass that range.
                    while (offset < 32768) {
                        byte[] apdu = new byte[] { 0x00, 0xB0, (byte)((offset >> 8) & 0x7F), (byte)(offset & 0xFF), le };
                        byte[] resp = new byte[258];
                        uint rlen = 258;
                        Check(SCardTransmit(card, ref pci, apdu, 5, IntPtr.Zero, resp, ref rlen), "READ BINARY");
                        int sw = (resp[rlen - 2] << 8) | resp[rlen - 1];
                        int n = (int)rlen - 2;

                        // On 6Cxx the same offset is read again with Le set to xx. A zero xx ends
                        // the loop instead of retrying.
                        if ((sw >> 8) == 0x6C) {
                            le = (byte)(sw & 0xFF);
                            if (le == 0) break;
                            continue; // même offset, autre taille
                        }
                        // 6282 marks the end of the file with data still returned. A 9000 carrying
                        // zero bytes also ends the loop, so it cannot spin.
                        if (sw == 0x9000 || sw == 0x6282) {
                            for (int i = 0; i < n; i++) data.Add(resp[i]);
                            offset += n;
                            if (sw == 0x6282) break; // fin normale du fichier
                            if (n == 0) break;
                            continue;
                        }
                        // 6B00 is read as the offset having passed the end, as when the file
                        // length is an exact multiple of the block size.
                        if (sw == 0x6B00) break; // hors limites : fin
                        // Any other status throws, and the bytes gathered so far are discarded.
                        throw new Exception("READ BINARY : SW " + sw.ToString("X4"));
                    }
                    log.Add("Fichier lu : " + data.Count + " octets");
                    return data.ToArray();
                } finally {
                    SCardDisconnect(card, SCARD_LEAVE_CARD);
                }
            } finally {
                SCardReleaseContext(ctx);
            }
        }
    }
}
