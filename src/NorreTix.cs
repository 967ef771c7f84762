using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NorreTix
{
    // A purchased license. The key is offline-verifiable (ECDSA P-256 against the public key
    // embedded in Licensing).
    internal class LicenseInfo
    {
        public int Edition;
        public uint Serial;
        public DateTime Issued;
        public string Key;   // canonical CSLS-...

        public string EditionName { get { return Licensing.EditionName(Edition); } }
    }

    internal class LicenseStatus
    {
        public LicenseInfo License;       // null in trial mode
        public LicenseInfo Key;           // the key that verified, even if refused
        public string Refused;            // limit | revoked | unknown | invalid
        public bool FromMachine;
        public bool SavedKeyInvalid;
        public bool HasUserKey;
        public int TrialDaysLeft;
        public bool TrialExpired;

        public bool Licensed { get { return License != null; } }
        public bool TrialOver { get { return License == null && TrialExpired; } }
        public string Watermark { get { return TrialOver ? Program.WatermarkOver : null; } }

        public string Headline
        {
            get
            {
                if (License != null) return "Licensed — " + License.EditionName + " license #" + License.Serial;
                if (Refused != null) return Activation.RefusedHeadline(Refused);
                if (TrialExpired) return "Trial ended — the screensaver still works but shows ‘14-day trial over’ across your photos";
                return "Free trial: " + TrialDaysLeft + (TrialDaysLeft == 1 ? " day left" : " days left");
            }
        }
    }

    // Keys are CSLS-XXXX-XXXX-…: an 8-byte version + edition + serial + issue-day
    // payload, then a raw 64-byte ECDSA signature, base32'd in groups of four.
    internal static class Licensing
    {
        const string Prefix = "CSLS";
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        const string PubXHex = "b012623c3a2555261f03e46346a97b00bad89793aed291fd731a10e03478873e";
        const string PubYHex = "a3d9c7c2a3301ba21c27872cecd0665d39bf3abada8bb305921cb935e07e377c";
        // 1 Jan 2026 — day zero for the issue-day offset.
        static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string EditionName(int e)
        {
            switch (e)
            {
                case 1: return "Personal";
                case 2: return "Family";
                case 3: return "Friends";
                case 9: return "Complimentary";
                default: return "Edition " + e;
            }
        }

        // Accepts what a purchaser might paste: the CSLS-XXXX-… form, or just the letters.
        // Returns the normalized license, or null for anything that doesn't verify. The
        // signed payload is version 1, edition, serial UInt32 BE, days UInt16 BE; the
        // signature is 64 raw bytes r||s.
        public static LicenseInfo Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            StringBuilder sb = new StringBuilder();
            string upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '2' && c <= '7')) sb.Append(c);
            }
            string body = sb.ToString();
            // Lengths count only alphabet characters: 120 is the prefix plus 116 body characters,
            // so a pasted key with or without the CSLS prefix reaches the same 116-character body.
            if (body.Length == 120 && body.StartsWith(Prefix, StringComparison.Ordinal))
                body = body.Substring(4);
            // 116 base32 characters carry 580 bits, which is 72 whole bytes (576 bits) with 4 bits
            // left over.
            if (body.Length != 116) return null;

            byte[] raw = Base32Decode(body);
            // 72 bytes split as an 8-byte signed payload followed by the 64-byte signature.
            if (raw == null || raw.Length != 72) return null;
            byte[] payload = new byte[8];
            byte[] sig = new byte[64];
            Buffer.BlockCopy(raw, 0, payload, 0, 8);
            Buffer.BlockCopy(raw, 8, sig, 0, 64);
            // The version byte is checked before the signature, so a key of any other version is
            // rejected without a verify call.
            if (payload[0] != 1) return null;
            if (!VerifySignature(payload, sig)) return null;

            LicenseInfo li = new LicenseInfo();
            li.Edition = payload[1];
            // Serial is big-endian across payload bytes 2..5, e.g. 00 00 01 2C gives 300.
            li.Serial = ((uint)payload[2] << 24) | ((uint)payload[3] << 16)
                      | ((uint)payload[4] << 8) | payload[5];
            // Issue day is a big-endian day count from Epoch, so 0x0020 (32) gives 2 Feb 2026; the
            // largest value, 65535, lands about 179 years later.
            li.Issued = Epoch.AddDays((payload[6] << 8) | payload[7]);
            StringBuilder k = new StringBuilder(Prefix);
            // Re-groups the stripped body in fours, so a key pasted with any spacing or case
            // always comes back in the same CSLS-XXXX-... form.
            for (int i = 0; i < body.Length; i += 4)
                k.Append('-').Append(body.Substring(i, Math.Min(4, body.Length - i)));
            li.Key = k.ToString();
            return li;
        }

        // 5-bit groups, MSB-first. Short final groups are fine: 116 chars decode to
        // 72 bytes with leftover bits dropped. Any character outside the alphabet fails
        // the WHOLE key (no spaces, no lowercase slips through).
        static byte[] Base32Decode(string s)
        {
            List<byte> outb = new List<byte>(72);
            int acc = 0, bits = 0;
            foreach (char c in s)
            {
                int v = Alphabet.IndexOf(c);
                if (v < 0) return null;
                // At most 12 bits are held between outputs (7 left over plus 5 new), so the int
                // accumulator never overflows.
                acc = (acc << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    outb.Add((byte)((acc >> bits) & 0xFF));
                    // Keep only the bits not yet emitted, so acc stays small for the next
                    // character.
                    acc &= (1 << bits) - 1;
                }
            }
            return outb.ToArray();
        }

        static byte[] Hex(string h)
        {
            // Expects an even-length hex string; the two embedded 64-character constants each give
            // 32 bytes.
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        static bool VerifySignature(byte[] payload, byte[] sig)
        {
            try
            {
                // CNG ECCPUBLICBLOB: magic "ECS1" (BCRYPT_ECDSA_PUBLIC_P256_MAGIC), cbKey
                // 32, X || Y. CngKey.Import reads it, ECDsaCng verifies over SHA-256.
                byte[] blob = new byte[8 + 64];
                blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31;   // "ECS1"
                // The coordinate length is a little-endian 32-bit field, and 32 bytes is the P-256
                // coordinate size.
                blob[4] = 32; blob[5] = 0; blob[6] = 0; blob[7] = 0;              // 32, LE
                Buffer.BlockCopy(Hex(PubXHex), 0, blob, 8, 32);
                Buffer.BlockCopy(Hex(PubYHex), 0, blob, 40, 32);
                // A throw here must mean "not a valid key", never a crash.
                using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    // Verification hashes the 8-byte payload with SHA-256; r||s must be 32 bytes
                    // each.
                    return ecdsa.VerifyData(payload, sig);
                }
            }
            catch { return false; }
        }

        static string ReadValue(RegistryKey hive, string name)
        {
            try
            {
                // Any registry failure or missing key reads as null, which callers treat as "no
                // key".
                using (RegistryKey k = hive.OpenSubKey(Program.RegPath))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        public static string ReadUserKey() { return ReadValue(Registry.CurrentUser, "LicenseKey"); }
        public static string ReadMachineKey() { return ReadValue(Registry.LocalMachine, "LicenseKey"); }

        public static void SaveUserKey(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.RegPath))
                k.SetValue("LicenseKey", key, RegistryValueKind.String);
        }

        public static void RemoveUserKey()
        {
            // Opened writable; DeleteValue with false does nothing if the value is absent.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Program.RegPath, true))
                if (k != null) k.DeleteValue("LicenseKey", false);
        }

        static bool TryParseDay(string s, out DateTime d)
        {
            // A null value becomes an empty string, so a missing value fails to parse instead of
            // throwing.
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
        }

        // Stamp the trial start on the first launch. A readable TrialStart is kept;
        // a missing or unreadable one is stamped with today.
        public static void EnsureTrialStarted()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.RegPath))
                {
                    DateTime d;
                    // Only a missing or unparseable TrialStart is overwritten, so later launches
                    // never restart the trial.
                    if (!TryParseDay(k.GetValue("TrialStart") as string, out d))
                        k.SetValue("TrialStart", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch { }
        }

        // Resolution order, top down:
        //  1. user's HKCU key that verifies → licensed (any edition).
        //  2. else machine key (HKLM) that verifies → licensed.
        //  3. a key the activation service refused is not licensed.
        //  4. trial days count from TrialStart (today if unreadable), 14-day trial.
        public static LicenseStatus GetStatus()
        {
            LicenseStatus st = new LicenseStatus();
            string userKey = ReadUserKey();
            st.HasUserKey = !String.IsNullOrEmpty(userKey);
            if (st.HasUserKey)
            {
                // A saved user key that fails to verify is flagged but never deleted; the machine
                // key is tried next.
                st.License = Parse(userKey);
                if (st.License == null) st.SavedKeyInvalid = true;
            }
            if (st.License == null)
            {
                LicenseInfo m = Parse(ReadMachineKey());
                if (m != null)
                {
                    st.License = m;
                    st.FromMachine = true;
                }
            }
            // Keep the key even if the server refuses it, so it can still be shown.
            st.Key = st.License;

            // A stored refusal applies only when its serial matches this key's serial.
            string refused = st.License == null ? null : Activation.RefusedReason(st.License.Serial);
            if (refused != null) { st.Refused = refused; st.License = null; }

            DateTime today = DateTime.UtcNow.Date;
            DateTime start;
            // With no readable TrialStart the trial counts from today, giving the full 14 days.
            if (!TryParseDay(ReadValue(Registry.CurrentUser, "TrialStart"), out start)) start = today;
            int days = (int)(today - start.Date).TotalDays;
            // A TrialStart in the future is clamped, so days left never exceed 14.
            if (days < 0) days = 0;
            // TrialStart on 1 Mar and today 10 Mar gives 9 days used and 5 left; day 14 onward
            // gives 0 and the trial ends.
            st.TrialDaysLeft = Math.Max(0, 14 - days);
            st.TrialExpired = st.TrialDaysLeft <= 0;
            return st;
        }
    }

    internal class ActivationAnswer
    {
        /// <summary>
        /// Unreachable until a parsed 200 answer sets it.
        /// </summary>
        public CheckResult Result;
        public string Reason = "";
        public int Used, Limit;
    }

    // Key-activity check against the activation service. Sends the key, a hashed install
    // id and the version. Only a refusal (limit | revoked | unknown | invalid) changes the
    // license state; unreachable or unparseable answers change nothing.
    internal static class Activation
    {
        // An OK answer holds for RecheckDays; otherwise the service is asked at most once a day.
        public const int RecheckDays = 30;

        // The activation endpoint; CSSLIDESHOW_ACTIVATION_URL overrides it.
        static string Url
        {
            get
            {
                try
                {
                    string env = Environment.GetEnvironmentVariable("CSSLIDESHOW_ACTIVATION_URL");
                    // A blank or whitespace-only variable falls back to the built-in endpoint.
                    if (!String.IsNullOrEmpty(env) && env.Trim().Length > 0) return env.Trim();
                }
                catch { }
                return "https://photo-vendor.example/index.php?option=com_csslideshow&task=activate";
            }
        }

        static bool IsRefusal(string state)
        {
            return state == "limit" || state == "revoked" || state == "unknown" || state == "invalid";
        }

        // HKLM MachineGuid (64-bit view) hashed with SHA-256, so no hardware identifier
        // leaves the PC. No GUID → a random per-user id in HKCU, created once.
        public static string InstallId()
        {
            string guid = null;
            try
            {
                using (RegistryKey base64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = base64.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k == null ? null : k.GetValue("MachineGuid") as string;
            }
            catch { }
            // Without a MachineGuid a stored 32-character id is reused, otherwise a new random one
            // is written; that id is sent as it is, without hashing.
            if (String.IsNullOrEmpty(guid))
            {
                guid = Read("InstallId");
                if (guid == null || guid.Length != 32) { guid = Guid.NewGuid().ToString("N"); Write("InstallId", guid); }
                return guid;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The fixed text prefix and the trimmed, lower-cased GUID make the hash the same
                // however the GUID is cased.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("NorreTix install:" + guid.Trim().ToLowerInvariant()));
                StringBuilder sb = new StringBuilder(32);
                // Only the first 16 hash bytes are used, giving 32 hex characters, the same length
                // as the fallback id.
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static ActivationAnswer Ask(string key, int timeoutMs)
        {
            ActivationAnswer a = new ActivationAnswer();
            a.Result = CheckResult.Unreachable;
            try
            {
                // Some boxes default to SSL3/TLS1.0, which the server refuses.
                if (ServicePointManager.SecurityProtocol != 0 &&
                    (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Three fields and nothing else — key, install, version.
                byte[] body = Encoding.ASCII.GetBytes(
                    "key=" + Uri.EscapeDataString(key ?? "")
                    + "&install=" + InstallId()
                    + "&version=" + Uri.EscapeDataString("1.1.1"));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "NorreTix/1.1.1";
                req.Timeout = req.ReadWriteTimeout = timeoutMs;
                // A redirect is not followed; a non-200 answer leaves Unreachable.
                req.AllowAutoRedirect = false;
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // 200 with content is the only answer that counts. Anything unexpected
                    // parses to nothing and changes nothing.
                    if (resp.StatusCode != HttpStatusCode.OK) return a;
                    string json;
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        // Reads at most 4096 characters; a longer body is cut and parsed from that
                        // prefix only.
                        char[] buf = new char[4096];
                        int n = r.ReadBlock(buf, 0, buf.Length);
                        json = new string(buf, 0, n);
                    }
                    // Both "ok" and "reason" must be present; the match is by regular expression,
                    // not a full JSON parse.
                    Match ok = Regex.Match(json, "\"ok\"\\s*:\\s*(true|false)");
                    Match reason = Regex.Match(json, "\"reason\"\\s*:\\s*\"([a-z_]+)\"");
                    if (!ok.Success || !reason.Success) return a;   // unparseable → change nothing
                    a.Used = JsonInt(json, "used");
                    a.Limit = JsonInt(json, "limit");
                    if (ok.Groups[1].Value == "true") a.Result = CheckResult.Ok;
                    else if (IsRefusal(reason.Groups[1].Value)) { a.Result = CheckResult.Refused; a.Reason = reason.Groups[1].Value; }
                }
            }
            catch { /* leave a.Result = Unreachable */ }
            return a;
        }

        static int JsonInt(string json, string name)
        {
            // At most 9 digits are taken, so int.Parse cannot overflow; a missing field gives 0.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(\\d{1,9})");
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        public static void Record(uint serial, ActivationAnswer a)
        {
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A refusal replaces the verdict at once; OK clears one; Unreachable changes nothing.
            string state = a.Result == CheckResult.Ok ? "ok" : (a.Result == CheckResult.Refused ? a.Reason : null);
            // For an inconclusive answer the earlier state is kept only when it belongs to the
            // same serial.
            bool sameKey = Read("ActivationSerial") == serial.ToString(CultureInfo.InvariantCulture);
            // An inconclusive answer for a new key, or with no stored state, is recorded as
            // "pending".
            if (state == null) state = sameKey && Read("ActivationState") != null ? Read("ActivationState") : "pending";
            Write("ActivationSerial", serial.ToString(CultureInfo.InvariantCulture));
            Write("ActivationState", state);
            // ActivationTried is written even when unreachable, which limits attempts to one a
            // day.
            Write("ActivationTried", today);
            // Only a decisive answer updates the checked day.
            if (a.Result != CheckResult.Unreachable) Write("ActivationChecked", today);
        }

        // A stored refusal for THIS key, or null. Consulted by Licensing.GetStatus().
        public static string RefusedReason(uint serial)
        {
            if (Read("ActivationSerial") != serial.ToString(CultureInfo.InvariantCulture)) return null;
            string s = Read("ActivationState");
            return IsRefusal(s) ? s : null;
        }

        // Is this key not yet asked today, and is its cached answer missing, not OK, or older than RecheckDays?
        public static bool Due(uint serial)
        {
            DateTime today = DateTime.UtcNow.Date;
            // A different serial from the one recorded is always due.
            if (Read("ActivationSerial") != serial.ToString(CultureInfo.InvariantCulture)) return true;
            DateTime tried;
            // Once tried today, it is not due again until tomorrow, whatever the result.
            if (Day(Read("ActivationTried"), out tried) && tried >= today) return false;
            if (Read("ActivationState") != "ok") return true;
            DateTime checked_;
            // An OK older than RecheckDays is due; e.g. checked 1 Mar gives due on 31 Mar. An
            // unreadable check day is due.
            return Day(Read("ActivationChecked"), out checked_) ? (today - checked_).TotalDays >= RecheckDays : true;
        }

        // Ask in the background when due. `done` fires after the answer is recorded, on the background
        // thread; the caller marshals it.
        public static void CheckInBackground(LicenseInfo key, Action done)
        {
            // Does nothing for a null key or one not due, so done is not called in those cases.
            if (key == null || !Due(key.Serial)) return;
            new Thread(delegate()
            {
                // Exceptions are logged on this thread, so a failure never reaches the UI thread.
                try { Record(key.Serial, Ask(key.Key, 15000)); if (done != null) done(); }
                catch (Exception e) { Program.LogError(e); }
            }) { IsBackground = true }.Start();
        }

        // The refusal's one-line headline.
        public static string RefusedHeadline(string reason)
        {
            switch (reason)
            {
                case "limit": return "This license key is already in use on another PC";
                case "revoked": return "This license key has been turned off";
                // Covers "unknown", "invalid" and any other reason.
                default: return "This license key isn’t recognized by photo-vendor.example";
            }
        }

        // …And the sentence-and-a-half under it.
        public static string RefusedDetail(string reason)
        {
            switch (reason)
            {
                case "limit": return "This key is already in use on another PC. Move it from My license on photo-vendor.example, or use another key.";
                case "revoked": return "This key has been turned off (for example after a refund). If that’s a mistake, email support@photo-vendor.example.";
                default: return "This key isn’t recognized by photo-vendor.example. Check that you copied the whole key, or email support@photo-vendor.example.";
            }
        }

        static bool Day(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
        }
        static string Read(string name)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Program.RegPath)) return k == null ? null : k.GetValue(name) as string; }
            catch { return null; }
        }
        static void Write(string name, string value)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.RegPath)) k.SetValue(name, value, RegistryValueKind.String); }
            catch { }
        }
    }
}
