/*
 * Keeps all of the payslip application's state in JSON files under one base folder. That state is
 * the settings, the staff directory, one file per imported payslip batch and a single undo
 * snapshot. Alongside the file I/O it hashes passwords, protects mail secrets for the current
 * Windows user and seals them with a passphrase for backups, and talks to the license server. Most
 * instance methods call EnsureDirectories first, so a write never fails for a missing folder.
 * Import, append and delete capture the undo snapshot before they change anything, then rebuild
 * the staff salary figures from every batch on disk. Backup and restore ZIPs carry the data and
 * logs folders, a manifest and an optional encrypted secrets envelope.
 */
#pragma warning disable CS0162, CS0219, CS0414, CS0649, CS0067, CS0168
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace HospitalPayslipSender
{
    /// <summary>
    /// The instance holds only paths built from the base folder, and every other piece of state
    /// lives on disk. Two instances over the same folder therefore read and overwrite the same
    /// files, and the static helpers need no instance at all.
    /// </summary>
    public sealed class JsonStore
    {
        /// <summary>
        /// Register and renew POST JSON to this address, while verify sends a GET to it with the
        /// installation id and license key escaped into the query string.
        /// </summary>
        public const string LICENSE_API_ENDPOINT = "https://payroll-license.example/api/payroll_license.php";
        public string BaseDir { get; private set; }
        public string DataDir { get; private set; }
        public string BatchesDir { get; private set; }
        public string PhotosDir { get; private set; }
        public string UndoDir { get; private set; }
        public string LogsDir { get; private set; }
        /// <summary>
        /// Both files sit inside DataDir, so a backup of the data folder always carries the
        /// settings and the staff directory with it.
        /// </summary>
        public string ConfigPath { get; private set; }
        public string StaffMasterPath { get; private set; }
        /// <summary>
        /// There is exactly one snapshot file. Each upload, append or single-slip delete overwrites
        /// it, so only the most recent of those actions can be undone.
        /// </summary>
        public string LastUploadSnapshotPath { get; private set; }

        /// <summary>
        /// Every path comes from baseDir exactly as given, with no normalisation. The logs folder
        /// sits beside data rather than inside it, which is why backups add it separately.
        /// </summary>
        public JsonStore(string baseDir)
        {
            this.BaseDir = baseDir;
            this.DataDir = Path.Combine(baseDir, "data");
            this.BatchesDir = Path.Combine(this.DataDir, "batches");
            this.PhotosDir = Path.Combine(this.DataDir, "photos");
            this.UndoDir = Path.Combine(this.DataDir, "undo");
            // The folders are created here, before any load or save method runs.
            this.LogsDir = Path.Combine(baseDir, "logs");
            this.ConfigPath = Path.Combine(this.DataDir, "config.json");
            this.StaffMasterPath = Path.Combine(this.DataDir, "staff_master.json");
            this.LastUploadSnapshotPath = Path.Combine(this.UndoDir, "last_upload_snapshot.json");
            this.EnsureDirectories();
        }

        /// <summary>
        /// Runs again at the top of almost every reader and writer, so each one can rely on the
        /// folders whatever order the calls come in. Folders that already exist are left alone, so
        /// calling it many times changes nothing.
        /// </summary>
        public void EnsureDirectories()
        {
            if (!Directory.Exists(this.DataDir)) Directory.CreateDirectory(this.DataDir);
            if (!Directory.Exists(this.BatchesDir)) Directory.CreateDirectory(this.BatchesDir);
            if (!Directory.Exists(this.PhotosDir)) Directory.CreateDirectory(this.PhotosDir);
            if (!Directory.Exists(this.UndoDir)) Directory.CreateDirectory(this.UndoDir);
            if (!Directory.Exists(this.LogsDir)) Directory.CreateDirectory(this.LogsDir);
        }

        /// <summary>
        /// Each call builds a new serializer, so no serializer state is shared between calls.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // The limit is 64 × 1024 × 1024 = 67,108,864 characters, far above the library
            // default. Large batch files holding many payslips plus their rendered HTML messages
            // would otherwise fail to serialize or parse.
            ser.MaxJsonLength = 64 * 1024 * 1024;
            return ser;
        }

        /// <summary>
        /// Re-indents compact JSON one character at a time, using two spaces per level. It tracks
        /// whether it is inside a string and whether the last character was a backslash, so braces,
        /// commas and colons inside string values are copied as they are. Null or empty input
        /// returns an empty string.
        /// </summary>
        public static string PrettyPrintJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // The capacity is only a starting guess that allows for the added newlines and
            // indentation, and the builder grows past it if needed.
            StringBuilder sb = new StringBuilder(json.Length * 2);
            int indent = 0;
            bool inQuotes = false;
            bool escaping = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // The character after a backslash is copied unchanged. Without this, an escaped
                // quote such as \" would flip inQuotes and break the formatting of the rest of the
                // document.
                if (escaping)
                {
                    sb.Append(c);
                    escaping = false;
                    continue;
                }
                // A backslash is special only inside a string, because outside one it cannot
                // legally appear in JSON.
                if (c == '\\' && inQuotes)
                {
                    sb.Append(c);
                    escaping = true;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append(c);
                    inQuotes = !inQuotes;
                    continue;
                }
                if (inQuotes)
                {
                    sb.Append(c);
                    continue;
                }
                // For an opening brace it looks ahead past whitespace. If the matching closer
                // follows at once, it writes "{}" or "[]" on one line and moves i onto the closer,
                // so the closing branch below does not add a newline and an extra dedent. For
                // example, {"a":[]} becomes {, then   "a": [], then } on three lines.
                if (c == '{' || c == '[')
                {
                    sb.Append(c);
                    int next = i + 1;
                    while (next < json.Length && char.IsWhiteSpace(json[next])) next++;
                    // Only a closer of the same kind counts as empty. "{]" is therefore not joined
                    // and is indented as usual.
                    if (next < json.Length && ((c == '{' && json[next] == '}') || (c == '[' && json[next] == ']')))
                    {
                        sb.Append(json[next]);
                        i = next;
                        continue;
                    }
                    sb.AppendLine();
                    indent++;
                    sb.Append(' ', indent * 2);
                    continue;
                }
                if (c == '}' || c == ']')
                {
                    sb.AppendLine();
                    // Clamping at zero keeps unbalanced input from producing a negative repeat
                    // count, which would make StringBuilder.Append throw.
                    indent = Math.Max(0, indent - 1);
                    sb.Append(' ', indent * 2);
                    sb.Append(c);
                    continue;
                }
                // Each comma outside a string ends the line, and the next member starts at the
                // current depth.
                if (c == ',')
                {
                    sb.Append(c);
                    sb.AppendLine();
                    sb.Append(' ', indent * 2);
                    continue;
                }
                if (c == ':')
                {
                    // Colons outside strings always get exactly one following space.
                    sb.Append(": ");
                    continue;
                }
                // Whitespace outside strings is dropped, so input that is already indented is
                // rebuilt rather than indented twice.
                if (char.IsWhiteSpace(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every file this class writes goes through this method, so all stored JSON shares the
        /// same layout.
        /// </summary>
        public static string SerializePretty<T>(T obj)
        {
            return PrettyPrintJson(CreateSerializer().Serialize(obj));
        }

        /// <summary>
        /// Returns a new T instead of null when the text is blank or the literal null. Callers such
        /// as LoadConfig and the license parsers can therefore use the result without a null check.
        /// Malformed JSON still throws from the serializer.
        /// </summary>
        public static T Deserialize<T>(string json) where T : new()
        {
            // This branch makes an empty file load as an empty object: a default config, an empty
            // dictionary or an empty batch.
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T obj = CreateSerializer().Deserialize<T>(json);
            if (obj == null) return new T();
            return obj;
        }

        /// <summary>
        /// Encrypts with Windows DPAPI in CurrentUser scope and returns Base64. Only the same
        /// Windows user account can decrypt the result, so config.json cannot carry working secrets
        /// to another PC. That is why backups add a passphrase-sealed envelope. An empty input is
        /// stored as an empty string.
        /// </summary>
        public static string ProtectSecret(string plain)
        {
            if (String.IsNullOrEmpty(plain)) return "";
            byte[] data = Encoding.UTF8.GetBytes(plain);
            // The null argument means no extra entropy, so decrypting needs nothing beyond the
            // user context.
            byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }

        /// <summary>
        /// Folds every failure into an empty string, so a missing secret and one that cannot be
        /// decrypted look the same. Use TryUnprotectSecret when the two must be told apart, as
        /// restore does.
        /// </summary>
        public static string UnprotectSecret(string cipherBase64)
        {
            string plain;
            TryUnprotectSecret(cipherBase64, out plain);
            return plain;
        }

        /// <summary>
        /// Returns true with an empty result for empty input. It returns false only when the Base64
        /// decoding or the DPAPI decryption throws, and in that case plain is reset to an empty
        /// string.
        /// </summary>
        public static bool TryUnprotectSecret(string cipherBase64, out string plain)
        {
            plain = "";
            // An empty stored secret counts as success, so the restore path never clears or counts
            // accounts that had no password.
            if (String.IsNullOrEmpty(cipherBase64)) return true;
            try
            {
                byte[] enc = Convert.FromBase64String(cipherBase64);
                byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                plain = Encoding.UTF8.GetString(data);
                return true;
            }
            catch
            {
                plain = "";
                return false;
            }
        }

        /// <summary>
        /// Seals a JSON text with a passphrase using encrypt-then-MAC. A fresh random 16-byte salt
        /// and IV are drawn for each call. One PBKDF2 run gives 64 bytes: the first 32 become the
        /// AES-256 key and the last 32 the HMAC-SHA256 key. The envelope stores salt, IV,
        /// ciphertext and MAC as Base64 but never the passphrase, so DecryptPortableSecrets needs
        /// the same passphrase.
        /// </summary>
        public static PortableSecretsEnvelope EncryptPortableSecrets(string plainJson, string passphrase)
        {
            if (string.IsNullOrEmpty(passphrase))
                throw new ArgumentException("Backup passphrase is required.");

            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(salt);
                rngCsp.GetBytes(iv);
            }

            byte[] derived;
            // Rfc2898DeriveBytes is PBKDF2. DecryptPortableSecrets must use the same 10000
            // iterations and 64-byte length, or it derives different keys and every MAC check
            // fails.
            using (var pbkdf2 = new Rfc2898DeriveBytes(passphrase, salt, 10000))
            {
                derived = pbkdf2.GetBytes(64);
            }

            // Splitting one derived block gives separate keys for encryption and authentication,
            // both taken from the same salt.
            byte[] aesKey = new byte[32];
            byte[] hmacKey = new byte[32];
            Buffer.BlockCopy(derived, 0, aesKey, 0, 32);
            Buffer.BlockCopy(derived, 32, hmacKey, 0, 32);

            byte[] cipherBytes;
            using (var aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = aesKey;
                aes.IV = iv;
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // A null input is encrypted as the empty string. PKCS7 padding still
                        // produces one full 16-byte block.
                        byte[] inputBytes = Encoding.UTF8.GetBytes(plainJson ?? "");
                        cs.Write(inputBytes, 0, inputBytes.Length);
                        // FlushFinalBlock writes the padded last block before the memory stream is
                        // read. Without it the ciphertext would be cut short and decryption would
                        // fail on padding.
                        cs.FlushFinalBlock();
                    }
                    cipherBytes = ms.ToArray();
                }
            }

            // The MAC covers salt, IV and ciphertext laid end to end, so changing any of the three
            // fails verification. For a 20-byte JSON text the input is 16 + 16 + 32 = 64 bytes,
            // since the ciphertext is padded to two blocks.
            byte[] macInput = new byte[salt.Length + iv.Length + cipherBytes.Length];
            Buffer.BlockCopy(salt, 0, macInput, 0, salt.Length);
            Buffer.BlockCopy(iv, 0, macInput, salt.Length, iv.Length);
            Buffer.BlockCopy(cipherBytes, 0, macInput, salt.Length + iv.Length, cipherBytes.Length);

            byte[] macHash;
            using (var hmac = new HMACSHA256(hmacKey))
            {
                macHash = hmac.ComputeHash(macInput);
            }

            return new PortableSecretsEnvelope
            {
                SaltBase64 = Convert.ToBase64String(salt),
                IvBase64 = Convert.ToBase64String(iv),
                CipherBase64 = Convert.ToBase64String(cipherBytes),
                HmacBase64 = Convert.ToBase64String(macHash)
            };
        }

        /// <summary>
        /// Reverses EncryptPortableSecrets. It checks that all four fields are present, derives the
        /// same two keys from the stored salt and verifies the MAC before decrypting anything. A
        /// wrong passphrase therefore surfaces as a MAC failure rather than a padding error or
        /// garbled text.
        /// </summary>
        public static string DecryptPortableSecrets(PortableSecretsEnvelope env, string passphrase)
        {
            // An empty field throws InvalidDataException here. Text that is present but not valid
            // Base64 instead throws FormatException at the decode steps below.
            if (env == null || string.IsNullOrEmpty(env.SaltBase64) || string.IsNullOrEmpty(env.IvBase64) || string.IsNullOrEmpty(env.CipherBase64) || string.IsNullOrEmpty(env.HmacBase64))
                throw new InvalidDataException("Backup secret envelope is damaged or incomplete.");

            if (string.IsNullOrEmpty(passphrase))
                throw new InvalidDataException("Backup transfer passphrase is required to unlock saved Gmail App Passwords.");

            byte[] salt = Convert.FromBase64String(env.SaltBase64);
            byte[] iv = Convert.FromBase64String(env.IvBase64);
            byte[] cipherBytes = Convert.FromBase64String(env.CipherBase64);
            byte[] macStored = Convert.FromBase64String(env.HmacBase64);

            byte[] derived;
            using (var pbkdf2 = new Rfc2898DeriveBytes(passphrase, salt, 10000))
            {
                derived = pbkdf2.GetBytes(64);
            }

            byte[] aesKey = new byte[32];
            byte[] hmacKey = new byte[32];
            Buffer.BlockCopy(derived, 0, aesKey, 0, 32);
            Buffer.BlockCopy(derived, 32, hmacKey, 0, 32);

            byte[] macInput = new byte[salt.Length + iv.Length + cipherBytes.Length];
            Buffer.BlockCopy(salt, 0, macInput, 0, salt.Length);
            Buffer.BlockCopy(iv, 0, macInput, salt.Length, iv.Length);
            Buffer.BlockCopy(cipherBytes, 0, macInput, salt.Length + iv.Length, cipherBytes.Length);

            byte[] macComputed;
            using (var hmac = new HMACSHA256(hmacKey))
            {
                macComputed = hmac.ComputeHash(macInput);
            }

            // Starting from the XOR of the two lengths makes any length mismatch fail. The loop
            // then ORs in every byte difference with no early exit, so the time taken does not
            // depend on where the first differing byte is.
            int diff = macStored.Length ^ macComputed.Length;
            for (int i = 0; i < Math.Min(macStored.Length, macComputed.Length); i++)
                diff |= macStored[i] ^ macComputed[i];
            if (diff != 0) throw new InvalidDataException("Incorrect Backup Transfer Passphrase (MAC verification failed).");

            // Decryption mirrors encryption: the same key and IV, CBC mode and PKCS7 padding, with
            // the output bytes decoded as UTF-8.
            using (var aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = aesKey;
                aes.IV = iv;
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        cs.FlushFinalBlock();
                    }
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Draws a new random 16-byte salt on every call, so setting the same password twice stores
        /// different salt and hash pairs. The stored hash is 32 bytes of PBKDF2 output at 10000
        /// iterations. A null password is hashed as the empty string.
        /// </summary>
        private static void ComputePasswordHash(string plainPassword, out string saltBase64, out string hashBase64)
        {
            byte[] salt = new byte[16];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(salt);
            }

            // VerifyPasswordHash repeats this derivation with the stored salt. The iteration count
            // must stay identical in both methods, or existing passwords stop verifying.
            using (var pbkdf2 = new Rfc2898DeriveBytes(plainPassword ?? "", salt, 10000))
            {
                byte[] derived = pbkdf2.GetBytes(32);
                saltBase64 = Convert.ToBase64String(salt);
                hashBase64 = Convert.ToBase64String(derived);
            }
        }

        /// <summary>
        /// Returns false when the salt or hash is missing, so a password that was never set never
        /// verifies. It derives as many bytes as the stored hash holds and compares them all with
        /// an OR-accumulated XOR. Bad Base64 or any derivation error is caught and also gives
        /// false.
        /// </summary>
        private static bool VerifyPasswordHash(string plainPassword, string saltBase64, string hashBase64)
        {
            if (string.IsNullOrEmpty(hashBase64) || string.IsNullOrEmpty(saltBase64)) return false;
            try
            {
                byte[] salt = Convert.FromBase64String(saltBase64);
                byte[] storedHash = Convert.FromBase64String(hashBase64);
                using (var pbkdf2 = new Rfc2898DeriveBytes(plainPassword ?? "", salt, 10000))
                {
                    // Deriving exactly storedHash.Length bytes keeps the loop inside both arrays
                    // whatever length was stored.
                    byte[] derived = pbkdf2.GetBytes(storedHash.Length);
                    int diff = 0;
                    for (int i = 0; i < storedHash.Length; i++)
                    {
                        diff |= (storedHash[i] ^ derived[i]);
                    }
                    return diff == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Changes only the AppConfig object, so the caller must call SaveConfig to persist it. The
        /// hint is trimmed, and a null hint becomes empty.
        /// </summary>
        public static void SetAppPassword(AppConfig cfg, string plainPassword, string hint)
        {
            string salt, hash;
            ComputePasswordHash(plainPassword, out salt, out hash);
            cfg.AppPasswordSalt = salt;
            cfg.AppPasswordHash = hash;
            cfg.AppPasswordHint = (hint ?? "").Trim();
            // Setting the app password always turns the app lock on. SetAdminPassword below
            // touches no flag of this kind.
            cfg.AppLockEnabled = true;
        }

        /// <summary>
        /// A null config gives false, as does a config whose salt or hash is empty.
        /// </summary>
        public static bool VerifyAppPassword(AppConfig cfg, string plainPassword)
        {
            if (cfg == null) return false;
            return VerifyPasswordHash(plainPassword, cfg.AppPasswordSalt, cfg.AppPasswordHash);
        }

        /// <summary>
        /// Uses the same hashing as the app password but stores into the separate admin salt, hash
        /// and hint fields.
        /// </summary>
        public static void SetAdminPassword(AppConfig cfg, string plainPassword, string hint)
        {
            string salt, hash;
            ComputePasswordHash(plainPassword, out salt, out hash);
            cfg.AdminPasswordSalt = salt;
            cfg.AdminPasswordHash = hash;
            cfg.AdminPasswordHint = (hint ?? "").Trim();
        }

        public static bool VerifyAdminPassword(AppConfig cfg, string plainPassword)
        {
            if (cfg == null) return false;
            return VerifyPasswordHash(plainPassword, cfg.AdminPasswordSalt, cfg.AdminPasswordHash);
        }

        /// <summary>
        /// Builds a key of the form prefix-P-{expiry in hex}-{6 hex digits of SHA-256 of the
        /// email}-{first 16 hex digits of an HMAC-SHA256 signature}. The signed payload is the
        /// lowercased trimmed email, the trimmed installation id and the decimal expiry, joined by
        /// '|'. For example, expiry 1700000000 appears in the key as 6553F100.
        /// </summary>
        public static string GenerateSignedLicenseKey(string email, string installationId, long expiryTimestamp)
        {
            // Lowercasing and trimming first means "User@Mail " and "user@mail" give the same key.
            string cleanEmail = (email ?? "").ToLowerInvariant().Trim();
            string cleanInst = (installationId ?? "").Trim();
            string expIso = expiryTimestamp.ToString();
            string payload = cleanEmail + "|" + cleanInst + "|" + expIso;

            string secretKey = "LICENSE_SIGNING_KEY_PLACEHOLDER";
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                byte[] sigBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                // BitConverter.ToString gives dash-separated uppercase pairs. Removing the dashes
                // leaves 64 hex digits, and only the first 16 (8 bytes) are kept.
                string signature = BitConverter.ToString(sigBytes).Replace("-", "").Substring(0, 16).ToUpperInvariant();
                // The key shows the expiry in hex while the payload signs its decimal digits.
                // ApplyManualLicenseKey reads this hex part back with base 16.
                string expHex = expiryTimestamp.ToString("X").ToUpperInvariant();

                string emailHash = "";
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(cleanEmail));
                    // Six hex digits are the first three bytes of the email digest.
                    emailHash = BitConverter.ToString(b).Replace("-", "").Substring(0, 6).ToUpperInvariant();
                }

                // No part contains a dash, so splitting the key on '-' always gives five pieces,
                // and ApplyManualLicenseKey reads the expiry from index 2.
                return string.Format("FENDEVEL-P-{0}-{1}-{2}", expHex, emailHash, signature);
            }
        }

        /// <summary>
        /// Makes sure an installation id exists, POSTs the organisation details as JSON and, on a
        /// "success" status, copies the license fields into cfg. It never throws: network, HTTP and
        /// parse errors all come back as false with a message. Nothing is saved here, so the caller
        /// must persist cfg, including any installation id created before a failed request.
        /// </summary>
        public static bool RegisterOnlineLicense(AppConfig cfg, string orgName, string deptName, string adminName, string email, string phone, string address, string customPassword, out string message, out string generatedPassword)
        {
            message = "";
            generatedPassword = "";
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
                // applies to every later HttpWebRequest in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

                // Uses the same "SYS-" plus 16 uppercase hex digit format as
                // NormalizeSenderAccounts, which normally has already filled this in when the
                // config was loaded.
                if (string.IsNullOrWhiteSpace(cfg.InstallationId))
                {
                    cfg.InstallationId = "SYS-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
                }

                var postDict = new Dictionary<string, object>();
                postDict["action"] = "register";
                postDict["installation_id"] = cfg.InstallationId;
                postDict["org_name"] = orgName;
                postDict["dept_name"] = deptName;
                postDict["admin_name"] = adminName;
                postDict["primary_email"] = email;
                postDict["phone"] = phone;
                postDict["address"] = address;
                // A null custom password is sent as an empty string. The response may carry an
                // admin_password value, which is returned through generatedPassword.
                postDict["admin_password"] = customPassword ?? "";

                JavaScriptSerializer ser = CreateSerializer();
                string jsonReq = ser.Serialize(postDict);
                byte[] postBytes = Encoding.UTF8.GetBytes(jsonReq);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LICENSE_API_ENDPOINT);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // The timeout is 15 seconds. When it expires a WebException is raised, and the
                // catch below turns it into the connection-error message.
                req.Timeout = 15000;
                req.ContentLength = postBytes.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(postBytes, 0, postBytes.Length);

                // HttpWebRequest.GetResponse throws WebException for 4xx and 5xx status codes. An
                // error body from the server is therefore never parsed here and the message comes
                // from the exception.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string jsonResp = sr.ReadToEnd();
                    // An empty body gives an empty dictionary, which falls to the failure branch.
                    // A body that is not JSON throws and is reported by the catch.
                    var respDict = Deserialize<Dictionary<string, object>>(jsonResp);

                    // Only the exact string "success" counts. A non-string status makes the cast
                    // throw, which the catch reports as a connection error.
                    if (respDict != null && respDict.ContainsKey("status") && (string)respDict["status"] == "success")
                    {
                        // Missing license_key or expires_at fields become empty strings here,
                        // whereas the renew path keeps the old values.
                        cfg.LicenseKey = respDict.ContainsKey("license_key") ? (string)respDict["license_key"] : "";
                        cfg.LicenseExpiresAt = respDict.ContainsKey("expires_at") ? (string)respDict["expires_at"] : "";
                        cfg.LicensePrimaryEmail = email;
                        cfg.LicenseStatus = "active";
                        cfg.LicenseLastSyncAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        cfg.AdminContactPerson = adminName;

                        // generatedPassword stays empty unless the server returns the field.
                        if (respDict.ContainsKey("admin_password")) generatedPassword = (string)respDict["admin_password"];
                        message = respDict.ContainsKey("message") ? (string)respDict["message"] : "License registered successfully!";
                        return true;
                    }
                    message = (respDict != null && respDict.ContainsKey("message")) ? (string)respDict["message"] : "Registration failed.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = "License server connection error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends a GET with the escaped installation id and license key. On success it sets the
        /// status (defaulting to "active"), and replaces the expiry and key only when the server
        /// sends them, a blank key leaving the stored one in place. All failures come back as false
        /// with a message, and cfg is not saved here.
        /// </summary>
        public static bool SyncOnlineLicense(AppConfig cfg, out string message)
        {
            message = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                // Uri.EscapeDataString lets ids or keys with reserved characters travel intact in
                // the query string, and null values are sent as empty.
                string verifyUrl = string.Format("{0}?action=verify&installation_id={1}&license_key={2}", 
                    LICENSE_API_ENDPOINT, 
                    Uri.EscapeDataString(cfg.InstallationId ?? ""), 
                    Uri.EscapeDataString(cfg.LicenseKey ?? ""));

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(verifyUrl);
                req.Method = "GET";
                req.Timeout = 12000;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string jsonResp = sr.ReadToEnd();
                    var respDict = Deserialize<Dictionary<string, object>>(jsonResp);

                    if (respDict != null && respDict.ContainsKey("status") && (string)respDict["status"] == "success")
                    {
                        // A missing license_status counts as "active", so any successful reply
                        // without that field marks the license active.
                        cfg.LicenseStatus = respDict.ContainsKey("license_status") ? (string)respDict["license_status"] : "active";
                        if (respDict.ContainsKey("expires_at")) cfg.LicenseExpiresAt = (string)respDict["expires_at"];
                        if (respDict.ContainsKey("license_key") && !string.IsNullOrEmpty((string)respDict["license_key"])) cfg.LicenseKey = (string)respDict["license_key"];
                        cfg.LicenseLastSyncAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // Convert.ToInt32 accepts both JSON numbers and numeric strings. A missing
                        // field gives 0, which only affects the message text.
                        int daysLeft = respDict.ContainsKey("days_remaining") ? Convert.ToInt32(respDict["days_remaining"]) : 0;
                        message = string.Format("Synced successfully! Status: {0}, Valid for {1} day(s).", cfg.LicenseStatus.ToUpper(), daysLeft);
                        return true;
                    }
                    message = (respDict != null && respDict.ContainsKey("message")) ? (string)respDict["message"] : "Verification failed.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = "License server connection error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// POSTs the installation id and the stored primary email. On success it marks the license
        /// active and keeps the current key and expiry for any field the reply leaves out. As with
        /// the other license calls it never throws and does not save cfg.
        /// </summary>
        public static bool RenewOnlineLicense(AppConfig cfg, out string message)
        {
            message = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                var postDict = new Dictionary<string, object>();
                postDict["action"] = "renew";
                postDict["installation_id"] = cfg.InstallationId;
                postDict["primary_email"] = cfg.LicensePrimaryEmail;

                JavaScriptSerializer ser = CreateSerializer();
                string jsonReq = ser.Serialize(postDict);
                byte[] postBytes = Encoding.UTF8.GetBytes(jsonReq);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LICENSE_API_ENDPOINT);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 15000;
                req.ContentLength = postBytes.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(postBytes, 0, postBytes.Length);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string jsonResp = sr.ReadToEnd();
                    var respDict = Deserialize<Dictionary<string, object>>(jsonResp);

                    if (respDict != null && respDict.ContainsKey("status") && (string)respDict["status"] == "success")
                    {
                        // A missing field keeps the current value rather than clearing it, unlike
                        // RegisterOnlineLicense.
                        cfg.LicenseKey = respDict.ContainsKey("license_key") ? (string)respDict["license_key"] : cfg.LicenseKey;
                        cfg.LicenseExpiresAt = respDict.ContainsKey("expires_at") ? (string)respDict["expires_at"] : cfg.LicenseExpiresAt;
                        cfg.LicenseStatus = "active";
                        cfg.LicenseLastSyncAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // The 365 fallback is used only in the message and never stored.
                        int daysLeft = respDict.ContainsKey("days_remaining") ? Convert.ToInt32(respDict["days_remaining"]) : 365;
                        message = string.Format("Free License successfully renewed for 1 additional year!\nNew Expiry Date: {0} ({1} days remaining)", cfg.LicenseExpiresAt, daysLeft);
                        return true;
                    }
                    message = (respDict != null && respDict.ContainsKey("message")) ? (string)respDict["message"] : "Renewal failed.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = "License server connection error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies a key offline. It trims the key, checks the prefix case-insensitively and
        /// requires at least five dash-separated parts. It then decodes part 2 as the hex Unix
        /// expiry in UTC and shows it in local time. On any failure it returns false with a message
        /// and leaves cfg untouched.
        /// </summary>
        public static bool ApplyManualLicenseKey(AppConfig cfg, string key, out string message)
        {
            message = "";
            if (string.IsNullOrWhiteSpace(key))
            {
                message = "License key cannot be blank.";
                return false;
            }
            key = key.Trim();

            // The prefix check ignores case, and the key is stored exactly as typed after
            // trimming.
            if (!key.StartsWith("FENDEVEL-P-", StringComparison.OrdinalIgnoreCase))
            {
                message = "Invalid key format. FENDEVEL license keys begin with 'FENDEVEL-P-'.";
                return false;
            }

            // Splitting on '-' means parts[0] is the prefix word, parts[1] is "P" and parts[2] is
            // the hex expiry.
            string[] parts = key.Split('-');
            if (parts.Length < 5)
            {
                message = "Malformed license key structure.";
                return false;
            }

            try
            {
                // Non-hex text throws FormatException, and a value beyond the DateTime range makes
                // AddSeconds throw. Both are caught, and since cfg is assigned only afterwards, a
                // bad key never half-updates it.
                long expTimestamp = Convert.ToInt64(parts[2], 16);
                DateTime expiry = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expTimestamp).ToLocalTime();

                cfg.LicenseKey = key;
                cfg.LicenseExpiresAt = expiry.ToString("yyyy-MM-dd HH:mm:ss");
                // Status is fixed at the moment the key is applied and is not re-checked here
                // later.
                cfg.LicenseStatus = DateTime.Now > expiry ? "expired" : "active";
                cfg.LicenseLastSyncAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Rounds up partial days: 1.2 days left shows 2, and a key that expired 3.5 days
                // ago shows -3.
                int daysRemaining = (int)Math.Ceiling((expiry - DateTime.Now).TotalDays);
                message = string.Format("Manual license key applied!\nExpires: {0:yyyy-MM-dd} ({1} days remaining).", expiry, daysRemaining);
                return true;
            }
            catch (Exception ex)
            {
                message = "Failed to parse manual license key: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies the chosen image into DataDir as company_logo plus an extension, first deleting
        /// any earlier logo of any extension so only one remains. It returns the relative path
        /// data\company_logo.ext, which ResolvePath turns back into a full path under BaseDir.
        /// Keeping the logo in DataDir means backups include it.
        /// </summary>
        public string SaveCompanyLogo(string sourceImagePath)
        {
            EnsureDirectories();
            if (!File.Exists(sourceImagePath)) throw new FileNotFoundException("Selected logo file not found.", sourceImagePath);

            string ext = Path.GetExtension(sourceImagePath).ToLowerInvariant();
            // Unknown extensions are stored as .png. The bytes are copied unchanged, with no image
            // conversion.
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".gif") ext = ".png";

            // Old logos that fail to delete are skipped silently. One with the same extension is
            // still replaced by the overwriting copy below.
            string[] old = Directory.GetFiles(this.DataDir, "company_logo.*");
            foreach (string oldFile in old)
            {
                try { File.Delete(oldFile); } catch { }
            }

            // The relative form is returned for storing in the config, while the absolute form is
            // only used for the copy.
            string storedRel = Path.Combine("data", "company_logo" + ext);
            string storedAbs = Path.Combine(this.DataDir, "company_logo" + ext);
            File.Copy(sourceImagePath, storedAbs, true);
            return storedRel;
        }

        /// <summary>
        /// Clears the config's logo path even when the file could not be deleted. The caller must
        /// save the config for the change to last.
        /// </summary>
        public void RemoveCompanyLogo(AppConfig cfg)
        {
            if (cfg == null || String.IsNullOrWhiteSpace(cfg.CompanyLogoPath)) return;
            string abs = ResolvePath(cfg.CompanyLogoPath);
            if (File.Exists(abs))
            {
                try { File.Delete(abs); } catch { }
            }
            // An empty path stops later ResolvePath calls from pointing at the removed file.
            cfg.CompanyLogoPath = "";
        }

        /// <summary>
        /// Brings an older install that already has batches but never finished admin setup up to
        /// date. It takes the company name from the newest batch's Hospital field, or falls back to
        /// a fixed name, then marks setup done and saves the config. With no batches on disk it
        /// changes nothing, so a fresh install still goes through setup.
        /// </summary>
        public void EnsureExistingInstallMigrated(AppConfig cfg)
        {
            if (cfg == null || cfg.AdminSetupCompleted) return;

            List<string> existingBatches = ListBatchFiles();
            // A config that is already marked done, or an empty batches folder, returns here
            // without writing anything.
            if (existingBatches.Count == 0) return;

            try
            {
                // Index 0 is the most recently written batch, because ListBatchFiles sorts newest
                // first. Load errors are ignored and the fallback name is used.
                BatchFile b = LoadBatch(existingBatches[0]);
                if (b != null && !String.IsNullOrWhiteSpace(b.Hospital) && String.IsNullOrWhiteSpace(cfg.CompanyName))
                {
                    cfg.CompanyName = b.Hospital.Trim();
                }
            }
            catch { }

            // An existing company name is never overwritten: only a blank one is filled.
            if (String.IsNullOrWhiteSpace(cfg.CompanyName)) cfg.CompanyName = "Organization Payroll System";
            cfg.AdminSetupCompleted = true;
            SaveConfig(cfg);
        }

        public string CreateBackupZip()
        {
            return CreateBackupZip(LoadConfig(), null, null);
        }

        public string CreateBackupZip(AppConfig cfg)
        {
            return CreateBackupZip(cfg, null, null);
        }

        /// <summary>
        /// Zips the data folder, the logs and the optional contacts CSV, plus a manifest. When a
        /// passphrase is given it also adds a passphrase-sealed copy of every mail password that
        /// can be decrypted. With no output path it writes to BaseDir\backups under a name built
        /// from the company and a timestamp to the second. It returns the path written.
        /// </summary>
        public string CreateBackupZip(AppConfig cfg, string customOutputPath, string transferPassphrase)
        {
            EnsureDirectories();
            if (cfg == null) cfg = LoadConfig();
            // Normalising first gives every sender account an Id, so the exported secret entries
            // can be matched back to accounts on restore.
            NormalizeSenderAccounts(cfg);

            string zipPath = customOutputPath;
            // The default name has second resolution. A second backup to the default folder within
            // the same second targets an existing file, and the Create mode open below throws.
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                string backupsDir = Path.Combine(this.BaseDir, "backups");
                if (!Directory.Exists(backupsDir)) Directory.CreateDirectory(backupsDir);

                string safeCompanyName = !String.IsNullOrWhiteSpace(cfg.CompanyName) ? cfg.CompanyName : "PayslipSystem";
                // Runs of characters other than ASCII letters and digits become one underscore,
                // and outer underscores are trimmed. "St. Mary's Hospital" becomes
                // St_Mary_s_Hospital.
                string baseFilename = Regex.Replace(safeCompanyName.Trim(), @"[^A-Za-z0-9]+", "_").Trim('_');
                if (String.IsNullOrEmpty(baseFilename)) baseFilename = "PayslipSystem";
                // The 28-character limit keeps file names short. Trailing underscores left by the
                // cut are trimmed again.
                if (baseFilename.Length > 28) baseFilename = baseFilename.Substring(0, 28).TrimEnd('_');

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                zipPath = Path.Combine(backupsDir, baseFilename + "_Backup_" + timestamp + ".zip");
            }
            else
            {
                string dir = Path.GetDirectoryName(zipPath);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // ZipFile.Open in Create mode needs a file that does not exist yet, so an existing
                // file at a caller-chosen path is deleted first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
            }

            List<PortableSecretEntry> secretEntries = new List<PortableSecretEntry>();
            // Secrets are gathered only when a passphrase is supplied. Accounts whose stored
            // password is empty or cannot be decrypted under this Windows user are skipped
            // silently.
            if (!String.IsNullOrEmpty(transferPassphrase))
            {
                if (cfg.SenderAccounts != null)
                {
                    foreach (SenderAccountConfig s in cfg.SenderAccounts)
                    {
                        string plain = UnprotectSecret(s.EncryptedPassword);
                        if (!String.IsNullOrEmpty(plain))
                        {
                            secretEntries.Add(new PortableSecretEntry { AccountId = s.Id, Email = s.SenderEmail, PlainPassword = plain });
                        }
                    }
                }
                // The single legacy password travels under the fixed AccountId "__LEGACY__", which
                // RestoreBackupZip checks for.
                string legacyPlain = UnprotectSecret(cfg.EncryptedPassword);
                if (!String.IsNullOrEmpty(legacyPlain))
                {
                    secretEntries.Add(new PortableSecretEntry { AccountId = "__LEGACY__", Email = cfg.SenderEmail, PlainPassword = legacyPlain });
                }
            }

            // Counts are taken from disk before the archive is written. HasPortableSecrets is
            // false when no passphrase was given or nothing could be decrypted, and in that case
            // no secrets entry is written at all.
            BackupManifest manifest = new BackupManifest
            {
                FormatVersion = 2,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                SourceMachine = Environment.MachineName,
                CompanyName = cfg.GetDisplayCompanyName(),
                BatchCount = ListBatchFiles().Count,
                StaffCount = LoadStaffMaster().Count,
                PhotoCount = Directory.Exists(this.PhotosDir) ? Directory.GetFiles(this.PhotosDir).Length : 0,
                SenderAccountCount = cfg.SenderAccounts != null ? cfg.SenderAccounts.Count : 0,
                HasPortableSecrets = !String.IsNullOrEmpty(transferPassphrase) && secretEntries.Count > 0
            };

            // config.json inside the archive still holds DPAPI-protected passwords that only the
            // same Windows user can read. The sealed envelope is what lets those passwords work on
            // another PC.
            using (ZipArchive z = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                AddDirectoryToZip(z, this.DataDir, "data");
                AddDirectoryToZip(z, this.LogsDir, "logs");

                string contactsCsv = Path.Combine(this.BaseDir, "staff_contacts.csv");
                if (File.Exists(contactsCsv))
                {
                    AddFileToZip(z, contactsCsv, "staff_contacts.csv");
                }

                // The manifest is always written, so InspectBackupZip can read counts and the
                // company name without scanning the data.
                AddTextEntryToZip(z, "backup_manifest.json", SerializePretty(manifest));

                // The decrypted password list exists only in memory and is serialized straight
                // into the encryption call. Only the envelope reaches the archive.
                if (manifest.HasPortableSecrets)
                {
                    PortableSecretsEnvelope env = EncryptPortableSecrets(SerializePretty(secretEntries), transferPassphrase);
                    AddTextEntryToZip(z, "transfer_secrets.json", SerializePretty(env));
                }
            }
            return zipPath;
        }

        /// <summary>
        /// Checks a backup without changing anything. requiresPassphrase depends only on whether
        /// the secrets entry exists. Any manifest entry is returned as parsed. Without one, the
        /// entries are scanned, and the archive is accepted only if it has batch JSON files, a
        /// staff directory or a config; photos alone do not count.
        /// </summary>
        public static BackupManifest InspectBackupZip(string zipPath, out bool requiresPassphrase)
        {
            requiresPassphrase = false;
            if (String.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                throw new FileNotFoundException("Backup ZIP file not found.", zipPath);

            using (ZipArchive z = ZipFile.OpenRead(zipPath))
            {
                // This flag is set before the manifest is read, so it is reported even when the
                // manifest is missing.
                requiresPassphrase = (z.GetEntry("transfer_secrets.json") != null);
                ZipArchiveEntry manifestEntry = z.GetEntry("backup_manifest.json");
                if (manifestEntry != null)
                {
                    using (StreamReader sr = new StreamReader(manifestEntry.Open(), Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        // Deserialize never returns null, so a manifest entry always ends the
                        // method here. A blank manifest gives an empty BackupManifest and a
                        // malformed one throws.
                        BackupManifest m = Deserialize<BackupManifest>(json);
                        if (m != null) return m;
                    }
                }

                // This fallback covers archives that have no manifest entry.
                bool hasBackupData = false;
                int bCount = 0;
                int pCount = 0;
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    // Entry names may use either separator, so they are normalised to '/' before
                    // the prefix checks.
                    string fn = (e.FullName ?? "").Replace('\\', '/');
                    if (fn.StartsWith("data/batches/", StringComparison.OrdinalIgnoreCase) && fn.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        bCount++;
                        hasBackupData = true;
                    }
                    else if (fn.StartsWith("data/photos/", StringComparison.OrdinalIgnoreCase) && !fn.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Folder entries end in '/' and are not counted as photos.
                        pCount++;
                    }
                    else if (fn.Equals("data/staff_master.json", StringComparison.OrdinalIgnoreCase) || fn.Equals("data/config.json", StringComparison.OrdinalIgnoreCase))
                    {
                        hasBackupData = true;
                    }
                }

                if(!hasBackupData) throw new InvalidDataException("Selected ZIP does not contain valid payslip/staff backup data.");
                // The synthesised manifest has a fixed company label and only the counts found in
                // the scan. Staff and sender counts stay at their defaults.
                return new BackupManifest { CompanyName = "(Earlier Backup Archive)", BatchCount = bCount, PhotoCount = pCount };
            }
        }

        public BackupManifest RestoreBackupZip(string zipPath, string transferPassphrase, out int dpapiReboundCount, out int clearedOldSecretsCount)
        {
            return RestoreBackupZip(zipPath, transferPassphrase, false, out dpapiReboundCount, out clearedOldSecretsCount);
        }

        /// <summary>
        /// Replaces local data with a backup in a fixed order. The archive is validated and the
        /// secrets are decrypted before anything is deleted, so a bad archive or a wrong passphrase
        /// throws with local data intact. Then the current data is backed up, files are cleared,
        /// allowed entries are extracted and mail secrets are re-protected for this user or
        /// cleared. simulateDifferentPcDpapi makes the clearing branch treat every stored secret as
        /// unreadable.
        /// </summary>
        public BackupManifest RestoreBackupZip(string zipPath, string transferPassphrase, bool simulateDifferentPcDpapi, out int dpapiReboundCount, out int clearedOldSecretsCount)
        {
            dpapiReboundCount = 0;
            clearedOldSecretsCount = 0;

            bool requiresPassphrase;
            // Throws for a missing file or an archive with no recognisable data, before any local
            // change.
            BackupManifest manifest = InspectBackupZip(zipPath, out requiresPassphrase);

            List<PortableSecretEntry> decryptedEntries = null;
            // Decryption happens before the pre-restore backup and the deletes.
            // DecryptPortableSecrets throws on a wrong passphrase, which stops the restore with
            // nothing touched.
            if (requiresPassphrase)
            {
                using (ZipArchive z = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry secretEntry = z.GetEntry("transfer_secrets.json");
                    if (secretEntry != null)
                    {
                        using (StreamReader sr = new StreamReader(secretEntry.Open(), Encoding.UTF8))
                        {
                            string envelopeJson = sr.ReadToEnd();
                            PortableSecretsEnvelope env = Deserialize<PortableSecretsEnvelope>(envelopeJson);
                            // decryptedEntries stays null when the archive has no secrets entry,
                            // and then the else branch further down decides which local secrets
                            // survive.
                            string clearJson = DecryptPortableSecrets(env, transferPassphrase);
                            decryptedEntries = Deserialize<List<PortableSecretEntry>>(clearJson);
                        }
                    }
                }
            }

            // The pre-restore backup is made only when there is something to lose: any batch, any
            // staff entry or an existing config file.
            if (this.ListBatchFiles().Count > 0 || this.LoadStaffMaster().Count > 0 || File.Exists(this.ConfigPath))
            {
                try
                {
                    string backupsDir = Path.Combine(this.BaseDir, "backups");
                    if (!Directory.Exists(backupsDir)) Directory.CreateDirectory(backupsDir);
                    AppConfig currentCfg = this.LoadConfig();
                    // The pre-restore archive has no passphrase, so its passwords stay
                    // DPAPI-protected and will only open for this Windows user. It uses the same
                    // layout and can itself be restored later.
                    this.CreateBackupZip(currentCfg, Path.Combine(backupsDir, "pre_restore_safety_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip"), null);
                }
                catch (Exception ex)
                {
                    // Without the safety copy the current data is kept: nothing below is deleted.
                    throw new IOException("The safety backup of the current data could not be saved into backups\\, so nothing was restored: " + ex.Message, ex);
                }
            }

            // Only top-level files are deleted and failures are ignored. Subfolders and locked
            // files can survive, and they stay unless the archive holds an entry at the same path.
            // The logs folder is not cleared, so extracted logs only overwrite files of the same
            // name.
            ClearDirectorySafe(this.BatchesDir);
            ClearDirectorySafe(this.PhotosDir);
            ClearDirectorySafe(this.UndoDir);
            // Logos of every extension are removed so the archive's logo, if any, is the only one
            // left.
            if (Directory.Exists(this.DataDir))
            {
                string[] oldLogos = Directory.GetFiles(this.DataDir, "company_logo.*");
                foreach (string ol in oldLogos) { try { File.Delete(ol); } catch { } }
            }
            // Config and staff directory are deleted so that, when the archive lacks them,
            // LoadConfig and LoadStaffMaster start from defaults instead of stale local copies.
            try { if (File.Exists(this.ConfigPath)) File.Delete(this.ConfigPath); } catch { }
            try { if (File.Exists(this.StaffMasterPath)) File.Delete(this.StaffMasterPath); } catch { }

            // The top folders are rebuilt before extraction, which creates any deeper folders
            // entry by entry.
            this.EnsureDirectories();

            // The trailing separator makes the prefix check exact. With a base of C:\App, a target
            // under C:\AppOther would otherwise pass the StartsWith test.
            string extractRoot = Path.GetFullPath(this.BaseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive z = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    // Archive names use '/', and they are turned into local separators. Leading
                    // separators are stripped, so a name that looks absolute is treated as
                    // relative to BaseDir.
                    string rel = (entry.FullName ?? "").Replace('/', Path.DirectorySeparatorChar);
                    rel = rel.TrimStart(Path.DirectorySeparatorChar);
                    if (String.IsNullOrEmpty(rel)) continue;
                    // Entries naming folders carry no data and are skipped.
                    if (rel.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) continue;

                    // Only data\..., logs\... and staff_contacts.csv are extracted. The manifest,
                    // the secrets envelope and anything else in the archive are never written to
                    // disk.
                    bool allowedPrefix = rel.StartsWith("data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                      || rel.StartsWith("logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(rel, "staff_contacts.csv", StringComparison.OrdinalIgnoreCase);
                    if (!allowedPrefix) continue;

                    // GetFullPath collapses ".." segments, so a name such as data\..\..\x resolves
                    // outside BaseDir and is rejected. Entries extracted before the rejected one
                    // remain, and the pre-restore archive holds the earlier state.
                    string target = Path.GetFullPath(Path.Combine(this.BaseDir, rel));
                    if (!target.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe archive path rejected: " + entry.FullName);

                    string dir = Path.GetDirectoryName(target);
                    if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

                    // File.Create truncates an existing file, so restored files fully replace any
                    // local leftovers at the same path.
                    using (Stream stream = entry.Open())
                    using (FileStream fs = File.Create(target))
                    {
                        stream.CopyTo(fs);
                    }
                }
            }

            // Reads the restored config. A missing or unreadable one gives a default AppConfig,
            // which NormalizeSenderAccounts then fills in.
            AppConfig cfg = LoadConfig();
            NormalizeSenderAccounts(cfg);

            // With decrypted entries, each password is re-protected with this user's DPAPI.
            // Accounts the entries do not match keep whatever protected value came from the
            // archive.
            if (decryptedEntries != null)
            {
                foreach (PortableSecretEntry entry in decryptedEntries)
                {
                    // The legacy entry goes back into the single legacy password field and is not
                    // counted in dpapiReboundCount.
                    if (entry.AccountId == "__LEGACY__")
                    {
                        cfg.EncryptedPassword = ProtectSecret(entry.PlainPassword);
                    }
                    else
                    {
                        // An entry matches a local account by Id or, when it has an email, by
                        // sender email, both case-insensitively. One entry can therefore update
                        // several accounts, and each update adds one to the count.
                        foreach (SenderAccountConfig local in cfg.SenderAccounts)
                        {
                            if (String.Equals(local.Id, entry.AccountId, StringComparison.OrdinalIgnoreCase) ||
                               (!String.IsNullOrWhiteSpace(entry.Email) && String.Equals(local.SenderEmail, entry.Email, StringComparison.OrdinalIgnoreCase)))
                            {
                                local.EncryptedPassword = ProtectSecret(entry.PlainPassword);
                                dpapiReboundCount++;
                            }
                        }
                    }
                }
            }
            else
            {
                // Without entries, each stored account password is test-decrypted under the
                // current user. Ones that fail are cleared, marked unverified and labelled for the
                // user, and each is counted in clearedOldSecretsCount.
                foreach (SenderAccountConfig local in cfg.SenderAccounts)
                {
                    if (!String.IsNullOrEmpty(local.EncryptedPassword))
                    {
                        // The out discard keeps only the success flag. Empty secrets never reach
                        // this test because of the check above.
                        if (simulateDifferentPcDpapi || !TryUnprotectSecret(local.EncryptedPassword, out _))
                        {
                            local.EncryptedPassword = "";
                            local.LastConnectionVerified = false;
                            local.LastTestMessage = "Re-enter password on new PC";
                            clearedOldSecretsCount++;
                        }
                    }
                }
                // The legacy password is cleared on the same test, but it is not counted and gets
                // no message.
                if (!String.IsNullOrEmpty(cfg.EncryptedPassword))
                {
                    if (simulateDifferentPcDpapi || !TryUnprotectSecret(cfg.EncryptedPassword, out _))
                    {
                        cfg.EncryptedPassword = "";
                        cfg.LastConnectionVerified = false;
                    }
                }
            }

            // Both NormalizeSenderAccounts and SaveConfig finish with this same call before
            // anything is persisted.
            cfg.SyncLegacyFromPrimary();
            SaveConfig(cfg);
            return manifest;
        }

        /// <summary>
        /// Deletes only the files directly inside the folder, leaving subfolders, and ignores files
        /// that cannot be deleted. A missing folder is not an error.
        /// </summary>
        private static void ClearDirectorySafe(string dirPath)
        {
            if (!Directory.Exists(dirPath)) return;
            string[] files = Directory.GetFiles(dirPath);
            foreach (string f in files)
            {
                try { File.Delete(f); } catch { }
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark, stores a null content as an empty entry and
        /// converts backslashes in the entry name to '/'.
        /// </summary>
        private static void AddTextEntryToZip(ZipArchive z, string entryName, string content)
        {
            var entry = z.CreateEntry(entryName.Replace('\\', '/'));
            using (StreamWriter sw = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                sw.Write(content ?? "");
            }
        }

        /// <summary>
        /// Packages the given executable under a fixed entry name, plus HOW_TO_USE.txt and a src
        /// folder when they exist under BaseDir. No data or logs are included. An existing output
        /// file is deleted first because Create mode needs a new file.
        /// </summary>
        public string CreateFreewareDistZip(string exePath, string outputZipPath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) throw new FileNotFoundException("Application executable not found.", exePath);
            string dir = Path.GetDirectoryName(outputZipPath);
            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(outputZipPath)) File.Delete(outputZipPath);

            using (ZipArchive z = ZipFile.Open(outputZipPath, ZipArchiveMode.Create))
            {
                // The entry name is fixed whatever the executable's own file name is.
                AddFileToZip(z, exePath, "MinoLix.exe");

                string howToUse = Path.Combine(BaseDir, "HOW_TO_USE.txt");
                if (File.Exists(howToUse)) AddFileToZip(z, howToUse, "HOW_TO_USE.txt");

                string srcDir = Path.Combine(this.BaseDir, "src");
                if (Directory.Exists(srcDir))
                {
                    AddDirectoryToZip(z, srcDir, "src");
                }
            }
            return outputZipPath;
        }

        /// <summary>
        /// Copies a file's bytes into a new entry. Any read failure, such as a file another process
        /// holds without read sharing, propagates and aborts the whole archive.
        /// </summary>
        private static void AddFileToZip(ZipArchive z, string filePath, string entryName)
        {
            var entry = z.CreateEntry(entryName.Replace('\\', '/'));
            using (Stream es = entry.Open())
            using (FileStream fs = File.OpenRead(filePath))
            {
                fs.CopyTo(es);
            }
        }

        /// <summary>
        /// Adds every file under the folder, recursively, with paths relative to it. A missing
        /// folder adds nothing. For dirPath C:\App\data and file C:\App\data\photos\12.jpg the
        /// entry becomes data/photos/12.jpg.
        /// </summary>
        private static void AddDirectoryToZip(ZipArchive z, string dirPath, string prefix)
        {
            if (!Directory.Exists(dirPath)) return;
            string[] files = Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories);
            foreach (string f in files)
            {
                // Cutting off dirPath works because Directory.GetFiles returns paths that begin
                // with the folder string exactly as it was passed.
                string rel = f.Substring(dirPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string entryName = prefix + "/" + rel;
                AddFileToZip(z, f, entryName);
            }
        }

        /// <summary>
        /// Repairs and fills in defaults for the config in place, and runs on every LoadConfig and
        /// SaveConfig. It moves the legacy single-sender fields into a first account, gives each
        /// account an id, provider, host and port, and resets daily send counters on a new day. It
        /// also drops blank and duplicate branches and fills the mode and installation id. Null
        /// config is ignored.
        /// </summary>
        public static void NormalizeSenderAccounts(AppConfig cfg)
        {
            if (cfg == null) return;
            if (cfg.SenderAccounts == null) cfg.SenderAccounts = new List<SenderAccountConfig>();

            if (cfg.SenderAccounts.Count == 0)
            {
                // Migration happens only when the account list is empty and there is a legacy
                // sender email, or the provider is Outlook even without an email.
                if (!String.IsNullOrWhiteSpace(cfg.SenderEmail) || cfg.EmailProvider == "Outlook")
                {
                    // Gmail or a blank provider gives the label "Gmail #1", host smtp.gmail.com
                    // and daily limit 500. Any other provider uses its own name as the label and a
                    // limit of 0. A non-positive port becomes 587.
                    var acct = new SenderAccountConfig
                    {
                        Label = String.IsNullOrWhiteSpace(cfg.EmailProvider) || cfg.EmailProvider == "Gmail" ? "Gmail #1" : cfg.EmailProvider,
                        EmailProvider = String.IsNullOrWhiteSpace(cfg.EmailProvider) ? "Gmail" : cfg.EmailProvider,
                        SenderEmail = cfg.SenderEmail ?? "",
                        SenderDisplayName = cfg.SenderDisplayName ?? "",
                        EncryptedPassword = cfg.EncryptedPassword ?? "",
                        SmtpHost = String.IsNullOrWhiteSpace(cfg.SmtpHost) ? "smtp.gmail.com" : cfg.SmtpHost,
                        SmtpPort = cfg.SmtpPort > 0 ? cfg.SmtpPort : 587,
                        Enabled = true,
                        DailyLimit = (cfg.EmailProvider == "Gmail" || String.IsNullOrWhiteSpace(cfg.EmailProvider)) ? 500 : 0,
                        LastConnectionVerified = cfg.LastConnectionVerified,
                        LastVerifiedAt = cfg.LastVerifiedAt ?? "",
                        LastTestMessage = cfg.LastConnectionVerified ? "Verified" : ""
                    };
                    cfg.SenderAccounts.Add(acct);
                }
            }

            // The counter resets when the stored local date string differs from today's. Loading
            // the config on a new day therefore zeroes every account's SentTodayCount.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (SenderAccountConfig s in cfg.SenderAccounts)
            {
                if (String.IsNullOrWhiteSpace(s.Id)) s.Id = Guid.NewGuid().ToString("N");
                if (String.IsNullOrWhiteSpace(s.EmailProvider)) s.EmailProvider = "Gmail";
                // Only Gmail accounts get a default host. Other providers with a blank host keep
                // it blank.
                if (s.EmailProvider == "Gmail" && String.IsNullOrWhiteSpace(s.SmtpHost)) s.SmtpHost = "smtp.gmail.com";
                if (s.SmtpPort <= 0) s.SmtpPort = 587;
                if (s.SentTodayDate != today)
                {
                    s.SentTodayCount = 0;
                    s.SentTodayDate = today;
                }
            }

            // Branches are rebuilt from scratch: null or blank-named entries are dropped, names
            // and fields are trimmed, and the first of several same-named entries wins.
            if (cfg.Branches == null) cfg.Branches = new List<BranchDefinition>();
            // The case-insensitive set makes "North" and " north " one branch. The later entry is
            // dropped along with its code and details.
            List<BranchDefinition> deduped = new List<BranchDefinition>();
            HashSet<string> seenB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BranchDefinition b in cfg.Branches)
            {
                if (b == null || String.IsNullOrWhiteSpace(b.Name)) continue;
                string nm = b.Name.Trim();
                if (!seenB.Add(nm)) continue;
                b.Name = nm;
                b.Code = (b.Code ?? "").Trim();
                b.Details = (b.Details ?? "").Trim();
                b.SiteSecCode = (b.SiteSecCode ?? "").Trim();
                deduped.Add(b);
            }
            cfg.Branches = deduped;
            if (String.IsNullOrWhiteSpace(cfg.MultiAccountMode)) cfg.MultiAccountMode = "Sequential";
            // The id is "SYS-" plus the first 16 of the GUID's 32 hex digits, in uppercase. Once
            // saved, it stays the same across loads.
            if (String.IsNullOrWhiteSpace(cfg.InstallationId))
            {
                cfg.InstallationId = "SYS-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            }

            cfg.SyncLegacyFromPrimary();
        }

        /// <summary>
        /// A missing file, or any read or parse error, gives a fresh AppConfig instead of throwing.
        /// A corrupt config therefore loads as defaults, and the next SaveConfig replaces the file.
        /// </summary>
        public AppConfig LoadConfig()
        {
            EnsureDirectories();
            // This default object is returned without normalisation, unlike a config parsed from
            // disk.
            if (!File.Exists(this.ConfigPath)) return new AppConfig();
            try
            {
                string json = File.ReadAllText(this.ConfigPath, Encoding.UTF8);
                AppConfig c = Deserialize<AppConfig>(json);
                NormalizeSenderAccounts(c);
                return c;
            }
            catch
            {
                return new AppConfig();
            }
        }

        /// <summary>
        /// Normalises the caller's own object before writing, so ids and defaults added here also
        /// appear in memory. The whole file is rewritten as UTF-8 without a byte order mark.
        /// </summary>
        public void SaveConfig(AppConfig cfg)
        {
            EnsureDirectories();
            // Any id or date reset done here is written out together with the caller's changes.
            NormalizeSenderAccounts(cfg);
            File.WriteAllText(this.ConfigPath, SerializePretty(cfg), new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the staff directory keyed by trimmed EmpNo and compared case-insensitively.
        /// Entries with a blank EmpNo are dropped, and a later duplicate replaces an earlier one. A
        /// missing or unreadable file gives an empty dictionary rather than an error.
        /// </summary>
        public Dictionary<string, StaffContact> LoadStaffMaster()
        {
            EnsureDirectories();
            Dictionary<string, StaffContact> map = new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(this.StaffMasterPath)) return map;

            try
            {
                string json = File.ReadAllText(this.StaffMasterPath, Encoding.UTF8);
                StaffMasterFile file = Deserialize<StaffMasterFile>(json);
                if (file != null && file.Staff != null)
                {
                    foreach (StaffContact sc in file.Staff)
                    {
                        // The key is trimmed but the StaffContact's own EmpNo keeps any
                        // surrounding spaces.
                        if (!String.IsNullOrWhiteSpace(sc.EmpNo)) map[sc.EmpNo.Trim()] = sc;
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Writes every contact sorted by EmpNo and stamps a fresh UpdatedAt. The file text
        /// therefore changes on each save even when no contact changed, which
        /// WasStaffMasterModifiedSinceSnapshot treats as a change.
        /// </summary>
        public void SaveStaffMaster(Dictionary<string, StaffContact> master)
        {
            EnsureDirectories();
            StaffMasterFile file = new StaffMasterFile();
            file.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            List<StaffContact> list = new List<StaffContact>(master.Values);
            // When both EmpNos parse as integers they compare as numbers, so "2" comes before
            // "10". Otherwise they compare as text ignoring case, so "10" comes before "A5".
            list.Sort(delegate(StaffContact a, StaffContact b)
            {
                int ia, ib;
                if (Int32.TryParse(a.EmpNo, out ia) && Int32.TryParse(b.EmpNo, out ib))
                {
                    return ia.CompareTo(ib);
                }
                return String.Compare(a.EmpNo, b.EmpNo, StringComparison.OrdinalIgnoreCase);
            });
            file.Staff = list;
            File.WriteAllText(this.StaffMasterPath, SerializePretty(file), new UTF8Encoding(false));
        }

        /// <summary>
        /// Merges imported contacts into the directory and returns how many were updated or added.
        /// For known staff, only non-blank imported fields replace stored ones, and email and
        /// WhatsApp replace a non-blank stored value only when overwriteExistingEmails is set. New
        /// staff are added as the same imported object, not a copy. Nothing is saved here.
        /// </summary>
        public int MergeContactsIntoMaster(Dictionary<string, StaffContact> master, Dictionary<string, StaffContact> imported, bool overwriteExistingEmails)
        {
            int applied = 0;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            foreach (KeyValuePair<string, StaffContact> kv in imported)
            {
                StaffContact c = kv.Value;
                if(String.IsNullOrWhiteSpace(c.EmpNo)) continue;

                StaffContact exist;
                // Lookup uses the imported EmpNo as it stands, not trimmed, under whatever
                // comparer the master dictionary was built with.
                if (master.TryGetValue(c.EmpNo, out exist))
                {
                    if(!String.IsNullOrWhiteSpace(c.Name)) exist.Name = c.Name;
                    if(!String.IsNullOrWhiteSpace(c.Designation)) exist.Designation = c.Designation;
                    if(!String.IsNullOrWhiteSpace(c.SiteSec)) exist.SiteSec = c.SiteSec;
                    if(!String.IsNullOrWhiteSpace(c.Branch)) exist.Branch = c.Branch;
                    if(!String.IsNullOrWhiteSpace(c.Nic)) exist.Nic = c.Nic;
                    if(!String.IsNullOrWhiteSpace(c.Phone)) exist.Phone = c.Phone;

                    // A blank imported email never erases a stored one, whatever the overwrite
                    // flag says.
                    if (!String.IsNullOrWhiteSpace(c.Email))
                    {
                        if (overwriteExistingEmails || String.IsNullOrWhiteSpace(exist.Email))
                            exist.Email = c.Email.Trim();
                    }
                    if (!String.IsNullOrWhiteSpace(c.WhatsApp))
                    {
                        if (overwriteExistingEmails || String.IsNullOrWhiteSpace(exist.WhatsApp))
                            exist.WhatsApp = c.WhatsApp.Trim();
                    }
                    // Active is copied without any check, so every imported row sets the contact's
                    // active flag to its own value.
                    exist.Active = c.Active;
                    exist.UpdatedAt = now;
                    applied++;
                }
                else
                {
                    // A new contact without a branch gets "Site " plus its trimmed SiteSec, the
                    // same form as DefaultBranchName, without looking up configured branches.
                    if (String.IsNullOrWhiteSpace(c.Branch) && !String.IsNullOrWhiteSpace(c.SiteSec))
                    {
                        c.Branch = "Site " + c.SiteSec.Trim();
                    }
                    c.UpdatedAt = now;
                    master[c.EmpNo] = c;
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Gives the fallback branch name used when nothing better is known: " 07 " becomes "Site
        /// 07", and a blank code becomes "Main Branch".
        /// </summary>
        public static string DefaultBranchName(string siteSec)
        {
            if (!String.IsNullOrWhiteSpace(siteSec))
            {
                return "Site " + siteSec.Trim();
            }
            return "Main Branch";
        }

        /// <summary>
        /// Finds the first configured branch, in list order, whose SiteSecCode lists the given
        /// code. Codes can be separated by ',', ';' or '|' and are compared trimmed and
        /// case-insensitively, so "07; 08|09" matches "08". It returns null when nothing matches or
        /// the input is blank.
        /// </summary>
        public static BranchDefinition FindBranchBySiteSec(AppConfig cfg, string siteSec)
        {
            if (cfg == null || cfg.Branches == null || String.IsNullOrWhiteSpace(siteSec)) return null;
            string target = siteSec.Trim();
            foreach (BranchDefinition b in cfg.Branches)
            {
                if (b == null || String.IsNullOrWhiteSpace(b.SiteSecCode)) continue;
                // Empty pieces from doubled separators are dropped before comparing.
                string[] codes = b.SiteSecCode.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string code in codes)
                {
                    if (String.Equals(code.Trim(), target, StringComparison.OrdinalIgnoreCase))
                    {
                        return b;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Decides a payslip's branch in order: the branch stored on the staff directory entry,
        /// then a configured branch mapped from the slip's SiteSec, then the fallback name. A null
        /// record gives "Main Branch".
        /// </summary>
        public static string ResolveBranchForRecord(PayslipRecord r, Dictionary<string, StaffContact> master, AppConfig cfg)
        {
            if (r == null) return "Main Branch";

            StaffContact sc = null;
            if (!String.IsNullOrEmpty(r.EmpNo) && master != null && master.TryGetValue(r.EmpNo, out sc))
            {
                if (!String.IsNullOrWhiteSpace(sc.Branch)) return sc.Branch.Trim();
            }

            BranchDefinition bd = FindBranchBySiteSec(cfg, r.SiteSec);
            if (bd != null && !String.IsNullOrWhiteSpace(bd.Name))
            {
                return bd.Name.Trim();
            }

            return DefaultBranchName(r.SiteSec);
        }

        /// <summary>
        /// Uses the same order as ResolveBranchForRecord, starting from the contact's own Branch.
        /// </summary>
        public static string ResolveBranchForStaff(StaffContact sc, AppConfig cfg)
        {
            if (sc == null) return "Main Branch";
            if (!String.IsNullOrWhiteSpace(sc.Branch)) return sc.Branch.Trim();

            BranchDefinition bd = FindBranchBySiteSec(cfg, sc.SiteSec);
            if (bd != null && !String.IsNullOrWhiteSpace(bd.Name))
            {
                return bd.Name.Trim();
            }
            return DefaultBranchName(sc.SiteSec);
        }

        /// <summary>
        /// Lists configured branch names first, in config order. It then adds every other branch
        /// that staff or the batch's payslips resolve to, sorted ignoring case. With configured
        /// [North, South] and staff resolving to "Site 3" and "north", the result is [North, South,
        /// Site 3].
        /// </summary>
        public static List<string> GetAllKnownBranchNames(AppConfig cfg, Dictionary<string, StaffContact> master, BatchFile batch)
        {
            List<string> output = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (cfg != null && cfg.Branches != null)
            {
                foreach (BranchDefinition b in cfg.Branches)
                {
                    if (b != null && !String.IsNullOrWhiteSpace(b.Name))
                    {
                        string n = b.Name.Trim();
                        if (seen.Add(n)) output.Add(n);
                    }
                }
            }

            // The sorted set both orders and de-duplicates the extras. seen holds only configured
            // names, so case variants of a configured name are filtered out.
            SortedSet<string> extras = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            if (master != null)
            {
                foreach (StaffContact sc in master.Values)
                {
                    string b = ResolveBranchForStaff(sc, cfg);
                    if (!String.IsNullOrWhiteSpace(b) && !seen.Contains(b)) extras.Add(b);
                }
            }

            if (batch != null && batch.Entries != null)
            {
                foreach (BatchSlipEntry e in batch.Entries)
                {
                    if (e.Payslip != null)
                    {
                        string b = ResolveBranchForRecord(e.Payslip, master, cfg);
                        if (!String.IsNullOrWhiteSpace(b) && !seen.Contains(b)) extras.Add(b);
                    }
                }
            }

            foreach (string extra in extras) output.Add(extra);
            return output;
        }

        /// <summary>
        /// Adds a configured branch for every staff branch name not yet in the config, in sorted
        /// order. Each gets the "Auto-seeded" detail and a timestamp. It returns true if anything
        /// was added, and the caller must save the config.
        /// </summary>
        public static bool EnsureBranchesSeededFromMaster(AppConfig cfg, Dictionary<string, StaffContact> master)
        {
            if (cfg == null) return false;
            if (cfg.Branches == null) cfg.Branches = new List<BranchDefinition>();

            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BranchDefinition b in cfg.Branches)
            {
                if (b != null && !String.IsNullOrWhiteSpace(b.Name)) have.Add(b.Name.Trim());
            }

            bool changed = false;
            if (master != null)
            {
                SortedSet<string> missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (StaffContact sc in master.Values)
                {
                    // The staff Branch is used when set, otherwise DefaultBranchName of the
                    // SiteSec.
                    string b = !String.IsNullOrWhiteSpace(sc.Branch) ? sc.Branch.Trim() : DefaultBranchName(sc.SiteSec);
                    if (!String.IsNullOrWhiteSpace(b) && !have.Contains(b)) missing.Add(b);
                }

                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (string name in missing)
                {
                    cfg.Branches.Add(new BranchDefinition { Name = name, Details = "Auto-seeded from staff records", UpdatedAt = now });
                    have.Add(name);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Renames a branch on every staff contact whose trimmed branch matches the old name
        /// case-insensitively, and stamps UpdatedAt on each. It returns the count changed.
        /// Configured branches are not touched, and the caller saves the directory.
        /// </summary>
        public static int RenameBranchInMaster(Dictionary<string, StaffContact> master, string oldBranchName, string newBranchName)
        {
            if (master == null || String.IsNullOrWhiteSpace(oldBranchName) || String.IsNullOrWhiteSpace(newBranchName)) return 0;
            string oldBr = oldBranchName.Trim();
            string newBr = newBranchName.Trim();
            // Only an exactly equal pair returns early. A case-only rename such as "north" to
            // "North" still rewrites the matching contacts.
            if (String.Equals(oldBr, newBr, StringComparison.Ordinal)) return 0;

            int count = 0;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (StaffContact c in master.Values)
            {
                if (c == null) continue;
                string b = (c.Branch ?? "").Trim();
                if (String.Equals(b, oldBr, StringComparison.OrdinalIgnoreCase))
                {
                    c.Branch = newBr;
                    c.UpdatedAt = now;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Sums every earnings line labelled exactly "BASIC", with case and spacing counting.
        /// Several such lines add up, and a slip with none, or a null slip, gives 0.
        /// </summary>
        internal static decimal ExtractBasic(PayslipRecord r)
        {
            decimal b = 0;
            if (r != null && r.Earnings != null)
            {
                foreach (MoneyItem m in r.Earnings)
                {
                    if (m.Label == "BASIC")
                    {
                        b += m.Amount;
                    }
                }
            }
            return b;
        }

        /// <summary>
        /// This overload reads the config from disk on every call, so mapping from SiteSec to
        /// configured branches uses the saved config.
        /// </summary>
        public void MergePayslipStaffIntoMaster(Dictionary<string, StaffContact> master, List<PayslipRecord> records)
        {
            MergePayslipStaffIntoMaster(master, records, LoadConfig());
        }

        /// <summary>
        /// Adds new staff from the payslips and refreshes known ones, without saving. Non-blank
        /// slip fields overwrite name, designation and SiteSec, but a branch is filled only when
        /// the contact has none. The Latest* salary fields take this slip's figures whatever its
        /// period, so callers that need consistency call RecalculateStaffMasterSalaries afterwards.
        /// </summary>
        public void MergePayslipStaffIntoMaster(Dictionary<string, StaffContact> master, List<PayslipRecord> records, AppConfig cfg)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            foreach (PayslipRecord r in records)
            {
                if(String.IsNullOrWhiteSpace(r.EmpNo)) continue;

                decimal basic = ExtractBasic(r);
                BranchDefinition bd = FindBranchBySiteSec(cfg, r.SiteSec);
                // The configured branch mapped from SiteSec wins over the fallback "Site" name.
                string defaultBranch = bd != null && !String.IsNullOrWhiteSpace(bd.Name) ? bd.Name.Trim() : DefaultBranchName(r.SiteSec);

                StaffContact exist;
                if (master.TryGetValue(r.EmpNo, out exist))
                {
                    if(!String.IsNullOrWhiteSpace(r.Name)) exist.Name = r.Name;
                    if(!String.IsNullOrWhiteSpace(r.Designation)) exist.Designation = r.Designation;
                    if(!String.IsNullOrWhiteSpace(r.SiteSec)) exist.SiteSec = r.SiteSec;
                    // A branch the user has already set on a contact is never replaced by an
                    // import.
                    if (String.IsNullOrWhiteSpace(exist.Branch)) exist.Branch = defaultBranch;

                    // The period label is stored as given and is not compared with the one already
                    // held.
                    exist.LatestPeriod = r.PayPeriodLabel;
                    exist.LatestBasic = basic;
                    exist.LatestGrossPay = r.GrossPay;
                    exist.LatestNetPay = r.NetPay;
                    exist.UpdatedAt = now;
                }
                else
                {
                    StaffContact newC = new StaffContact();
                    newC.EmpNo = r.EmpNo;
                    newC.Name = r.Name;
                    newC.Designation = r.Designation;
                    newC.SiteSec = r.SiteSec;
                    newC.Branch = defaultBranch;
                    // New contacts start with the Email channel and as active.
                    newC.Channel = "Email";
                    newC.Active = true;
                    newC.LatestPeriod = r.PayPeriodLabel;
                    newC.LatestBasic = basic;
                    newC.LatestGrossPay = r.GrossPay;
                    newC.LatestNetPay = r.NetPay;
                    newC.UpdatedAt = now;
                    master[r.EmpNo] = newC;
                }
            }
        }

        /// <summary>
        /// Turns stored relative paths such as data\photos\12.jpg into paths under BaseDir, and
        /// returns rooted paths unchanged. Blank input gives an empty string, so callers checking
        /// File.Exists simply see nothing.
        /// </summary>
        public string ResolvePath(string relOrAbs)
        {
            if (String.IsNullOrWhiteSpace(relOrAbs)) return "";
            if (Path.IsPathRooted(relOrAbs)) return relOrAbs;
            return Path.Combine(this.BaseDir, relOrAbs);
        }

        /// <summary>
        /// Copies a photo into the photos folder under a name built from the EmpNo, removes older
        /// photos of that person with any extension, and returns the relative stored path. A blank
        /// EmpNo or a missing source file throws before anything changes.
        /// </summary>
        public string SaveStaffPhoto(string empNo, string sourceImagePath)
        {
            EnsureDirectories();
            if(String.IsNullOrWhiteSpace(empNo)) throw new InvalidOperationException("Emp No is required to save a profile picture.");
            if(!File.Exists(sourceImagePath)) throw new FileNotFoundException("Selected image file not found.", sourceImagePath);

            // Every character other than letters, digits, '_' and '-' becomes '_', so "A/12 B" is
            // stored as A_12_B. Two EmpNos that differ only in such characters share one file
            // name.
            string safe = Regex.Replace(empNo.Trim(), @"[^A-Za-z0-9_-]", "_");
            string ext = Path.GetExtension(sourceImagePath).ToLowerInvariant();
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp" && ext != ".gif")
            {
                ext = ".jpg";
            }

            // The pattern removes a photo saved earlier with a different extension. Deletes that
            // fail are ignored, and a same-extension file is overwritten by the copy anyway.
            string[] old = Directory.GetFiles(this.PhotosDir, safe + ".*");
            foreach (string oldFile in old)
            {
                try { File.Delete(oldFile); } catch { }
            }

            string storedRel = Path.Combine("data", "photos", safe + ext);
            string storedAbs = Path.Combine(this.PhotosDir, safe + ext);
            File.Copy(sourceImagePath, storedAbs, true);
            return storedRel;
        }

        /// <summary>
        /// Clears the contact's photo path even when the file could not be deleted. The caller must
        /// save the directory.
        /// </summary>
        public void RemoveStaffPhoto(StaffContact sc)
        {
            if(sc == null || String.IsNullOrWhiteSpace(sc.PhotoPath)) return;
            string abs = ResolvePath(sc.PhotoPath);
            if (File.Exists(abs))
            {
                try { File.Delete(abs); } catch { }
            }
            sc.PhotoPath = "";
        }

        public static List<BranchSalarySummary> ComputeBranchSummariesForBatch(BatchFile batch, Dictionary<string, StaffContact> master)
        {
            return ComputeBranchSummariesForBatch(batch, master, null, "", "");
        }

        /// <summary>
        /// Totals a batch's payslips per resolved branch and returns them sorted by name. A branch
        /// filter keeps one branch, matched trimmed and ignoring case. A deduction filter keeps
        /// only slips with a non-zero amount for that deduction and adds those amounts separately.
        /// Two North slips with gross 1000 and 1500 give StaffCount 2 and TotalGross 2500.
        /// </summary>
        public static List<BranchSalarySummary> ComputeBranchSummariesForBatch(BatchFile batch, Dictionary<string, StaffContact> master, AppConfig cfg, string branchFilter, string deductionFilter)
        {
            Dictionary<string, BranchSalarySummary> map = new Dictionary<string, BranchSalarySummary>(StringComparer.OrdinalIgnoreCase);
            bool filterBranch = !String.IsNullOrWhiteSpace(branchFilter);
            bool filterDed = !String.IsNullOrWhiteSpace(deductionFilter);

            if (batch != null && batch.Entries != null)
            {
                foreach (BatchSlipEntry e in batch.Entries)
                {
                    if (e.Payslip == null) continue;
                    // Each slip is grouped by ResolveBranchForRecord, so the staff directory's
                    // branch wins over the slip's SiteSec mapping.
                    string branch = ResolveBranchForRecord(e.Payslip, master, cfg);
                    if (filterBranch && !String.Equals(branch, branchFilter.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                    decimal selAmt = 0m;
                    if (filterDed)
                    {
                        // A slip whose selected deduction is zero is left out entirely. StaffCount
                        // then counts only the people who had that deduction.
                        selAmt = PayslipEngine.GetRecordDeductionAmount(e.Payslip, deductionFilter);
                        if (selAmt == 0m) continue;
                    }

                    BranchSalarySummary sum;
                    if (!map.TryGetValue(branch, out sum))
                    {
                        sum = new BranchSalarySummary { BranchName = branch };
                        map[branch] = sum;
                    }

                    // Staff and money totals cover only the slips that passed both filters.
                    sum.StaffCount++;
                    sum.TotalBasic += ExtractBasic(e.Payslip);
                    sum.TotalGross += e.Payslip.GrossPay;
                    sum.TotalDeductions += e.Payslip.TotDeduction;
                    sum.TotalNet += e.Payslip.NetPay;
                    sum.TotalPaid += e.Payslip.Paid;

                    if (filterDed)
                    {
                        sum.SelectedDeductionAmount += selAmt;
                        sum.SelectedDeductionCount++;
                    }
                }
            }

            List<BranchSalarySummary> result = new List<BranchSalarySummary>(map.Values);
            // Sorting makes the result order independent of the order in which branches first
            // appeared in the batch.
            result.Sort(delegate(BranchSalarySummary a, BranchSalarySummary b)
            {
                return String.Compare(a.BranchName, b.BranchName, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Totals each branch from the staff directory's latest salary figures rather than a batch,
        /// and returns them sorted by name. Every contact counts, including inactive ones and ones
        /// with no figures. The branch is the stored one or the fallback name, without looking up
        /// configured branches. TotalPaid is left at its default.
        /// </summary>
        public static List<BranchSalarySummary> ComputeLatestBranchSummaries(Dictionary<string, StaffContact> master)
        {
            Dictionary<string, BranchSalarySummary> map = new Dictionary<string, BranchSalarySummary>(StringComparer.OrdinalIgnoreCase);
            if (master != null)
            {
                foreach (StaffContact sc in master.Values)
                {
                    string branch = !String.IsNullOrWhiteSpace(sc.Branch) ? sc.Branch.Trim() : DefaultBranchName(sc.SiteSec);
                    BranchSalarySummary sum;
                    if (!map.TryGetValue(branch, out sum))
                    {
                        sum = new BranchSalarySummary { BranchName = branch };
                        map[branch] = sum;
                    }
                    sum.StaffCount++;
                    sum.TotalBasic += sc.LatestBasic;
                    sum.TotalGross += sc.LatestGrossPay;
                    // Deductions are taken as gross minus net, floored at zero. Gross 50000 and
                    // net 42000 give 8000, and a net above gross gives 0.
                    sum.TotalDeductions += Math.Max(0m, sc.LatestGrossPay - sc.LatestNetPay);
                    sum.TotalNet += sc.LatestNetPay;
                }
            }
            List<BranchSalarySummary> result = new List<BranchSalarySummary>(map.Values);
            result.Sort(delegate(BranchSalarySummary a, BranchSalarySummary b)
            {
                return String.Compare(a.BranchName, b.BranchName, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Builds a batch id from the period label and the source file name: both are uppercased,
        /// runs of characters other than A–Z and 0–9 become '_', and the two are joined by "__".
        /// "Period 3" with report-final.txt gives PERIOD_3__REPORT_FINAL. The same period and file
        /// name always give the same id, so re-importing replaces that batch file.
        /// </summary>
        public static string MakeBatchId(string periodLabel, string sourceFileName)
        {
            string per = (periodLabel ?? "").Trim().ToUpperInvariant();
            // Letters outside A–Z, including accented capitals, are replaced as well.
            string safePer = Regex.Replace(per, @"[^A-Z0-9]+", "_").Trim('_');
            
            string file = Path.GetFileNameWithoutExtension(sourceFileName ?? "").Trim().ToUpperInvariant();
            string safeFile = Regex.Replace(file, @"[^A-Z0-9]+", "_").Trim('_');

            string combined;
            if (safePer.Length > 0 && safeFile.Length > 0)
            {
                combined = safePer + "__" + safeFile;
            }
            else if (safePer.Length > 0)
            {
                combined = safePer;
            }
            else if (safeFile.Length > 0)
            {
                combined = safeFile;
            }
            else
            {
                combined = "BATCH_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }

            // Ids are cut at 80 characters, so two long inputs that differ only after that point
            // share one batch.
            if (combined.Length > 80) combined = combined.Substring(0, 80);
            return combined;
        }

        /// <summary>
        /// The id becomes the file name unchanged. Ids from MakeBatchId hold only A–Z, 0–9 and '_'.
        /// </summary>
        public string GetBatchPath(string batchId)
        {
            return Path.Combine(this.BatchesDir, batchId + ".json");
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex digits. The file is read as a stream
        /// rather than loaded whole.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, treating null as empty, in the same 64-digit
        /// lowercase form.
        /// </summary>
        public static string ComputeStringSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Loads every batch and returns the first whose stored source hash equals the given one,
        /// ignoring case. Because batches come newest-written first, this is the most recently
        /// saved match. Blank input returns null without reading anything.
        /// </summary>
        public BatchFile FindExistingBatchByHash(string fileHash)
        {
            if (String.IsNullOrEmpty(fileHash)) return null;
            List<BatchFile> batches = LoadAllBatches();
            foreach (BatchFile b in batches)
            {
                if (!String.IsNullOrEmpty(b.SourceFileHash) && String.Equals(b.SourceFileHash, fileHash, StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }
            return null;
        }

        public BatchFile ImportReportAsBatch(string reportPath, Dictionary<string, StaffContact> master)
        {
            return ImportReportAsBatch(reportPath, master, LoadConfig());
        }

        /// <summary>
        /// Imports a payslip report as one batch. It parses first, so a file with no slips throws
        /// before anything is written. It then records an undo snapshot of the previous batch and
        /// staff directory, merges and saves the staff, and builds the new batch. Entries already
        /// sent in an earlier import of the same batch keep their sent state. The batch and then
        /// the snapshot are saved.
        /// </summary>
        public BatchFile ImportReportAsBatch(string reportPath, Dictionary<string, StaffContact> master, AppConfig cfg)
        {
            if (cfg == null) cfg = LoadConfig();

            // Parse errors from PayslipEngine propagate, and nothing has been written at that
            // point.
            List<PayslipRecord> records = PayslipEngine.ParsePayslipFile(reportPath);

            if (records.Count == 0)
            {
                throw new InvalidDataException("No valid payslips were found in this file. Existing data was not modified.");
            }

            // The hash of the whole source file is stored on the batch so FindExistingBatchByHash
            // can spot a repeated upload.
            string fileHash = ComputeFileSha256(reportPath);
            string period = records[0].PayPeriodLabel;
            string batchId = MakeBatchId(period, Path.GetFileName(reportPath));
            string batchPath = GetBatchPath(batchId);

            // The snapshot copies the previous batch and staff directory text before any change,
            // which lets UndoLastUpload put them back exactly.
            UploadSnapshot snap = new UploadSnapshot();
            snap.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            snap.ActionDescription = String.Format("Upload '{0}' -> Batch {1} ({2} slips)", Path.GetFileName(reportPath), batchId, records.Count);
            snap.BatchId = batchId;
            snap.BatchExistedBefore = File.Exists(batchPath);
            snap.PreviousBatchJson = snap.BatchExistedBefore ? File.ReadAllText(batchPath, Encoding.UTF8) : "";
            // An empty string here means no staff directory existed before the upload.
            snap.PreviousStaffMasterJson = File.Exists(this.StaffMasterPath) ? File.ReadAllText(this.StaffMasterPath, Encoding.UTF8) : "";

            MergePayslipStaffIntoMaster(master, records, cfg);
            SaveStaffMaster(master);

            // The hash of the directory as it stands after the upload lets
            // WasStaffMasterModifiedSinceSnapshot tell whether later edits would be lost by an
            // undo.
            snap.StaffMasterHashAfterUpload = File.Exists(this.StaffMasterPath) ? ComputeStringSha256(File.ReadAllText(this.StaffMasterPath, Encoding.UTF8)) : "";

            // Entries of the batch being replaced are keyed by EmpNo ignoring case, and the last
            // of any duplicates wins. If the old JSON cannot be parsed, no history is carried
            // over.
            Dictionary<string, BatchSlipEntry> existingBatchEntriesMap = new Dictionary<string, BatchSlipEntry>(StringComparer.OrdinalIgnoreCase);
            if (snap.BatchExistedBefore && !String.IsNullOrEmpty(snap.PreviousBatchJson))
            {
                try
                {
                    BatchFile oldBatch = Deserialize<BatchFile>(snap.PreviousBatchJson);
                    if (oldBatch != null && oldBatch.Entries != null)
                    {
                        foreach (BatchSlipEntry oe in oldBatch.Entries)
                        {
                            if (oe.Payslip != null && !String.IsNullOrWhiteSpace(oe.Payslip.EmpNo))
                            {
                                existingBatchEntriesMap[oe.Payslip.EmpNo] = oe;
                            }
                        }
                    }
                }
                catch { }
            }

            // Period and hospital come from the first parsed slip only.
            BatchFile batch = new BatchFile();
            batch.BatchId = batchId;
            batch.PeriodLabel = period;
            batch.Hospital = records[0].Hospital;
            batch.SourceFileName = Path.GetFileName(reportPath);
            batch.SourceFileHash = fileHash;
            batch.UploadedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            batch.TotalStaff = records.Count;

            decimal gross = 0, ded = 0, net = 0;
            foreach (PayslipRecord r in records)
            {
                gross += r.GrossPay;
                ded += r.TotDeduction;
                net += r.NetPay;

                BatchSlipEntry entry = new BatchSlipEntry();
                entry.Payslip = r;
                entry.MessagePlainText = PayslipEngine.FormatEmailPlain(r, cfg);
                entry.MessageHtml = PayslipEngine.FormatEmailHtml(r, cfg);

                StaffContact sc = null;
                if (!String.IsNullOrEmpty(r.EmpNo)) master.TryGetValue(r.EmpNo, out sc);
                // The recipient starts as the directory's email. It may then be replaced by the
                // address an earlier sent entry used.
                if (sc != null) entry.RecipientEmail = sc.Email ?? "";

                if (!String.IsNullOrEmpty(r.EmpNo))
                {
                    BatchSlipEntry oldEntry;
                    if (existingBatchEntriesMap.TryGetValue(r.EmpNo, out oldEntry))
                    {
                        entry.History = oldEntry.History ?? new List<DeliveryAttempt>();
                        // A person already sent in the earlier import keeps "Sent" with its time,
                        // subject and address, so re-importing the same period does not queue them
                        // again. An old entry that was not sent passes on only its history.
                        if (oldEntry.DeliveryStatus == "Sent")
                        {
                            entry.DeliveryStatus = "Sent";
                            entry.LastSentAt = oldEntry.LastSentAt;
                            entry.LastSubject = oldEntry.LastSubject;
                            if (!String.IsNullOrWhiteSpace(oldEntry.RecipientEmail))
                            {
                                entry.RecipientEmail = oldEntry.RecipientEmail;
                            }
                        }
                    }
                }

                // For entries not yet sent this sets Blocked, Inactive or Pending from the slip
                // and the directory. Sent entries are left as they are.
                RefreshEntryStatusFromMaster(entry, sc);
                batch.Entries.Add(entry);
            }

            // Totals are summed from the new slips only. Entries that were in the old batch but
            // not in this file are dropped.
            batch.TotalGross = gross;
            batch.TotalDeductions = ded;
            batch.TotalNet = net;

            SaveBatch(batch);
            // Written after the batch, so a failed batch save leaves the earlier snapshot in
            // place. This one replaces any earlier snapshot.
            File.WriteAllText(this.LastUploadSnapshotPath, SerializePretty(snap), new UTF8Encoding(false));

            return batch;
        }

        /// <summary>
        /// Returns null when there is no snapshot or it cannot be read, so a damaged snapshot just
        /// means nothing to undo.
        /// </summary>
        public UploadSnapshot GetPendingUndoSnapshot()
        {
            if (!File.Exists(this.LastUploadSnapshotPath)) return null;
            try
            {
                return Deserialize<UploadSnapshot>(File.ReadAllText(this.LastUploadSnapshotPath, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the directory's current text hash with the one recorded after the last change.
        /// A missing hash or missing file counts as unchanged. Because SaveStaffMaster stamps
        /// UpdatedAt on every save, any later save counts as modified, even with the same contacts.
        /// </summary>
        public bool WasStaffMasterModifiedSinceSnapshot(UploadSnapshot snap)
        {
            if (snap == null || String.IsNullOrEmpty(snap.StaffMasterHashAfterUpload) || !File.Exists(this.StaffMasterPath)) return false;
            string currentMasterHash = ComputeStringSha256(File.ReadAllText(this.StaffMasterPath, Encoding.UTF8));
            return !String.Equals(currentMasterHash, snap.StaffMasterHashAfterUpload, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Undoes the action in the snapshot once. The current batch is first copied into the undo
        /// folder, then removed if it was new or overwritten with its earlier text. The earlier
        /// staff directory is put back, and the snapshot is deleted so the same undo cannot run
        /// twice. It returns the action's description.
        /// </summary>
        public string UndoLastUpload()
        {
            EnsureDirectories();
            UploadSnapshot snap = GetPendingUndoSnapshot();
            if (snap == null || String.IsNullOrEmpty(snap.BatchId))
            {
                throw new InvalidOperationException("No upload action available to undo.");
            }

            string batchPath = GetBatchPath(snap.BatchId);
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string revertedPath = Path.Combine(this.UndoDir, "reverted_" + snap.BatchId + "_" + ts + ".json");

            // The pre-undo copy under a timestamped name keeps the state being undone.
            if (File.Exists(batchPath))
            {
                File.Copy(batchPath, revertedPath, true);
                if (!snap.BatchExistedBefore)
                {
                    File.Delete(batchPath);
                }
            }

            // The earlier text is written back even when the batch file had gone missing in the
            // meantime.
            if (snap.BatchExistedBefore && !String.IsNullOrEmpty(snap.PreviousBatchJson))
            {
                File.WriteAllText(batchPath, snap.PreviousBatchJson, new UTF8Encoding(false));
            }

            // When no directory existed before, the stored text is empty and the current directory
            // is left as it is.
            if (!String.IsNullOrEmpty(snap.PreviousStaffMasterJson))
            {
                File.WriteAllText(this.StaffMasterPath, snap.PreviousStaffMasterJson, new UTF8Encoding(false));
            }

            // Deleting the snapshot makes undo one step only: GetPendingUndoSnapshot returns null
            // afterwards.
            try { File.Delete(this.LastUploadSnapshotPath); } catch { }

            return snap.ActionDescription;
        }

        /// <summary>
        /// Records the batch and staff directory as they are now, under the given description,
        /// replacing any earlier snapshot. It does not set the after-change hash; callers call
        /// UpdateSnapshotStaffMasterHash once their changes are saved.
        /// </summary>
        public void CaptureSnapshot(string actionDescription, string batchId)
        {
            EnsureDirectories();
            string batchPath = GetBatchPath(batchId);
            UploadSnapshot snap = new UploadSnapshot();
            snap.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            snap.ActionDescription = actionDescription;
            snap.BatchId = batchId;
            snap.BatchExistedBefore = File.Exists(batchPath);
            snap.PreviousBatchJson = snap.BatchExistedBefore ? File.ReadAllText(batchPath, Encoding.UTF8) : "";
            snap.PreviousStaffMasterJson = File.Exists(this.StaffMasterPath) ? File.ReadAllText(this.StaffMasterPath, Encoding.UTF8) : "";
            File.WriteAllText(this.LastUploadSnapshotPath, SerializePretty(snap), new UTF8Encoding(false));
        }

        /// <summary>
        /// Refreshes the stored after-change hash only when the pending snapshot belongs to the
        /// same batch, so it cannot stamp another action's snapshot.
        /// </summary>
        public void UpdateSnapshotStaffMasterHash(string batchId)
        {
            UploadSnapshot snap = GetPendingUndoSnapshot();
            if (snap != null && snap.BatchId == batchId && File.Exists(this.StaffMasterPath))
            {
                snap.StaffMasterHashAfterUpload = ComputeStringSha256(File.ReadAllText(this.StaffMasterPath, Encoding.UTF8));
                File.WriteAllText(this.LastUploadSnapshotPath, SerializePretty(snap), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Rebuilds every contact's latest period and salary figures from the batches on disk, then
        /// saves the directory. All figures are first cleared, and batches are then applied
        /// oldest-written first, so the newest-written batch holding a person wins. Staff found in
        /// no batch end with empty period and zero amounts. Order follows file write time, not
        /// period labels.
        /// </summary>
        public void RecalculateStaffMasterSalaries(Dictionary<string, StaffContact> master)
        {
            if (master == null) return;

            foreach (StaffContact sc in master.Values)
            {
                sc.LatestPeriod = "";
                sc.LatestBasic = 0;
                sc.LatestGrossPay = 0;
                sc.LatestNetPay = 0;
            }

            List<BatchFile> batches = LoadAllBatches();
            // Walking the newest-first list backwards applies the oldest batch first, so newer
            // batches overwrite it.
            for (int i = batches.Count - 1; i >= 0; i--)
            {
                BatchFile b = batches[i];
                if (b.Entries != null)
                {
                    foreach (var e in b.Entries)
                    {
                        if (e.Payslip != null && !String.IsNullOrWhiteSpace(e.Payslip.EmpNo) && master.TryGetValue(e.Payslip.EmpNo, out StaffContact sc))
                        {
                            sc.LatestPeriod = e.Payslip.PayPeriodLabel;
                            sc.LatestBasic = ExtractBasic(e.Payslip);
                            sc.LatestGrossPay = e.Payslip.GrossPay;
                            sc.LatestNetPay = e.Payslip.NetPay;
                        }
                    }
                }
            }
            // Saving always happens, so even a call that changed nothing rewrites the file with a
            // new UpdatedAt.
            SaveStaffMaster(master);
        }

        /// <summary>
        /// Returns the newest-written batch whose period label matches, trimmed and ignoring case,
        /// or null for a blank period or no match.
        /// </summary>
        public BatchFile FindBatchByPeriod(string period)
        {
            if (String.IsNullOrWhiteSpace(period)) return null;
            return LoadAllBatches().Find(b => String.Equals((b.PeriodLabel ?? "").Trim(), period.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes one person's slip from a stored batch and returns whether anything was removed.
        /// The target is found by EmpNo first, then by slip index. A snapshot is captured only once
        /// a target is found, and the totals are recomputed from the remaining slips. With a
        /// directory given, salaries are rebuilt and the snapshot hash refreshed.
        /// </summary>
        public bool DeletePersonPayslipFromBatch(string batchId, string empNo, int slipIndex, Dictionary<string, StaffContact> master)
        {
            EnsureDirectories();
            string batchPath = GetBatchPath(batchId);
            if (!File.Exists(batchPath)) return false;

            BatchFile batch = LoadBatch(batchPath);
            if (batch == null || batch.Entries == null) return false;

            // EmpNo matching ignores case and takes the first matching entry.
            int targetIdx = -1;
            if (!String.IsNullOrWhiteSpace(empNo))
            {
                targetIdx = batch.Entries.FindIndex(e => e.Payslip != null && String.Equals(e.Payslip.EmpNo, empNo, StringComparison.OrdinalIgnoreCase));
            }
            // The slip-index fallback runs only when the EmpNo search found nothing and the index
            // is positive.
            if (targetIdx < 0 && slipIndex > 0)
            {
                targetIdx = batch.Entries.FindIndex(e => e.Payslip != null && e.Payslip.SlipIndex == slipIndex);
            }

            if (targetIdx < 0) return false;

            string targetLabel = !String.IsNullOrWhiteSpace(empNo) ? empNo : ("#" + slipIndex);
            // The snapshot is taken before the batch changes, so undo brings the removed slip
            // back.
            CaptureSnapshot("Delete staff " + targetLabel + " slip from " + batchId, batchId);

            batch.Entries.RemoveAt(targetIdx);
            batch.TotalStaff = batch.Entries.Count;

            decimal gross = 0, ded = 0, net = 0;
            foreach (var e in batch.Entries)
            {
                if (e.Payslip != null)
                {
                    gross += e.Payslip.GrossPay;
                    ded += e.Payslip.TotDeduction;
                    net += e.Payslip.NetPay;
                }
            }
            batch.TotalGross = gross;
            batch.TotalDeductions = ded;
            batch.TotalNet = net;

            // The batch is saved before the directory is rebuilt, so the rebuild reads the reduced
            // batch.
            SaveBatch(batch);

            // Without a directory the snapshot keeps no after-change hash, and later change checks
            // report the directory as unchanged.
            if (master != null)
            {
                RecalculateStaffMasterSalaries(master);
                UpdateSnapshotStaffMasterHash(batchId);
            }
            return true;
        }

        /// <summary>
        /// Merges slips from another file into an existing batch and returns how many slips it
        /// processed. A slip whose EmpNo is already present replaces that entry but keeps its
        /// history, and its sent state if it was sent. All other slips are added, including every
        /// slip without an EmpNo. Totals come from all entries, and the directory is then rebuilt
        /// from every batch.
        /// </summary>
        public int AppendPayslipsToBatch(string batchId, string filePath, Dictionary<string, StaffContact> master, AppConfig cfg)
        {
            if (cfg == null) cfg = LoadConfig();
            EnsureDirectories();

            string batchPath = GetBatchPath(batchId);
            if (!File.Exists(batchPath)) throw new FileNotFoundException("Batch file not found: " + batchId);

            BatchFile batch = LoadBatch(batchPath);
            if (batch == null) throw new InvalidDataException("Could not load target batch: " + batchId);
            if (batch.Entries == null) batch.Entries = new List<BatchSlipEntry>();

            List<PayslipRecord> parsed = PayslipEngine.ParsePayslipFile(filePath);
            if (parsed.Count == 0) throw new InvalidDataException("No valid payslips found in uploaded file.");

            // The snapshot is taken after parsing succeeds but before the directory or batch
            // change, so undo restores both.
            CaptureSnapshot(String.Format("Append {0} slip(s) from '{1}' into batch {2}", parsed.Count, Path.GetFileName(filePath), batchId), batchId);

            // The merge fills in new contacts and refreshes existing ones. Their salary figures
            // are then recomputed by RecalculateStaffMasterSalaries below.
            MergePayslipStaffIntoMaster(master, parsed, cfg);
            SaveStaffMaster(master);

            int appended = 0;
            foreach (PayslipRecord r in parsed)
            {
                BatchSlipEntry entry = new BatchSlipEntry();
                entry.Payslip = r;
                entry.MessagePlainText = PayslipEngine.FormatEmailPlain(r, cfg);
                entry.MessageHtml = PayslipEngine.FormatEmailHtml(r, cfg);

                StaffContact sc = null;
                if (!String.IsNullOrEmpty(r.EmpNo)) master.TryGetValue(r.EmpNo, out sc);
                if (sc != null) entry.RecipientEmail = sc.Email ?? "";

                // Only the first entry with a matching EmpNo, ignoring case, is replaced.
                int existingIdx = -1;
                if (!String.IsNullOrWhiteSpace(r.EmpNo))
                {
                    existingIdx = batch.Entries.FindIndex(e => e.Payslip != null && String.Equals(e.Payslip.EmpNo, r.EmpNo, StringComparison.OrdinalIgnoreCase));
                }

                // A replaced entry takes over the old entry's position, so the list order is kept.
                if (existingIdx >= 0)
                {
                    BatchSlipEntry oldEntry = batch.Entries[existingIdx];
                    entry.History = oldEntry.History ?? new List<DeliveryAttempt>();

                    if (oldEntry.DeliveryStatus == "Sent")
                    {
                        entry.DeliveryStatus = "Sent";
                        entry.LastSentAt = oldEntry.LastSentAt;
                        entry.LastSubject = oldEntry.LastSubject;
                        if (!String.IsNullOrWhiteSpace(oldEntry.RecipientEmail))
                        {
                            entry.RecipientEmail = oldEntry.RecipientEmail;
                        }
                    }
                    else
                    {
                        RefreshEntryStatusFromMaster(entry, sc);
                    }
                    batch.Entries[existingIdx] = entry;
                }
                else
                {
                    RefreshEntryStatusFromMaster(entry, sc);
                    batch.Entries.Add(entry);
                }
                // The count covers replaced and added slips alike, so it equals the number of
                // parsed slips.
                appended++;
            }

            decimal gross = 0, ded = 0, net = 0;
            foreach (BatchSlipEntry e in batch.Entries)
            {
                if (e.Payslip != null)
                {
                    gross += e.Payslip.GrossPay;
                    ded += e.Payslip.TotDeduction;
                    net += e.Payslip.NetPay;
                }
            }
            batch.TotalStaff = batch.Entries.Count;
            batch.TotalGross = gross;
            batch.TotalDeductions = ded;
            batch.TotalNet = net;

            // Save, rebuild and hash refresh run in this order, so the snapshot hash matches the
            // directory as finally saved.
            SaveBatch(batch);
            RecalculateStaffMasterSalaries(master);
            UpdateSnapshotStaffMasterHash(batchId);

            return appended;
        }

        /// <summary>
        /// Moves the batch file into the undo folder under a timestamped name instead of deleting
        /// it, then rebuilds staff salaries from the remaining batches. A missing batch throws
        /// before any change.
        /// </summary>
        public void DeleteBatchSafely(string batchId, Dictionary<string, StaffContact> master)
        {
            EnsureDirectories();
            string path = GetBatchPath(batchId);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Batch file not found.", path);
            }

            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string deletedPath = Path.Combine(this.UndoDir, "deleted_" + batchId + "_" + ts + ".json");
            // File.Move throws if a file with the same name already exists, as when the same batch
            // is deleted twice within one second.
            File.Move(path, deletedPath);

            // A pending snapshot for this batch is discarded, because undoing it afterwards would
            // write back a batch that was just deleted.
            UploadSnapshot snap = GetPendingUndoSnapshot();
            if (snap != null && snap.BatchId == batchId)
            {
                try { File.Delete(this.LastUploadSnapshotPath); } catch { }
            }

            // A null directory makes the rebuild return without saving.
            RecalculateStaffMasterSalaries(master);
        }

        /// <summary>
        /// Sets an entry's recipient and delivery status from its slip and directory contact. Sent
        /// entries never change. Otherwise the first rule that applies wins: blocked slip, not in
        /// the directory, inactive, invalid email, else Pending. An entry marked Failed keeps its
        /// status and error when it passes all those checks.
        /// </summary>
        public static void RefreshEntryStatusFromMaster(BatchSlipEntry entry, StaffContact contact)
        {
            // An entry without a slip is left completely unchanged.
            if (entry.Payslip == null) return;

            // A contact's email replaces the recipient only while the entry is not sent, so the
            // address a sent slip went to is kept.
            if (contact != null && entry.DeliveryStatus != "Sent")
            {
                entry.RecipientEmail = contact.Email ?? "";
            }

            if (entry.DeliveryStatus == "Sent")
            {
                return;
            }

            // The slip's own errors are joined with "; " into LastError.
            if (entry.Payslip.IsBlocked)
            {
                entry.DeliveryStatus = "Blocked";
                entry.LastError = String.Join("; ", entry.Payslip.Errors.ToArray());
                return;
            }

            // A missing contact blocks delivery even when the entry already has a valid address.
            if (contact == null)
            {
                entry.DeliveryStatus = "Blocked";
                entry.LastError = "Not in Staff Directory";
                return;
            }

            if (!contact.Active)
            {
                entry.DeliveryStatus = "Inactive";
                entry.LastError = "Staff marked Inactive";
                return;
            }

            if (!PayslipEngine.IsValidEmail(entry.RecipientEmail))
            {
                entry.DeliveryStatus = "Blocked";
                entry.LastError = "Missing or invalid Email address";
                return;
            }

            // Only a Failed entry keeps its old status and error, and every other status becomes
            // Pending with the error cleared.
            if (entry.DeliveryStatus != "Failed")
            {
                entry.DeliveryStatus = "Pending";
                entry.LastError = "";
            }
        }

        /// <summary>
        /// Brings every entry of an in-memory batch up to date with the directory, without saving.
        /// master must not be null when any entry has an EmpNo, since it is read directly.
        /// </summary>
        public void SyncBatchEmailsFromMaster(BatchFile batch, Dictionary<string, StaffContact> master)
        {
            if (batch == null || batch.Entries == null) return;
            foreach (BatchSlipEntry e in batch.Entries)
            {
                StaffContact sc = null;
                if (e.Payslip != null && !String.IsNullOrEmpty(e.Payslip.EmpNo))
                    master.TryGetValue(e.Payslip.EmpNo, out sc);

                // A sent entry gets the directory's email only when its stored address is not
                // valid and the directory holds a non-blank one.
                if (sc != null && e.DeliveryStatus != "Sent")
                {
                    e.RecipientEmail = sc.Email ?? "";
                }
                else if (sc != null && !String.IsNullOrWhiteSpace(sc.Email) && !PayslipEngine.IsValidEmail(e.RecipientEmail))
                {
                    e.RecipientEmail = sc.Email;
                }

                RefreshEntryStatusFromMaster(e, sc);
            }
        }

        /// <summary>
        /// Rewrites the whole batch file at the path built from BatchId, as UTF-8 without a byte
        /// order mark.
        /// </summary>
        public void SaveBatch(BatchFile batch)
        {
            EnsureDirectories();
            string path = GetBatchPath(batch.BatchId);
            File.WriteAllText(path, SerializePretty(batch), new UTF8Encoding(false));
        }

        /// <summary>
        /// Takes a full file path, not an id. A missing file or malformed JSON throws, while a
        /// blank file gives an empty BatchFile.
        /// </summary>
        public BatchFile LoadBatch(string jsonPath)
        {
            return Deserialize<BatchFile>(File.ReadAllText(jsonPath, Encoding.UTF8));
        }

        /// <summary>
        /// Lists the .json files directly in the batches folder, newest write time first.
        /// Subfolders, such as any left in place by a restore, are ignored.
        /// </summary>
        public List<string> ListBatchFiles()
        {
            EnsureDirectories();
            string[] files = Directory.GetFiles(this.BatchesDir, "*.json");
            List<string> list = new List<string>(files);
            // List.Sort is not stable, so files with equal write times can come back in any order.
            list.Sort(delegate(string a, string b)
            {
                return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
            });
            return list;
        }

        /// <summary>
        /// Reads every batch file on each call, in newest-first order. Files that fail to load or
        /// have a blank BatchId are skipped silently, so a damaged batch simply disappears from
        /// lists, summaries and salary rebuilds.
        /// </summary>
        public List<BatchFile> LoadAllBatches()
        {
            List<BatchFile> all = new List<BatchFile>();
            foreach (string f in ListBatchFiles())
            {
                // Catching each file on its own means one unreadable batch does not hide the
                // others.
                try
                {
                    BatchFile b = LoadBatch(f);
                    if (b != null && !String.IsNullOrEmpty(b.BatchId))
                        all.Add(b);
                }
                catch { }
            }
            return all;
        }
    }
}
