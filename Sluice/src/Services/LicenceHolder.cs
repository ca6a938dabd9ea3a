/*
 * The licence as the app reads it: the trial, and the licence server's last answer for the key
 * entered on the Licence page. Access is the one or the other, exactly as the engine decides them;
 * nothing here grants it. The key is kept protected for this Windows account in a file in the data
 * folder (only in memory in demo mode), and each server call goes through a
 * SelroNixLicensingClient for that key at SluiceServices.Site. Changed fires after every new answer.
 */
using Sluice.Core.Licensing;
using Sluice.Core.Settings;
using static Sluice.Core.Licensing.SelroNixLicensingClient;

namespace Sluice.Services;

public sealed class LicenceHolder
{
    public const string AppCode = "SLU";

    private readonly string _cacheFolder;
    private readonly string? _keyFile;

    public LicenceHolder(SluiceTrial trial, string cacheFolder, string? keyFile)
    {
        Trial = trial;
        _cacheFolder = cacheFolder;
        _keyFile = keyFile;
        Key = keyFile is not null && File.Exists(keyFile) ? SluiceSettings.Unprotect(File.ReadAllText(keyFile)) : null;
    }

    public SluiceTrial Trial { get; }

    /// <summary>The key this PC was activated with, if any.</summary>
    public string? Key { get; private set; }

    /// <summary>The licence server's last answer (or the cache's, within its grace).</summary>
    public LicenseDecision? Decision { get; private set; }

    public bool IsLicensed => Decision?.Allowed == true;

    public bool HasAccess => IsLicensed || Trial.IsActive;

    public event Action? Changed;

    /// <summary>Counts the trial again.</summary>
    public void Refresh()
    {
        Trial.Refresh();
        Changed?.Invoke();
    }

    /// <summary>Asks about the saved key: from a fresh cache, or always from the server when <paramref name="now"/>.</summary>
    public async Task CheckAsync(bool now = false)
    {
        if (Key is null) return;
        using var client = Client(Key);
        Decide(now ? await client.ValidateNowAsync() : await client.CheckAsync());
    }

    /// <summary>Activates this PC with a key. A refusal the server sends as an error is thrown to the caller.</summary>
    public async Task<LicenseDecision> ActivateAsync(string key)
    {
        using var client = Client(key);
        var decision = await client.ActivateAsync();
        if (decision.Allowed) SaveKey(key.Trim());
        Decide(decision);
        return decision;
    }

    /// <summary>Frees this PC's activation for another PC, and forgets the key.</summary>
    public async Task<LicenseDecision> DeactivateAsync()
    {
        using var client = Client(Key!);
        var decision = await client.DeactivateAsync();
        SaveKey(null);
        Decide(null);
        return decision;
    }

    private SelroNixLicensingClient Client(string key) => new(SluiceServices.Site, AppCode, key, _cacheFolder);

    private void Decide(LicenseDecision? decision)
    {
        Decision = decision;
        Changed?.Invoke();
    }

    private void SaveKey(string? key)
    {
        Key = key;
        if (_keyFile is null) return;
        if (key is null) File.Delete(_keyFile);
        else File.WriteAllText(_keyFile, SluiceSettings.Protect(key));
    }
}
