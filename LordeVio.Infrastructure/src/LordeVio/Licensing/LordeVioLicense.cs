/*
 * Decides whether a product runs licensed, in demo or expired by verifying an ECDSA-signed key
 * against an embedded public key, the product name and this machine's fingerprint. Keys and demo
 * dates are kept in a file under the common application data folder and in the 64-bit registry
 * under LocalMachine and CurrentUser. Writes go to every store, and each store swallows its own
 * failure. Evaluate is the entry point: it loads a key, verifies it, checks expiry and otherwise
 * falls back to the demo countdown. That countdown records first-run and last-seen dates tagged
 * with a hash tied to the machine id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace LordeVio.Licensing;
public static class LordeVioLicense
{
    /// <summary>
    /// Length of the demo period in days, also the upper bound returned by DemoDaysLeft.
    /// </summary>
    public const int DemoDays = 40;
    /// <summary>
    /// Public key in SubjectPublicKeyInfo form, base64-encoded, imported by TryVerify. Only the
    /// public half appears here, so this code can check keys but not produce them.
    /// </summary>
    private const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzlocxmJmT4CoJBzyocVxj9s1/Mc489qs1xH4wUoDtA86rd+f1LU9YWOVVo9PA4PWqwbZYvUyZyk1i8jDRGcIbA==";

    private static string? _machineId;
    /// <summary>
    /// Computed on first use and cached for the process. Stored dates and machine-bound keys both
    /// hash or compare against it, so a different value makes them all fail.
    /// </summary>
    public static string MachineId => _machineId ??= ComputeMachineId();

    /// <summary>
    /// Donanım/kurulum parmak izi — her Windows kurulumunda farklı olan MachineGuid
    /// (HKLM\SOFTWARE\Microsoft\Cryptography).
    /// </summary>
    private static string ComputeMachineId()
    {
        string raw;
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Falls back to the computer name when the registry value is missing or unreadable.
            // Registry64 is requested so 32-bit and 64-bit processes read the same key.
            raw = (k?.GetValue("MachineGuid") as string) ?? Environment.MachineName;
        }
        catch { raw = Environment.MachineName; }
        // The 64 hex characters of SHA-256 are cut to the first 32, in lowercase. MachineIdDisplay
        // regroups those 32 as eight uppercase groups of four.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))
                     .ToLowerInvariant()[..32];
    }

    /// <summary>Bu kurulumun donanım kimliği. İnsan okurken 4'er haneli 8 grup (ör. "ABCD-1234-...").</summary>
    public static string MachineIdDisplay =>
        string.Join("-", Enumerable.Range(0, 8).Select(i => MachineId.Substring(i * 4, 4))).ToUpperInvariant();

    /// <summary>Lisans anahtarını doğrular (biçim, imza, ürün ve makine).</summary>
    public static bool TryVerify(string? key, string product, out LicensePayload? payload, out string error)
    {
        payload = null; error = "";
        // Spaces and line breaks are stripped anywhere in the key, so a key pasted across several
        // lines still verifies.
        key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        if (key.Length == 0) { error = "Lisans anahtarı boş."; return false; }
        var parts = key.Split('.');
        // Expected form: exactly three dot-separated segments, the literal NK1 first, then a
        // base64url payload and a base64url signature.
        if (parts.Length != 3 || parts[0] != "NK1") { error = "Lisans anahtarı biçimi geçersiz."; return false; }

        byte[] data, sig;
        try { data = B64UrlDecode(parts[1]); sig = B64UrlDecode(parts[2]); }
        catch { error = "Lisans anahtarı bozuk."; return false; }

        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
            // The signature covers the ASCII text of the prefix plus the payload segment as
            // received, not the decoded JSON, so any re-encoding of the payload fails
            // verification.
            var signed = Encoding.ASCII.GetBytes("NK1." + parts[1]);
            // The signature must be the raw fixed-length r||s concatenation, not DER. A malformed
            // signature or a key import error lands in the catch and reports a generic failure.
            if (!ec.VerifyData(signed, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "Lisans anahtarının imzası geçersiz."; return false; }
        }
        catch { error = "Lisans anahtarı doğrulanamadı."; return false; }

        try { payload = JsonSerializer.Deserialize<LicensePayload>(data); }
        catch { payload = null; }
        // A deserialization failure and any Version other than 1 are reported the same way.
        if (payload is null || payload.Version != 1)
        { error = "Lisans anahtarı içeriği okunamadı."; payload = null; return false; }

        if (!string.Equals(payload.Product, product, StringComparison.OrdinalIgnoreCase))
        { error = $"Bu anahtar {payload.Product} içindir, {product} için kullanılamaz."; payload = null; return false; }
        // An empty MachineId leaves the key usable on any machine. Otherwise the id is accepted in
        // either raw or hyphenated display form and compared case-insensitively.
        if (!string.IsNullOrWhiteSpace(payload.MachineId) &&
            !string.Equals(Normalize(payload.MachineId), MachineId, StringComparison.OrdinalIgnoreCase))
        { error = "Bu lisans başka bir bilgisayar için verilmiş."; payload = null; return false; }
        return true;
    }

    /// <summary>
    /// Turns a display id of hyphen-separated groups back into the 32-character lowercase form of
    /// MachineId.
    /// </summary>
    private static string Normalize(string id)
        => id.Replace("-", "").Trim().ToLowerInvariant();

    private static byte[] B64UrlDecode(string s)
    {
        // Restores standard base64 from base64url and re-adds stripped padding. A length mod 4 of
        // 2 gets "==", 3 gets "=" and 0 gets none. A remainder of 1 cannot be valid base64, so it
        // throws, which TryVerify reports as a corrupt key.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; case 1: throw new FormatException(); }
        return Convert.FromBase64String(s);
    }

    // ───────── Çalışma zamanı değerlendirmesi ─────────

    public static LicenseState Evaluate(string product)
    {
        // Only the first stored key found (file, then LocalMachine, then CurrentUser) is
        // evaluated. If that copy is invalid, other copies are not tried.
        var key = LoadKey(product);
        if (key is not null)
        {
            if (TryVerify(key, product, out var p, out var err))
            {
                // Expiry is compared in UTC, and a payload without ExpiresAt never expires.
                if (p!.ExpiresAt is { } x && x.ToUniversalTime() < DateTime.UtcNow)
                    return WithDemo(product, LicenseMode.LicenseExpired, p, $"Lisans süresi {x.ToLocalTime():dd.MM.yyyy} tarihinde doldu.");
                // A licensed result reports zero demo days and skips DemoDaysLeft, so demo dates
                // are not touched while a valid license is present.
                return new LicenseState(LicenseMode.Licensed, 0, p, null);
            }
            // An invalid key or one for another product falls back to demo rules but carries the
            // verification error as its message.
            return WithDemo(product, null, null, err);
        }
        return WithDemo(product, null, null, null);
    }

    private static LicenseState WithDemo(string product, LicenseMode? forced, LicensePayload? p, string? msg)
    {
        var left = DemoDaysLeft(product);
        // Without a forced mode, the remaining demo days decide: 5 days left gives Demo and 0
        // gives DemoExpired. An expired license with 5 days left also becomes Demo, but with 0
        // left it stays LicenseExpired.
        var mode = forced ?? (left > 0 ? LicenseMode.Demo : LicenseMode.DemoExpired);
        if (forced is LicenseMode.LicenseExpired && left > 0) mode = LicenseMode.Demo;  // lisans bitti → demo hakkı kalıyorsa onu kullan
        return new LicenseState(mode, left, p, msg);
    }

    /// <summary>Anahtarı doğrula ve kaydet. Başarılıysa true + yeni durum.</summary>
    public static bool Activate(string product, string key, out LicenseState state, out string error)
    {
        // Assigned first so the caller receives the current state even when activation fails.
        state = Evaluate(product);
        if (!TryVerify(key, product, out var p, out error)) return false;
        if (p!.ExpiresAt is { } x && x.ToUniversalTime() < DateTime.UtcNow)
        { error = $"Bu lisansın süresi {x.ToLocalTime():dd.MM.yyyy} tarihinde dolmuş."; return false; }
        // The key is saved trimmed, but inner whitespace that TryVerify removed is still in the
        // stored text and is stripped again on each load.
        SaveKey(product, key.Trim());
        state = Evaluate(product);
        // SaveKey swallows every write failure, so re-evaluating is the only check that the key
        // reached a store LoadKey reads.
        if (!state.IsLicensed) { error = "Lisans kaydedilemedi (yetki sorunu olabilir)."; return false; }
        return true;
    }

    public static void RemoveLicense(string product)
    {
        // Removes the file and both registry copies so LoadKey finds nothing, with each removal
        // failing silently. Demo dates are left in place.
        try { File.Delete(KeyFile(product)); } catch { }
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try { using var k = OpenKey(hive, product, true); k?.DeleteValue("LicenseKey", false); } catch { }
    }

    // ───────── Demo hakkı ─────────
    public static int DemoDaysLeft(string product)
    {
        // Reading this value has side effects: DemoStart may record FirstRun, and this method may
        // record LastSeen.
        var start = DemoStart(product);
        var today = DateTime.Now.Date;
        var last = ReadDate(product, "LastSeen");
        if (last is { } l && l.Date > today) today = l.Date;          // saat geri alınırsa hak erimez
        else WriteDate(product, "LastSeen", today, overwrite: true);
        // Days are counted between local dates. FirstRun on day D and an effective today of D+10
        // gives 40 - 10 = 30 left. If the clock is then set to D+5 after LastSeen recorded D+10,
        // today stays D+10 and 30 remain. The clamp keeps results within 0..40, even when FirstRun
        // lies after today.
        var left = DemoDays - (int)Math.Floor((today - start.Date).TotalDays);
        return Math.Clamp(left, 0, DemoDays);
    }

    public static DateTime DemoStart(string product)
    {
        // The earliest valid FirstRun across the file and both hives wins, so a later date in one
        // store cannot restart the demo.
        var start = ReadDate(product, "FirstRun");
        if (start is { } s) { WriteDate(product, "FirstRun", s, overwrite: false); return s; }   // eksik tarafı tamamla
        var today = DateTime.Now.Date;
        // Only when no store holds a valid date does the demo start today.
        WriteDate(product, "FirstRun", today, overwrite: false);
        return today;
    }

    // ───────── Dağıtım & depolama ─────────

    /// <summary>Çalışma verisi ve lisans: ProgramData\LordeVio\{product}. Tüm kullanıcılara yazma izni verilir.</summary>
    public static string DataDir(string product)
    {
        // Every file path helper calls this method, so the folder is created on first use by any
        // storage call.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LordeVio", product);
        try
        {
            // Grants are applied only when the folder is newly created, so an existing folder
            // keeps its permissions. Any failure still returns the path.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                // The parent LordeVio folder also gets the grant, so later product folders inherit
                // write access.
                GrantUsers(Path.GetDirectoryName(dir)!);
                GrantUsers(dir);
            }
        }
        catch { }
        return dir;
    }

    private static void GrantUsers(string dir)
    {
        try
        {
            var di = new DirectoryInfo(dir);
            var acl = di.GetAccessControl();
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Gives built-in Users Modify rights, inherited by subfolders and files, so files
            // written under one account stay writable by others.
            acl.AddAccessRule(new FileSystemAccessRule(
                users, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(acl);
        }
        catch { }
    }

    #region storage impl
    private static string KeyFile(string product) => Path.Combine(DataDir(product), "license.key");
    private static string StateFile(string product) => Path.Combine(DataDir(product), "state.dat");

    private static RegistryKey? OpenKey(RegistryHive hive, string product, bool write)
    {
        var path = @"SOFTWARE\LordeVio\" + product;
        var view = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // Write mode creates the key path when it is missing. Read mode returns null when it is
        // missing, which callers absorb with null-conditional access.
        return write ? view.CreateSubKey(path, true) : view.OpenSubKey(path);
    }

    public static string? LoadKey(string product)
    {
        // An empty key file counts as no key, and the lookup moves on to the registry.
        try { var f = KeyFile(product); if (File.Exists(f)) { var t = File.ReadAllText(f).Trim(); if (t.Length > 0) return t; } }
        catch { }
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try { using var k = OpenKey(hive, product, false); var v = k?.GetValue("LicenseKey") as string; if (!string.IsNullOrEmpty(v)) return v; }
            catch { }
        }
        return null;
    }

    private static void SaveKey(string product, string key)
    {
        // Writes the key to all three stores independently, so one failing does not stop the
        // others.
        try { File.WriteAllText(KeyFile(product), key); } catch { }
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try { using var k = OpenKey(hive, product, true); k?.SetValue("LicenseKey", key); } catch { }
    }

    // Hak tarihleri imzalıdır: donanım-bağlı özet — değeri elle oynamak geçerliliği bozar.
    private static string Encode(DateTime d)
    {
        // A stored date is the base64 of "yyyyMMdd:" plus the first 8 uppercase hex characters of
        // SHA-256 over lordevio|date|MachineId. A date edited without recomputing the check, or
        // copied from another machine, fails Decode.
        var date = d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var check = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("lordevio|" + date + "|" + MachineId)))[..8];
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(date + ":" + check));
    }

    private static DateTime? Decode(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        try
        {
            // Malformed base64, a missing separator, a wrong check or an unparsable date each
            // yield null, which callers treat as an absent date.
            var parts = Encoding.ASCII.GetString(Convert.FromBase64String(v.Trim())).Split(':');
            if (parts.Length != 2) return null;
            var check = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes("lordevio|" + parts[0] + "|" + MachineId)))[..8];
            // Compared case-sensitively, matching the uppercase hex that Encode writes.
            if (check != parts[1]) return null;
            return DateTime.ParseExact(parts[0], "yyyyMMdd", CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>FirstRun: en ESKİ geçerli tarih. LastSeen: en YENİ.</summary>
    private static DateTime? ReadDate(string product, string name)
    {
        var all = new List<DateTime>();
        try
        {
            var f = StateFile(product);
            if (File.Exists(f))
            {
                foreach (var line in File.ReadAllLines(f))
                {
                    var i = line.IndexOf('=');
                    // Names must match exactly, case included, and every valid line with that name
                    // is collected, not just the first.
                    if (i <= 0 || line[..i] != name) continue;
                    if (Decode(line[(i + 1)..]) is { } d) all.Add(d);
                }
            }
        }
        catch { }
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try { using var k = OpenKey(hive, product, false); if (Decode(k?.GetValue(name) as string) is { } d) all.Add(d); }
            catch { }
        }
        // The aggregate is chosen by name: FirstRun takes the earliest date, and any other name,
        // such as LastSeen, takes the latest.
        return all.Count == 0 ? null : (name == "FirstRun" ? all.Min() : all.Max());
    }

    /// <summary>FirstRun=overwrite:false → yalnız EKSİK tarafları doldur. LastSeen=overwrite:true → hep en yeni.</summary>
    private static void WriteDate(string product, string name, DateTime value, bool overwrite)
    {
        var enc = Encode(value);
        try
        {
            var f = StateFile(product);
            var lines = File.Exists(f) ? File.ReadAllLines(f).ToList() : new List<string>();
            // Only the first line starting with name= is considered, and any later duplicates stay
            // unchanged.
            var i = lines.FindIndex(l => l.StartsWith(name + "="));
            if (i < 0) lines.Add(name + "=" + enc);
            else if (overwrite || Decode(lines[i][(name.Length + 1)..]) is null) lines[i] = name + "=" + enc;
            File.WriteAllLines(f, lines);
        }
        catch { }
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var k = OpenKey(hive, product, true);
                if (k is null) continue;
                // With overwrite false, a store that already holds a valid date keeps it, and only
                // missing or invalid values are replaced.
                if (overwrite || Decode(k.GetValue(name) as string) is null) k.SetValue(name, enc);
            }
            catch { }
        }
    }
    #endregion
}
