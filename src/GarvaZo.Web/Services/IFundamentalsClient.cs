using GarvaZo.Web.Models;

namespace GarvaZo.Web.Services;

/// <summary>
/// Loads the fundamentals of one security.
/// </summary>
public interface IFundamentalsClient
{
    /// <summary>
    /// The symbol is passed as given; there is no normalisation in this contract.
    /// </summary>
    Task<SecurityFundamentals?> GetFundamentalsAsync(string symbol, CancellationToken ct = default);
}
