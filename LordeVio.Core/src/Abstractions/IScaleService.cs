/*
 * ApplySettings sets the scale's port options, TryConnectAsync reports whether connecting worked,
 * and WeightChanged delivers nullable readings.
 */
namespace LordeVio.Core.Abstractions;

public interface IScaleService
{
    bool IsConnected { get; }
    decimal? LiveWeight { get; }

    int ParseFailureCount { get; }

    event EventHandler<decimal?>? WeightChanged;

    void ApplySettings(ScaleSettings settings);
    Task<bool> TryConnectAsync(CancellationToken ct = default);
    void Disconnect();
}
