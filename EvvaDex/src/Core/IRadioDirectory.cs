namespace EvvaDex.Core;

/// <summary>
/// Loads internet radio stations and their categories.
/// </summary>
public interface IRadioDirectory
{
    /// <summary>
    /// When refresh is true, results are fetched again instead of reused.
    /// </summary>
    Task<IReadOnlyList<RadioStation>> StationsAsync(RadioQuery query, bool refresh, CancellationToken token);

    /// <summary>
    /// When countries is true, stations are grouped by country instead of by category.
    /// </summary>
    Task<IReadOnlyList<RadioCategory>> CategoriesAsync(bool countries, bool refresh, CancellationToken token);
}
