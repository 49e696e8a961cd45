/*
 * Builds the list of scanner models the Image Capture backend supports. It reads the
 * device-matching plist inside each driver bundle in the system-wide and per-user Image Capture
 * device folders. The list is loaded once, on the first read of Models, and then serves both the
 * async provider call and vendor/product lookups. Parsing walks plist key/value pairs and keeps
 * only entries with a non-blank product name and nonzero vendor and product IDs. A bundle that
 * fails to parse is logged as a warning and loading moves on.
 */
using System.Globalization;
using System.Xml.Linq;
using RALDANO.ScannerBridge.Contracts.Scanning;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

/// <summary>
/// Supported models for the Image Capture backend.
///
/// Image Capture bundles each scanner driver with a <c>DeviceMatchingInfo.plist</c>
/// that lists the devices the driver handles, keyed by USB vendor/product ID. The
/// catalog is built from those files.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class RALDANOIcaModelCatalog : IASWCNSupportedModelsProvider
{
    /// <summary>
    /// The system folder is searched before the user folder, so for duplicate IDs ResolveModelName
    /// returns the system driver's name, since it returns the first match.
    /// </summary>
    private static readonly string[] DriverDirectories =
    [
        "/Library/Image Capture/Devices",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Image Capture/Devices"),
    ];

    private readonly ILogger<RALDANOIcaModelCatalog> _logger;
    private readonly Lazy<IReadOnlyList<RALDANOSupportedModel>> _models;

    public RALDANOIcaModelCatalog(ILogger<RALDANOIcaModelCatalog> logger)
    {
        _logger = logger;
        // Lazy defers Load until Models is first read and caches the result for the object's
        // lifetime, so drivers installed afterwards are not picked up.
        _models = new Lazy<IReadOnlyList<RALDANOSupportedModel>>(Load);
    }

    public IReadOnlyList<RALDANOSupportedModel> Models => _models.Value;

    public Task<IReadOnlyList<RALDANOSupportedModel>> GetSupportedModelsAsync() => Task.FromResult(Models);

    /// <summary>Returns the driver's model name for a vendor/product pair, when known.</summary>
    public string? ResolveModelName(int usbVendorId, int usbProductId)
    {
        // The catalog never holds zero IDs, because ParseBundle drops them, so this only skips a
        // scan that could not match.
        if (usbVendorId is 0 || usbProductId is 0)
        {
            return null;
        }

        // A linear scan where the first match wins; its order is the order in which Load added the
        // models.
        foreach (RALDANOSupportedModel model in Models)
        {
            if (model.UsbVendorId == usbVendorId && model.UsbProductId == usbProductId)
            {
                return model.Name;
            }
        }

        return null;
    }

    private IReadOnlyList<RALDANOSupportedModel> Load()
    {
        var models = new List<RALDANOSupportedModel>();

        foreach (string root in DriverDirectories)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (string bundle in Directory.EnumerateDirectories(root, "*.app"))
            {
                string plist = Path.Combine(bundle, "Contents/Resources/DeviceMatchingInfo.plist");
                if (!File.Exists(plist))
                {
                    continue;
                }

                try
                {
                    // ParseBundle is a lazy iterator, so its parse errors surface during AddRange
                    // inside this try, and entries yielded before the error may already have been
                    // added.
                    models.AddRange(ParseBundle(plist, Path.GetFileName(bundle)));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not read models from {Plist}", plist);
                }
            }
        }

        _logger.LogInformation("ICA model catalog: {Count} model(s) from {Drivers} driver(s)",
            models.Count, models.Select(m => m.Driver).Distinct().Count());
        return models;
    }

    private static IEnumerable<RALDANOSupportedModel> ParseBundle(string plistPath, string driver)
    {
        // A plist document's root is the plist element, whose dict child is the top-level
        // dictionary; without one, the bundle contributes nothing.
        XElement? root = XDocument.Load(plistPath).Root?.Element("dict");
        if (root is null)
        {
            yield break;
        }

        // Structure: usb = { IOUSBDevice = { ... } }
        XElement? usb = ValueFor(root, "usb");
        XElement? devices = usb is null ? null : ValueFor(usb, "IOUSBDevice");
        if (devices is null)
        {
            yield break;
        }

        // Non-dict children of the IOUSBDevice value are ignored.
        foreach (XElement device in devices.Elements("dict"))
        {
            string? name = ValueFor(device, "Product Identification")?.Value;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            int vendorId = ParseId(ValueFor(device, "idVendor")?.Value);
            int productId = ParseId(ValueFor(device, "idProduct")?.Value);
            // ParseId returns 0 for a missing or unparsable value, so this drops entries that lack
            // a usable ID.
            if (vendorId is 0 || productId is 0)
            {
                continue;
            }

            yield return new RALDANOSupportedModel
            {
                Name = name.Trim(),
                UsbVendorId = vendorId,
                UsbProductId = productId,
                Driver = driver,
            };
        }
    }

    /// <summary>Plist dictionaries are key/value pairs; this resolves a key's value element.</summary>
    private static XElement? ValueFor(XElement dict, string key)
    {
        foreach (XElement child in dict.Elements())
        {
            // Keys are matched case-insensitively, and a key's value is the element right after
            // it, e.g. <key>idVendor</key><integer>31</integer> resolves to the integer element.
            if (child.Name.LocalName != "key" || !string.Equals(child.Value, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Returns null when the key is the dictionary's last element.
            return child.ElementsAfterSelf().FirstOrDefault();
        }

        return null;
    }

    private static int ParseId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        raw = raw.Trim();
        // "0x1F" is parsed as hex from "1F", giving 31; "31" is parsed as decimal, giving 31; any
        // text that fails to parse gives 0.
        return raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(raw.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex) ? hex : 0
            : int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dec) ? dec : 0;
    }
}
