using System.Net.Http.Json;
using GarvaZo.Web.Models;

namespace GarvaZo.App.Services;

/// <summary>API-backed access to the user's portfolios.</summary>
public sealed class PortfoliosApiClient(HttpClient http)
{
    /// <summary>
    /// Routes are relative to the HttpClient's BaseAddress.
    /// </summary>
    private readonly HttpClient _http = http;

    /// <summary>Your portfolios (summary rows). Empty if not signed in or offline.</summary>
    public async Task<List<PortfolioListItemDto>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync("/api/portfolios", ct);
            // A JSON null body on success becomes an empty list, and a non-success status also
            // yields empty rather than an exception.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<List<PortfolioListItemDto>>(ct) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>One portfolio's holdings (by id), for the detail screen.</summary>
    public async Task<PortfolioDetailDto?> GetDetailAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetAsync($"/api/portfolios/{id}", ct);
            // Null stands for any non-success status, transport error or cancellation alike.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<PortfolioDetailDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>One portfolio's dashboard summary (by id), or null on failure.</summary>
    public async Task<DashboardDto?> GetSummaryAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            // Same fail-soft rule as the detail call: null on any failure.
            var resp = await _http.GetAsync($"/api/portfolios/{id}/summary", ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<DashboardDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>Create a portfolio. Returns its summary row, or null on failure.</summary>
    public async Task<PortfolioListItemDto?> CreateAsync(CreatePortfolioRequest request, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/portfolios", request, ct);
            // A success whose body is JSON null also returns null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<PortfolioListItemDto>(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>Delete a portfolio. True on success.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        try { return (await _http.DeleteAsync($"/api/portfolios/{id}", ct)).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Record a transaction in a portfolio. True on success.</summary>
    public async Task<bool> AddTransactionAsync(Guid portfolioId, AddTransactionRequest request, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync($"/api/portfolios/{portfolioId}/transactions", request, ct);
            // Only the status is checked; any response body is ignored.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Delete a transaction. True on success.</summary>
    public async Task<bool> DeleteTransactionAsync(Guid txnId, CancellationToken ct = default)
    {
        // Transactions are deleted by their own id, on a route outside the portfolio.
        try { return (await _http.DeleteAsync($"/api/transactions/{txnId}", ct)).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>AI review of a portfolio; returns null on failure.</summary>
    public async Task<AiGenerationDto?> ReviewAsync(Guid portfolioId, CancellationToken ct = default)
    {
        try
        {
            // Sent with no request body; null on any failure.
            var resp = await _http.PostAsync($"/api/portfolios/{portfolioId}/review", null, ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<AiGenerationDto>(ct) : null;
        }
        catch { return null; }
    }
}
