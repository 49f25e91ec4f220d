using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace EvvaDex.Core.Licensing;

public interface ILicenceStateStore
{
    Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes only when the stored revision equals expectedRevision, and returns false otherwise; a
    /// null state is passed in as the value to store.
    /// </summary>
    Task<bool> TryWriteAsync(SavedLicence? state, long expectedRevision, CancellationToken cancellationToken = default);
}

/// <summary>
/// The licence state kept on the device: version 1 holds a token, version 2 adds its retirement.
/// </summary>
public sealed record SavedLicence
{
    public int Version { get; init; } = 1;
    public long Revision { get; init; }
    public string Token { get; init; } = "";
    public DateTimeOffset LastObservedUtc { get; init; }
    public LicenceRetirement? Retirement { get; init; }

    /// <summary>
    /// A stored revision starts at 1, and a retirement always carries the GUID of its request.
    /// </summary>
    [JsonIgnore]
    public bool HasValidShape =>
        Revision > 0 && !string.IsNullOrEmpty(Token) &&
        (Version == 1 && Retirement is null ||
         Version == 2 && Retirement is not null &&
         Guid.TryParseExact(Retirement.RequestId, "D", out var id) && id != Guid.Empty);
}

/// <summary>
/// A deactivation of the stored paid licence: pending until the service confirms it.
/// </summary>
public sealed record LicenceRetirement
{
    public string RequestId { get; init; } = "";
    public bool Completed { get; init; }
}
