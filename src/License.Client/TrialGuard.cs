/*
 * Enforces a client-side trial limit, either by days since the first run or by the number of
 * registered starts. The counters live in an encrypted file under the user's application data
 * folder, with an identical copy in a per-user registry value. Each public call loads the record,
 * creating and saving one on first use. It then checks for an earlier tamper flag or a clock set
 * back beyond the grace period, and maps the record to a TrialState. The record is serialized with
 * an HMAC over its fields and encrypted with DPAPI for the current user. Once set, the tamper flag
 * is saved, so every later call reports Tampered.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace License.Client
{
    /// <summary>
    /// Verwaltet eine Testphase auf Zeit- oder Startbasis (Datum ODER Anzahl Starts – pro Produkt vorgeben).
    /// - Client-seitig, offline-tauglich.
    /// - Manipulationsschutz: DPAPI (CurrentUser) + HMAC(SHA256, maschinenabhängiger Key) + zweiter Speicher (Registry) + Prüfung auf Uhrzeit-Rückstellung.
    /// - Das Produkt legt fest, WAS gelten soll (Zeit/Start), hier pro Instanz nur Zahlenwerte.
    /// </summary>
    public sealed class TrialGuard
    {
        /// <summary>
        /// Hours the clock may fall behind the last recorded start before it counts as rolled back.
        /// For example, with a last start at 12:00 the threshold is 06:00, so a call at 06:30
        /// passes and one at 05:59 is flagged.
        /// </summary>
        private const int ClockRollbackGraceHours = 6; // Toleranz bei Uhrzeitkorrektur

        /// <summary>
        /// Stored trimmed. It names a folder and a registry key segment and enters both the DPAPI
        /// entropy and the HMAC key, so each record is bound to this id.
        /// </summary>
        private readonly string _appId;               // Produkt-Schlüssel/ID (für Pfadbenennung)
        /// <summary>
        /// When both limits are set, only the day limit decides the status; the run count is still
        /// tracked and reported.
        /// </summary>
        private readonly int?   _trialDays;           // optional: Testtage
        private readonly int?   _trialRuns;           // optional: Testanzahl Starts
        /// <summary>
        /// Full path of the encrypted record below the roaming application data folder.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// Subkey below HKEY_CURRENT_USER that holds the binary copy in the value named Mirror.
        /// </summary>
        private readonly string _regPath;

        private const string CompanyFolder = "melvavan.net";
        private const string FileName = "trial.dat";

        /// <summary>
        /// Requires a non-blank id and at least one limit. A limit of 0 or less yields Expired at
        /// once. Nothing is read or written until a public method runs.
        /// </summary>
        public TrialGuard(string appId, int? trialDays = null, int? trialRuns = null)
        {
            if (string.IsNullOrWhiteSpace(appId))
                throw new ArgumentException("appId darf nicht leer sein.", nameof(appId));
            if (trialDays == null && trialRuns == null)
                throw new ArgumentException("trialDays oder trialRuns muss gesetzt sein.");

            _appId = appId.Trim();
            _trialDays = trialDays;
            _trialRuns = trialRuns;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // %APPDATA%
            _dataPath = Path.Combine(appData, CompanyFolder, _appId, FileName);
            _regPath = $@"Software\{CompanyFolder}\{_appId}\Trial";
        }

        /// <summary>Status abfragen (ohne einen Start zu zählen).</summary>
        public TrialState GetStateUtc(DateTime utcNow)
        {
            // Not counting a start still writes to storage: the very first call saves a fresh
            // record through LoadOrCreate, and a detected rollback saves the tamper flag.
            var data = LoadOrCreate(utcNow);

            // This branch catches a rolled-back clock, a flag kept from an earlier load, and an
            // HMAC or mirror mismatch. The flag is persisted, so setting the clock right later
            // does not clear it.
            if (utcNow < data.LastRunUtc.AddHours(-ClockRollbackGraceHours) || data.IsTampered)
            {
                data.IsTampered = true;
                Save(data);
                return BuildState(data, utcNow, TrialStatus.Tampered);
            }

            return BuildState(data, utcNow, ComputeStatus(data, utcNow));
        }

        /// <summary>Start registrieren (verbraucht ggf. einen Versuch) und Status zurückgeben.</summary>
        public TrialState RegisterSuccessfulStart(DateTime utcNow)
        {
            var data = LoadOrCreate(utcNow);

            if (utcNow < data.LastRunUtc.AddHours(-ClockRollbackGraceHours) || data.IsTampered)
            {
                data.IsTampered = true;
                Save(data);
                return BuildState(data, utcNow, TrialStatus.Tampered);
            }

            // Updated only after the rollback check, so LastRunUtc becomes the anchor for the next
            // check. MaxSeenUtc keeps the latest time seen.
            data.LastRunUtc = utcNow;
            if (utcNow > data.MaxSeenUtc) data.MaxSeenUtc = utcNow;

            // Counts only in start mode and stops at int.MaxValue so the counter cannot overflow.
            // The increment happens before ComputeStatus: with trialRuns 3, the first and second
            // starts report Active (2 and 1 left) and the third already reports Expired.
            if (_trialRuns != null && data.RunCount < int.MaxValue)
                data.RunCount++; // pro erfolgreichem Programmstart +1

            // Saved before the result is built, so both stores hold the incremented count.
            Save(data);
            return BuildState(data, utcNow, ComputeStatus(data, utcNow));
        }

        /// <summary>Testreset (Entwicklung). Produktiv nicht nutzen.</summary>
        public void ResetForTesting()
        {
            // Errors are swallowed. Only the file and the Mirror value are removed; CreateSubKey
            // leaves the key itself in place, creating it if it was absent.
            try { if (File.Exists(_dataPath)) File.Delete(_dataPath); } catch { }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(_regPath);
                key?.DeleteValue("Mirror", throwOnMissingValue: false);
            }
            catch { }
        }

        #region Core

        /// <summary>
        /// Day mode wins when it is set. Days are counted on UTC calendar dates: a first run on the
        /// 1st and a call on the 4th at any hour give usedDays 3, so 4 days remain out of 7, and
        /// with a 3-day limit the trial is Expired. A negative difference (clock before the first
        /// run but within the grace period) counts as 0.
        /// </summary>
        private TrialStatus ComputeStatus(TrialData data, DateTime utcNow)
        {
            if (_trialDays is int days)
            {
                var usedDays = (int)Math.Ceiling((utcNow.Date - data.FirstRunUtc.Date).TotalDays);
                if (usedDays < 0) usedDays = 0;
                var left = Math.Max(0, days - usedDays);
                return left <= 0 ? TrialStatus.Expired : TrialStatus.Active;
            }

            if (_trialRuns is int runs)
            {
                var left = Math.Max(0, runs - data.RunCount);
                return left <= 0 ? TrialStatus.Expired : TrialStatus.Active;
            }

            // Reached only if neither limit is set, which the constructor rejects.
            return TrialStatus.Expired;
        }

        /// <summary>
        /// Fills the day and run figures independently of the status passed in. Figures for an
        /// unset limit stay 0, which the splash window uses to choose between the day texts and the
        /// start texts.
        /// </summary>
        private TrialState BuildState(TrialData d, DateTime utcNow, TrialStatus status)
        {
            int daysUsed = 0, daysLeft = 0, runsLeft = 0;

            if (_trialDays is int td)
            {
                daysUsed = Math.Max(0, (int)Math.Ceiling((utcNow.Date - d.FirstRunUtc.Date).TotalDays));
                daysLeft = Math.Max(0, td - daysUsed);
            }
            if (_trialRuns is int tr)
            {
                runsLeft = Math.Max(0, tr - d.RunCount);
            }

            return new TrialState
            {
                Status = status,
                FirstRunUtc = d.FirstRunUtc,
                LastRunUtc = d.LastRunUtc,
                MaxSeenUtc = d.MaxSeenUtc,
                RunCount = d.RunCount,
                IsTampered = d.IsTampered,
                DaysUsed = daysUsed,
                DaysLeft = daysLeft,
                RunsLeft = runsLeft
            };
        }

        /// <summary>
        /// If neither store yields a readable record, a new trial starts at utcNow and is saved at
        /// once, so FirstRunUtc is fixed from the first call on.
        /// </summary>
        private TrialData LoadOrCreate(DateTime utcNow)
        {
            var fromStores = ReadFromStores();
            if (fromStores == null)
            {
                var data = new TrialData
                {
                    FirstRunUtc = utcNow,
                    LastRunUtc = utcNow,
                    MaxSeenUtc = utcNow,
                    RunCount = 0,
                    IsTampered = false
                };
                Save(data);
                return data;
            }
            else
            {
                // vergleiche Inhalte
                var reg = ReadRegistryMirror();
                // A mirror that differs from the loaded bytes flags tampering. When the file was
                // missing and the record came from the mirror, RawBytes equals the mirror and
                // nothing is flagged. An absent mirror is not checked.
                if (reg != null && fromStores.RawBytes != null && !CryptographicEquals(reg, fromStores.RawBytes))
                    fromStores.IsTampered = true;

                return fromStores;
            }
        }

        /// <summary>
        /// File and registry receive the same encrypted byte array, and the byte comparison in
        /// LoadOrCreate relies on that.
        /// </summary>
        private void Save(TrialData data)
        {
            var plain = Serialize(data);
            var protectedBytes = ProtectedData.Protect(plain, GetEntropy(), DataProtectionScope.CurrentUser);

            // Creates the folder tree if needed. File errors here propagate to the caller, while
            // registry errors are swallowed in WriteRegistryMirror.
            Directory.CreateDirectory(Path.GetDirectoryName(_dataPath)!);
            File.WriteAllBytes(_dataPath, protectedBytes);

            WriteRegistryMirror(protectedBytes);
        }

        /// <summary>
        /// The file takes precedence. The mirror is used only when the file is absent, unreadable,
        /// or fails to decrypt or parse.
        /// </summary>
        private TrialData? ReadFromStores()
        {
            var fromFile = ReadProtected(ReadFileBytes());
            if (fromFile != null) return fromFile;

            // Datei fehlt oder ist unlesbar: Stand aus dem Registry-Spiegel übernehmen
            return ReadProtected(ReadRegistryMirror());
        }

        private byte[]? ReadFileBytes()
        {
            try
            {
                return File.Exists(_dataPath) ? File.ReadAllBytes(_dataPath) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decrypts, parses and verifies. Any exception (other user or entropy, truncated data)
        /// yields null, as if the store were empty. A bad HMAC still returns the record, flagged,
        /// so the tamper state carries forward.
        /// </summary>
        private TrialData? ReadProtected(byte[]? protectedBytes)
        {
            if (protectedBytes == null) return null;
            try
            {
                var plain = ProtectedData.Unprotect(protectedBytes, GetEntropy(), DataProtectionScope.CurrentUser);
                var data = Deserialize(plain);

                // HMAC prüfen
                if (!CryptographicEquals(ComputeHmac(data), data.Hmac))
                {
                    data.IsTampered = true; // behalten, aber markieren
                    data.RawBytes = protectedBytes;
                    return data;
                }

                data.RawBytes = protectedBytes;
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DPAPI entropy is SHA-256 over the app id, user SID and machine GUID. If any of them
        /// changes, Unprotect fails and the stores read as empty. A missing SID or GUID falls back
        /// to fixed text.
        /// </summary>
        private byte[] GetEntropy()
        {
            var user = WindowsIdentity.GetCurrent()?.User?.Value ?? "nosid";
            var machineGuid = GetMachineGuid();
            var s = $"{_appId}|{user}|{machineGuid}";
            return SHA256.HashData(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// A blank value or any error returns a fixed placeholder, so the entropy and HMAC key stay
        /// deterministic.
        /// </summary>
        private static string GetMachineGuid()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var mg = k?.GetValue("MachineGuid")?.ToString();
                return string.IsNullOrWhiteSpace(mg) ? "nomachineguid" : mg!;
            }
            catch { return "nomachineguid"; }
        }

        /// <summary>
        /// Computes the MAC over the fields as round-trip ("o") text. Deserialize restores the
        /// times as DateTimeKind.Utc, so callers must pass Utc-kind times. A Local or Unspecified
        /// value formats differently after loading and fails the HMAC check.
        /// </summary>
        private byte[] ComputeHmac(TrialData d)
        {
            // Key ableiten aus AppId + MachineGuid (schlicht, aber besser als Hardcode)
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(_appId + "|" + GetMachineGuid()));
            using var hmac = new HMACSHA256(key);
            var bytes = Encoding.UTF8.GetBytes(
                $"{d.FirstRunUtc:o}|{d.LastRunUtc:o}|{d.MaxSeenUtc:o}|{d.RunCount}|{d.IsTampered}");
            return hmac.ComputeHash(bytes);
        }

        /// <summary>
        /// Layout is three Int64 tick values, an Int32 run count, a Boolean flag, an Int32 HMAC
        /// length and then the HMAC bytes (32 for SHA-256). Deserialize reads in the same order.
        /// RawBytes and the stored Hmac property are not written.
        /// </summary>
        private byte[] Serialize(TrialData d)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);

            bw.Write(d.FirstRunUtc.Ticks);
            bw.Write(d.LastRunUtc.Ticks);
            bw.Write(d.MaxSeenUtc.Ticks);
            bw.Write(d.RunCount);
            bw.Write(d.IsTampered);

            var hmac = ComputeHmac(d);
            bw.Write(hmac.Length);
            bw.Write(hmac);

            // Flush pushes the writer's buffered values into the stream before ToArray copies it.
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Short or malformed input throws from the reader, and ReadProtected turns that into null.
        /// </summary>
        private TrialData Deserialize(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            using var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true);

            var data = new TrialData
            {
                FirstRunUtc = new DateTime(br.ReadInt64(), DateTimeKind.Utc),
                LastRunUtc  = new DateTime(br.ReadInt64(), DateTimeKind.Utc),
                MaxSeenUtc  = new DateTime(br.ReadInt64(), DateTimeKind.Utc),
                RunCount    = br.ReadInt32(),
                IsTampered  = br.ReadBoolean()
            };

            // The length prefix is read as written. ReadBytes returns fewer bytes if the data ends
            // early, and that mismatch then fails the length test in CryptographicEquals.
            var len = br.ReadInt32();
            var hmac = br.ReadBytes(len);
            data.Hmac = hmac;

            return data;
        }

        private void WriteRegistryMirror(byte[] encryptedBytes)
        {
            try
            {
                // Stored as a binary registry value; failures are ignored.
                using var key = Registry.CurrentUser.CreateSubKey(_regPath, writable: true);
                key?.SetValue("Mirror", encryptedBytes, RegistryValueKind.Binary);
            }
            catch { }
        }

        private byte[]? ReadRegistryMirror()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(_regPath, writable: false);
                // Returns null when the key or value is missing or the value is not binary.
                return key?.GetValue("Mirror") as byte[];
            }
            catch { return null; }
        }

        /// <summary>
        /// Arrays of different lengths return false at once. Otherwise every byte is
        /// XOR-accumulated with no early exit, so the timing depends only on the length.
        /// </summary>
        private static bool CryptographicEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            var diff = 0;
            for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        #endregion
    }

    /// <summary>Status der Testphase.</summary>
    public record struct TrialState
    {
        /// <summary>
        /// Tampered takes precedence over Active and Expired; the figures below are still filled
        /// from the stored record.
        /// </summary>
        public TrialStatus Status { get; init; }
        public DateTime FirstRunUtc { get; init; }
        public DateTime LastRunUtc { get; init; }
        public DateTime MaxSeenUtc { get; init; }
        public int RunCount { get; init; }
        public bool IsTampered { get; init; }
        /// <summary>
        /// DaysUsed and DaysLeft are 0 without a day limit, and RunsLeft is 0 without a run limit,
        /// so a 0 alone does not mean exhausted.
        /// </summary>
        public int DaysUsed { get; init; }
        public int DaysLeft { get; init; }
        public int RunsLeft { get; init; }
    }

    /// <summary>
    /// Mutable record as stored; only the first five properties are serialized. RawBytes holds the
    /// encrypted bytes for the mirror comparison, and Hmac holds the MAC read from storage.
    /// </summary>
    internal class TrialData
    {
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastRunUtc { get; set; }
        public DateTime MaxSeenUtc { get; set; }
        public int RunCount { get; set; }
        public bool IsTampered { get; set; }
        public byte[] RawBytes { get; set; }
        public byte[] Hmac { get; set; } = Array.Empty<byte>();
    }
}
