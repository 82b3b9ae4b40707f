/*
 * Members that need the licence state read license.json afresh, so the file is the only state
 * shared between calls and a change made by one call is seen by the next. Changes run under a lock
 * on _sync that covers load, change and save, either through Update or inline where the result
 * decides the reply. Status is resolved in order: a block wins outright, then the later of the
 * applied key's expiry and the master-password extension, and the demo window only when neither
 * gives an expiry. ReadKey and GenerateActivationKey share one payload layout and one Sign, so
 * they must change together.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SaaS.Application.Interfaces;

namespace SaaS.Infrastructure.Services;

/// <summary>
/// The licence gate. Its state is one file in the app-data folder; the status is worked out from the
/// applied key, the demo start and the block each time it is read. Keys carry the hardware id, the
/// expiry and the lifetime flag, signed with this installation's secret (HMAC-SHA256), so a key
/// that is altered, made for another machine or expired is refused. The master password is kept
/// only as a salted hash; none ships, so the password-gated actions stay closed until one is set.
/// </summary>
public class LicenseSecurityService : ILicenseSecurityService
{
    private const int DemoDays = 3;
    private readonly string _stateFile;
    /// <summary>
    /// The composition root registers this service as a singleton, so this one lock orders every
    /// state change in the process.
    /// </summary>
    private readonly object _sync = new();

    private sealed class LicenseState
    {
        /// <summary>
        /// A fresh state gets 32 random bytes, and Load saves a fresh state at once, so the secret
        /// is fixed from the first read; a new license.json means a new secret, and keys signed
        /// with the old one no longer verify.
        /// </summary>
        public string SigningSecret { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        public string? AppliedKey { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public DateTime? DemoStartedUtc { get; set; }
        public DateTime? ExtendedUntilUtc { get; set; }
        public bool IsBlocked { get; set; }
        public string BlockReason { get; set; } = string.Empty;
        public string? MasterSalt { get; set; }
        public string? MasterHash { get; set; }
        public string StorageEngine { get; set; } = "SQL";
        public bool ExcelLiveSync { get; set; }
    }

    public LicenseSecurityService(string appDataFolder)
    {
        Directory.CreateDirectory(appDataFolder);
        _stateFile = Path.Combine(appDataFolder, "license.json");
    }

    /// <summary>
    /// With no file yet, a new state is written straight away, so even a read-only call like
    /// GetLicenseStatus creates the file.
    /// </summary>
    private LicenseState Load() => File.Exists(_stateFile)
        ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_stateFile)) ?? new LicenseState()
        : Save(new LicenseState());

    private LicenseState Save(LicenseState state)
    {
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state));
        return state;
    }

    private void Update(Action<LicenseState> change)
    {
        lock (_sync)
        {
            var state = Load();
            change(state);
            Save(state);
        }
    }

    /// <summary>
    /// Hashes machine name, processor count, OS architecture and platform with SHA-256 and keeps
    /// the first 20 hex characters in five dash-joined groups of four; changing any of those inputs
    /// gives a new id, and keys bound to the old id stop counting.
    /// </summary>
    public string GetMachineHardwareId()
    {
        var identity = $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}|{Environment.OSVersion.Platform}";
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..20];
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    public LicenseStatusDto GetLicenseStatus()
    {
        var state = Load();
        var now = DateTime.UtcNow;
        var status = new LicenseStatusDto
        {
            MachineHardwareId = GetMachineHardwareId(),
            LastVerifiedUtc = now,
            HasUsedDemo = state.DemoStartedUtc.HasValue,
            CompanyName = state.CompanyName,
            StorageEngine = state.StorageEngine,
            ExcelLiveSyncEnabled = state.ExcelLiveSync
        };

        if (state.IsBlocked)
        {
            status.IsBlocked = true;
            status.BlockReason = state.BlockReason;
            return status;
        }

        DateTime? expiry = null;
        // The applied key counts only if its signature still checks out and it names this machine;
        // otherwise it is ignored here without a message.
        if (state.AppliedKey != null && ReadKey(state, state.AppliedKey, out var keyExpiry, out var lifetime, out var keyHardwareId) == null
            && keyHardwareId == status.MachineHardwareId)
        {
            expiry = keyExpiry;
            status.IsLifetime = lifetime;
        }
        // A lifted comparison with a null extension is false, so only a real extension can win; a
        // key ending in 5 days and an extension ending in 12 give 12.
        if (state.ExtendedUntilUtc > (expiry ?? DateTime.MinValue))
        {
            expiry = state.ExtendedUntilUtc;
        }
        if (expiry == null && state.DemoStartedUtc.HasValue)
        {
            expiry = state.DemoStartedUtc.Value.AddDays(DemoDays);
            status.IsDemo = expiry > now;
        }

        status.ExpiryDate = expiry;
        // A lifetime key counts as licensed whatever its stored expiry date.
        status.IsLicensed = status.IsLifetime || expiry > now;
        // Rounds up, so 1.2 days left shows as 2; an unlicensed state shows 0.
        status.DaysRemaining = status.IsLicensed && expiry.HasValue ? (int)Math.Ceiling((expiry.Value - now).TotalDays) : 0;
        if (!status.IsLicensed)
        {
            status.LicenseTier = "None";
            status.BlockReason = state.DemoStartedUtc.HasValue ? "3-Day Demo expired. Activation required." : string.Empty;
        }
        else if (status.IsDemo)
        {
            status.LicenseTier = "Demo";
        }
        return status;
    }

    public bool VerifyMasterPassword(string password)
    {
        var state = Load();
        if (state.MasterHash == null || state.MasterSalt == null || string.IsNullOrEmpty(password)) return false;
        // Same 100,000 iterations, SHA-256 and 32-byte output that the reset uses to store the
        // hash; changing one side alone makes every stored password fail.
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(state.MasterSalt), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(state.MasterHash));
    }

    public bool ValidateAndApplyActivationKey(string activationKey, string companyName, out string message)
    {
        lock (_sync)
        {
            var state = Load();
            // A null key is treated as empty, which has no dot and so fails the form check in
            // ReadKey.
            var error = ReadKey(state, activationKey?.Trim() ?? string.Empty, out var expiry, out var lifetime, out var hardwareId);
            if (error == null && hardwareId != GetMachineHardwareId()) error = "This activation key was issued for another machine.";
            if (error == null && !lifetime && expiry <= DateTime.UtcNow) error = "This activation key has expired.";
            if (error != null)
            {
                message = error;
                return false;
            }

            // The trimmed text is stored, matching what was checked, and replaces any earlier key;
            // applying a valid key also lifts a block.
            state.AppliedKey = activationKey!.Trim();
            state.IsBlocked = false;
            state.BlockReason = string.Empty;
            // A blank company name leaves the stored one unchanged, which is what the two-argument
            // overload relies on.
            if (!string.IsNullOrWhiteSpace(companyName)) state.CompanyName = companyName.Trim();
            Save(state);
            message = lifetime ? "Lifetime licence activated." : $"Licence activated until {expiry:yyyy-MM-dd}.";
            return true;
        }
    }

    public bool ValidateAndApplyActivationKey(string activationKey, out string message)
        => ValidateAndApplyActivationKey(activationKey, string.Empty, out message);

    public bool ResetLicenseWithMasterPassword(string masterPassword, int extendDays, string newMasterPassword, out string message)
    {
        if (!VerifyMasterPassword(masterPassword))
        {
            message = "Invalid master password.";
            return false;
        }

        Update(state =>
        {
            // Extensions stack: with 4 days of extension left, extendDays of 30 ends 34 days from
            // now; once the extension has lapsed it counts from now.
            var from = state.ExtendedUntilUtc > DateTime.UtcNow ? state.ExtendedUntilUtc.Value : DateTime.UtcNow;
            state.ExtendedUntilUtc = from.AddDays(extendDays);
            state.IsBlocked = false;
            state.BlockReason = string.Empty;
            if (!string.IsNullOrWhiteSpace(newMasterPassword))
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                state.MasterSalt = Convert.ToBase64String(salt);
                state.MasterHash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(newMasterPassword, salt, 100_000, HashAlgorithmName.SHA256, 32));
            }
        });
        message = $"Licence extended by {extendDays} day(s).";
        return true;
    }

    public bool StartThreeDayDemo(out string message)
    {
        lock (_sync)
        {
            var state = Load();
            if (state.IsBlocked)
            {
                message = string.IsNullOrEmpty(state.BlockReason) ? "This installation is blocked." : state.BlockReason;
                return false;
            }
            if (state.DemoStartedUtc.HasValue)
            {
                message = "The 3-day demo has already been used on this machine.";
                return false;
            }

            state.DemoStartedUtc = DateTime.UtcNow;
            Save(state);
            message = $"3-day demo started. It ends on {state.DemoStartedUtc.Value.AddDays(DemoDays).ToLocalTime():yyyy-MM-dd HH:mm}.";
            return true;
        }
    }

    public bool ResetDemoForMachine(string masterPassword, out string message)
    {
        if (!VerifyMasterPassword(masterPassword))
        {
            message = "Invalid master password.";
            return false;
        }

        Update(state => state.DemoStartedUtc = null);
        message = "The demo is available again on this machine.";
        return true;
    }

    public string GenerateActivationKey(string machineHardwareId, DateTime expiryDate, bool isLifetime = false)
    {
        // Layout must match ReadKey's split: hardware id, expiry as UTC to the second, and 1 or 0;
        // an expiry with unspecified kind is taken as local time by ToUniversalTime.
        var payload = $"{machineHardwareId}|{expiryDate.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}|{(isLifetime ? 1 : 0)}";
        // Signed with this installation's stored secret, so the key verifies only against a state
        // file holding that same secret.
        return $"{Base64Url(Encoding.UTF8.GetBytes(payload))}.{Base64Url(Sign(Load(), payload))}";
    }

    public void SetStoragePreference(string storageEngine, bool excelLiveSync) => Update(state =>
    {
        state.StorageEngine = storageEngine;
        state.ExcelLiveSync = excelLiveSync;
    });

    public void LockApplication(string reason) => Update(state =>
    {
        state.IsBlocked = true;
        state.BlockReason = reason;
    });

    /// <summary>Checks the key's form and signature; returns the reason it is refused, or null.</summary>
    private static string? ReadKey(LicenseState state, string key, out DateTime expiry, out bool lifetime, out string hardwareId)
    {
        expiry = default;
        lifetime = false;
        hardwareId = string.Empty;
        try
        {
            var parts = key.Split('.');
            if (parts.Length != 2) return "The activation key is not valid.";
            var payload = Encoding.UTF8.GetString(FromBase64Url(parts[0]));
            // The signature is checked over the decoded payload before any field is read, so a key
            // whose payload was changed is refused here.
            if (!CryptographicOperations.FixedTimeEquals(Sign(state, payload), FromBase64Url(parts[1]))) return "The activation key is not valid.";
            // Fewer than three fields raise IndexOutOfRangeException, caught below; fields beyond
            // the third are ignored.
            var fields = payload.Split('|');
            hardwareId = fields[0];
            expiry = DateTime.SpecifyKind(DateTime.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
            lifetime = fields[2] == "1";
            return null;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            return "The activation key is not valid.";
        }
    }

    private static byte[] Sign(LicenseState state, string payload)
        => HMACSHA256.HashData(Convert.FromBase64String(state.SigningSecret), Encoding.UTF8.GetBytes(payload));

    /// <summary>
    /// Standard base64 with '+' and '/' swapped for '-' and '_' and the '=' padding dropped, so the
    /// key is plain text that can be typed in.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding: 6 characters get 2 '=' to make 8, while a length already a
        // multiple of 4 gets none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
