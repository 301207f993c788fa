/*
 * Drives a smart card's PKCS#11 module loaded at run time: it fetches the module's function table
 * and calls each entry through a delegate. GetSignatureCertChain and Sign each call Open, do their
 * work, then call Close, which closes the session and finalizes the library. Nothing carries over
 * between calls except the static table fl, which every Open overwrites. GetSignatureCertChain
 * finds the non-repudiation certificate and its CKA_ID. Sign takes such an ID to pick the private
 * key and signs a prebuilt DigestInfo. FindModule chooses the module path that both of them need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VeltaNix
{
    // Interface directe avec le middleware de la carte (PKCS#11) :
    // lecture du certificat de signature, puis signature RSA du digest.
    internal static class Pkcs11Card
    {
        /// <summary>
        /// Attribute, object class, session flag, user type and mechanism codes from the PKCS#11
        /// standard, passed as 32-bit values in the templates and calls below.
        /// </summary>
        const uint CKA_CLASS = 0x00, CKA_VALUE = 0x11, CKA_ID = 0x102;
        const uint CKO_CERTIFICATE = 0x01, CKO_PRIVATE_KEY = 0x03;
        const uint CKF_SERIAL_SESSION = 0x04;
        const uint CKU_USER = 1;
        const uint CKM_RSA_PKCS = 0x01;

        /// <summary>
        /// One template entry holds an attribute type, a pointer to its value buffer and its length
        /// in bytes. A zero pointer asks the module only for the length, which is how GetAttr's
        /// first call works.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CK_ATTRIBUTE { public uint type; public IntPtr pValue; public uint valueLen; }

        /// <summary>
        /// Arguments for C_Initialize. Open leaves the four mutex callbacks zero and sets only the
        /// flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CK_C_INITIALIZE_ARGS
        {
            public IntPtr CreateMutex, DestroyMutex, LockMutex, UnlockMutex;
            public uint flags;
            public IntPtr pReserved;
        }

        /// <summary>
        /// Mechanism selector. Sign uses it with no parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CK_MECHANISM { public uint mechanism; public IntPtr pParameter; public uint parameterLen; }

        /// <summary>
        /// Mirrors the start of the module's function table: the version bytes, then the entry
        /// points in table order through C_Sign. Each pointer is read by position, so the field
        /// order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CK_FUNCTION_LIST
        {
            public byte major, minor;
            public IntPtr C_Initialize, C_Finalize, C_GetInfo, C_GetFunctionList,
                C_GetSlotList, C_GetSlotInfo, C_GetTokenInfo, C_GetMechanismList, C_GetMechanismInfo,
                C_InitToken, C_InitPIN, C_SetPIN, C_OpenSession, C_CloseSession, C_CloseAllSessions,
                C_GetSessionInfo, C_GetOperationState, C_SetOperationState, C_Login, C_Logout,
                C_CreateObject, C_CopyObject, C_DestroyObject, C_GetObjectSize, C_GetAttributeValue,
                C_SetAttributeValue, C_FindObjectsInit, C_FindObjects, C_FindObjectsFinal,
                C_EncryptInit, C_Encrypt, C_EncryptUpdate, C_EncryptFinal,
                C_DecryptInit, C_Decrypt, C_DecryptUpdate, C_DecryptFinal,
                C_DigestInit, C_Digest, C_DigestUpdate, C_DigestKey, C_DigestFinal,
                C_SignInit, C_Sign;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Function table of the module most recently opened. Open fills it, and every other helper
        /// here reads it, so Open must run first.
        /// </summary>
        static CK_FUNCTION_LIST fl;

        /// <summary>
        /// Wraps a raw entry point in a delegate of type T. The cast goes through object because
        /// the marshaller returns a plain Delegate.
        /// </summary>
        static T Fn<T>(IntPtr p) { return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T)); }

        /// <summary>
        /// Delegate shapes for the table entries, all using the C calling convention. A uint
        /// carries each handle, length and return code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_GetFunctionList(out IntPtr list);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_Init(IntPtr args);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_GetSlotList(byte tokenPresent, uint[] slots, ref uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_OpenSession(uint slot, uint flags, IntPtr app, IntPtr notify, out uint session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_CloseSession(uint session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_Final(IntPtr args);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_Login(uint session, uint userType, byte[] pin, uint pinLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_FindInit(uint session, CK_ATTRIBUTE[] tmpl, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_Find(uint session, uint[] objects, uint maxCount, out uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_FindFinal(uint session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_GetAttr(uint session, uint obj, [In, Out] CK_ATTRIBUTE[] tmpl, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_SignInit(uint session, ref CK_MECHANISM mech, uint key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint D_Sign(uint session, byte[] data, uint dataLen, byte[] sig, ref uint sigLen);

        /// <summary>
        /// Turns any non-zero return value into an exception that names the operation. For example,
        /// rv = 0x1B is shown as 0x0000001B.
        /// </summary>
        static void Ck(uint rv, string op)
        {
            if (rv != 0) throw new Exception(op + " : erreur PKCS#11 0x" + rv.ToString("X8"));
        }

        // Ouvre le middleware, une session utile, retourne le handle de session
        static uint Open(string modulePath, List<string> log)
        {
            // Each loading failure throws its own message: first a file that cannot be loaded,
            // then a file that has no C_GetFunctionList export.
            IntPtr lib = LoadLibrary(modulePath);
            if (lib == IntPtr.Zero)
                throw new Exception("Module du middleware introuvable ou illisible : " + modulePath);
            IntPtr pGetList = GetProcAddress(lib, "C_GetFunctionList");
            if (pGetList == IntPtr.Zero)
                throw new Exception("Ce fichier n'est pas un module PKCS#11 valide.");

            IntPtr pList;
            // Copies the module's table into fl, then logs the module path and the version bytes.
            Ck(Fn<D_GetFunctionList>(pGetList)(out pList), "C_GetFunctionList");
            fl = (CK_FUNCTION_LIST)Marshal.PtrToStructure(pList, typeof(CK_FUNCTION_LIST));
            log.Add("Middleware chargé : " + modulePath + " (Cryptoki " + fl.major + "." + fl.minor + ")");

            // initialisation avec verrouillage par l'OS
            var args = new CK_C_INITIALIZE_ARGS();
            args.flags = 0x2; // CKF_OS_LOCKING_OK
            // The args struct is marshalled to unmanaged memory and freed as soon as C_Initialize
            // returns. A library that is already initialized counts as success.
            IntPtr pArgs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CK_C_INITIALIZE_ARGS)));
            Marshal.StructureToPtr(args, pArgs, false);
            uint rv = Fn<D_Init>(fl.C_Initialize)(pArgs);
            Marshal.FreeHGlobal(pArgs);
            if (rv != 0 && rv != 0x191 /*CKR_CRYPTOKI_ALREADY_INITIALIZED*/)
                Ck(rv, "C_Initialize");

            uint count = 0;
            // Slots are read in two passes. The first call, with a null array and 1 to mean "only
            // slots with a card", returns just the count, and the second fills an array of that
            // size.
            Ck(Fn<D_GetSlotList>(fl.C_GetSlotList)(1, null, ref count), "C_GetSlotList");
            if (count == 0) throw new Exception("Aucune carte détectée par le middleware (carte insérée ?).");
            uint[] slots = new uint[count];
            Ck(Fn<D_GetSlotList>(fl.C_GetSlotList)(1, slots, ref count), "C_GetSlotList");
            log.Add("Emplacements avec carte : " + count);

            uint session;
            // Only the first slot with a card is used. The session is read-only, because only
            // CKF_SERIAL_SESSION is set.
            Ck(Fn<D_OpenSession>(fl.C_OpenSession)(slots[0], CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, out session), "C_OpenSession");
            return session;
        }

        /// <summary>
        /// Closes the session and finalizes the library, swallowing any exception so that it can
        /// run in finally blocks without hiding the error that got there first.
        /// </summary>
        static void Close(uint session)
        {
            try { Fn<D_CloseSession>(fl.C_CloseSession)(session); } catch { }
            try { Fn<D_Final>(fl.C_Finalize)(IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// Reads one attribute in two calls: the first, with a zero pointer, gets the length, and
        /// the second fills a buffer of that size. It returns null instead of throwing on a
        /// non-zero return code, an empty value, or a length above 0x20000 (131072 bytes).
        /// </summary>
        static byte[] GetAttr(uint session, uint obj, uint attr)
        {
            var t = new CK_ATTRIBUTE[1];
            t[0].type = attr; t[0].pValue = IntPtr.Zero; t[0].valueLen = 0;
            if (Fn<D_GetAttr>(fl.C_GetAttributeValue)(session, obj, t, 1) != 0) return null;
            if (t[0].valueLen == 0 || t[0].valueLen > 0x20000) return null;
            // The unmanaged buffer is freed in finally, even when the second read fails and null
            // is returned.
            IntPtr buf = Marshal.AllocHGlobal((int)t[0].valueLen);
            try
            {
                t[0].pValue = buf;
                if (Fn<D_GetAttr>(fl.C_GetAttributeValue)(session, obj, t, 1) != 0) return null;
                byte[] data = new byte[t[0].valueLen];
                Marshal.Copy(buf, data, 0, (int)t[0].valueLen);
                return data;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // Recherche d'objets par classe et éventuellement par identifiant
        static List<uint> FindObjects(uint session, uint objClass, byte[] id)
        {
            // The class is written as a 4-byte integer in unmanaged memory. CKA_ID joins the
            // template only for a non-null, non-empty id, so a null or empty id searches by class
            // alone.
            var tmpl = new List<CK_ATTRIBUTE>();
            IntPtr pClass = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(pClass, (int)objClass);
            CK_ATTRIBUTE a0 = new CK_ATTRIBUTE();
            a0.type = CKA_CLASS; a0.pValue = pClass; a0.valueLen = 4;
            tmpl.Add(a0);

            IntPtr pId = IntPtr.Zero;
            if (id != null && id.Length > 0)
            {
                pId = Marshal.AllocHGlobal(id.Length);
                Marshal.Copy(id, 0, pId, id.Length);
                CK_ATTRIBUTE a1 = new CK_ATTRIBUTE();
                a1.type = CKA_ID; a1.pValue = pId; a1.valueLen = (uint)id.Length;
                tmpl.Add(a1);
            }

            try
            {
                var arr = tmpl.ToArray();
                // Handles arrive in batches of 16. The loop stops on an error, on an empty batch,
                // or on a short batch: for example, 20 matching objects arrive as 16 and then 4,
                // and the batch of 4 ends the loop.
                Ck(Fn<D_FindInit>(fl.C_FindObjectsInit)(session, arr, (uint)arr.Length), "C_FindObjectsInit");
                var found = new List<uint>();
                uint[] batch = new uint[16];
                uint n;
                while (Fn<D_Find>(fl.C_FindObjects)(session, batch, 16, out n) == 0 && n > 0)
                {
                    for (int i = 0; i < n; i++) found.Add(batch[i]);
                    if (n < 16) break;
                }
                // Ends the search, so the session can start another search later, as Sign does
                // when its first key lookup finds nothing.
                Fn<D_FindFinal>(fl.C_FindObjectsFinal)(session);
                return found;
            }
            finally
            {
                // Both template buffers are released here, even when a call above throws.
                Marshal.FreeHGlobal(pClass);
                if (pId != IntPtr.Zero) Marshal.FreeHGlobal(pId);
            }
        }

        // Retourne la chaîne : [0] = cert signature, [1] = CKA_ID de la paire, puis les autres certs
        public static byte[][] GetSignatureCertChain(string modulePath, List<string> log)
        {
            uint session = Open(modulePath, log);
            try
            {
                // Every certificate object is read. Values that are missing, or that fail to parse
                // as X.509, are skipped without error.
                List<uint> certs = FindObjects(session, CKO_CERTIFICATE, null);
                log.Add("Certificats sur la carte : " + certs.Count);

                byte[] signDer = null, signId = null;
                List<byte[]> others = new List<byte[]>();
                foreach (uint o in certs)
                {
                    byte[] der = GetAttr(session, o, CKA_VALUE);
                    if (der == null) continue;
                    X509Certificate2 c;
                    try { c = new X509Certificate2(der); } catch { continue; }
                    bool isSign = false;
                    // A certificate counts as the signing one when its key usage includes
                    // non-repudiation. Only the first such certificate is kept, and later ones go
                    // into others with the rest.
                    foreach (X509Extension ext in c.Extensions)
                    {
                        var ku = ext as X509KeyUsageExtension;
                        if (ku != null && (ku.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0)
                            isSign = true;
                    }
                    if (isSign && signDer == null)
                    {
                        signDer = der;
                        // This CKA_ID links the certificate to its private key and may be null.
                        signId = GetAttr(session, o, CKA_ID);
                        log.Add("Certificat de signature : " + c.Subject);
                    }
                    else others.Add(der);
                }
                if (signDer == null) throw new Exception("Aucun certificat de signature (non-répudiation) sur cette carte.");

                var chain = new List<byte[]>();
                chain.Add(signDer);
                // An empty array goes at index 1 when no CKA_ID could be read, so the other
                // certificates always start at index 2.
                chain.Add(signId == null ? new byte[0] : signId);
                foreach (byte[] o in others) chain.Add(o);
                return chain.ToArray();
            }
            finally { Close(session); }
        }

        // Signe digestInfo (DigestInfo déjà construit, mécanisme RSA PKCS#1 v1.5)
        public static byte[] Sign(string modulePath, byte[] certId, byte[] digestInfo, string pin, List<string> log)
        {
            uint session = Open(modulePath, log);
            try
            {
                // The PIN is sent as ASCII bytes, so any non-ASCII character becomes '?'. The byte
                // copy is cleared right after C_Login whatever the result.
                byte[] pinBytes = Encoding.ASCII.GetBytes(pin);
                uint rv = Fn<D_Login>(fl.C_Login)(session, CKU_USER, pinBytes, (uint)pinBytes.Length);
                Array.Clear(pinBytes, 0, pinBytes.Length);
                // Wrong-PIN and locked-card codes get their own messages. A user who is already
                // logged in is treated as success, and any other non-zero code throws.
                if (rv == 0xA0) throw new Exception("Code PIN incorrect.");
                if (rv == 0xA4) throw new Exception("Carte bloquée (trop d'essais) — déblocage nécessaire.");
                if (rv != 0 && rv != 0x100 /*CKR_USER_ALREADY_LOGGED_IN*/) Ck(rv, "C_Login");
                log.Add("Code PIN accepté par le middleware.");

                // la clé privée liée au certificat de signature, sinon la première clé privée disponible
                List<uint> keys = FindObjects(session, CKO_PRIVATE_KEY, certId);
                // With a null or empty certId, the first search already lists every private key,
                // so this retry only matters when the ID matched no key. If several keys match,
                // keys[0] is used.
                if (keys.Count == 0) keys = FindObjects(session, CKO_PRIVATE_KEY, null);
                if (keys.Count == 0) throw new Exception("Clé privée de signature introuvable sur la carte.");
                log.Add("Clé privée trouvée (" + keys.Count + " candidate(s)).");

                // CKM_RSA_PKCS applies PKCS#1 v1.5 padding to its input exactly as given, so
                // digestInfo must already hold the encoded DigestInfo, not a bare hash.
                CK_MECHANISM mech = new CK_MECHANISM();
                mech.mechanism = CKM_RSA_PKCS;
                mech.pParameter = IntPtr.Zero; mech.parameterLen = 0;
                Ck(Fn<D_SignInit>(fl.C_SignInit)(session, ref mech, keys[0]), "C_SignInit");

                uint sigLen = 0;
                // Signing runs in two passes. A null buffer returns only the signature length, and
                // the second call fills sig and may report a smaller sigLen.
                Ck(Fn<D_Sign>(fl.C_Sign)(session, digestInfo, (uint)digestInfo.Length, null, ref sigLen), "C_Sign(taille)");
                byte[] sig = new byte[sigLen];
                Ck(Fn<D_Sign>(fl.C_Sign)(session, digestInfo, (uint)digestInfo.Length, sig, ref sigLen), "C_Sign");
                log.Add("Signature produite par le middleware (" + sigLen + " o).");
                // The result is copied to exactly sigLen bytes, which trims the buffer if the
                // second call reported a shorter length. For a 2048-bit key, both lengths are 256.
                byte[] result = new byte[sigLen];
                Array.Copy(sig, result, (int)sigLen);
                return result;
            }
            finally { Close(session); }
        }

        // Recherche du middleware de carte installé
        public static string FindModule(string forced)
        {
            // A non-empty forced path wins outright. It returns that path if the file exists and
            // null otherwise, without trying any other location.
            if (!string.IsNullOrEmpty(forced))
                return File.Exists(forced) ? forced : null;

            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Fixed candidate paths are checked in this order, and the first file that exists is
            // returned.
            string[] known = new string[] {
                Path.Combine(sys, "beidpkcs11.dll"),                                          // eID classique
                Path.Combine(pf, @"Gemalto\IDGo 800 PKCS#11\IDPrimePKCS11.dll"),              // IDGo 800
                Path.Combine(pf86, @"Gemalto\IDGo 800 PKCS#11\IDPrimePKCS11.dll"),
                Path.Combine(sys, "IDPrimePKCS11.dll"),
                Path.Combine(pf, @"LuxTrust\LuxTrust Middleware\IDPrimePKCS11.dll"),
                Path.Combine(sys, "opensc-pkcs11.dll")
            };
            foreach (string p in known) if (File.Exists(p)) return p;

            // recherche récursive dans les dossiers logiciels connus
            string[] roots = new string[] { pf, pf86 };
            // As a fallback, the first DLL whose name contains pkcs11 under either program files
            // root is returned, in the order the file system lists them. If any folder under a
            // root throws, for example when access is denied, that whole root is skipped.
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try
                {
                    string[] hits = Directory.GetFiles(root, "*pkcs11*.dll", SearchOption.AllDirectories);
                    if (hits.Length > 0) return hits[0];
                }
                catch { }
            }
            // Null means that no module was found by any route.
            return null;
        }
    }
}
