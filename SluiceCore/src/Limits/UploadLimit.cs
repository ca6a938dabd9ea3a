namespace Sluice.Core.Limits;

/// <summary>
/// One app's upload cap.
/// </summary>
public sealed record UploadLimit(string ExePath, long BytesPerSecond);
