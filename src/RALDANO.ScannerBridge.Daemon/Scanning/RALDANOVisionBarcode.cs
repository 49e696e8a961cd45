using System.Runtime.Versioning;
using RALDANO.ScannerBridge.Contracts.Scanning;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

/// <summary>
/// A barcode as the wrapper sends it: its text, type and confidence, and the
/// width and height of the area it was found in.
/// </summary>
internal sealed record RALDANOVisionBarcode(
    [property: System.Text.Json.Serialization.JsonPropertyName("text")] string Text,
    [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
    [property: System.Text.Json.Serialization.JsonPropertyName("confidence")] float Confidence,
    [property: System.Text.Json.Serialization.JsonPropertyName("width")] double Width,
    [property: System.Text.Json.Serialization.JsonPropertyName("height")] double Height);
