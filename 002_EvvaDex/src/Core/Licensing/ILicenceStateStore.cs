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
