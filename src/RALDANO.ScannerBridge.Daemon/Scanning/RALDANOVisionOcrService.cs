using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using RALDANO.ScannerBridge.Contracts.Scanning;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

/// <summary>
/// Reads text out of an image with Apple Vision.
/// <para>
/// The recognition itself happens in the native shim; the only thing this
/// class does is marshal a path in and a string out.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class RALDANOVisionOcrService : IASWCNOcrService
{
    private const string Library = "libRALDANOScannerBridgeShim";

    private readonly ILogger<RALDANOVisionOcrService> _logger;
    private readonly Lazy<IReadOnlyList<string>> _languages;

    /// <summary><c>0</c> on success; anything else means recognition failed.</summary>
    [DllImport(Library, EntryPoint = "raldano_ocr_recognize")]
    private static extern int RecognizeNative(string imagePath, string? languages, out int lineCount);

    /// <summary>
    /// Writes the recognised text into <paramref name="buffer"/> and reports in
    /// <paramref name="needed"/> the number of bytes it needs (including the trailing NUL).
    /// </summary>
    [DllImport(Library, EntryPoint = "raldano_ocr_result_text")]
    private static extern int ResultText(byte[]? buffer, int bufferLen, out int needed);

    [DllImport(Library, EntryPoint = "raldano_ocr_languages_json")]
    private static extern int LanguagesJson(byte[]? buffer, int bufferLen, out int needed);

    /// <summary>
    /// Serialises recognition. Each call is a full recognition pass whose
    /// result is read back from the shim afterwards.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public RALDANOVisionOcrService(ILogger<RALDANOVisionOcrService> logger)
    {
        _logger = logger;
        // Lazy defers the first native call until the languages are asked for, and runs
        // LoadLanguages once; its result is kept for the life of the service, including the empty
        // list returned after a failure.
        _languages = new Lazy<IReadOnlyList<string>>(LoadLanguages);
    }

    /// <summary>
    /// Reading this triggers the one-time language load.
    /// </summary>
    public bool IsAvailable => SupportedLanguages.Count > 0;

    public IReadOnlyList<string> SupportedLanguages => _languages.Value;

    public async Task<string> RecognizeAsync(
        string imagePath,
        IReadOnlyList<string>? languages = null)
    {
        // No path, no recognition.
        if (!File.Exists(imagePath))
        {
            _logger.LogWarning("Cannot recognise text: {Path} does not exist", imagePath);
            return string.Empty;
        }

        // Null and empty lists both send null; otherwise the codes are comma-joined, so en-US and
        // fr-FR become "en-US,fr-FR".
        var requested = languages is { Count: > 0 }
            ? string.Join(",", languages)
            : null;

        // The lock covers both the recognition pass and the read-back in Recognize, because
        // ResultText returns whatever the shim's last pass produced.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run keeps the blocking native calls off the caller's thread.
            return await Task.Run(() => Recognize(imagePath, requested)).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private IReadOnlyList<string> LoadLanguages()
    {
        try
        {
            // Ask for the size first.
            LanguagesJson(null, 0, out var needed);
            // A size of 0 or 1 holds at most the NUL, so there are no languages.
            if (needed <= 1)
            {
                return Array.Empty<string>();
            }

            var buffer = new byte[needed];
            if (LanguagesJson(buffer, needed, out _) != 0)
            {
                return Array.Empty<string>();
            }

            // needed counts the trailing NUL, so only needed - 1 bytes are decoded; a needed of 12
            // gives 11 bytes of JSON.
            var json = Encoding.UTF8.GetString(buffer, 0, needed - 1);
            // A JSON null deserialises to null and becomes an empty list.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new();

            _logger.LogInformation(
                "Vision text recognition available — {Count} language(s)",
                parsed.Count);
            return parsed;
        }
        catch (Exception exception)
        {
            // The native library is only loaded on first call, so a missing
            // or broken build surfaces here.
            _logger.LogWarning(exception, "Vision text recognition is not available");
            return Array.Empty<string>();
        }
    }

    private string Recognize(string imagePath, string? requested)
    {
        var result = RecognizeNative(imagePath, requested, out var lineCount);
        if (result != 0)
        {
            _logger.LogWarning(
                "Text recognition failed (shim result {Result})", result);
            return string.Empty;
        }

        // A NULL/0 buffer asks for the size.
        ResultText(null, 0, out var needed);
        if (needed <= 1)
        {
            return string.Empty;
        }

        var buffer = new byte[needed];
        if (ResultText(buffer, needed, out _) != 0)
        {
            _logger.LogWarning("Could not read recognised text back from the shim");
            return string.Empty;
        }

        // Dropping the trailing NUL.
        var text = Encoding.UTF8.GetString(buffer, 0, needed - 1);

        _logger.LogDebug(
            "Recognised {Lines} line(s), {Chars} character(s)", lineCount, text.Length);
        return text;
    }
}
