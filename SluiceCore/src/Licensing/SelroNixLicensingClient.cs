/*
 * Runs a licence check, activation, release and usage reporting for this PC against an HTTP
 * licensing server. Every server call goes through PostAsync, which turns a 400 or 404 into
 * LicenseRejectedException and any other non-success status into InvalidOperationException, and
 * each public method maps the server's answer into a LicenseDecision through Allow or Deny. Server
 * answers are passed to SaveCache, which writes a per-user encrypted JSON file and keeps the
 * earlier shared secret and pinned machine hash when a new answer lacks them. CheckAsync reads
 * that file before going online and again when the server can't be reached. The report methods
 * sign with the secret from that file, so an online activation or validation must succeed before
 * any report.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Sluice.Core.Licensing
{
    /// <summary>
    /// One instance is bound to one app code, licence key and cache file, all fixed in the
    /// constructor, and owns the HttpClient that Dispose releases.
    /// </summary>
    public sealed class SelroNixLicensingClient : IDisposable
    {
        /// <summary>
        /// Used when the constructor gets no offlineGrace, and exposed so callers can compare a
        /// cached ValidatedUtc against it.
        /// </summary>
        public static readonly TimeSpan DefaultOfflineGrace = TimeSpan.FromDays(30);
        /// <summary>
        /// Shared by request bodies, response parsing and the cache file. With no naming policy,
        /// the lower-case property names of the request classes are sent exactly as written, and
        /// case-insensitive matching lets a response field such as "Valid" still land on allowed.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        /// <summary>
        /// Created in the constructor with a 10 second timeout, and disposed by Dispose.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Kept without a trailing slash, so PostAsync can append a path that starts with "/"
        /// without doubling it.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Upper-cased, and also used as the prefix of the cache file name.
        /// </summary>
        private readonly string _appCode;
        /// <summary>
        /// Upper-cased, so a key entered as " abc-1 " and one entered as "ABC-1" compare equal with
        /// the key stored in the cache.
        /// </summary>
        private readonly string _licenseKey;
        /// <summary>
        /// Full path of the encrypted cache file inside the caller's cache directory.
        /// </summary>
        private readonly string _cachePath;
        /// <summary>
        /// Upper bound on the age of a cached allowed answer that CheckCoreAsync may use when the
        /// server call fails.
        /// </summary>
        private readonly TimeSpan _offlineGrace;
        /// <summary>
        /// Upper bound on the age of a cached allowed answer that CheckAsync returns without any
        /// network call. It defaults to 24 hours, against a 30-day default grace.
        /// </summary>
        private readonly TimeSpan _revalidateInterval;


        /// <summary>
        /// Normalises the inputs, rejects missing ones with ArgumentException, creates the cache
        /// directory and builds the HttpClient. An optional handler is passed to the HttpClient
        /// constructor; otherwise a default client is made.
        /// </summary>
        public SelroNixLicensingClient(
           string baseUrl,
           string appCode,
           string licenseKey,
           string cacheDirectory,
           TimeSpan? offlineGrace = null,
           TimeSpan? revalidateInterval = null,
           HttpMessageHandler handler = null)
        {
            // Trim and normalize url
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');


            // A null app code or key becomes an empty string here, which the checks below then
            // reject.
            _appCode = (appCode ?? "").Trim().ToUpperInvariant();
            _licenseKey = (licenseKey ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(_baseUrl))
                throw new ArgumentException("Server URL is required.");
            // Runs after the empty check, so an empty URL throws instead of becoming a bare
            // scheme. A value that already starts with either scheme, in any letter case, is kept
            // as it is.
            if (!_baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
        !_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // A bare host name gets this scheme prefixed, so the URLs PostAsync builds are
                // absolute.
                _baseUrl = "http://" + _baseUrl;
            }
            // None of these exceptions name the parameter; the message text is the only hint.
            if (string.IsNullOrWhiteSpace(_appCode))
                throw new ArgumentException("App code is required.");
            if (string.IsNullOrWhiteSpace(_licenseKey))
                throw new ArgumentException("License key is required.");
            if (string.IsNullOrWhiteSpace(cacheDirectory))
                throw new ArgumentException("Cache directory is required.");


            // A null argument picks the default; any supplied value, zero included, is used as
            // given.
            _offlineGrace = offlineGrace ?? DefaultOfflineGrace;
            _revalidateInterval = revalidateInterval ?? TimeSpan.FromHours(24);
            // CreateDirectory does nothing when the directory already exists, and throws for a
            // path it cannot create, so a bad path fails here rather than on the first save.
            Directory.CreateDirectory(cacheDirectory);
            // For example, app code " ab " becomes "AB" and the file is "AB_license_cache.json",
            // so different apps sharing a directory keep separate caches.
            _cachePath = Path.Combine(cacheDirectory, $"{_appCode}_license_cache.json");

            // An HttpClient built on a handler disposes that handler with itself by default.
            _http = handler is null
                ? new HttpClient()
                : new HttpClient(handler);

            // DescribeFailure quotes this same value when a request times out.
            _http.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Only the HttpClient is released; the cache file is left in place.
        /// </summary>
        public void Dispose() => _http.Dispose();

        /// <summary>
        /// Allows the fresh-cache shortcut, so a recent allowed answer is returned with no network
        /// call.
        /// </summary>
        public async Task<LicenseDecision> CheckAsync(CancellationToken ct = default)
        => await CheckCoreAsync(allowFreshCache: true, ct);

        /// <summary>
        /// CheckAsync, minus the short-circuit: always goes to the server. For
        /// the Licensing window's "Validate now" button, where the admin is
        /// explicitly asking for a live answer (to confirm a just-set limit
        /// took, check who else holds a seat, etc.).
        /// </summary>
        public async Task<LicenseDecision> ValidateNowAsync(CancellationToken ct = default)
            => await CheckCoreAsync(allowFreshCache: false, ct);

        /// <summary>
        /// How long a cached licence can keep this app running with no
        /// internet connection at all. Past this, CheckAsync denies
        /// instead of falling back to the cache.
        /// </summary>
        public TimeSpan OfflineGrace => _offlineGrace;

        /// <summary>
        /// Tries the fresh cache when allowed, then validates online and saves the answer. An
        /// explicit server rejection is cached as a denial. Any other failure falls back to the
        /// cached answer inside the grace window, or else to an "Offline" denial.
        /// </summary>
        private async Task<LicenseDecision> CheckCoreAsync(bool allowFreshCache, CancellationToken ct)
        {
            // Fresh-cache short-circuit: if the cached licence was validated
            // recently and is still a winner, hand it back without touching
            // the network at all. This is what absorbs a WAN blip mid-run -
            // the 10 second HttpClient timeout no longer stands directly
            // between a slow route and a denial.
            if (allowFreshCache)
            {
                // LoadRawCache returns null for a missing or undecryptable file, which skips the
                // shortcut and goes online.
                var fresh = LoadRawCache();
                // For example, with a 24 hour interval, an allowed answer validated 23 hours ago
                // is returned here, and one from 25 hours ago goes to the server. A cached denial
                // never qualifies.
                if (fresh?.Response is not null
                    && fresh.LicenseKey == _licenseKey
                    && fresh.Response.allowed == true
                    && (DateTime.UtcNow - fresh.ValidatedUtc) <= _revalidateInterval)
                {
                    // Internal properties are not written by System.Text.Json, so a loaded
                    // response has a default _validatedUtc and its ValidatedUtc would read as now.
                    // Copying the stored time keeps the decision's LastValidatedUtc true.
                    fresh.Response._validatedUtc = fresh.ValidatedUtc;
                    return LicenseDecision.Allow(fresh.Response, LicenseDecision.DecisionSource.CacheFresh);
                }
            }

            // Built again on every check, so the hashes sent always reflect the PC as it is now.
            var machine = MachineIdentity.Build();

            try
            {
                // May make a second request with the legacy hash. Any exception from either
                // request goes to the catch clauses below.
                var resp = await ValidateOnlineAsync(machine, ct).ConfigureAwait(false);
                // The answer is stamped and saved even when it is a denial. A cached allowed=false
                // then blocks both the fresh shortcut and the grace fallback.
                resp._validatedUtc = DateTime.UtcNow;
                SaveCache(resp);
                // Allow or Deny follows the server's valid flag; both record OnlineValidate.
                return resp.allowed
                    ? LicenseDecision.Allow(resp, LicenseDecision.DecisionSource.OnlineValidate)
                    : LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineValidate);
            }
            catch (LicenseRejectedException rejected)
            {
                // Server explicitly rejected the request (bad key / wrong app / etc).
                // Don't use cache. Don't use grace. Deny now.
                var resp = new ClientLicenseResponse
                {
                    allowed = false,
                    status = "Invalid",
                    message = rejected.ServerMessage.Length > 0
                        ? $"The license server says: {rejected.ServerMessage}"
                        : "The license server rejected this license key.",
                    featuresJson = "{}",
                    _validatedUtc = DateTime.UtcNow
                };
                // Overwriting the cached response with a denial means a later network failure
                // cannot fall back to an earlier allowed answer. The cached secret and pinned hash
                // are still carried over by SaveCache.
                SaveCache(resp);
                return LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineValidate);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Network/server failure. Try offline grace from cache - but
                // only for the SAME license this client is configured for.
                // A cache written for a different license key is not "my"
                // licence, whatever status it says.
                var description = DescribeFailure(ex);
                // This branch also receives HttpClient's own timeout, which surfaces as
                // TaskCanceledException while ct is not cancelled, as well as non-success statuses
                // from PostAsync. A cancellation the caller requested is not caught and
                // propagates.
                var rawCached = LoadRawCache();
                // The cached response and its timestamp are read from a single load, so the pair
                // matches.
                var cached = rawCached?.Response;
                if (cached is not null)
                    cached._validatedUtc = rawCached!.ValidatedUtc;

                // For example, with a 30 day grace, an allowed answer for this key validated 29
                // days ago is returned as CacheGrace, and one from 31 days ago is denied. A cache
                // that stores another key is ignored, whatever its status.
                if (cached is not null
                    && cached.allowed == true
                    && rawCached!.LicenseKey == _licenseKey
                    && (DateTime.UtcNow - cached.ValidatedUtc) <= _offlineGrace)
                {
                    // The cached fields are returned as they were. OnlineError records why the
                    // live check failed.
                    return LicenseDecision.Allow(cached, LicenseDecision.DecisionSource.CacheGrace)
                        with { OnlineError = description };
                }

                // This denial is not saved, so the cache keeps whatever it held before. Its counts
                // are zero, and its LastValidatedUtc is the time of this failure.
                var denied = LicenseDecision.Deny(new ClientLicenseResponse
                {
                    allowed = false,
                    status = "Offline",
                    message = "Cannot reach licensing server and no valid cache within grace period.",
                    expiresUtc = null,
                    maxActivations = 0,
                    activeActivations = 0,
                    featuresJson = "{}",
                    _validatedUtc = DateTime.UtcNow
                }, LicenseDecision.DecisionSource.OfflineBlocked) with { OnlineError = description };

                // On this path the denial carries the failure text in OnlineError.
                return denied;
            }
        }

        /// <summary>
        /// Turns an online failure into a message worth showing. A timeout
        /// says nothing useful as an exception - "the operation was
        /// canceled" - so it gets translated to what it actually means.
        /// </summary>
        private string DescribeFailure(Exception ex) => ex switch
        {
            TaskCanceledException or TimeoutException =>
                $"the license server didn't answer within {(int)_http.Timeout.TotalSeconds} seconds",
            HttpRequestException http =>
                $"couldn't reach the license server ({http.Message})",
            InvalidOperationException msg when msg.Message.StartsWith("License server error", StringComparison.Ordinal) =>
                msg.Message,
            _ => ex.Message
        };

        /// <summary>
        /// Registers this PC as an activation, pinned to a ready-built machine
        /// identity. Flow:
        /// 1. Activate with the current hash.
        /// 2. If that's refused as "ActivationLimit" or "NotActivated" - and
        ///    this PC also has a different legacy hash - retry once with that,
        ///    so a PC activated by an OLDER build of Sluice can be migrated
        ///    rather than wrongly bounced as "activation limit reached".
        /// </summary>
        public async Task<LicenseDecision> ActivateAsync(CancellationToken ct = default)
        {
            // ActivateAsync has no catch, so a rejection, timeout or network error reaches the
            // caller and nothing is cached.
            var machine = MachineIdentity.Build();

            // Send the hashes this PC is known by besides the live one, so the
            // server can match an activation made under one of them.
            var previousHashes = PreviousHashes(machine);

            // PostAsync throws on a 400 or 404, so only a success response that says not valid
            // reaches the status check below.
            var resp = await ActivateWith(machine.MachineHash, machine, previousHashes, ct).ConfigureAwait(false);
            // Records the hash that was used, so SaveCache can pin it if the answer is allowed.
            resp._machineHash = machine.MachineHash;

            // Retries only for these two statuses, and only when the legacy hash differs, so a PC
            // whose hashes match is never sent twice.
            if (!resp.allowed
                && (resp.status == "ActivationLimit" || resp.status == "NotActivated")
                && machine.LegacyMachineHash != machine.MachineHash)
            {
                // The retry only takes over when the legacy hash is accepted.
                var legacy = await ActivateWith(machine.LegacyMachineHash, machine, previousHashes, ct).ConfigureAwait(false);
                // A refused legacy attempt is dropped, and the caller sees the first answer with
                // its status and message.
                if (legacy.allowed)
                {
                    resp = legacy;
                    // The pinned hash becomes the legacy one, which PreviousHashes will then offer
                    // on later calls.
                    resp._machineHash = machine.LegacyMachineHash;
                }
            }

            // A refused activation is saved too. Because the answer is not allowed, SaveCache
            // keeps any previously pinned hash.
            resp._validatedUtc = DateTime.UtcNow;
            SaveCache(resp);
            // Returns OnlineActivate whether allowed or denied.
            return resp.allowed
                ? LicenseDecision.Allow(resp, LicenseDecision.DecisionSource.OnlineActivate)
                : LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineActivate);
        }

        /// <summary>
        /// Releases this PC's activation, pinned to a ready-built identity and
        /// falling back to the legacy hash when the current one isn't
        /// activated - so a PC activated under an older build can still
        /// release its seat later. Treats the server's explicit "this PC was
        /// not activated" as already-released (idempotent). Clears the local
        /// cache either way.
        /// </summary>
        public async Task<LicenseDecision> DeactivateAsync(CancellationToken ct = default)
        {
            // Unlike CheckAsync there is no offline fallback; network errors and other rejections
            // propagate, and the cache is left as it is.
            var machine = MachineIdentity.Build();
            // Same evidence as ActivateAsync/ValidateOnlineAsync: the other
            // hashes this PC is known by.
            var previousHashes = PreviousHashes(machine);
            // Assigned by the current-hash attempt, the legacy attempt, or the local "already
            // released" answer.
            ClientLicenseResponse resp;
            try
            {
                // A rejection whose message does not contain "Not activated" is not caught here
                // and reaches the caller.
                resp = await DeactivateWith(machine.MachineHash, machine, previousHashes, ct).ConfigureAwait(false);
            }
            catch (LicenseRejectedException ex) when (IsNotActivatedHere(ex))
            {
                // The current hash isn't there - try the legacy hash
                // before giving up.
                try
                {
                    // Runs whenever the current hash is not activated, whether or not the legacy
                    // hash differs from it.
                    resp = await DeactivateWith(machine.LegacyMachineHash, machine, previousHashes, ct).ConfigureAwait(false);
                }
                catch (LicenseRejectedException ex2) when (IsNotActivatedHere(ex2))
                {
                    // Both hashes came back as not activated, which counts as already released.
                    // The answer is built locally and marked allowed so the caller treats the
                    // release as done.
                    resp = new ClientLicenseResponse
                    {
                        allowed = true,
                        status = "Deactivated",
                        message = "This PC had no active activation.",
                        featuresJson = "{}"
                    };
                }
            }

            // Reached only when no exception escaped, so the cache is cleared only after a release
            // the server confirmed or reported as already done.
            resp._validatedUtc = DateTime.UtcNow;
            // Deleting the file also drops the cached shared secret, so the report methods throw
            // until the next successful activation or validation.
            ClearCache();
            // Here Allowed means the release went through, not that the licence is usable. The
            // source is recorded as OnlineValidate.
            return resp.allowed
                ? LicenseDecision.Allow(resp, LicenseDecision.DecisionSource.OnlineValidate)
                : LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineValidate);
        }

        /// <summary>
        /// Reports bytes moved this session for quota tracking. Returns the
        /// server's current view of the license (used/remaining quota included)
        /// so the caller can stop once the quota runs out.
        ///
        /// A signed request (nonce-protected): the client signs with the client
        /// shared secret cached from an earlier online activation or
        /// validation.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// No cached client secret yet - activate or validate online at
        /// least once first.
        /// </exception>
        /// <exception cref="LicenseRejectedException">
        /// Server rejected the request.
        /// </exception>
        /// <exception cref="HttpRequestException">
        /// Network failure.
        /// </exception>
        public async Task<LicenseDecision> ReportUsageAsync(
            long bytesTransferred,
            CancellationToken ct = default)
        {
            // Only MachineHash is used, never the legacy hash.
            var machine = MachineIdentity.Build();
            // Throws before any network traffic when no secret is cached.
            var secret = RequireCachedSecret();
            // A negative count is sent as 0, for example -5 becomes 0, and the clamped value is
            // both signed and sent.
            bytesTransferred = Math.Max(0, bytesTransferred);
            // A fresh timestamp and a 32-hex-digit nonce on every call make each signature unique
            // even when the byte count repeats.
            var timestamp = DateTime.UtcNow;
            var nonce = Guid.NewGuid().ToString("N");
            // The timestamp is signed in its round-trip "o" text form, and the same values go into
            // the body below. The machine hash is sent but is not one of the signed values.
            var signature = UsageReportSignature.Compute(
                secret, _appCode, _licenseKey, bytesTransferred.ToString(), timestamp.ToString("o"), nonce);

            // Not wrapped in any catch: rejections, server errors and timeouts reach the caller,
            // as the method's documentation lists.
            var resp = await PostAsync<ClientReportUsageRequest, ClientLicenseResponse>(
                "/v1/client/licenses/report-usage",
                new ClientReportUsageRequest
                {
                    appCode = _appCode,
                    licenseKey = _licenseKey,
                    machineHash = machine.MachineHash,
                    bytesTransferred = bytesTransferred,
                    timestamp = timestamp,
                    nonce = nonce,
                    signature = signature
                },
                ct).ConfigureAwait(false);

            // Saving also picks up a rotated secret, if the response carries one, for the next
            // signed call.
            resp._validatedUtc = DateTime.UtcNow;
            SaveCache(resp);
            return resp.allowed
                ? LicenseDecision.Allow(resp, LicenseDecision.DecisionSource.OnlineValidate)
                : LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineValidate);
        }

        /// <summary>
        /// Reports one completed run's totals for the client's own
        /// run-history dashboard. Signed request, same as
        /// ReportUsageAsync - see that method for the client shared secret
        /// mechanism. Returns the server's current view of the license once
        /// accepted and refreshes the cache with it.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// No cached client secret yet - activate or validate online at
        /// least once first.
        /// </exception>
        /// <exception cref="LicenseRejectedException">
        /// Server rejected the request.
        /// </exception>
        /// <exception cref="HttpRequestException">
        /// Network failure.
        /// </exception>
        public async Task<LicenseDecision> ReportRunSummaryAsync(
            DateTime startedUtc,
            DateTime completedUtc,
            long totalFiles,
            long totalBytes,
            int folderCount,
            CancellationToken ct = default)
        {
            // Same flow as ReportUsageAsync, with more fields signed.
            var machine = MachineIdentity.Build();
            var secret = RequireCachedSecret();
            // Each count is clamped at 0 before signing, so the signed and sent numbers always
            // agree.
            totalFiles = Math.Max(0, totalFiles);
            totalBytes = Math.Max(0, totalBytes);
            folderCount = Math.Max(0, folderCount);
            var timestamp = DateTime.UtcNow;
            var nonce = Guid.NewGuid().ToString("N");
            // The field order here differs from ReportUsageAsync. startedUtc and completedUtc are
            // signed in "o" form as given, whatever their DateTimeKind. The machine hash and name
            // travel in the body but are not signed.
            var signature = UsageReportSignature.Compute(
                secret, _appCode, _licenseKey,
                totalFiles.ToString(), totalBytes.ToString(), folderCount.ToString(),
                startedUtc.ToString("o"), completedUtc.ToString("o"), timestamp.ToString("o"), nonce);

            // Errors propagate to the caller exactly as in ReportUsageAsync.
            var resp = await PostAsync<ClientReportRunSummaryRequest, ClientLicenseResponse>(
                "/v1/client/licenses/report-run-summary",
                new ClientReportRunSummaryRequest
                {
                    appCode = _appCode,
                    licenseKey = _licenseKey,
                    machineHash = machine.MachineHash,
                    machineName = machine.MachineName,
                    startedUtc = startedUtc,
                    completedUtc = completedUtc,
                    totalFiles = totalFiles,
                    totalBytes = totalBytes,
                    folderCount = folderCount,
                    timestamp = timestamp,
                    nonce = nonce,
                    signature = signature
                },
                ct).ConfigureAwait(false);

            // The server's refreshed licence view replaces the cached response.
            resp._validatedUtc = DateTime.UtcNow;
            SaveCache(resp);
            return resp.allowed
                ? LicenseDecision.Allow(resp, LicenseDecision.DecisionSource.OnlineValidate)
                : LicenseDecision.Deny(resp, LicenseDecision.DecisionSource.OnlineValidate);
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no client shared
        /// secret cached yet - the call needs a verifiable signature.
        /// </summary>
        private string RequireCachedSecret()
        {
            // An unreadable cache counts as having no secret.
            var secret = GetCachedClientSharedSecret();

            // A whitespace-only secret is treated as missing.
            if (string.IsNullOrWhiteSpace(secret))
                throw new InvalidOperationException(
                    "No cached client secret yet - activate or validate the license online at least once first.");

            return secret;
        }

        /// <summary>
        /// Validates with the current hash, then once with the legacy hash if the server says
        /// "NotActivated". Unlike ActivateAsync, an "ActivationLimit" answer does not trigger a
        /// retry. All exceptions propagate to CheckCoreAsync.
        /// </summary>
        private async Task<ClientLicenseResponse> ValidateOnlineAsync(
    MachineIdentity machine, CancellationToken ct)
        {
            // Same extra hashes as ActivateAsync.
            var previousHashes = PreviousHashes(machine);

            // Records which hash the answer belongs to, for SaveCache to pin.
            var resp = await ValidateWith(machine.MachineHash, machine, previousHashes, ct).ConfigureAwait(false);
            resp._machineHash = machine.MachineHash;

            // A PC whose legacy hash equals its current hash gets a single request.
            if (!resp.allowed
                && resp.status == "NotActivated"
                && machine.LegacyMachineHash != machine.MachineHash)
            {
                var legacy = await ValidateWith(machine.LegacyMachineHash, machine, previousHashes, ct).ConfigureAwait(false);
                // A refused legacy attempt is dropped, so the first answer's status and message
                // are the ones cached and shown.
                if (legacy.allowed)
                {
                    resp = legacy;
                    resp._machineHash = machine.LegacyMachineHash;
                }
            }

            return resp;
        }

        /// <summary>
        /// Other hashes this PC is known by, for the server's activation
        /// matching: its legacy hash and the hash pinned in the local cache,
        /// each only when non-empty and different from the live MachineHash.
        /// </summary>
        private string[] PreviousHashes(MachineIdentity machine) => new[]
        {
            machine.LegacyMachineHash,
            LoadRawCache()?.MachineHash  // the hash this PC was last accepted under
        }.Where(h => !string.IsNullOrWhiteSpace(h) && h != machine.MachineHash)
         .Select(h => h!)
         .Distinct(StringComparer.Ordinal)
         .ToArray();

        /// <summary>
        /// Body of the activate call. The property names are the JSON field names sent.
        /// </summary>
        private sealed class ClientActivateRequest
        {
            public string appCode { get; set; } = "";
            public string licenseKey { get; set; } = "";
            public string machineHash { get; set; } = "";
            /// <summary>
            /// The list of other hashes is always filled by PreviousHashes and may be empty.
            /// </summary>
            public string? machineName { get; set; }
            public string[]? previousMachineHashes { get; set; }
        }

        /// <summary>
        /// Body of the deactivate call, with the same fields as activation.
        /// </summary>
        private sealed class ClientDeactivateRequest
        {
            public string appCode { get; set; } = "";
            public string licenseKey { get; set; } = "";
            public string machineHash { get; set; } = "";
            public string? machineName { get; set; }
            public string[]? previousMachineHashes { get; set; }
        }

        /// <summary>
        /// Body of the validate call, with the same fields as activation.
        /// </summary>
        private sealed class ClientValidateRequest
        {
            public string appCode { get; set; } = "";
            public string licenseKey { get; set; } = "";
            public string machineHash { get; set; } = "";
            public string? machineName { get; set; }
            public string[]? previousMachineHashes { get; set; }
        }

        /// <summary>
        /// Body of the usage report. The signature covers the app code, licence key, byte count,
        /// timestamp and nonce.
        /// </summary>
        private sealed class ClientReportUsageRequest
        {
            public string appCode { get; set; } = "";
            public string licenseKey { get; set; } = "";
            public string machineHash { get; set; } = "";
            public long bytesTransferred { get; set; }
            public DateTime timestamp { get; set; }
            public string nonce { get; set; } = "";
            public string signature { get; set; } = "";
        }

        /// <summary>
        /// Body of the run-summary report. The machine name is the one field here that the usage
        /// report lacks besides the run totals.
        /// </summary>
        private sealed class ClientReportRunSummaryRequest
        {
            public string appCode { get; set; } = "";
            public string licenseKey { get; set; } = "";
            public string machineHash { get; set; } = "";
            public string? machineName { get; set; }
            public DateTime startedUtc { get; set; }
            public DateTime completedUtc { get; set; }
            public long totalFiles { get; set; }
            public long totalBytes { get; set; }
            public int folderCount { get; set; }
            public DateTime timestamp { get; set; }
            public string nonce { get; set; } = "";
            public string signature { get; set; } = "";
        }

        /// <summary>
        /// The one place anything talks HTTP: throws LicenseRejectedException
        /// on an explicit 400/404, InvalidOperationException on any other
        /// non-success status or an empty body, so every caller shares the
        /// same error path.
        /// </summary>
        private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct)
        {
            // The path carries its own leading slash, and _baseUrl has none.
            var url = _baseUrl + path;
            // Serialised with the shared options, so field names keep the casing declared on the
            // request classes.
            var json = JsonSerializer.Serialize(body, JsonOpts);
            using var msg = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // Network failures throw HttpRequestException. Timeouts and caller cancellation throw
            // TaskCanceledException. Both pass through unchanged.
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            // The body is read before the status check so a rejection can carry the server's text.
            var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Surrounding whitespace and quotes are stripped, so a body that is a quoted JSON
            // string reaches ServerMessage as bare text. That bare text is what IsNotActivatedHere
            // searches.
            if (resp.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound)
                throw new LicenseRejectedException((int)resp.StatusCode, respBody.Trim().Trim('"'));

            // The message begins with "License server error", which DescribeFailure recognises and
            // shows unchanged.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"License server error {(int)resp.StatusCode}: {respBody}");

            // A literal null body yields null and is reported as InvalidOperationException. A
            // malformed or empty body makes the serializer throw JsonException instead.
            var parsed = JsonSerializer.Deserialize<TResponse>(respBody, JsonOpts);
            if (parsed is null)
                throw new InvalidOperationException("Invalid response from license server.");
            return parsed;
        }

        /// <summary>
        /// Sends the given hash as machineHash and the full list of other hashes, so on a legacy
        /// retry the legacy hash can appear in both places.
        /// </summary>
        private async Task<ClientLicenseResponse> ActivateWith(
            string hash, MachineIdentity machine, string[] previousHashes, CancellationToken ct)
            => await PostAsync<ClientActivateRequest, ClientLicenseResponse>(
                "/v1/client/licenses/activate",
                new ClientActivateRequest
                {
                    appCode = _appCode,
                    licenseKey = _licenseKey,
                    machineHash = hash,
                    machineName = machine.MachineName,
                    previousMachineHashes = previousHashes
                },
                ct).ConfigureAwait(false);

        /// <summary>
        /// Same shape as ActivateWith, against the deactivate endpoint.
        /// </summary>
        private async Task<ClientLicenseResponse> DeactivateWith(
            string hash, MachineIdentity machine, string[] previousHashes, CancellationToken ct)
            => await PostAsync<ClientDeactivateRequest, ClientLicenseResponse>(
                "/v1/client/licenses/deactivate",
                new ClientDeactivateRequest
                {
                    appCode = _appCode,
                    licenseKey = _licenseKey,
                    machineHash = hash,
                    machineName = machine.MachineName,
                    previousMachineHashes = previousHashes
                },
                ct).ConfigureAwait(false);

        /// <summary>
        /// Whether the server's rejection is its "not activated here" answer,
        /// as opposed to a genuinely different rejection.
        /// </summary>
        internal static bool IsNotActivatedHere(LicenseRejectedException ex)
            => ex.ServerMessage.Contains("Not activated", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Same shape as ActivateWith, against the validate endpoint.
        /// </summary>
        private async Task<ClientLicenseResponse> ValidateWith(
            string hash, MachineIdentity machine, string[] previousHashes, CancellationToken ct)
            => await PostAsync<ClientValidateRequest, ClientLicenseResponse>(
                "/v1/client/licenses/validate",
                new ClientValidateRequest
                {
                    appCode = _appCode,
                    licenseKey = _licenseKey,
                    machineHash = hash,
                    machineName = machine.MachineName,
                    previousMachineHashes = previousHashes
                },
                ct).ConfigureAwait(false);

        /// <summary>
        /// Merges the new answer into the existing cache file and rewrites the whole file.
        /// </summary>
        private void SaveCache(ClientLicenseResponse resp)
        {
            // Any exception from reading, encrypting or writing is swallowed and does not reach
            // the caller, so a licence decision is never lost to a disk problem.
            try
            {
                // Preserve any cached client secret across an online refresh
                // that didn't return one.
                var existing = LoadRawCache();
                // For example, if a validation returned secret S with allowed hash H, and a later
                // report returns no secret and is denied, the new file still holds S and H but
                // stores the denied response. The LicenseKey stored is always this client's key.
                var cache = new LicenseCache
                {
                    ValidatedUtc = resp.ValidatedUtc,
                    ClientSharedSecret = !string.IsNullOrWhiteSpace(resp.clientSharedSecret)
                        ? resp.clientSharedSecret
                        : existing?.ClientSharedSecret,
                    LicenseKey = _licenseKey,
                    // Only refresh the pinned hash on a successful response
                    // that carries one - a failed call must NOT overwrite a
                    // previously-good pinned value.
                    MachineHash = resp.allowed && !string.IsNullOrWhiteSpace(resp._machineHash)
                        ? resp._machineHash
                        : existing?.MachineHash,
                    Response = resp
                };
                // Overwrites the previous file in one write.
                PersistCache(cache);
            }
            catch { /* don't crash on disk issues */ }
        }

        /// <summary>
        /// Errors are swallowed, so a locked file stays in place without failing the release.
        /// </summary>
        private void ClearCache()
        {
            try
            {
                // Checking first avoids deleting a file that does not exist.
                if (File.Exists(_cachePath))
                    File.Delete(_cachePath);
            }
            catch { }
        }

        /// <summary>
        /// Writes the cache encrypted for the current Windows user.
        /// </summary>
        private void PersistCache(LicenseCache cache)
        {
            // Only public properties are written, so the response's internal _validatedUtc and
            // _machineHash are dropped. That is why LicenseCache stores ValidatedUtc and
            // MachineHash on its own.
            var json = JsonSerializer.Serialize(cache, JsonOpts);
            // CurrentUser scope means the file can only be decrypted by the same user on the same
            // machine; anywhere else LoadRawCache sees a failure and returns null.
            var data = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json),
                null,
                DataProtectionScope.CurrentUser);

            // Replaces the whole file each time.
            File.WriteAllBytes(_cachePath, data);
        }

        /// <summary>
        /// Loads the cached response with its real validation time restored, the same way the
        /// fresh-cache shortcut does.
        /// </summary>
        private ClientLicenseResponse? LoadCache()
        {
            var cache = LoadRawCache();
            if (cache?.Response is null) return null;
            cache.Response._validatedUtc = cache.ValidatedUtc;
            return cache.Response;
        }

        /// <summary>
        /// Returns null for a missing, undecryptable or unparsable file, so every caller treats a
        /// damaged cache as no cache.
        /// </summary>
        private LicenseCache? LoadRawCache()
        {
            try
            {
                // A missing file returns null without raising an exception.
                if (!File.Exists(_cachePath))
                    return null;

                // The whole file is read, then decrypted for the current user.
                var data = File.ReadAllBytes(_cachePath);
                var json = ProtectedData.Unprotect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser);

                // The decrypted bytes are UTF-8 JSON written by PersistCache.
                return JsonSerializer.Deserialize<LicenseCache>(
                    Encoding.UTF8.GetString(json),
                    JsonOpts);
            }
            catch
            {
                // Every failure, from IO through decryption to JSON, collapses into this null.
                return null;
            }
        }

        /// <summary>
        /// The client shared secret the server attached to this PC's cached license, or null if none is
        /// cached yet. Used to sign report-usage calls.
        /// </summary>
        public string? GetCachedClientSharedSecret() => LoadRawCache()?.ClientSharedSecret;

        /// <summary>
        /// The record stored on disk: the answer plus the fields the answer's internal properties
        /// cannot carry through serialisation.
        /// </summary>
        private sealed class LicenseCache
        {
            /// <summary>
            /// The moment the stored answer was obtained. Both the fresh window and the grace
            /// window are measured from it.
            /// </summary>
            public DateTime ValidatedUtc { get; set; }
            public string? ClientSharedSecret { get; set; }
            /// <summary>
            /// Compared ordinally with this client's key before the cache is trusted.
            /// </summary>
            public string? LicenseKey { get; set; }
            /// <summary>
            /// Updated only by allowed answers that carry a hash, and offered back to the server
            /// through PreviousHashes.
            /// </summary>
            public string? MachineHash { get; set; }
            /// <summary>
            /// Defaults to an empty, not-allowed response when the JSON has no Response field.
            /// </summary>
            public ClientLicenseResponse Response { get; set; } = new();
        }

        /// <summary>
        /// Server answer, also stored inside the cache. Local answers ("Invalid", "Offline",
        /// "Deactivated") use the same shape.
        /// </summary>
        public sealed class ClientLicenseResponse
        {
            /// <summary>
            /// The JSON field is "valid", both from the server and in the cache file.
            /// </summary>
            [JsonPropertyName("valid")]
            public bool allowed { get; set; }
            /// <summary>
            /// Compared against "ActivationLimit" and "NotActivated" to decide on a legacy-hash
            /// retry.
            /// </summary>
            public string status { get; set; } = "";
            public DateTime? expiresUtc { get; set; }
            public int maxActivations { get; set; }
            public int activeActivations { get; set; }
            public string featuresJson { get; set; } = "{}";
            public string message { get; set; } = "";
            /// <summary>
            /// SaveCache copies a non-blank value into the cache; a blank one leaves the earlier
            /// secret in place.
            /// </summary>
            public string? clientSharedSecret { get; set; }

            /// <summary>Bytes granted this billing cycle (0 = unlimited).</summary>
            public long quotaBytes { get; set; }
            /// <summary>Bytes consumed this billing cycle so far.</summary>
            public long usedBytes { get; set; }
            /// <summary>quotaBytes - usedBytes, clamped at 0 (0 when unlimited).</summary>
            public long remainingBytes { get; set; }

            // Usage-page fields: plan shape + cycle dates so the client can
            // render a Usage & Limits view.
            /// <summary>"PayAsYouGo" or "Package".</summary>
            public string? billingType { get; set; }
            /// <summary>Start of the current billing cycle (UTC).</summary>
            public DateTime? cycleStartUtc { get; set; }
            /// <summary>End of the current billing cycle (UTC).</summary>
            public DateTime? cycleEndUtc { get; set; }
            /// <summary>Server-derived feature tier ("Basic"|"Standard"|"Premium"); null from a pre-tier server.</summary>
            public string? featureTier { get; set; }

            /// <summary>
            /// Not serialised, so it must be set after every call and restored after every load.
            /// </summary>
            internal DateTime _validatedUtc { get; set; }
            /// <summary>
            /// SaveCache pins this value only when the answer is allowed.
            /// </summary>
            internal string? _machineHash { get; set; }   // which hash this response was obtained with

            /// <summary>
            /// An unstamped response reports the current time rather than the default DateTime.
            /// </summary>
            public DateTime ValidatedUtc =>
                _validatedUtc == default ? DateTime.UtcNow : _validatedUtc;
        }
        // The reason a decision is what it is, as a value you can return and
        // a caller can switch on, next to Allowed and a human Message.
        public sealed record LicenseDecision(
            bool Allowed,
            LicenseDecision.DecisionSource Source,
            string Status,
            string Message,
            DateTime? ExpiresUtc,
            int MaxActivations,
            int ActiveActivations,
            string FeaturesJson,
            DateTime LastValidatedUtc,
            long QuotaBytes = 0,
            long UsedBytes = 0,
            long RemainingBytes = 0,
            string? BillingType = null,
            DateTime? CycleStartUtc = null,
            DateTime? CycleEndUtc = null,
            string? FeatureTier = null)
        {
            /// <summary>
            /// These three are declared as init properties set from their parameters, and behave
            /// like the other positional properties.
            /// </summary>
            public DateTime? CycleStartUtc { get; init; } = CycleStartUtc;
            public DateTime? CycleEndUtc { get; init; } = CycleEndUtc;
            public string? FeatureTier { get; init; } = FeatureTier;

            /// <summary>
            /// Why the online check failed, when the decision fell back to the
            /// cache or to an offline denial.
            /// </summary>
            public string? OnlineError { get; init; }

            /// <summary>
            /// Copies every response field but forces Allowed to true, whatever r.allowed says.
            /// OnlineError stays null unless set afterwards with a with expression.
            /// </summary>
            public static LicenseDecision Allow(
                ClientLicenseResponse r,
                DecisionSource s) => new LicenseDecision(
                    true,
                    s,
                    r.status,
                    r.message,
                    r.expiresUtc,
                    r.maxActivations,
                    r.activeActivations,
                    r.featuresJson,
                    r.ValidatedUtc,
                    r.quotaBytes,
                    r.usedBytes,
                    r.remainingBytes,
                    r.billingType,
                    r.cycleStartUtc,
                    r.cycleEndUtc,
                    r.featureTier);

            /// <summary>
            /// Same copy as Allow but with Allowed false. Callers choose between the two from the
            /// response's valid flag, except for the local answers built in this class.
            /// </summary>
            public static LicenseDecision Deny(
                 ClientLicenseResponse r,
                 DecisionSource s) => new LicenseDecision(
                    false,
                    s,
                    r.status,
                    r.message,
                    r.expiresUtc,
                    r.maxActivations,
                    r.activeActivations,
                    r.featuresJson,
                    r.ValidatedUtc,
                    r.quotaBytes,
                    r.usedBytes,
                    r.remainingBytes,
                    r.billingType,
                    r.cycleStartUtc,
                    r.cycleEndUtc,
                    r.featureTier);

            /// <summary>
            /// DeactivateAsync and both report methods use OnlineValidate, and ActivateAsync uses
            /// OnlineActivate. CacheGrace and OfflineBlocked are the two sources that carry an
            /// OnlineError.
            /// </summary>
            public enum DecisionSource
            {
                /// <summary>This call just got an answer from the server (validate, deactivate or report).</summary>
                OnlineValidate,

                /// <summary>This call just registered an activation.</summary>
                OnlineActivate,

                /// <summary>
                /// Server unreachable mid-check, but the cached licence is within its offline grace window
                /// - treated as allowed, but shouldn't be held on to indefinitely.
                /// </summary>
                CacheGrace,

                /// <summary>
                /// Server unreachable mid-check and no usable cache - denied.
                /// </summary>
                OfflineBlocked,

                /// <summary>Cached licence still within its own revalidate window - no network call was made at all.</summary>
                CacheFresh,
            }
        }
    }
}
