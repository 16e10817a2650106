/*
 * Decides what the current user may run: it validates license input (signed ADK1 certificates
 * checked with ECDSA P-256, or 12-character redemption codes exchanged online for such a
 * certificate), keeps the license and the free-tier counters in one LicenseState, and answers each
 * operation request through CheckOperationAllowed. Reads and writes of that state happen under
 * _sync, and changes are persisted by SaveStateAndAnchorLocked into a DPAPI-protected, HMAC-tagged
 * file plus an encrypted anchor copy of the counters, which LoadStateLocked merges back by keeping
 * the larger values. Network work (activation, lease renewal, seat release) runs outside the lock
 * and is serialized by _activationGate, and results are committed only after re-checking that the
 * stored key and hardware ID did not change meanwhile. Multi-seat licenses can also share an
 * HMAC-signed JSON seat ledger in a common folder, opened exclusively while it is modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TaldeBex.Services
{
    /// <summary>
    /// Singleton manager responsible for My Tool free/paid licensing logic, local state encryption (DPAPI/Registry),
    /// Hardware-ID fingerprinting, and daily operation quotas for the Free tier.
    /// </summary>
    public sealed partial class LicenseManager
    {
        /// <summary>
        /// Number of non-Pro operations allowed per local calendar day on the free tier; compared
        /// with DailyOperationsUsed in CheckOperationAllowed and used for the remaining count in
        /// GetToolAccess.
        /// </summary>
        public const int DailyFreeLimit = 8;
        /// <summary>
        /// Trial runs of one Pro tool per local day; a run re-opened within ProTrialSessionWindow
        /// of the run that consumed a use is not counted again.
        /// </summary>
        public const int ProTrialUsesPerDay = 2;
        private const string CorporateAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// RegisterFailedActivationAttempt sets a lockout when the consecutive failure counter
        /// reaches this value; only a successful activation resets the counter, so every failure
        /// after the fifth renews the lockout.
        /// </summary>
        private const int MaxFailedBeforeLockout = 5;
        /// <summary>
        /// Length of each lockout; ActivateLicenseAsync refuses any attempt until
        /// LockoutUntilUtcTicks has passed and reports the wait rounded up to whole seconds.
        /// </summary>
        private const int LockoutSeconds = 30;
        /// <summary>
        /// Base address for the /activate and /deactivate endpoints; it is only contacted when
        /// IsAcceptableActivationServer accepts it.
        /// </summary>
        internal const string OfficialActivationServerUrl = "https://auradrop-licencas.example";

        /// <summary>
        /// A Pro trial run started at 10:00 may be re-opened until just before 10:15 without
        /// consuming a second use; from 10:15 on, the next run counts.
        /// </summary>
        private static readonly TimeSpan ProTrialSessionWindow = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Allowed backwards clock drift: if the highest time seen was 10:00, a clock reading of
        /// 09:20 still passes (09:20 + 45 min = 10:05), but 09:10 fails (09:55 is before 10:00).
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(45);
        /// <summary>
        /// How long VerifyCurrentSeatInLedgerLocked reuses its last ledger verdict before reading
        /// the shared ledger file again.
        /// </summary>
        private static readonly TimeSpan CorporateLedgerCacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// TryRenewLeaseAsync contacts the server without being forced once the certificate lease
        /// ends within this many days.
        /// </summary>
        private static readonly TimeSpan LeaseRenewWindow = TimeSpan.FromDays(10);
        /// <summary>
        /// A server check is also due once this much time has passed since LastServerCheckUtcTicks,
        /// even when the lease is far from ending.
        /// </summary>
        private static readonly TimeSpan DailyServerCheckInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Minimum spacing between background renewal attempts started by
        /// ScheduleLeaseRenewalCheck.
        /// </summary>
        private static readonly TimeSpan LeaseRenewCheckInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Public keys as base64 X and Y coordinates of P-256 points; VerifyOwnerSignature accepts
        /// a signature from any entry, while VerifyUpdateSignature uses only the last one.
        /// </summary>
        private static readonly (string X, string Y)[] TrustedOwnerPublicKeys =
        {
            ("ql2lxgJsrW5pv0N+J3huZuaSzEjiRLUrFTeDgyDIpi8=", "y/b/4b6h4cVvsrHvysYPOdajIZEbP93cNSi53fWg7OY="),
            ("tLMEOWYNfA+yJmXQvbDrDYeNyax0g8U8MYS2ihTDVPU=", "anWtJeEdKB15VglYa9xJlQrWU78/NLX1VLsvjrspmtw=")
        };

        /// <summary>
        /// Uppercase hex SHA-256 digests of normalized keys, matched by IsKeyRevoked; the comparer
        /// ignores case, so lowercase digests would also match.
        /// </summary>
        private static readonly HashSet<string> RevokedKeySha256Hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "135374491EC702FB4054742DF6AA8BAB0697A4A15384FB2E0EF8AF91DF8D60E0",
            "6C5E16AC7144AD25BFC95DA0F71ECE5D4F2097A69E4B4BE0ABEA0EB1EECF0069",
            "E5F073D11C04E34C0941125CDFA417CD5524354ACDFEA4ADE5E783CC0E7DE122",
            "59666FD5A2D6EC3C95FC0E780B3EE9CE5F7DFED41E1062409C264A4257B5062B",
            "BBFA046DC7F59AD7CC6275C8B0F6D553E5BFABFFAC3FEED0AEA2A1A89437E805",
            "85E23BA362DCAB2F522C9FC25EB9CEFE4B785F097CC1096F40282F4A6BEA632F",
            "A897729F58708344C51F672CFD12631C70F0D6EEFB651F20D63B8830EFB5576F"
        };

        /// <summary>
        /// Action IDs that count as Pro tools whatever the file count; lookups ignore case, and
        /// IsProFeature trims the ID first.
        /// </summary>
        private static readonly HashSet<string> ProSliceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "editpdf", "pdfa", "ocrclean", "ocrreconstruct", "ocrpdf", "ocr_fast", "ocr_docx", "autosplitpdf",
            "comparepdf", "redactpdf", "protectpdf", "unlockpdf", "signpdf", "organize", "channels_studio", "record-screen"
        };

        /// <summary>
        /// Shared by every JSON read and write here (state, anchor, ledger, certificate payload,
        /// server replies); case-insensitive binding lets camelCase keys from the server or
        /// certificate fill PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// One client reused for all server calls; its 10-second Timeout is the only time limit on
        /// /activate, where a timeout surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// The one instance; its constructor loads the persisted state when the property is first
        /// touched.
        /// </summary>
        public static LicenseManager Instance { get; } = new LicenseManager();

        /// <summary>
        /// Start time of the current trial session per action ID; held in memory only, so a restart
        /// begins new sessions while the use counts in ProTrialUses persist.
        /// </summary>
        private readonly Dictionary<string, DateTime> _proTrialSessionStartUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _state, both path overrides, the ledger cache fields, the trial session map and
        /// the renewal stamp; it is never held across an await.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Single permit: only one activation or lease renewal talks to the server and commits its
        /// result at a time.
        /// </summary>
        private readonly SemaphoreSlim _activationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// When set, state is read from and written to this path, hardware checks use the stored
        /// HardwareId instead of a fresh fingerprint, the ledger cache is bypassed, and the
        /// registry anchor is skipped unless an anchor file override is also set.
        /// </summary>
        private string? _stateFilePathOverride;
        private string? _anchorFilePathOverride;
        /// <summary>
        /// The one mutable license record; public readers get a Clone of it via
        /// GetEffectiveSnapshotLocked or ActivateLicenseAsync.
        /// </summary>
        private LicenseState _state;
        /// <summary>
        /// Time and result of the last ledger verification, reused for CorporateLedgerCacheTtl; a
        /// default time forces the next check to read the file.
        /// </summary>
        private DateTime _lastLedgerCheckUtc;
        private bool _lastLedgerCheckValid;
        private string _lastLedgerFailReason = string.Empty;
        /// <summary>
        /// Time of the last background renewal launch; ScheduleLeaseRenewalCheck compares against
        /// it to launch at most once per LeaseRenewCheckInterval.
        /// </summary>
        private DateTime _lastLeaseRenewCheckUtc;

        /// <summary>
        /// SetLastError lets DpapiProtect read the Win32 error code with Marshal.GetLastWin32Error
        /// when the call fails.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

        [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

        /// <summary>
        /// Frees the output buffer that CryptProtectData and CryptUnprotectData allocate; the input
        /// buffers come from AllocHGlobal and are freed with FreeHGlobal instead.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Raised after the lock is released, so handlers may read CurrentState or call back into
        /// this class without deadlocking on _sync.
        /// </summary>
        public event Action? LicenseChanged;

        /// <summary>
        /// When set, replaces DateTime.UtcNow in GetUtcNow; ledger timestamps read DateTime.UtcNow
        /// directly and do not follow it.
        /// </summary>
        internal Func<DateTime>? UtcNowProviderForTests { get; set; }

        /// <summary>
        /// Redirects the state file; setting it reloads _state from the new location at once.
        /// </summary>
        internal string? StateFilePathOverride
        {
            get
            {
                lock (_sync)
                {
                    return _stateFilePathOverride;
                }
            }
            set
            {
                lock (_sync)
                {
                    // Blank or whitespace values are stored as null, which restores the default
                    // ApplicationData path.
                    _stateFilePathOverride = string.IsNullOrWhiteSpace(value) ? null : value;
                    // Clearing the stamp forces the next seat check to read the ledger again
                    // instead of reusing a verdict that belonged to the previous state.
                    _lastLedgerCheckUtc = default;
                    // Reload under the same lock so no reader sees the new path paired with the
                    // old state.
                    _state = LoadStateLocked();
                }
                // Raised outside the lock, after the reload has completed.
                LicenseChanged?.Invoke();
            }
        }

        /// <summary>
        /// Redirects the anchor from the registry to a file; like the state override it reloads
        /// _state and clears the ledger cache.
        /// </summary>
        internal string? AnchorFilePathOverride
        {
            get
            {
                lock (_sync)
                {
                    return _anchorFilePathOverride;
                }
            }
            set
            {
                lock (_sync)
                {
                    _anchorFilePathOverride = string.IsNullOrWhiteSpace(value) ? null : value;
                    _lastLedgerCheckUtc = default;
                    _state = LoadStateLocked();
                }
                LicenseChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns a copy whose tier is re-derived from the stored certificate, so a tampered or no
        /// longer valid certificate reads as Free here even though _state keeps its stored tier.
        /// </summary>
        public LicenseState CurrentState
        {
            get
            {
                lock (_sync)
                {
                    return GetEffectiveSnapshotLocked();
                }
            }
        }

        /// <summary>
        /// Loads persisted state once; a missing, unreadable or tampered file yields a Free state
        /// bound to the current fingerprint.
        /// </summary>
        private LicenseManager()
        {
            _state = LoadStateLocked();
        }

        /// <summary>
        /// Single source of the server address, used by activation, release, renewal and the update
        /// URL.
        /// </summary>
        private string GetActivationServerUrl()
        {
            return OfficialActivationServerUrl;
        }

        /// <summary>
        /// Accepts only absolute https URLs whose host does not contain "CONFIGURE-" in any case;
        /// anything else disables every online path.
        /// </summary>
        private bool IsAcceptableActivationServer(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttps && !uri.Host.Contains("CONFIGURE-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// All license time decisions go through here so the test clock can replace the system
        /// clock.
        /// </summary>
        private DateTime GetUtcNow()
        {
            return UtcNowProviderForTests?.Invoke() ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Quotas roll over at local midnight: the UTC time is converted to local time before
        /// taking the date.
        /// </summary>
        private DateTime GetLocalToday()
        {
            return GetUtcNow().ToLocalTime().Date;
        }

        /// <summary>
        /// Checks against the current machine's fingerprint, since no hardware ID is passed.
        /// </summary>
        public static bool TryValidateKeyOffline(string rawInput, out DecodedLicenseInfo info)
        {
            return Instance.TryValidateInputOfflineCore(rawInput, null, out info);
        }

        /// <summary>
        /// Returns true only for a signed certificate that passes every check; a well-formed
        /// redemption code returns false with IsRedemptionCode set, which ActivateLicenseAsync
        /// takes as the cue to redeem it online.
        /// </summary>
        internal bool TryValidateInputOfflineCore(string? rawInput, string? hardwareIdToCheck, out DecodedLicenseInfo info)
        {
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            string input = rawInput.Trim();
            // A value that is not already a token but names an existing file with the certificate
            // extension is replaced by the trimmed file text; a read error is reported as invalid
            // input.
            if (!input.StartsWith("ADK1.", StringComparison.Ordinal)
                && input.EndsWith(".aurakey", StringComparison.OrdinalIgnoreCase)
                && File.Exists(input))
            {
                try
                {
                    input = File.ReadAllText(input, Encoding.UTF8).Trim();
                }
                catch
                {
                    info = CreateInvalidInfo(string.Empty);
                    return false;
                }
            }

            // The prefix is checked after any file read, so a file holding a token is verified the
            // same way as a pasted token.
            if (input.StartsWith("ADK1.", StringComparison.Ordinal))
            {
                return TryVerifySignedCertificateOfflineCore(input, hardwareIdToCheck, out info);
            }

            // Anything that is neither a token nor a 12-character code is rejected with empty
            // info, which yields the generic failure message.
            if (!TryNormalizeRedemptionCode(input, out string normalized))
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            // A revoked code gets IsRevoked and not IsRedemptionCode, so the caller reports
            // revocation instead of contacting the server.
            bool revoked = IsKeyRevoked(normalized);
            info = new DecodedLicenseInfo
            {
                NormalizedKey = normalized,
                Tier = LicenseTier.Free,
                MaxSeats = 1,
                IsRevoked = revoked,
                IsRedemptionCode = !revoked,
                IsValidSignature = false,
                TierDisplayName = GetTierDisplayName(LicenseTier.Free)
            };
            // Codes never validate offline; they only become a license through the certificate the
            // server returns.
            return false;
        }

        /// <summary>
        /// Verifies a token of the form ADK1.payload.signature and decodes its JSON payload into a
        /// DecodedLicenseInfo; the boolean is true only when the certificate is usable on
        /// hardwareIdToCheck right now.
        /// </summary>
        private bool TryVerifySignedCertificateOfflineCore(string token, string? hardwareIdToCheck, out DecodedLicenseInfo info)
        {
            string[] parts = token.Split('.');
            // Exactly three dot-separated parts are required; a fourth part or a different prefix
            // fails here.
            if (parts.Length != 3 || !string.Equals(parts[0], "ADK1", StringComparison.Ordinal))
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                // Both segments use base64url; malformed text makes Convert.FromBase64String
                // throw, which is reported as invalid.
                payloadBytes = Base64UrlDecode(parts[1]);
                signature = Base64UrlDecode(parts[2]);
            }
            catch
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            // A P-256 signature in IEEE P1363 form is 64 bytes (32 for r, 32 for s); the signed
            // bytes are the ASCII text of the payload segment as transmitted, not the decoded
            // JSON.
            if (signature.Length != 64 || !VerifyOwnerSignature(Encoding.ASCII.GetBytes(parts[1]), signature))
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            AuraKeyCertPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<AuraKeyCertPayload>(Encoding.UTF8.GetString(payloadBytes), JsonOptions);
            }
            catch
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            // Only payload version 1 is accepted, and the tier name must parse (ignoring case) to
            // a value from Individual to EnterpriseUnlimited in enum order, so a certificate can
            // never grant Free or an unknown tier.
            if (payload == null
                || payload.Version != 1
                || !Enum.TryParse(payload.Tier, true, out LicenseTier tier)
                || tier < LicenseTier.Individual
                || tier > LicenseTier.EnterpriseUnlimited)
            {
                info = CreateInvalidInfo(string.Empty);
                return false;
            }

            // The key inside the certificate is normalized the same way as typed codes, so
            // revocation and later key comparisons match either form.
            string key = NormalizeKeyStringOrKeep(payload.Key);
            if (!string.IsNullOrWhiteSpace(key) && IsKeyRevoked(key))
            {
                // A revoked certificate returns info with IsValidSignature false and Tier Free,
                // even though its signature did verify.
                info = new DecodedLicenseInfo
                {
                    NormalizedKey = key,
                    SignedCertificateToken = token,
                    IsSignedCertificate = true,
                    Tier = LicenseTier.Free,
                    MaxSeats = 1,
                    IsRevoked = true,
                    IsValidSignature = false,
                    TierDisplayName = GetTierDisplayName(LicenseTier.Free)
                };
                return false;
            }

            // The hardware ID compared against is the caller's one when given, otherwise a fresh
            // fingerprint.
            string currentHwid = string.IsNullOrWhiteSpace(hardwareIdToCheck) ? GetHardwareFingerprint() : hardwareIdToCheck.Trim();
            string boundHwid = payload.BoundHwid?.Trim() ?? string.Empty;
            bool isUnbound = string.IsNullOrWhiteSpace(boundHwid);
            // A certificate bound to "ABC" matches "abc" (case is ignored), but an empty binding
            // is treated as unbound and not as a match.
            bool isHardwareMismatch = !isUnbound && !string.Equals(boundHwid, currentHwid, StringComparison.OrdinalIgnoreCase);

            DateTime? leaseUntilUtc = null;
            bool isLeaseExpired = false;
            // A lease is optional; when present it must parse, otherwise the whole certificate is
            // invalid.
            if (!string.IsNullOrWhiteSpace(payload.LeaseUtc))
            {
                // Timestamps without a zone are read as UTC and normalized to UTC, so
                // "2030-01-01T00:00:00" and the same text with "Z" compare alike.
                if (!DateTime.TryParse(payload.LeaseUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime lease))
                {
                    info = CreateInvalidInfo(string.Empty);
                    return false;
                }
                leaseUntilUtc = lease;
                isLeaseExpired = GetUtcNow() > lease;
            }

            DateTime? expiresUtc = null;
            // A missing or blank expiry means lifetime; a present but unparsable expiry makes the
            // certificate invalid instead of lifetime.
            bool isLifetime = string.IsNullOrWhiteSpace(payload.ExpiresUtc);
            bool isExpired = false;
            if (!isLifetime)
            {
                if (!DateTime.TryParse(payload.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime expires))
                {
                    info = CreateInvalidInfo(string.Empty);
                    return false;
                }
                expiresUtc = expires;
                isExpired = GetUtcNow() > expires;
            }

            info = new DecodedLicenseInfo
            {
                NormalizedKey = string.IsNullOrWhiteSpace(key) ? $"CERT-{payload.BatchId:D4}" : key,
                SignedCertificateToken = token,
                IsSignedCertificate = true,
                LicenseeFromCert = payload.Licensee?.Trim() ?? string.Empty,
                BoundHardwareId = boundHwid,
                Tier = tier,
                MaxSeats = GetMaxSeatsForTier(tier),
                CustomerBatchId = Math.Clamp(payload.BatchId, 0, 16383),
                ExpiresUtc = expiresUtc,
                IsLifetime = isLifetime,
                IsValidSignature = true,
                IsExpired = isExpired,
                IsHardwareMismatch = isHardwareMismatch,
                IsUnbound = isUnbound,
                LeaseUntilUtc = leaseUntilUtc,
                IsLeaseExpired = isLeaseExpired,
                TierDisplayName = GetTierDisplayName(tier)
            };
            // Expired, hardware-mismatched, unbound or lease-expired certificates still return
            // full info, so callers can tell the user which rule failed.
            return !isExpired && !isHardwareMismatch && !isUnbound && !isLeaseExpired;
        }

        /// <summary>
        /// Returns the server base without trailing slashes, or an empty string when the address
        /// fails IsAcceptableActivationServer, which callers can treat as updates being
        /// unavailable.
        /// </summary>
        internal string GetUpdateServerUrl()
        {
            string url = GetActivationServerUrl();
            if (!IsAcceptableActivationServer(url))
            {
                return string.Empty;
            }
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Checks a P1363 ECDSA P-256 signature over SHA-256 of signedData using only the last
        /// entry of the owner key list.
        /// </summary>
        internal static bool VerifyUpdateSignature(byte[] signedData, byte[] signatureP1363)
        {
            var (x, y) = TrustedOwnerPublicKeys[TrustedOwnerPublicKeys.Length - 1];
            var keys = new List<ECParameters>
            {
                new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Convert.FromBase64String(x), Y = Convert.FromBase64String(y) }
                }
            };

            // A key that cannot be imported or a malformed signature throws inside ECDsa; the
            // exception is swallowed and counts as no match.
            foreach (ECParameters parameters in keys)
            {
                try
                {
                    using ECDsa ecdsa = ECDsa.Create(parameters);
                    if (ecdsa.VerifyData(signedData, signatureP1363, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Tries each owner key in list order and succeeds on the first that verifies, so
        /// certificates signed with either key are accepted.
        /// </summary>
        private static bool VerifyOwnerSignature(byte[] signedData, byte[] signatureP1363)
        {
            var keys = new List<ECParameters>();
            foreach (var (x, y) in TrustedOwnerPublicKeys)
            {
                keys.Add(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Convert.FromBase64String(x), Y = Convert.FromBase64String(y) }
                });
            }

            foreach (ECParameters parameters in keys)
            {
                try
                {
                    using ECDsa ecdsa = ECDsa.Create(parameters);
                    if (ecdsa.VerifyData(signedData, signatureP1363, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Strips dashes and whitespace, upper-cases, and requires exactly 12 alphabet characters;
        /// e.g. " abcd-efgh jk23 " becomes "ABCD-EFGH-JK23".
        /// </summary>
        private static bool TryNormalizeRedemptionCode(string raw, out string normalized)
        {
            normalized = string.Empty;
            // Fixed 12-slot buffer on the stack; the count guard below keeps writes inside it.
            Span<char> chars = stackalloc char[12];
            int count = 0;
            foreach (char ch in raw)
            {
                if (ch == '-' || char.IsWhiteSpace(ch))
                {
                    continue;
                }
                char upper = char.ToUpperInvariant(ch);
                // Fails on the 13th character before writing it, and on any character outside
                // CorporateAlphabet.
                if (count >= 12 || CorporateAlphabet.IndexOf(upper) < 0)
                {
                    return false;
                }
                chars[count++] = upper;
            }

            if (count != 12)
            {
                return false;
            }
            // Fewer than 12 accepted characters fails above; here the 12 are grouped as 4-4-4 with
            // dashes.
            normalized = FormatNormalizedChars(chars);
            return true;
        }

        /// <summary>
        /// Seat count per tier; unknown tiers fall back to one seat, and EnterpriseUnlimited is
        /// capped at 9999 for ledger checks.
        /// </summary>
        public static int GetMaxSeatsForTier(LicenseTier tier)
        {
            return tier switch
            {
                LicenseTier.Free => 1,
                LicenseTier.Individual => 1,
                LicenseTier.Business25 => 25,
                LicenseTier.Business50 => 50,
                LicenseTier.Business100 => 100,
                LicenseTier.EnterpriseUnlimited => 9999,
                _ => 1
            };
        }

        /// <summary>
        /// Unknown tiers show the Free name, matching the seat fallback above.
        /// </summary>
        public static string GetTierDisplayName(LicenseTier tier)
        {
            return tier switch
            {
                LicenseTier.Free => "Gratuito",
                LicenseTier.Individual => "Uso Pessoal Pro (1 PC)",
                LicenseTier.Business25 => "Business 25 Licenças",
                LicenseTier.Business50 => "Business 50 Licenças",
                LicenseTier.Business100 => "Business 100 Licenças",
                LicenseTier.EnterpriseUnlimited => "Enterprise Ilimitado",
                _ => "Gratuito"
            };
        }

        /// <summary>
        /// More than two files makes any action Pro (batch); otherwise only actions listed in
        /// ProSliceIds are Pro, and a blank ID is not.
        /// </summary>
        public static bool IsProFeature(string sliceId, int fileCount = 1)
        {
            if (fileCount > 2)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(sliceId))
            {
                return false;
            }
            return ProSliceIds.Contains(sliceId.Trim());
        }

        /// <summary>
        /// Accepts only files whose trimmed content starts with the token prefix, then runs the
        /// normal activation path on that content.
        /// </summary>
        public Task<(bool Success, string Message, LicenseState State)> ActivateFromAuraKeyFileAsync(string filePath, string? licenseeName = null, string? corporateLedgerFolder = null, string? hardwareIdOverride = null)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return Task.FromResult((false, "Arquivo .aurakey selecionado não foi encontrado.", CurrentState));
            }

            string content = File.ReadAllText(filePath, Encoding.UTF8).Trim();
            if (!content.StartsWith("ADK1.", StringComparison.Ordinal))
            {
                return Task.FromResult((false, "O arquivo selecionado não contém um certificado .aurakey válido.", CurrentState));
            }

            return ActivateLicenseAsync(content, licenseeName, corporateLedgerFolder, hardwareIdOverride);
        }

        /// <summary>
        /// Activates a key or certificate on this machine: the lockout is checked first, redemption
        /// codes are exchanged online for a bound certificate, an optional shared ledger seat is
        /// reserved, and only then is the state replaced and saved.
        /// </summary>
        public async Task<(bool Success, string Message, LicenseState State)> ActivateLicenseAsync(string rawKeyOrCert, string? licenseeName = null, string? corporateLedgerFolder = null, string? hardwareIdOverride = null)
        {
            // The hardware ID used for the whole activation is fixed here, so the certificate
            // binding, the ledger seat and the stored HardwareId all refer to the same value.
            string hwId = string.IsNullOrWhiteSpace(hardwareIdOverride) ? GetHardwareFingerprint() : hardwareIdOverride.Trim();
            DateTime nowUtc = GetUtcNow();

            lock (_sync)
            {
                if (_state.LockoutUntilUtcTicks > nowUtc.Ticks)
                {
                    // The wait is rounded up and at least 1: 12.3 seconds left shows 13, and 0.2
                    // seconds shows 1.
                    int waitSeconds = Math.Max(1, (int)Math.Ceiling(TimeSpan.FromTicks(_state.LockoutUntilUtcTicks - nowUtc.Ticks).TotalSeconds));
                    return (false, $"Muitas tentativas inválidas consecutivas. Aguarde {waitSeconds}s para tentar novamente.", GetEffectiveSnapshotLocked());
                }
            }

            string input = rawKeyOrCert?.Trim() ?? string.Empty;
            string holderInput = licenseeName?.Trim() ?? string.Empty;

            // Waiting here keeps a background renewal from committing a certificate between
            // validation and the state update below.
            await _activationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool redeemedOnline = false;
                string seatToken = string.Empty;

                // A failing offline check covers both invalid input and redemption codes; only
                // codes continue to the server.
                if (!TryValidateInputOfflineCore(input, hwId, out DecodedLicenseInfo info))
                {
                    // Invalid, revoked, expired, mismatched or unbound certificates count toward
                    // the lockout and get a specific message.
                    if (!info.IsRedemptionCode)
                    {
                        RegisterFailedActivationAttempt(nowUtc);
                        return (false, BuildActivationFailureMessage(info, hwId), CurrentState);
                    }

                    string existingSeatToken;
                    lock (_sync)
                    {
                        // A seat token is reused only when the stored license is the same code on
                        // the same machine, so the server can recognize a re-activation of an
                        // existing seat.
                        existingSeatToken = string.Equals(_state.LicenseKey, info.NormalizedKey, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(_state.HardwareId, hwId, StringComparison.OrdinalIgnoreCase)
                                ? _state.SeatToken
                                : string.Empty;
                    }

                    // Runs without holding _sync; the gate still prevents a parallel renewal from
                    // interleaving.
                    var redeem = await TryRedeemWithServerAsync(info.NormalizedKey, hwId, holderInput, existingSeatToken).ConfigureAwait(false);
                    if (!redeem.Success)
                    {
                        // Only refusals with HTTP 400 or 403 count toward the lockout; network
                        // errors and timeouts do not.
                        if (redeem.CountsAsFailedAttempt)
                        {
                            RegisterFailedActivationAttempt(nowUtc);
                        }
                        return (false, redeem.Message, CurrentState);
                    }

                    // The returned certificate must verify offline, be a signed certificate, carry
                    // the same normalized code and be bound to this exact hardware ID.
                    if (!IsServerCertificateAcceptable(redeem.Certificate, info.NormalizedKey, hwId, out DecodedLicenseInfo serverInfo))
                    {
                        RegisterFailedActivationAttempt(nowUtc);
                        return (false, "O servidor de ativação devolveu um certificado inválido para esta estação.", CurrentState);
                    }

                    info = serverInfo;
                    redeemedOnline = true;
                    // Keeps the previous seat token when the server sends none.
                    seatToken = !string.IsNullOrWhiteSpace(redeem.SeatToken) ? redeem.SeatToken : existingSeatToken;
                }

                string ledgerFolder = corporateLedgerFolder?.Trim() ?? string.Empty;
                // Holder name priority: the name passed in, then the licensee in the certificate,
                // then the Windows user name.
                string holder = holderInput.Length > 0
                    ? holderInput
                    : !string.IsNullOrWhiteSpace(info.LicenseeFromCert) ? info.LicenseeFromCert : Environment.UserName;

                // With a ledger folder, a seat must be reserved before the state is touched; a
                // full or tampered ledger aborts activation without changing local state.
                if (!string.IsNullOrWhiteSpace(ledgerFolder))
                {
                    var reservation = TryReserveCorporateLedgerSeat(ledgerFolder, info, hwId);
                    if (!reservation.Success)
                    {
                        return (false, reservation.Message, CurrentState);
                    }
                }

                LicenseState snapshot;
                lock (_sync)
                {
                    // All license fields are replaced together under the lock so readers never see
                    // a mix of old and new license.
                    _state.LicenseKey = info.NormalizedKey;
                    _state.SignedCertificateToken = info.SignedCertificateToken;
                    _state.Tier = info.Tier;
                    _state.LicenseeName = holder;
                    _state.ActivatedAtUtc = nowUtc;
                    _state.ExpiresUtc = info.ExpiresUtc;
                    _state.CustomerBatchId = info.CustomerBatchId;
                    _state.MaxSeats = info.MaxSeats;
                    _state.HardwareId = hwId;
                    _state.CorporateSeatLedgerFolder = ledgerFolder;
                    // An empty ActivationApiUrl marks an offline activation; deactivation, renewal
                    // and scheduling all skip the server when it is empty.
                    _state.ActivationApiUrl = redeemedOnline ? GetActivationServerUrl() : string.Empty;
                    _state.SeatToken = seatToken;
                    // A zero last-check time is used for offline activations; online ones start
                    // the daily-check interval now.
                    _state.LastServerCheckUtcTicks = redeemedOnline ? nowUtc.Ticks : 0L;
                    _state.LicenseNotice = string.Empty;
                    // Success clears both the failure counter and any lockout.
                    _state.FailedActivationAttempts = 0;
                    _state.LockoutUntilUtcTicks = 0L;
                    // Activation also raises the observed-time high mark used by the clock
                    // rollback check.
                    UpdateMaxObservedClockLocked(nowUtc);
                    // The seat just reserved is treated as verified for the cache period, avoiding
                    // an immediate ledger re-read.
                    _lastLedgerCheckUtc = nowUtc;
                    _lastLedgerCheckValid = true;
                    _lastLedgerFailReason = string.Empty;
                    SaveStateAndAnchorLocked();
                    snapshot = _state.Clone();
                }

                // Raised after the lock and before the gate is released in finally.
                LicenseChanged?.Invoke();

                string certificateKind = redeemedOnline ? "Certificado ECDSA P-256 emitido pelo servidor oficial" : "Certificado ECDSA P-256";
                // Lifetime certificates show a fixed label; others show the expiry date in
                // day/month/year form.
                string validity = info.IsLifetime ? "Vitalícia" : $"válida até {info.ExpiresUtc:dd/MM/yyyy}";
                string leaseNote = info.LeaseUntilUtc.HasValue
                    ? $" Renovação online automática (próxima até {info.LeaseUntilUtc.Value.ToLocalTime():dd/MM/yyyy})."
                    : string.Empty;
                return (true, $"Licença {info.TierDisplayName} ({validity} · {certificateKind}) ativada com sucesso na estação {hwId}.{leaseNote}", snapshot);
            }
            finally
            {
                _activationGate.Release();
            }
        }

        /// <summary>
        /// Counts one failed activation and persists it, including to the anchor, so restarting the
        /// app does not clear the counter or the lockout.
        /// </summary>
        private void RegisterFailedActivationAttempt(DateTime nowUtc)
        {
            lock (_sync)
            {
                _state.FailedActivationAttempts++;
                if (_state.FailedActivationAttempts >= MaxFailedBeforeLockout)
                {
                    _state.LockoutUntilUtcTicks = nowUtc.AddSeconds(LockoutSeconds).Ticks;
                }
                UpdateMaxObservedClockLocked(nowUtc);
                SaveStateAndAnchorLocked();
            }
        }

        /// <summary>
        /// Acceptance test shared by first activation and renewal; any failing condition rejects
        /// the server's certificate.
        /// </summary>
        private bool IsServerCertificateAcceptable(string certificate, string expectedCode, string hwId, out DecodedLicenseInfo certInfo)
        {
            return TryValidateInputOfflineCore(certificate, hwId, out certInfo)
                && certInfo.IsSignedCertificate
                && string.Equals(certInfo.NormalizedKey, expectedCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(certInfo.BoundHardwareId, hwId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the message by checking revocation, then unbound, then hardware mismatch, then
        /// expiry; everything else, including a lease-expired certificate, gets the generic
        /// message.
        /// </summary>
        private static string BuildActivationFailureMessage(DecodedLicenseInfo info, string hwId)
        {
            if (info.IsRevoked)
            {
                return "Esta chave foi revogada por violação ou cancelamento comercial.";
            }
            if (info.IsUnbound)
            {
                return "Este certificado .aurakey não está vinculado a um Hardware ID e não é mais aceito. Solicite um certificado emitido para esta estação.";
            }
            if (info.IsHardwareMismatch)
            {
                return $"Este certificado .aurakey é exclusivo para a estação {info.BoundHardwareId} e não pode ser usado nesta máquina ({hwId}).";
            }
            if (info.IsValidSignature && info.IsExpired)
            {
                return $"Esta licença expirou em {info.ExpiresUtc:dd/MM/yyyy}. Renove sua assinatura para continuar.";
            }
            return "Chave ou certificado inválido. Utilize o código XXXX-XXXX-XXXX recebido na compra ou um arquivo .aurakey oficial.";
        }

        /// <summary>
        /// Removes the license from this machine; for online activations the server must release
        /// the seat first, and if that fails the local license stays in place.
        /// </summary>
        public async Task<(bool Success, string Message)> DeactivateCurrentMachineAsync(string? hardwareIdOverride = null)
        {
            string hwId;
            string? licenseKey;
            string seatToken;
            bool redeemedOnline;
            lock (_sync)
            {
                // Hardware ID priority: the override, then the stored ID, then a fresh
                // fingerprint, so the server release names the seat the activation registered.
                hwId = string.IsNullOrWhiteSpace(hardwareIdOverride)
                    ? string.IsNullOrWhiteSpace(_state.HardwareId) ? GetHardwareFingerprint() : _state.HardwareId
                    : hardwareIdOverride.Trim();
                licenseKey = _state.LicenseKey;
                seatToken = _state.SeatToken;
                redeemedOnline = !string.IsNullOrWhiteSpace(_state.ActivationApiUrl);
            }

            // Offline activations and empty keys skip the server and are cleared locally only.
            if (redeemedOnline && !string.IsNullOrWhiteSpace(licenseKey))
            {
                var release = await TryReleaseSeatOnServerAsync(licenseKey, hwId, seatToken).ConfigureAwait(false);
                if (!release.Success)
                {
                    return (false, release.Message);
                }
            }

            ClearLocalLicense(hwId);
            return (true, redeemedOnline
                ? "Licença removida desta estação e assento liberado no servidor para outro computador."
                : "Licença removida desta estação.");
        }

        /// <summary>
        /// Resets the license fields to Free and saves; counters, lockout, trial uses and
        /// LicenseNotice are kept.
        /// </summary>
        private void ClearLocalLicense(string hwId)
        {
            lock (_sync)
            {
                string ledgerFolder = _state.CorporateSeatLedgerFolder;
                // A ledger seat is released only when the stored certificate still verifies for
                // this machine, because the ledger path and HMAC key come from that certificate's
                // data.
                if (!string.IsNullOrWhiteSpace(ledgerFolder)
                    && !string.IsNullOrWhiteSpace(_state.SignedCertificateToken)
                    && TryValidateInputOfflineCore(_state.SignedCertificateToken, hwId, out DecodedLicenseInfo info))
                {
                    TryRemoveCorporateLedgerSeat(ledgerFolder, info, hwId);
                }

                _state.LicenseKey = null;
                _state.SignedCertificateToken = string.Empty;
                _state.SeatToken = string.Empty;
                _state.Tier = LicenseTier.Free;
                _state.LicenseeName = string.Empty;
                _state.ActivatedAtUtc = default;
                _state.ExpiresUtc = null;
                _state.CustomerBatchId = 0;
                _state.MaxSeats = 1;
                // HardwareId is set to the ID used here rather than cleared, so later checks keep
                // a machine binding.
                _state.HardwareId = hwId;
                _state.CorporateSeatLedgerFolder = string.Empty;
                _state.ActivationApiUrl = string.Empty;
                _lastLedgerCheckUtc = default;
                SaveStateAndAnchorLocked();
            }
            LicenseChanged?.Invoke();
        }

        /// <summary>
        /// Posts code, hardware ID and seat token to /deactivate; success needs an HTTP success
        /// status and a parsable reply with Success set.
        /// </summary>
        private async Task<(bool Success, string Message)> TryReleaseSeatOnServerAsync(string key, string hwId, string seatToken)
        {
            string serverUrl = GetActivationServerUrl();
            if (!IsAcceptableActivationServer(serverUrl))
            {
                return (false, "Servidor oficial de ativação não configurado nesta versão; não foi possível liberar o assento.");
            }

            try
            {
                // A 10-second cancellation on top of the client's own 10-second timeout; either
                // ends as TaskCanceledException.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var request = new { code = key, hardwareId = hwId, seatToken };
                using HttpResponseMessage response = await SharedHttpClient
                    .PostAsJsonAsync(BuildEndpointUrl(serverUrl, "/deactivate"), request, cts.Token)
                    .ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                ApiActivationResponse? apiResponse;
                try
                {
                    apiResponse = JsonSerializer.Deserialize<ApiActivationResponse>(body, JsonOptions);
                }
                catch
                {
                    apiResponse = null;
                }

                // A success status with an unreadable body is still treated as a refusal.
                if (response.IsSuccessStatusCode && apiResponse != null && apiResponse.Success)
                {
                    return (true, apiResponse.Message ?? string.Empty);
                }

                // The server message is preferred; without one the HTTP status code and reason
                // phrase are shown.
                string reason = apiResponse?.Message ?? $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})";
                return (false, "O servidor não liberou o assento: " + reason + " A licença continua ativa nesta estação.");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return (false, "Sem conexão com o servidor de ativação. Conecte-se à internet para liberar o assento; a licença continua ativa nesta estação.");
            }
        }

        /// <summary>
        /// Renews the signed certificate with the server and returns true only when a new
        /// certificate was stored; without force it gives up immediately if another activation or
        /// renewal holds the gate.
        /// </summary>
        public async Task<bool> TryRenewLeaseAsync(bool force = false)
        {
            // A forced renewal waits for the gate instead of skipping.
            if (force)
            {
                await _activationGate.WaitAsync().ConfigureAwait(false);
            }
            else if (!await _activationGate.WaitAsync(0).ConfigureAwait(false))
            {
                return false;
            }

            try
            {
                DateTime nowUtc = GetUtcNow();
                string code;
                string hwId;
                string seatToken;
                string licensee;

                lock (_sync)
                {
                    // Only online activations with a stored certificate and key can be renewed.
                    if (string.IsNullOrWhiteSpace(_state.ActivationApiUrl)
                        || string.IsNullOrWhiteSpace(_state.SignedCertificateToken)
                        || string.IsNullOrWhiteSpace(_state.LicenseKey))
                    {
                        return false;
                    }

                    // The boolean result is not used: an expired lease or expiry still leaves
                    // IsValidSignature set, so such certificates can be renewed, while a bad
                    // signature, a revoked key or a certificate without a lease stops here.
                    TryValidateInputOfflineCore(_state.SignedCertificateToken, _state.HardwareId, out DecodedLicenseInfo current);
                    if (!current.IsValidSignature || current.IsRevoked || !current.LeaseUntilUtc.HasValue)
                    {
                        return false;
                    }

                    // The daily check is also due when the clock is earlier than the last check
                    // time, e.g. after the clock was moved back.
                    bool dailyCheckDue = nowUtc.Ticks - _state.LastServerCheckUtcTicks >= DailyServerCheckInterval.Ticks
                        || nowUtc.Ticks < _state.LastServerCheckUtcTicks;
                    // Without force, a server call is made only when the daily check is due or the
                    // lease ends within LeaseRenewWindow; e.g. a lease 20 days away and a check 3
                    // hours ago skips.
                    if (!force && !dailyCheckDue && current.LeaseUntilUtc.Value - nowUtc > LeaseRenewWindow)
                    {
                        return false;
                    }

                    code = _state.LicenseKey;
                    hwId = _state.HardwareId;
                    seatToken = _state.SeatToken;
                    licensee = _state.LicenseeName;
                }

                var renewal = await TryRedeemWithServerAsync(code, hwId, licensee, seatToken).ConfigureAwait(false);

                // Only KEY_REVOKED, KEY_EXPIRED and KEY_NOT_ISSUED on a 400 or 403 reply downgrade
                // the license; network errors keep the current certificate.
                if (!renewal.Success && IsDefinitiveLicenseRefusal(renewal.ErrorCode))
                {
                    bool stillSameLicense;
                    lock (_sync)
                    {
                        stillSameLicense = string.Equals(_state.LicenseKey, code, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(_state.HardwareId, hwId, StringComparison.OrdinalIgnoreCase);
                    }

                    // The key and hardware ID are compared again because an activation or
                    // deactivation may have replaced the license while the request was in flight.
                    if (stillSameLicense)
                    {
                        ClearLocalLicense(hwId);
                        lock (_sync)
                        {
                            // Set after ClearLocalLicense, which keeps LicenseNotice, so the
                            // message survives until the next successful activation clears it.
                            _state.LicenseNotice = renewal.ErrorCode switch
                            {
                                "KEY_REVOKED" => "A licença deste computador foi cancelada pelo servidor (reembolso, contestação ou revogação). O app voltou para a versão gratuita.",
                                "KEY_EXPIRED" => "A licença deste computador venceu. O app voltou para a versão gratuita; renove para liberar tudo de novo.",
                                _ => "A chave desta licença não é mais reconhecida pelo servidor. O app voltou para a versão gratuita."
                            };
                            SaveStateAndAnchorLocked();
                        }
                        LicenseChanged?.Invoke();
                    }
                    return false;
                }

                // A failed or unacceptable renewal leaves the existing certificate untouched;
                // CheckOperationAllowed decides later whether the old lease still holds.
                if (!renewal.Success || !IsServerCertificateAcceptable(renewal.Certificate, code, hwId, out DecodedLicenseInfo renewed))
                {
                    return false;
                }

                lock (_sync)
                {
                    // Same re-check as above, so a renewal result is never written over a
                    // different license.
                    if (!string.Equals(_state.LicenseKey, code, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(_state.HardwareId, hwId, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    _state.SignedCertificateToken = renewed.SignedCertificateToken;
                    // Takes a fresh time after the await, so the next daily check is counted from
                    // when the reply arrived.
                    _state.LastServerCheckUtcTicks = GetUtcNow().Ticks;
                    _state.Tier = renewed.Tier;
                    _state.ExpiresUtc = renewed.ExpiresUtc;
                    _state.MaxSeats = renewed.MaxSeats;
                    _state.CustomerBatchId = renewed.CustomerBatchId;
                    // A missing seat token in the reply keeps the stored one.
                    if (!string.IsNullOrWhiteSpace(renewal.SeatToken))
                    {
                        _state.SeatToken = renewal.SeatToken;
                    }
                    SaveStateAndAnchorLocked();
                }

                LicenseChanged?.Invoke();
                return true;
            }
            finally
            {
                _activationGate.Release();
            }
        }

        /// <summary>
        /// Starts at most one background renewal per hour; CheckOperationAllowed calls it on every
        /// check, so the stamp keeps that cheap.
        /// </summary>
        public void ScheduleLeaseRenewalCheck()
        {
            DateTime nowUtc = GetUtcNow();
            lock (_sync)
            {
                // A clock earlier than the stamp does not satisfy the throttle, so a renewal is
                // launched right away in that case.
                if (string.IsNullOrWhiteSpace(_state.ActivationApiUrl)
                    || (nowUtc >= _lastLeaseRenewCheckUtc && nowUtc - _lastLeaseRenewCheckUtc < LeaseRenewCheckInterval))
                {
                    return;
                }
                // The stamp is set before the task starts, so concurrent callers within the hour
                // skip.
                _lastLeaseRenewCheckUtc = nowUtc;
            }

            // Fire-and-forget; any exception is swallowed so a failing renewal never surfaces in
            // the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await TryRenewLeaseAsync(false).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Returns (used, total) seats for display; -1 as used signals a ledger that could not be
        /// read or verified.
        /// </summary>
        public (int Used, int Total) GetCorporateSeatUsage()
        {
            lock (_sync)
            {
                LicenseState snapshot = GetEffectiveSnapshotLocked();
                int maxSeats = Math.Max(1, snapshot.MaxSeats);
                // Free or keyless states report one seat of one with nothing used.
                if (snapshot.Tier == LicenseTier.Free || string.IsNullOrWhiteSpace(snapshot.LicenseKey))
                {
                    return (0, 1);
                }

                // Without a ledger, or when the certificate fails offline validation, the machine
                // counts as the only seat in use.
                if (string.IsNullOrWhiteSpace(snapshot.CorporateSeatLedgerFolder)
                    || !TryValidateInputOfflineCore(snapshot.SignedCertificateToken, snapshot.HardwareId, out DecodedLicenseInfo info))
                {
                    return (1, maxSeats);
                }

                string ledgerPath = GetLedgerFilePath(snapshot.CorporateSeatLedgerFolder, info);
                if (!File.Exists(ledgerPath))
                {
                    // A ledger folder without a ledger file reports zero seats used.
                    return (0, maxSeats);
                }

                try
                {
                    var (valid, seats, _) = ReadAndVerifyLedgerFile(ledgerPath, info);
                    // The count is the number of entries in a verified ledger, which may exceed
                    // the total if the file lists more machines.
                    return valid ? (seats.Count, maxSeats) : (-1, maxSeats);
                }
                catch
                {
                    return (-1, maxSeats);
                }
            }
        }

        /// <summary>
        /// Reports access for one action without consuming anything; the last two values are the
        /// uses left and the daily limit, or int.MaxValue for both on a paid license.
        /// </summary>
        public ToolAccessInfo GetToolAccess(string actionId)
        {
            bool isPro = IsProFeature(actionId, 1);
            lock (_sync)
            {
                // A paid tier with any stored certificate counts as unlimited here without
                // re-verifying the certificate; CheckOperationAllowed does the full validation.
                if (_state.Tier != LicenseTier.Free && !string.IsNullOrWhiteSpace(_state.SignedCertificateToken))
                {
                    return new ToolAccessInfo(isPro, true, int.MaxValue, int.MaxValue);
                }

                int today = TodayYmd();
                if (isPro)
                {
                    // Uses counted on an earlier day read as zero, matching the reset
                    // TryUseProTrialLocked performs on first use each day.
                    int used = _state.ProTrialDateYmd == today
                        && _state.ProTrialUses != null
                        && _state.ProTrialUses.TryGetValue(actionId.Trim(), out int count)
                            ? count
                            : 0;
                    return new ToolAccessInfo(true, false, Math.Max(0, ProTrialUsesPerDay - used), ProTrialUsesPerDay);
                }

                // Same rollover rule for the free counter: a stored count from another day counts
                // as zero.
                int usedToday = _state.DailyOperationsDateYmd == today ? _state.DailyOperationsUsed : 0;
                return new ToolAccessInfo(false, false, Math.Max(0, DailyFreeLimit - usedToday), DailyFreeLimit);
            }
        }

        /// <summary>
        /// Local date as a yyyymmdd integer, e.g. month 3, day 7 of year Y gives Y*10000 + 307, so
        /// later days always compare larger.
        /// </summary>
        private int TodayYmd()
        {
            DateTime today = GetLocalToday();
            return today.Year * 10000 + today.Month * 100 + today.Day;
        }

        /// <summary>
        /// Consumes one trial use of a Pro tool unless a session for it is still open; must be
        /// called with _sync held, and stateChanged tells the caller whether _state needs saving.
        /// </summary>
        private bool TryUseProTrialLocked(string actionId, DateTime nowUtc, out int remaining, out bool stateChanged)
        {
            stateChanged = false;
            string key = actionId.Trim();
            int today = TodayYmd();

            // Older state files may lack the dictionary, so it is created on first use.
            _state.ProTrialUses ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Only a later day resets: if the clock moves back to an earlier day, the stored
            // counts are kept.
            if (_state.ProTrialDateYmd < today)
            {
                _state.ProTrialDateYmd = today;
                _state.ProTrialUses.Clear();
                // Sessions from the previous day are dropped together with the counts.
                _proTrialSessionStartUtc.Clear();
                stateChanged = true;
            }

            _state.ProTrialUses.TryGetValue(key, out int used);

            // An open session requires a recorded start not in the future, less than 15 minutes
            // old, and at least one counted use; re-opening then reports the remaining uses
            // unchanged.
            if (_proTrialSessionStartUtc.TryGetValue(key, out DateTime sessionStart)
                && nowUtc >= sessionStart
                && nowUtc - sessionStart < ProTrialSessionWindow
                && used > 0)
            {
                remaining = Math.Max(0, ProTrialUsesPerDay - used);
                return true;
            }

            // With both daily uses spent and no open session, the tool is refused until the next
            // local day.
            if (used >= ProTrialUsesPerDay)
            {
                remaining = 0;
                return false;
            }

            // Counting the use and starting the session together means the next 15 minutes of
            // re-opens are free; e.g. first run: used 0 to 1, remaining 1.
            _state.ProTrialUses[key] = used + 1;
            _proTrialSessionStartUtc[key] = nowUtc;
            stateChanged = true;
            remaining = ProTrialUsesPerDay - (used + 1);
            return true;
        }

        /// <summary>
        /// Central gate for every tool run: it detects clock rollback, validates a paid certificate
        /// (and its ledger seat), and otherwise applies the Pro trial or the free daily quota,
        /// saving any counter change before returning.
        /// </summary>
        public LicenseCheckResult CheckOperationAllowed(string actionId, int fileCount = 1, bool consumeFreeQuotaIfAllowed = false, bool allowProTrial = false)
        {
            // Called before taking the lock, since it may start a task that itself takes the lock
            // and the gate.
            ScheduleLeaseRenewalCheck();
            bool stateChanged = false;
            LicenseCheckResult result;
            DateTime nowUtc = GetUtcNow();

            lock (_sync)
            {
                // Returns before any counter is touched or saved when the clock is more than 45
                // minutes behind the highest time seen.
                if (_state.MaxObservedUtcTicks > 0L && nowUtc.Ticks + ClockRollbackTolerance.Ticks < _state.MaxObservedUtcTicks)
                {
                    return new LicenseCheckResult(false, "Inconsistência detectada no relógio do Windows (data retrocedida). Sincronize a data e hora do sistema para validar sua licença.", true, LicenseTier.Individual);
                }

                // Advancing the high mark is itself a change that is saved on every return path
                // below.
                if (UpdateMaxObservedClockLocked(nowUtc))
                {
                    stateChanged = true;
                }

                string token = _state.SignedCertificateToken ?? string.Empty;
                // The paid path requires both a paid tier and a stored certificate; either one
                // missing falls through to the free rules.
                if (_state.Tier != LicenseTier.Free && !string.IsNullOrWhiteSpace(token))
                {
                    // With a state file override the stored HardwareId is trusted as the current
                    // ID and the fingerprint comparison is skipped.
                    string hwId = string.IsNullOrWhiteSpace(_stateFilePathOverride) ? GetHardwareFingerprint() : _state.HardwareId;
                    if (string.IsNullOrWhiteSpace(_stateFilePathOverride) && !string.Equals(_state.HardwareId, hwId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(false, "Licença clonada ou vinculada a outro computador (Hardware ID divergente: " + hwId + "). Reative nesta estação.", true, LicenseTier.Individual);
                    }

                    // The certificate is verified on every check, so expiry and lease end take
                    // effect without a restart.
                    if (TryValidateInputOfflineCore(token, hwId, out DecodedLicenseInfo info))
                    {
                        // Only multi-seat certificates with a configured ledger folder must find
                        // this machine in the shared ledger.
                        if (info.MaxSeats > 1 && !string.IsNullOrWhiteSpace(_state.CorporateSeatLedgerFolder))
                        {
                            var seatCheck = VerifyCurrentSeatInLedgerLocked(info, hwId, nowUtc);
                            if (!seatCheck.Valid)
                            {
                                if (stateChanged)
                                {
                                    SaveStateAndAnchorLocked();
                                }
                                return new LicenseCheckResult(false, seatCheck.Reason, true, info.Tier);
                            }
                        }

                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(true, "Licença " + info.TierDisplayName + " ativa.", false, info.Tier);
                    }

                    // A certificate that fails for another reason (hardware mismatch or unbound)
                    // hits none of these branches and falls through to the free-tier rules below.
                    if (info.IsRevoked)
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(false, "Licença revogada.", true, LicenseTier.Individual);
                    }

                    if (info.IsExpired)
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(false, $"Licença expirada em {info.ExpiresUtc:dd/MM/yyyy}. Renove para continuar.", true, info.Tier);
                    }

                    if (info.IsLeaseExpired)
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(false, "A licença precisa ser renovada online. Conecte-se à internet; a renovação é automática.", true, info.Tier);
                    }
                }

                // fileCount > 2 makes any action Pro; e.g. a non-Pro action with 3 files gets the
                // batch message, because the trial needs both allowProTrial and at most two files.
                if (IsProFeature(actionId, fileCount))
                {
                    // The trial is only offered for actions that are Pro by themselves, never for
                    // batches.
                    if (!(allowProTrial && fileCount <= 2 && IsProFeature(actionId, 1)))
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        string message = fileCount > 2
                            ? $"Processamento em lote ({fileCount} arquivos) requer Órbita Docs Pro ou Business. O plano Gratuito permite até 2 arquivos por vez."
                            : "O recurso '" + actionId + "' exige uma licença Órbita Docs Pro ou Business.";
                        return new LicenseCheckResult(false, message, true, LicenseTier.Individual);
                    }

                    bool trialAllowed = TryUseProTrialLocked(actionId, nowUtc, out int trialsRemaining, out bool trialChanged);
                    stateChanged |= trialChanged;
                    if (!trialAllowed)
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        return new LicenseCheckResult(false, $"Você já usou os {ProTrialUsesPerDay} testes de hoje desta ferramenta Pro. Ative o Órbita Docs Pro para uso ilimitado ou volte amanhã.", true, LicenseTier.Individual);
                    }

                    // Saved unconditionally because a successful trial either counted a use or was
                    // re-opened within a session whose data must stay consistent.
                    SaveStateAndAnchorLocked();
                    result = new LicenseCheckResult(true, $"Teste Pro: {trialsRemaining} de {ProTrialUsesPerDay} usos restantes hoje para esta ferramenta.", false, LicenseTier.Free);
                }
                else
                {
                    // A later local day resets the free counter; an earlier day keeps it, as with
                    // the trial counts.
                    int today = TodayYmd();
                    if (_state.DailyOperationsDateYmd < today)
                    {
                        _state.DailyOperationsDateYmd = today;
                        _state.DailyOperationsUsed = 0;
                        stateChanged = true;
                    }

                    // At 8 of 8 the request is refused; the counter is never raised past the limit
                    // here.
                    if (_state.DailyOperationsUsed >= DailyFreeLimit)
                    {
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        result = new LicenseCheckResult(false, $"Limite diário do plano Gratuito atingido ({DailyFreeLimit}/{DailyFreeLimit} operações hoje). Ative o Órbita Docs Pro para uso ilimitado.", true, LicenseTier.Individual);
                    }
                    else
                    {
                        // Checking without consuming lets callers ask first and charge only when
                        // the operation really runs.
                        if (consumeFreeQuotaIfAllowed)
                        {
                            _state.DailyOperationsUsed++;
                            stateChanged = true;
                        }
                        if (stateChanged)
                        {
                            SaveStateAndAnchorLocked();
                        }
                        // Example: with 3 used and this call consuming one, used becomes 4 and 4
                        // of 8 remain.
                        int remaining = Math.Max(0, DailyFreeLimit - _state.DailyOperationsUsed);
                        result = new LicenseCheckResult(true, $"Plano Gratuito ({remaining} de {DailyFreeLimit} operações restantes hoje).", false, LicenseTier.Free);
                    }
                }
            }

            // The event fires outside the lock and only on paths that reach the end.
            if (stateChanged)
            {
                LicenseChanged?.Invoke();
            }
            return result;
        }

        /// <summary>
        /// Confirms this machine is listed in a verified ledger that is not over its seat limit;
        /// the verdict and its reason are cached for 30 seconds.
        /// </summary>
        private (bool Valid, string Reason) VerifyCurrentSeatInLedgerLocked(DecodedLicenseInfo info, string hardwareId, DateTime nowUtc)
        {
            // The cache is off when a state file override is set, so every check reads the file.
            bool useCache = string.IsNullOrWhiteSpace(_stateFilePathOverride)
                && _lastLedgerCheckUtc != default
                && nowUtc - _lastLedgerCheckUtc < CorporateLedgerCacheTtl;
            if (useCache)
            {
                return (_lastLedgerCheckValid, _lastLedgerFailReason);
            }

            string ledgerPath = GetLedgerFilePath(_state.CorporateSeatLedgerFolder, info);
            // A missing file is a failure for an active multi-seat license, unlike
            // GetCorporateSeatUsage, which reports zero used.
            if (!File.Exists(ledgerPath))
            {
                _lastLedgerCheckUtc = nowUtc;
                _lastLedgerCheckValid = false;
                _lastLedgerFailReason = "Arquivo de controle corporativo de assentos não encontrado ou removido.";
                return (false, _lastLedgerFailReason);
            }

            var (valid, seats, error) = ReadAndVerifyLedgerFile(ledgerPath, info);
            if (!valid)
            {
                _lastLedgerCheckUtc = nowUtc;
                _lastLedgerCheckValid = false;
                _lastLedgerFailReason = error;
                return (false, error);
            }

            // Registration ignores case; being over the limit fails even for a registered machine,
            // e.g. 26 entries on a 25-seat certificate.
            bool registered = seats.Any(s => string.Equals(s.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase));
            bool overLimit = seats.Count > info.MaxSeats;
            _lastLedgerCheckUtc = nowUtc;
            _lastLedgerCheckValid = registered && !overLimit;
            _lastLedgerFailReason = !registered
                ? "Esta estação (" + hardwareId + ") foi removida ou não consta no controle corporativo de assentos."
                : overLimit
                    ? $"Excesso de estações no controle corporativo ({seats.Count}/{info.MaxSeats})."
                    : string.Empty;
            return (_lastLedgerCheckValid, _lastLedgerFailReason);
        }

        /// <summary>
        /// Writes a one-page A4 PDF describing the current license, seats and hardware ID; the key
        /// is masked and the parent folder is created if needed.
        /// </summary>
        public void ExportLicenseCertificatePdf(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("O caminho do PDF de saída é obrigatório.", nameof(outputPath));
            }

            // The full path is resolved first so a bare file name writes into the current
            // directory without calling CreateDirectory on an empty name.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // State and seat usage are read under two separate lock acquisitions, so they reflect
            // the state at slightly different moments.
            LicenseState state = CurrentState;
            var (usedSeats, maxSeats) = GetCorporateSeatUsage();
            string maskedKey = MaskLicenseKey(state.LicenseKey);
            string hardwareId = string.IsNullOrWhiteSpace(state.HardwareId) ? GetHardwareFingerprint() : state.HardwareId;
            string tierName = GetTierDisplayName(state.Tier);
            string holder = string.IsNullOrWhiteSpace(state.LicenseeName) ? "Não informado" : state.LicenseeName;
            // Free shows the daily limit, paid shows the UTC expiry date or a lifetime label.
            string validity = state.Tier == LicenseTier.Free
                ? $"Plano Gratuito (até {DailyFreeLimit} operações simples/dia)"
                : state.ExpiresUtc.HasValue
                    ? $"Válida até {state.ExpiresUtc.Value:dd/MM/yyyy} (UTC)"
                    : "Vitalícia (Perpétua)";
            string activatedAt = state.ActivatedAtUtc != default
                ? state.ActivatedAtUtc.ToString("dd/MM/yyyy HH:mm 'UTC'", CultureInfo.InvariantCulture)
                : "Não ativada";

            using var document = new PdfDocument();
            document.Info.Title = "Órbita Docs — Certificado Executivo de Licenciamento";
            document.Info.Author = "Rafael Monteiro";
            document.Info.Subject = "Licença " + tierName + " - " + holder;

            PdfPage page = document.AddPage();
            // A4 is about 595 by 842 points, which the fixed layout below is sized for.
            page.Size = PageSize.A4;
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;

            using XGraphics gfx = XGraphics.FromPdfPage(page);

            var fontOptions = new XPdfFontOptions(PdfFontEncoding.Unicode);
            XColor primary = XColor.FromArgb(2, 132, 199);
            XColor accent = XColor.FromArgb(14, 165, 233);
            XColor dark = XColor.FromArgb(15, 23, 42);
            XColor muted = XColor.FromArgb(71, 85, 105);
            XColor panel = XColor.FromArgb(244, 247, 251);
            XColor border = XColor.FromArgb(203, 213, 225);
            XColor highlight = XColor.FromArgb(239, 246, 255);

            var primaryBrush = new XSolidBrush(primary);
            var accentBrush = new XSolidBrush(accent);
            var darkBrush = new XSolidBrush(dark);
            var mutedBrush = new XSolidBrush(muted);
            var panelBrush = new XSolidBrush(panel);
            var highlightBrush = new XSolidBrush(highlight);
            var whiteBrush = new XSolidBrush(XColors.White);
            var borderPen = new XPen(border, 0.9);
            var footerPen = new XPen(primary, 1.5);

            var titleFont = new XFont("Arial", 17.5, XFontStyleEx.Bold, fontOptions);
            var subtitleFont = new XFont("Arial", 10, XFontStyleEx.Regular, fontOptions);
            var sectionFont = new XFont("Arial", 11.5, XFontStyleEx.Bold, fontOptions);
            var labelFont = new XFont("Arial", 9.5, XFontStyleEx.Bold, fontOptions);
            var valueFont = new XFont("Arial", 9.5, XFontStyleEx.Regular, fontOptions);
            var bodyFont = new XFont("Arial", 9, XFontStyleEx.Regular, fontOptions);
            var smallFont = new XFont("Arial", 8, XFontStyleEx.Regular, fontOptions);

            // White page, a 102-point header band and a 4-point accent strip under it, drawn
            // before any text so the text lands on top.
            gfx.DrawRectangle(whiteBrush, 0, 0, pageWidth, pageHeight);
            gfx.DrawRectangle(primaryBrush, 0, 0, pageWidth, 102);
            gfx.DrawRectangle(accentBrush, 0, 102, pageWidth, 4);

            const double margin = 42;
            // Content width is the page width minus two 42-point margins, about 511 points on A4.
            double contentWidth = pageWidth - margin * 2;

            gfx.DrawString("ÓRBITA DOCS — CERTIFICADO DE LICENCIAMENTO", titleFont, whiteBrush, new XRect(margin, 24, contentWidth, 28), XStringFormats.TopLeft);
            gfx.DrawString("Documento Oficial de Titularidade, Segurança Antifraude e Conformidade LGPD", subtitleFont, whiteBrush, new XRect(margin, 54, contentWidth, 20), XStringFormats.TopLeft);
            gfx.DrawString($"Emitido em: {GetUtcNow():dd/MM/yyyy HH:mm 'UTC'}  |  Direitos Autorais: © 2026 Rafael Monteiro", smallFont, whiteBrush, new XRect(margin, 76, contentWidth, 16), XStringFormats.TopLeft);

            double y = 126;
            gfx.DrawString("1. DADOS DA LICENÇA E ESTAÇÃO CORPORATIVA", sectionFont, primaryBrush, new XRect(margin, y, contentWidth, 18), XStringFormats.TopLeft);
            y += 22;

            // Eight rows spaced 22 points starting 14 points in: the last begins at 14 + 7 × 22 =
            // 168 and ends at 184, inside the 204-point box.
            const double licenseBoxHeight = 204;
            gfx.DrawRectangle(borderPen, panelBrush, margin, y, contentWidth, licenseBoxHeight);
            gfx.DrawRectangle(primaryBrush, margin, y, 4, licenseBoxHeight);

            double rowY = y + 14;
            double labelX = margin + 18;
            double valueX = margin + 175;
            double valueWidth = contentWidth - 190;

            // A used count of -1 from GetCorporateSeatUsage is shown as an integrity error instead
            // of a number.
            string seatsText = usedSeats >= 0
                ? $"{usedSeats} / {maxSeats} estações"
                : $"Erro de integridade / {maxSeats} estações";
            string securityText = !string.IsNullOrWhiteSpace(state.SignedCertificateToken)
                ? "Certificado Assinado ECDSA P-256 + DPAPI Local"
                : "Sem certificado ativo";

            DrawCertificateRow(gfx, "Chave Licenciada:", maskedKey, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Plano / Modalidade:", tierName, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Titular / Razão Social:", holder, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Assentos (Estações):", seatsText, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Lote Corporativo (Batch):", $"#{state.CustomerBatchId}", labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Hardware ID (Estação):", hardwareId, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Ativação / Validade:", activatedAt + "  |  " + validity, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);
            rowY += 22;
            DrawCertificateRow(gfx, "Segurança & Controle:", securityText, labelFont, valueFont, mutedBrush, darkBrush, labelX, valueX, rowY, valueWidth);

            // Vertical flow: section 1 box ends at 352, section 2 box spans 396 to 510, section 3
            // box spans 554 to 702, all above the footer line at 778 on A4.
            y += licenseBoxHeight + 22;
            gfx.DrawString("2. PROCESSAMENTO 100% LOCAL E CONFORMIDADE LGPD", sectionFont, primaryBrush, new XRect(margin, y, contentWidth, 18), XStringFormats.TopLeft);
            y += 22;

            // Five lines spaced 17 points from 14 points in end at 98, inside the 114-point box.
            const double complianceBoxHeight = 114;
            gfx.DrawRectangle(borderPen, highlightBrush, margin, y, contentWidth, complianceBoxHeight);
            gfx.DrawRectangle(accentBrush, margin, y, 4, complianceBoxHeight);

            double complianceY = y + 14;
            string[] complianceLines =
            {
                "• Soberania de Dados: Conversões, edições de PDF, OCR, censura permanente, assinaturas e",
                "  gravações de tela executam 100% localmente, sem envio de documentos para nuvem externa.",
                "• Conformidade LGPD (Lei nº 13.709/2018): Arquitetura Privacy-by-Design segura para empresas.",
                "• Direitos de Criação: Software autoral de Rafael Monteiro protegido pela Lei nº 9.609/98 e",
                "  Lei nº 9.610/98. Proibida reprodução, adulteração de chaves ou engenharia reversa."
            };
            foreach (string line in complianceLines)
            {
                gfx.DrawString(line, bodyFont, darkBrush, new XRect(margin + 16, complianceY, contentWidth - 28, 16), XStringFormats.TopLeft);
                complianceY += 17;
            }

            y += complianceBoxHeight + 22;
            gfx.DrawString("3. COMPONENTES OPEN-SOURCE PERMISSIVOS (MIT / APACHE-2.0)", sectionFont, primaryBrush, new XRect(margin, y, contentWidth, 18), XStringFormats.TopLeft);
            y += 22;

            // Six lines spaced 20 points from 14 points in end at 132, inside the 148-point box.
            const double componentsBoxHeight = 148;
            gfx.DrawRectangle(borderPen, panelBrush, margin, y, contentWidth, componentsBoxHeight);
            gfx.DrawRectangle(primaryBrush, margin, y, 4, componentsBoxHeight);

            double componentsY = y + 14;
            string[] componentLines =
            {
                "• PDFsharp 6.2 (MIT License) — Geração, proteção AES-256 e manipulação vetorial de documentos PDF.",
                "• UglyToad.PdfPig (Apache-2.0 License) — Análise estrutural, extração de texto e inspeção PDF.",
                "• SkiaSharp & Svg.Skia (MIT License) — Renderização gráfica de alta precisão e conversão de imagens.",
                "• ClosedXML & DocumentFormat.OpenXml (MIT License) — Motor nativo para planilhas XLSX e textos DOCX.",
                "• ZXing.Net (Apache-2.0 License) — Geração e leitura offline de códigos QR e códigos de barras.",
                "• Fontes do Windows indexadas localmente (sem bibliotecas adicionais)."
            };
            foreach (string line in componentLines)
            {
                gfx.DrawString(line, bodyFont, mutedBrush, new XRect(margin + 16, componentsY, contentWidth - 28, 18), XStringFormats.TopLeft);
                componentsY += 20;
            }

            // The footer digest covers the masked key, tier, holder, hardware ID, seat counts,
            // batch and a fixed trailing literal; only the first 24 hex characters (12 bytes) are
            // printed.
            string fingerprintSource = $"{maskedKey}|{tierName}|{holder}|{hardwareId}|{usedSeats}/{maxSeats}|{state.CustomerBatchId}|RafaelMonteiro";
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintSource))).Substring(0, 24);

            // The footer sits 64 points above the bottom edge with two text lines beneath the
            // rule.
            double footerY = pageHeight - 64;
            gfx.DrawLine(footerPen, margin, footerY, pageWidth - margin, footerY);
            gfx.DrawString("Órbita Docs  •  Copyright © 2026 Rafael Monteiro  •  SHA256:" + fingerprint, smallFont, mutedBrush, new XRect(margin, footerY + 10, contentWidth, 16), XStringFormats.TopLeft);
            gfx.DrawString("Uso autorizado conforme termos comerciais B2C/B2B do titular acima identificado.", smallFont, mutedBrush, new XRect(margin, footerY + 24, contentWidth, 16), XStringFormats.TopLeft);

            document.Save(outputPath);
        }

        /// <summary>
        /// Labels get a fixed 152-point box at labelX; values start at valueX and may use
        /// valueWidth.
        /// </summary>
        private static void DrawCertificateRow(XGraphics gfx, string label, string value, XFont labelFont, XFont valueFont, XBrush labelBrush, XBrush valueBrush, double labelX, double valueX, double y, double valueWidth)
        {
            gfx.DrawString(label, labelFont, labelBrush, new XRect(labelX, y, 152, 16), XStringFormats.TopLeft);
            gfx.DrawString(value, valueFont, valueBrush, new XRect(valueX, y, valueWidth, 16), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Masks a key for display: 12-character codes keep the first two groups, e.g.
        /// "ABCD-EFGH-JK23" gives "ABCD-EFGH-****".
        /// </summary>
        private static string MaskLicenseKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "Não ativada (Plano Gratuito)";
            }

            // Other keys lose their last four characters, e.g. "CERT-0007" (8 alphanumerics, not
            // 12) gives "CERT-****"; keys of four characters or fewer become "****".
            string compact = new string(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            if (compact.Length == 12)
            {
                return compact.Substring(0, 4) + "-" + compact.Substring(4, 4) + "-****";
            }
            if (key.Length <= 4)
            {
                return "****";
            }
            return key.Substring(0, key.Length - 4) + "****";
        }

        /// <summary>
        /// Builds the copy handed out by CurrentState and GetCorporateSeatUsage; must be called
        /// with _sync held.
        /// </summary>
        private LicenseState GetEffectiveSnapshotLocked()
        {
            LicenseState snapshot = _state.Clone();
            if (string.IsNullOrWhiteSpace(snapshot.HardwareId))
            {
                // An empty stored ID is filled in the copy only; _state is not changed.
                snapshot.HardwareId = GetHardwareFingerprint();
            }

            string token = snapshot.SignedCertificateToken ?? string.Empty;
            if (snapshot.Tier != LicenseTier.Free)
            {
                // Same hardware rule as CheckOperationAllowed: fresh fingerprint normally, stored
                // ID under a state file override.
                string hwId = string.IsNullOrWhiteSpace(_stateFilePathOverride) ? GetHardwareFingerprint() : snapshot.HardwareId;
                if (string.IsNullOrWhiteSpace(token) || !TryValidateInputOfflineCore(token, hwId, out DecodedLicenseInfo info))
                {
                    // A paid tier without a currently valid certificate is reported as Free with
                    // one seat.
                    snapshot.Tier = LicenseTier.Free;
                    snapshot.MaxSeats = 1;
                }
                else
                {
                    // Tier, seats, expiry and batch come from the certificate, not from the stored
                    // fields, so edits to those fields have no effect here.
                    snapshot.Tier = info.Tier;
                    snapshot.MaxSeats = info.MaxSeats;
                    snapshot.ExpiresUtc = info.ExpiresUtc;
                    snapshot.CustomerBatchId = info.CustomerBatchId;
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Raises the stored high mark only when time moves forward and reports whether it changed,
        /// so callers know to save.
        /// </summary>
        private bool UpdateMaxObservedClockLocked(DateTime nowUtc)
        {
            if (nowUtc.Ticks > _state.MaxObservedUtcTicks)
            {
                _state.MaxObservedUtcTicks = nowUtc.Ticks;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Default location is a fixed subfolder of the roaming ApplicationData folder.
        /// </summary>
        private string GetStateFilePathLocked()
        {
            if (!string.IsNullOrWhiteSpace(_stateFilePathOverride))
            {
                return _stateFilePathOverride;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuraDrop", "license_state.dat");
        }

        /// <summary>
        /// Reads the protected state file, falls back to a Free state on any failure, then merges
        /// the anchor so counters and lockout can only go up.
        /// </summary>
        private LicenseState LoadStateLocked()
        {
            string statePath = GetStateFilePathLocked();
            var state = new LicenseState
            {
                Tier = LicenseTier.Free,
                MaxSeats = 1,
                HardwareId = GetHardwareFingerprint()
            };

            // Without an override, an older plain JSON state file in the same folder is deleted;
            // its content is not imported.
            if (string.IsNullOrWhiteSpace(_stateFilePathOverride))
            {
                try
                {
                    string legacyPath = Path.Combine(Path.GetDirectoryName(statePath)!, "license_state.json");
                    if (File.Exists(legacyPath))
                    {
                        File.Delete(legacyPath);
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (File.Exists(statePath))
                {
                    ProtectedStateEnvelope? envelope = JsonSerializer.Deserialize<ProtectedStateEnvelope>(File.ReadAllText(statePath, Encoding.UTF8), JsonOptions);
                    // Only envelope version 2 with a payload is read; other versions are ignored
                    // and the Free defaults stay.
                    if (envelope != null && envelope.Version == 2 && !string.IsNullOrWhiteSpace(envelope.PayloadB64))
                    {
                        byte[] payload = Convert.FromBase64String(envelope.PayloadB64);
                        // The tag covers the encrypted bytes and is keyed from the current
                        // fingerprint, so a file copied from another machine or edited on disk
                        // fails here and the defaults are used.
                        byte[] expectedHmac = ComputeStateHmac(payload, GetHardwareFingerprint());
                        byte[] storedHmac = Convert.FromHexString(envelope.HmacHex);
                        if (expectedHmac.Length == storedHmac.Length && CryptographicOperations.FixedTimeEquals(expectedHmac, storedHmac))
                        {
                            // DPAPI entropy is also derived from the fingerprint; a mismatch
                            // throws and the catch below keeps the defaults.
                            byte[] plain = DpapiUnprotect(payload, BuildMachineEntropy());
                            LicenseState? loaded = JsonSerializer.Deserialize<LicenseState>(Encoding.UTF8.GetString(plain), JsonOptions);
                            if (loaded != null)
                            {
                                state = loaded;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // States saved without a hardware ID get the current fingerprint.
            if (string.IsNullOrWhiteSpace(state.HardwareId))
            {
                state.HardwareId = GetHardwareFingerprint();
            }

            // The anchor merge runs even when the state file was missing or rejected, so deleting
            // the state file does not reset counters, lockout or the clock high mark while the
            // anchor survives.
            SecurityAnchorPayload? anchor = LoadSecurityAnchorLocked();
            if (anchor != null)
            {
                state.MaxObservedUtcTicks = Math.Max(state.MaxObservedUtcTicks, anchor.MaxObservedUtcTicks);
                state.FailedActivationAttempts = Math.Max(state.FailedActivationAttempts, anchor.FailedActivationAttempts);
                state.LockoutUntilUtcTicks = Math.Max(state.LockoutUntilUtcTicks, anchor.LockoutUntilUtcTicks);

                // The later day wins; on the same day the larger count wins, e.g. file says 3 and
                // anchor says 6 for today, giving 6.
                if (anchor.DailyOperationsDateYmd > state.DailyOperationsDateYmd)
                {
                    state.DailyOperationsDateYmd = anchor.DailyOperationsDateYmd;
                    state.DailyOperationsUsed = anchor.DailyOperationsUsed;
                }
                else if (anchor.DailyOperationsDateYmd == state.DailyOperationsDateYmd)
                {
                    state.DailyOperationsUsed = Math.Max(state.DailyOperationsUsed, anchor.DailyOperationsUsed);
                }

                state.ProTrialUses ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Trial uses follow the same rule, merged per tool with the larger count kept.
                if (anchor.ProTrialDateYmd > state.ProTrialDateYmd)
                {
                    state.ProTrialDateYmd = anchor.ProTrialDateYmd;
                    state.ProTrialUses = new Dictionary<string, int>(anchor.ProTrialUses ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
                }
                else if (anchor.ProTrialDateYmd == state.ProTrialDateYmd && anchor.ProTrialUses != null)
                {
                    // Tools present only in the anchor are added; tools present only in the file
                    // are kept.
                    foreach (KeyValuePair<string, int> entry in anchor.ProTrialUses)
                    {
                        state.ProTrialUses.TryGetValue(entry.Key, out int current);
                        state.ProTrialUses[entry.Key] = Math.Max(current, entry.Value);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Writes the whole _state and then the anchor; must be called with _sync held, and
        /// exceptions from writing the state file propagate to the caller.
        /// </summary>
        private void SaveStateAndAnchorLocked()
        {
            string statePath = GetStateFilePathLocked();
            string? directory = Path.GetDirectoryName(Path.GetFullPath(statePath));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The state JSON is encrypted with DPAPI for the current user, using
            // fingerprint-derived entropy.
            byte[] protectedPayload = DpapiProtect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_state, JsonOptions)), BuildMachineEntropy());
            // The tag is computed over the encrypted bytes, matching the check in LoadStateLocked.
            byte[] hmac = ComputeStateHmac(protectedPayload, GetHardwareFingerprint());
            var envelope = new ProtectedStateEnvelope
            {
                Version = 2,
                PayloadB64 = Convert.ToBase64String(protectedPayload),
                HmacHex = Convert.ToHexString(hmac)
            };
            // The file is fully rewritten each time; the anchor is written only after it.
            File.WriteAllText(statePath, JsonSerializer.Serialize(envelope, JsonOptions), Encoding.UTF8);
            SaveSecurityAnchorLocked();
        }

        /// <summary>
        /// Reads the anchor from the override file, or from the current user's registry when no
        /// overrides are set; returns null on any read, decrypt or parse failure.
        /// </summary>
        private SecurityAnchorPayload? LoadSecurityAnchorLocked()
        {
            try
            {
                byte[]? data = null;
                // An anchor file override takes priority; with only a state file override set, no
                // anchor is read at all.
                if (!string.IsNullOrWhiteSpace(_anchorFilePathOverride))
                {
                    if (File.Exists(_anchorFilePathOverride))
                    {
                        data = File.ReadAllBytes(_anchorFilePathOverride);
                    }
                }
                else if (string.IsNullOrWhiteSpace(_stateFilePathOverride))
                {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\AuraDrop\SecurityAnchor", false);
                    // A registry value of any type other than binary reads as null.
                    data = key?.GetValue("Anchor") as byte[];
                }

                // An empty value is treated as absent instead of attempting decryption.
                if (data == null || data.Length == 0)
                {
                    return null;
                }

                // Uses the same entropy as the state file, so an anchor from another fingerprint
                // fails decryption and yields null.
                byte[] plain = DpapiUnprotect(data, BuildMachineEntropy());
                return JsonSerializer.Deserialize<SecurityAnchorPayload>(Encoding.UTF8.GetString(plain), JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the counters, lockout and clock high mark into an encrypted anchor; failures are
        /// swallowed so the state file save still counts as done.
        /// </summary>
        private void SaveSecurityAnchorLocked()
        {
            try
            {
                var anchor = new SecurityAnchorPayload
                {
                    DailyOperationsDateYmd = _state.DailyOperationsDateYmd,
                    DailyOperationsUsed = _state.DailyOperationsUsed,
                    MaxObservedUtcTicks = _state.MaxObservedUtcTicks,
                    FailedActivationAttempts = _state.FailedActivationAttempts,
                    LockoutUntilUtcTicks = _state.LockoutUntilUtcTicks,
                    ProTrialDateYmd = _state.ProTrialDateYmd,
                    ProTrialUses = _state.ProTrialUses
                };
                byte[] data = DpapiProtect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(anchor, JsonOptions)), BuildMachineEntropy());

                // Destination mirrors LoadSecurityAnchorLocked: override file, else registry only
                // when no state file override is set.
                if (!string.IsNullOrWhiteSpace(_anchorFilePathOverride))
                {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(_anchorFilePathOverride));
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    File.WriteAllBytes(_anchorFilePathOverride, data);
                }
                else if (string.IsNullOrWhiteSpace(_stateFilePathOverride))
                {
                    using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\AuraDrop\SecurityAnchor", true);
                    // Stored as a binary value so LoadSecurityAnchorLocked can read it back as
                    // byte[].
                    key.SetValue("Anchor", data, RegistryValueKind.Binary);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 32-byte SHA-256 digest of fixed text around the fingerprint, used as DPAPI optional
        /// entropy for both state and anchor.
        /// </summary>
        private static byte[] BuildMachineEntropy()
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes("AURADROP-DPAPI-V46|" + GetHardwareFingerprint() + "|RAFAEL-MONTEIRO"));
        }

        /// <summary>
        /// HMAC-SHA256 whose key is a SHA-256 digest of fixed text around the fingerprint.
        /// </summary>
        private static byte[] ComputeStateHmac(byte[] encryptedPayload, string fingerprint)
        {
            using var hmac = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes("AD-STATE-HMAC-46|" + fingerprint + "|AURADROP-ENT")));
            return hmac.ComputeHash(encryptedPayload);
        }

        /// <summary>
        /// Encrypts with CryptProtectData for the current user; the same entropy must be passed to
        /// DpapiUnprotect.
        /// </summary>
        private static byte[] DpapiProtect(byte[] plain, byte[] entropy)
        {
            DataBlob input = default;
            DataBlob entropyBlob = default;
            DataBlob output = default;
            try
            {
                // The byte arrays are copied into unmanaged memory because DATA_BLOB points at
                // native buffers.
                input.cbData = plain.Length;
                input.pbData = Marshal.AllocHGlobal(plain.Length);
                Marshal.Copy(plain, 0, input.pbData, plain.Length);

                entropyBlob.cbData = entropy.Length;
                entropyBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entropyBlob.pbData, entropy.Length);

                // 1 = CRYPTPROTECT_UI_FORBIDDEN
                if (!CryptProtectData(ref input, "AuraDropLicenseState", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, 1, out output))
                {
                    // The Win32 error code is thrown as a CryptographicException; callers here
                    // either catch it or let it propagate.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(input.pbData);
                }
                if (entropyBlob.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyBlob.pbData);
                }
                // Each buffer is freed only if it was allocated, so an early failure frees just
                // what exists.
                if (output.pbData != IntPtr.Zero)
                {
                    LocalFree(output.pbData);
                }
            }
        }

        /// <summary>
        /// Reverse of DpapiProtect; fails when the data was protected by another user or with
        /// different entropy.
        /// </summary>
        private static byte[] DpapiUnprotect(byte[] cipher, byte[] entropy)
        {
            DataBlob input = default;
            DataBlob entropyBlob = default;
            DataBlob output = default;
            try
            {
                input.cbData = cipher.Length;
                input.pbData = Marshal.AllocHGlobal(cipher.Length);
                Marshal.Copy(cipher, 0, input.pbData, cipher.Length);

                entropyBlob.cbData = entropy.Length;
                entropyBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entropyBlob.pbData, entropy.Length);

                // 1 = CRYPTPROTECT_UI_FORBIDDEN
                if (!CryptUnprotectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, 1, out output))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(input.pbData);
                }
                if (entropyBlob.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyBlob.pbData);
                }
                if (output.pbData != IntPtr.Zero)
                {
                    LocalFree(output.pbData);
                }
            }
        }

        /// <summary>
        /// Adds this machine to the shared seat ledger or refreshes its existing entry, holding the
        /// file exclusively so two machines cannot both take the last seat.
        /// </summary>
        private static (bool Success, bool SeatAdded, string Message) TryReserveCorporateLedgerSeat(string ledgerFolder, DecodedLicenseInfo info, string hardwareId)
        {
            try
            {
                Directory.CreateDirectory(ledgerFolder);
                string ledgerPath = GetLedgerFilePath(ledgerFolder, info);
                string keyHash = ComputeKeyHash16(info.NormalizedKey);

                // Up to ten tries: an IOException on tries 0 to 8 (e.g. another station holds the
                // file) waits 80 ms and retries, while one on the tenth try reaches the outer
                // catch.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        // FileShare.None makes the open itself the lock; OpenOrCreate creates an
                        // empty file for the first station.
                        using var stream = new FileStream(ledgerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                        List<CorporateSeatEntry> seats;
                        // An empty file starts an empty ledger; a non-empty file must pass the
                        // HMAC check or the reservation is refused.
                        if (stream.Length == 0L)
                        {
                            seats = new List<CorporateSeatEntry>();
                        }
                        else
                        {
                            var (valid, existingSeats, error) = ReadAndVerifyLedgerStream(stream, info);
                            if (!valid)
                            {
                                return (false, false, error);
                            }
                            seats = existingSeats;
                        }

                        // A machine already listed keeps its seat and only refreshes name and
                        // time, so re-activation never consumes a second seat.
                        CorporateSeatEntry? existing = seats.FirstOrDefault(s => string.Equals(s.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            existing.MachineName = Environment.MachineName;
                            existing.ActivatedAtUtc = DateTime.UtcNow;
                            WriteSignedLedgerStream(stream, info, keyHash, seats);
                            return (true, false, string.Empty);
                        }

                        // New machines are refused once the count reaches MaxSeats, e.g. the 26th
                        // machine on a 25-seat license.
                        if (seats.Count >= info.MaxSeats)
                        {
                            return (false, false, $"Limite de {seats.Count}/{info.MaxSeats} estações atingido para esta licença corporativa.");
                        }

                        seats.Add(new CorporateSeatEntry
                        {
                            HardwareId = hardwareId,
                            MachineName = Environment.MachineName,
                            ActivatedAtUtc = DateTime.UtcNow
                        });
                        WriteSignedLedgerStream(stream, info, keyHash, seats);
                        return (true, true, string.Empty);
                    }
                    catch (IOException) when (attempt < 9)
                    {
                        // Short pause before reopening while the other holder finishes its write.
                        Thread.Sleep(80);
                    }
                }

                return (false, false, "A pasta de controle corporativo está ocupada por outra estação. Tente novamente.");
            }
            catch (Exception ex)
            {
                return (false, false, "Não foi possível acessar a pasta de controle corporativo (" + ledgerFolder + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Removes this machine's entry from the ledger; a missing, tampered or locked ledger is
        /// left untouched and no error is reported.
        /// </summary>
        private static void TryRemoveCorporateLedgerSeat(string ledgerFolder, DecodedLicenseInfo info, string hardwareId)
        {
            try
            {
                string ledgerPath = GetLedgerFilePath(ledgerFolder, info);
                if (!File.Exists(ledgerPath))
                {
                    return;
                }

                string keyHash = ComputeKeyHash16(info.NormalizedKey);
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    try
                    {
                        using var stream = new FileStream(ledgerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                        var (valid, seats, _) = ReadAndVerifyLedgerStream(stream, info);
                        // A ledger that fails verification is not rewritten, so an invalid file is
                        // not re-signed.
                        if (!valid)
                        {
                            return;
                        }
                        // The file is rewritten only when at least one entry was removed.
                        if (seats.RemoveAll(s => string.Equals(s.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase)) > 0)
                        {
                            WriteSignedLedgerStream(stream, info, keyHash, seats);
                        }
                        return;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(60);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One ledger file per license in the folder: e.g. batch 7 and key hash 0123456789ABCDEF
        /// give "ledger_v2_7_0123456789ABCDEF.json".
        /// </summary>
        private static string GetLedgerFilePath(string ledgerFolder, DecodedLicenseInfo info)
        {
            string keyHash = ComputeKeyHash16(info.NormalizedKey);
            return Path.Combine(ledgerFolder, $"ledger_v2_{info.CustomerBatchId}_{keyHash}.json");
        }

        /// <summary>
        /// Opens read-only while allowing others to read and write; an exclusive holder still makes
        /// this open throw IOException.
        /// </summary>
        private static (bool Valid, List<CorporateSeatEntry> Seats, string Error) ReadAndVerifyLedgerFile(string ledgerPath, DecodedLicenseInfo info)
        {
            using var stream = new FileStream(ledgerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return ReadAndVerifyLedgerStream(stream, info);
        }

        /// <summary>
        /// Parses and verifies a ledger from the start of the stream and returns its seats, or an
        /// empty list and a reason when anything does not match.
        /// </summary>
        private static (bool Valid, List<CorporateSeatEntry> Seats, string Error) ReadAndVerifyLedgerStream(Stream stream, DecodedLicenseInfo info)
        {
            stream.Position = 0L;
            if (stream.Length == 0L)
            {
                return (false, new List<CorporateSeatEntry>(), "Registro corporativo de assentos vazio ou inválido.");
            }

            try
            {
                // leaveOpen is true so disposing the reader does not close a stream the caller
                // will still write to.
                using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, true);
                CorporateLedgerEnvelope? envelope = JsonSerializer.Deserialize<CorporateLedgerEnvelope>(reader.ReadToEnd(), JsonOptions);
                string keyHash = ComputeKeyHash16(info.NormalizedKey);
                // Version, key hash, batch and seat limit must all match the certificate before
                // the signature is checked, so a ledger of another license is rejected even with a
                // valid tag.
                if (envelope == null
                    || envelope.Version != 2
                    || !string.Equals(envelope.KeyHash, keyHash, StringComparison.OrdinalIgnoreCase)
                    || envelope.BatchId != info.CustomerBatchId
                    || envelope.MaxSeats != info.MaxSeats
                    || string.IsNullOrWhiteSpace(envelope.SignatureHex))
                {
                    return (false, new List<CorporateSeatEntry>(), "Registro corporativo de assentos adulterado ou incompatível.");
                }

                // The HMAC is recomputed from the stored fields, including UpdatedAtUtc and all
                // seats, so any edit to them changes the expected value.
                byte[] expected = Convert.FromHexString(ComputeLedgerHmacHex(info, envelope.Version, envelope.KeyHash, envelope.BatchId, envelope.MaxSeats, envelope.UpdatedAtUtc, envelope.Seats));
                byte[] stored = Convert.FromHexString(envelope.SignatureHex);
                if (expected.Length != stored.Length || !CryptographicOperations.FixedTimeEquals(expected, stored))
                {
                    return (false, new List<CorporateSeatEntry>(), "Assinatura criptográfica do arquivo de assentos corporativos adulterada.");
                }

                return (true, envelope.Seats, string.Empty);
            }
            catch
            {
                return (false, new List<CorporateSeatEntry>(), "Registro corporativo de assentos adulterado ou corrompido.");
            }
        }

        /// <summary>
        /// Rewrites the whole ledger with a fresh time and HMAC; the caller must hold the stream
        /// exclusively.
        /// </summary>
        private static void WriteSignedLedgerStream(Stream stream, DecodedLicenseInfo info, string keyHash, List<CorporateSeatEntry> seats)
        {
            DateTime updatedAtUtc = DateTime.UtcNow;
            var envelope = new CorporateLedgerEnvelope
            {
                Version = 2,
                KeyHash = keyHash,
                BatchId = info.CustomerBatchId,
                MaxSeats = info.MaxSeats,
                UpdatedAtUtc = updatedAtUtc,
                Seats = seats,
                SignatureHex = ComputeLedgerHmacHex(info, 2, keyHash, info.CustomerBatchId, info.MaxSeats, updatedAtUtc, seats)
            };

            // Truncating first keeps no trailing bytes from a longer earlier version.
            stream.SetLength(0L);
            stream.Position = 0L;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope, JsonOptions));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// HMAC-SHA256 over the ledger fields, keyed by a digest of the normalized key and batch,
        /// so the tag is tied to that license.
        /// </summary>
        private static string ComputeLedgerHmacHex(DecodedLicenseInfo info, int version, string keyHash, int batchId, int maxSeats, DateTime updatedAtUtc, List<CorporateSeatEntry> seats)
        {
            byte[] hmacKey = SHA256.HashData(Encoding.UTF8.GetBytes($"AURADROP-LEDGER-HMAC-V2|{info.NormalizedKey}|{info.CustomerBatchId}"));
            // Seats are sorted by hardware ID ignoring case, so the tag does not depend on entry
            // order in the file.
            string seatLines = string.Join(";", seats
                .OrderBy(s => s.HardwareId, StringComparer.OrdinalIgnoreCase)
                .Select(s => $"{s.HardwareId.Trim().ToUpperInvariant()}|{s.MachineName.Trim()}|{s.ActivatedAtUtc.ToUniversalTime():O}"));
            // Message shape: version|keyHash|batch|maxSeats|updatedAt|seats, with seats as
            // HWID|name|time joined by ";" and times in round-trip "O" form.
            string message = $"{version}|{keyHash}|{batchId}|{maxSeats}|{updatedAtUtc.ToUniversalTime():O}|{seatLines}";

            using var hmac = new HMACSHA256(hmacKey);
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
        }

        /// <summary>
        /// First 8 bytes of SHA-256 of the normalized key as 16 uppercase hex characters.
        /// </summary>
        private static string ComputeKeyHash16(string normalizedKey)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey)).AsSpan(0, 8));
        }

        /// <summary>
        /// Codes that make a failed renewal clear the local license; any other failure keeps it.
        /// </summary>
        private static bool IsDefinitiveLicenseRefusal(string code)
        {
            return code == "KEY_REVOKED" || code == "KEY_EXPIRED" || code == "KEY_NOT_ISSUED";
        }

        /// <summary>
        /// Posts the code, hardware ID, machine name, holder and seat token to /activate and
        /// returns the certificate, seat token and any refusal code; no exception escapes.
        /// </summary>
        private async Task<(bool Success, bool CountsAsFailedAttempt, string Message, string Certificate, string SeatToken, string ErrorCode)> TryRedeemWithServerAsync(string normalizedCode, string hardwareId, string licenseeName, string seatToken)
        {
            string serverUrl = GetActivationServerUrl();
            if (!IsAcceptableActivationServer(serverUrl))
            {
                return (false, false, "Servidor oficial de ativação não configurado nesta versão do Órbita Docs. Contate o suporte ou use um arquivo .aurakey.", string.Empty, string.Empty, string.Empty);
            }

            try
            {
                // The base is trimmed of trailing slashes before the path is appended.
                string url = BuildEndpointUrl(serverUrl, "/activate");
                var request = new
                {
                    code = normalizedCode,
                    hardwareId,
                    machineName = Environment.MachineName,
                    licenseeName,
                    seatToken
                };

                using HttpResponseMessage response = await SharedHttpClient.PostAsJsonAsync(url, request).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                ApiActivationResponse? apiResponse = null;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        apiResponse = JsonSerializer.Deserialize<ApiActivationResponse>(body, JsonOptions);
                    }
                    catch
                    {
                        apiResponse = null;
                    }
                }

                // Any non-success status, unreadable body or Success false is a refusal.
                if (!response.IsSuccessStatusCode || apiResponse == null || !apiResponse.Success)
                {
                    // Reason priority: server message, then error field, then HTTP status and
                    // reason phrase.
                    string reason = apiResponse?.Message ?? apiResponse?.Error ?? $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})";
                    int status = (int)response.StatusCode;
                    // Only 400 and 403 count as a real refusal: they feed the lockout and carry
                    // the error code that TryRenewLeaseAsync checks; other statuses return an
                    // empty code.
                    bool refused = status == 400 || status == 403;
                    string errorCode = refused ? apiResponse?.Code ?? string.Empty : string.Empty;
                    return (false, refused, "Servidor de ativação recusou o registro: " + reason, string.Empty, string.Empty, errorCode);
                }

                // A success reply without a certificate is treated as a failure that does not
                // count toward the lockout.
                if (string.IsNullOrWhiteSpace(apiResponse.SignedCertificate))
                {
                    return (false, false, "O servidor de ativação não devolveu o certificado da licença. Tente novamente mais tarde.", string.Empty, string.Empty, string.Empty);
                }

                return (true, false, apiResponse.Message ?? string.Empty, apiResponse.SignedCertificate.Trim(), apiResponse.SeatToken?.Trim() ?? string.Empty, string.Empty);
            }
            catch (TaskCanceledException)
            {
                // With no cancellation token here, this comes from the client's 10-second Timeout.
                return (false, false, "Tempo esgotado ao contatar o servidor de ativação online (HTTP timeout).", string.Empty, string.Empty, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                return (false, false, "Erro HTTP ao contatar o servidor de ativação online (" + ex.Message + ").", string.Empty, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, false, "Falha na comunicação com o servidor de ativação: " + ex.Message, string.Empty, string.Empty, string.Empty);
            }
        }

        private static string BuildEndpointUrl(string baseUrl, string suffix)
        {
            return baseUrl.Trim().TrimEnd('/') + suffix;
        }

        /// <summary>
        /// Hashes the trimmed, upper-cased key, so "abcd-efgh-jk23" and "ABCD-EFGH-JK23" match the
        /// same entry.
        /// </summary>
        private static bool IsKeyRevoked(string normalizedKey)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey.Trim().ToUpperInvariant())));
            return RevokedKeySha256Hashes.Contains(hash);
        }

        /// <summary>
        /// Builds "XXXX-XXXX-XXXX" (14 characters) from 12; the span is copied to an array because
        /// a span cannot be passed as the string.Create state.
        /// </summary>
        private static string FormatNormalizedChars(ReadOnlySpan<char> chars12)
        {
            return string.Create(14, chars12.ToArray(), (dest, src) =>
            {
                src.AsSpan(0, 4).CopyTo(dest);
                dest[4] = '-';
                src.AsSpan(4, 4).CopyTo(dest.Slice(5));
                dest[9] = '-';
                src.AsSpan(8, 4).CopyTo(dest.Slice(10));
            });
        }

        /// <summary>
        /// Unlike TryNormalizeRedemptionCode, this does not check the alphabet: any 12 letters or
        /// digits are grouped, e.g. "abcd efgh jk23" gives "ABCD-EFGH-JK23", and other lengths are
        /// only trimmed and upper-cased.
        /// </summary>
        private static string NormalizeKeyStringOrKeep(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string compact = new string(raw.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            if (compact.Length != 12)
            {
                return raw.Trim().ToUpperInvariant();
            }
            return $"{compact.Substring(0, 4)}-{compact.Substring(4, 4)}-{compact.Substring(8)}";
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores padding: length 22 gets 2 "=" (22 % 4
        /// = 2), length 43 gets 1, length 44 none.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string base64 = input.Replace('-', '+').Replace('_', '/');
            int padding = (4 - base64.Length % 4) % 4;
            if (padding > 0)
            {
                base64 = base64.PadRight(base64.Length + padding, '=');
            }
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// All status flags are false, so BuildActivationFailureMessage falls through to its
        /// generic message.
        /// </summary>
        private static DecodedLicenseInfo CreateInvalidInfo(string normalizedKey)
        {
            return new DecodedLicenseInfo
            {
                NormalizedKey = normalizedKey,
                Tier = LicenseTier.Free,
                MaxSeats = 1,
                CustomerBatchId = 0,
                ExpiresUtc = null,
                IsLifetime = false,
                IsValidSignature = false,
                IsExpired = false,
                TierDisplayName = GetTierDisplayName(LicenseTier.Free)
            };
        }

        /// <summary>
        /// Field order and types match the Win32 DATA_BLOB structure: a 32-bit byte count followed
        /// by a pointer to the data.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}
