/*
 * Decides on each call whether the app is licensed. It reads the stored key and checks it with the
 * payment server, and opens the payment window only when there is no key or the server rejects it.
 * A key activated in that window is written back to the licence file, so the next call validates
 * it with the server. Every exception inside the flow is caught and logged and ends as "not
 * authorized", so callers only ever see true or false.
 */
using System.Text.Json;
using System.Windows;
using PaymentService.Contracts.Licenses;
using Serilog;
using VCRedistFix.Views;

namespace VCRedistFix.Services;

/// <summary>
/// Validates the stored licence key with the server on every call and, when it is not valid, sells
/// one in the payment window. The key lives in its own file (%LOCALAPPDATA%\DLLDoctor\license.json
/// unless another path is given), apart from the settings, and is never logged.
/// </summary>
public sealed class AuthorizationFlowService : IAuthorizationFlowService
{
    private readonly PaymentClientSettings _settings;
    private readonly IDeviceFingerprintService _deviceFingerprintService;
    private readonly IChannelAttributionService _channelAttributionService;
    private readonly string _licenseFilePath;

    public AuthorizationFlowService(
        PaymentClientSettings settings,
        IDeviceFingerprintService deviceFingerprintService,
        IChannelAttributionService channelAttributionService,
        string? licenseFilePath = null)
    {
        _settings = settings;
        _deviceFingerprintService = deviceFingerprintService;
        _channelAttributionService = channelAttributionService;
        // A non-null argument replaces the whole default path, folder included.
        _licenseFilePath = licenseFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DLLDoctor",
            "license.json");
    }

    /// <summary>
    /// owner may be null or any object; only a WPF Window is used as the dialog owner.
    /// </summary>
    public async Task<bool> EnsureAuthorizedAsync(object? owner)
    {
        try
        {
            var storedKey = ReadStoredLicenseKey();
            // A blank key skips the network call. If the server cannot be reached, ValidateAsync
            // throws, the catch below returns false, and the payment window is not shown.
            if (!string.IsNullOrWhiteSpace(storedKey) && await ValidateAsync(storedKey))
            {
                return true;
            }

            // The stored key, or an empty string when there is none, is handed to the window as
            // its starting value.
            var activatedKey = ShowPaymentWindow(owner, storedKey ?? string.Empty);
            if (string.IsNullOrWhiteSpace(activatedKey))
            {
                Log.Information("Licence purchase was cancelled");
                return false;
            }

            // Reached only when the window returned a non-blank key, so a cancelled purchase never
            // overwrites the stored key.
            StoreLicenseKey(activatedKey);
            Log.Information("Licence activated on this device");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Authorization check failed");
            return false;
        }
    }

    private async Task<bool> ValidateAsync(string licenseKey)
    {
        // A fresh client is created for each validation and disposed when it returns.
        using var client = new PaymentServiceClient(_settings, _deviceFingerprintService, _channelAttributionService);
        // The request binds the key to this product, the required SKU and this device's hashed
        // identifiers.
        var result = await client.ValidateLicenseAsync(new ValidateLicenseRequest
        {
            ProductCode = _settings.ProductCode,
            LicenseKey = licenseKey,
            RequiredSkuCode = _settings.SkuCode,
            DeviceId = _deviceFingerprintService.GetDeviceId(),
            MachineCode = _deviceFingerprintService.GetMachineCode(),
            ClientVersion = _settings.ClientVersion
        });

        // Only the server's status and reason are logged, never the key.
        if (!result.Valid)
        {
            Log.Information("Stored licence is not valid: {Status} {Reason}", result.Status, result.Reason);
        }

        return result.Valid;
    }

    /// <summary>
    /// Opens the payment window modally; returns the activated key when the purchase completed,
    /// otherwise null. Kept apart so that only this method touches WPF.
    /// </summary>
    private string? ShowPaymentWindow(object? owner, string currentLicenseKey)
    {
        var window = new PaymentWindow(_settings, _deviceFingerprintService, _channelAttributionService, currentLicenseKey);
        if (owner is Window ownerWindow)
        {
            window.Owner = ownerWindow;
        }

        // ShowDialog returns a nullable bool, and only an explicit true counts. Closing the window
        // any other way yields null.
        return window.ShowDialog() == true ? window.ActivatedLicenseKey : null;
    }

    private string? ReadStoredLicenseKey()
    {
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                // A missing file, unreadable content, malformed JSON and a JSON "null" all end up
                // as a null key. Only exceptions are logged.
                return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_licenseFilePath))?.LicenseKey;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read the stored licence");
        }

        return null;
    }

    private void StoreLicenseKey(string licenseKey)
    {
        // CreateDirectory does nothing when the folder already exists. GetDirectoryName is
        // non-null because the path always contains a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
        File.WriteAllText(_licenseFilePath, JsonSerializer.Serialize(new StoredLicense { LicenseKey = licenseKey }));
    }

    /// <summary>
    /// The file's JSON shape, a single LicenseKey property.
    /// </summary>
    private sealed class StoredLicense
    {
        public string? LicenseKey { get; set; }
    }
}
