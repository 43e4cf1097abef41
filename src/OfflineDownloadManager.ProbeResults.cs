/*
 * Declares two private immutable records nested in the partial class, carrying source-probe
 * results and a byte-range plan.
 */
namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    private sealed record DownloadSourceProbe(Uri Url, string Kind, string Extension, string MediaType, bool PartialRanges, long Length);

    private sealed record ProgressiveRangePlan(long TotalBytes, string MediaType);
}
