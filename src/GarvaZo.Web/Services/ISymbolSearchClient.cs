/*
 * Declares one cancellable async lookup that returns symbol matches for a query string.
 */
using GarvaZo.Web.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace GarvaZo.Web.Services;

public interface ISymbolSearchClient
{
    Task<IReadOnlyList<SymbolMatch>> SearchAsync(string query, CancellationToken ct = default);
}
