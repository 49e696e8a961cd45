namespace RALDANO.ScannerBridge.Contracts.Scanning;

/// <summary>Text recognition of a scanned page.</summary>
public interface IASWCNOcrService
{
    bool IsAvailable { get; }
    IReadOnlyList<string> SupportedLanguages { get; }
    Task<string> RecognizeAsync(string imagePath, IReadOnlyList<string>? languages = null);
}
