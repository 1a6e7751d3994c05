/*
 * Sends every backend request through the one shared HttpClient. Login posts the credentials and
 * stores the returned token in SecureStorage under "token"; each other call first reads that token
 * and sets it as the client's Bearer header, then sends. Reads go through GetAsync, which turns
 * any failure into null, and writes through SendAsync, which turns the status into a bool; login,
 * password change and payment read their reply bodies through ReadAsync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.ViewModels;

// In the root namespace: pages and view models in every VELVELIA.Mobile.* namespace use it
// without a using of their own.
namespace VELVELIA.Mobile;

/// <summary>
/// The app's client for the hatchery backend. A failed call gives null, false or an unsuccessful
/// result instead of throwing, as its callers expect.
/// </summary>
public class AuthService
{
    /// <summary>
    /// A singleton, so the Authorization header written on its DefaultRequestHeaders stays in place
    /// between calls until the next write.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AuthService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ApiResponse<LoginResponse>> LoginAsync(string username, string password)
    {
        try
        {
            // The anonymous body is serialized with web defaults, so its properties go out
            // camel-cased.
            var response = await _httpClient.PostAsJsonAsync("api/Auth/login", new { Username = username, Password = password });
            // A reply that isn't JSON gives a fallback with Success false, e.g. a 502 with an HTML
            // page yields "Login failed (502)."
            var result = await ReadAsync<ApiResponse<LoginResponse>>(response)
                         ?? new ApiResponse<LoginResponse> { Message = $"Login failed ({(int)response.StatusCode})." };
            // The token is stored only on a successful reply with data; otherwise Success is
            // forced false, so callers never see success without a stored token.
            if (result.Success && result.Data != null)
                await SecureStorage.SetAsync("token", result.Data.Token);
            else
                result.Success = false;
            return result;
        }
        catch (HttpRequestException)
        {
            return new ApiResponse<LoginResponse> { Message = "Unable to reach the server. Check your connection." };
        }
    }

    public async Task<ChangePasswordResult> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        try
        {
            await SetAuthHeaderAsync();
            var response = await _httpClient.PostAsJsonAsync("api/Auth/change-password", new { CurrentPassword = currentPassword, NewPassword = newPassword });
            // Success needs both a 2xx status and Success in the body; a 401 with no JSON body
            // gives "Password change failed (401)."
            var result = await ReadAsync<ApiResponse<LoginResponse>>(response);
            return new ChangePasswordResult(response.IsSuccessStatusCode && result?.Success == true,
                result?.Message ?? $"Password change failed ({(int)response.StatusCode}).", result?.Data);
        }
        catch (HttpRequestException)
        {
            return new ChangePasswordResult(false, "Unable to reach the server. Check your connection.");
        }
    }

    /// <summary>
    /// Each getter returns null on a network failure, a non-2xx status or unreadable JSON alike, so
    /// callers can't tell these apart.
    /// </summary>
    public Task<HatcheryProfileDto?> GetHatcheryProfileAsync() => GetAsync<HatcheryProfileDto>("api/Hatchery/profile");

    public Task<HatcheryFullDetailsDto?> GetHatcheryFullDetailsAsync() => GetAsync<HatcheryFullDetailsDto>("api/Hatchery/full-details");

    public Task<ProfileStatusDto?> GetProfileStatusDtoAsync() => GetAsync<ProfileStatusDto>("api/Hatchery/profile-status");

    public Task<List<SelectableSpeciesItem>?> GetSpeciesMastersAsync() => GetAsync<List<SelectableSpeciesItem>>("api/Masters/species");

    public Task<List<ProductionStageMaster>?> GetProductionStageMastersAsync() => GetAsync<List<ProductionStageMaster>>("api/Masters/production-stages");

    public Task<List<RemarksMaster>?> GetRemarksMastersAsync() => GetAsync<List<RemarksMaster>>("api/Masters/remarks");

    public Task<List<EnergySourceMasterItem>?> GetEnergySourceMastersAsync() => GetAsync<List<EnergySourceMasterItem>>("api/Masters/energy-sources");

    public Task<List<ServerBroodstockTransactionDto>?> GetServerBroodstockTransactionsAsync() => GetAsync<List<ServerBroodstockTransactionDto>>("api/Broodstock");

    public Task<List<ServerSeedProductionTransactionDto>?> GetServerSeedProductionTransactionsAsync() => GetAsync<List<ServerSeedProductionTransactionDto>>("api/SeedProduction");

    /// <summary>
    /// Each sender reports only whether the status was 2xx; any reply body is not read.
    /// </summary>
    public Task<bool> PushBroodstockAsync(List<MobileBroodstockPushDto> items) => SendAsync(HttpMethod.Post, "api/Broodstock/push", items);

    public Task<bool> PushSeedProductionAsync(List<MobileSeedProductionPushDto> items) => SendAsync(HttpMethod.Post, "api/SeedProduction/push", items);

    public Task<bool> UpdateInfrastructureAsync(InfrastructureDto dto) => SendAsync(HttpMethod.Put, "api/Hatchery/infrastructure", dto);

    public Task<bool> UpdateEnergyAsync(EnergyDto dto) => SendAsync(HttpMethod.Post, "api/Hatchery/energy", dto);

    public Task<bool> UpdateWaterSourceAsync(string waterSource) => SendAsync(HttpMethod.Put, "api/Hatchery/water-source", new { WaterSource = waterSource });

    public Task<bool> UpdateSpeciesAsync(SpeciesDto dto) => SendAsync(HttpMethod.Put, "api/Hatchery/species", dto);

    public Task<bool> UpdateCoordinatesAsync(UpdateHatcheryCoordinatesDto dto) => SendAsync(HttpMethod.Put, "api/Hatchery/coordinates", dto);

    public Task<List<HatcheryPriceDto>?> GetHatcheryPricesAsync() => GetAsync<List<HatcheryPriceDto>>("api/Pricing");

    public Task<bool> SaveHatcheryPricesAsync(List<HatcheryPriceUpsertMobileDto> prices) => SendAsync(HttpMethod.Post, "api/Pricing", prices);

    public Task<List<FarmerDto>?> GetFarmersAsync() => GetAsync<List<FarmerDto>>("api/Farmers");

    public Task<FarmerAccountSummaryDto?> GetFarmerAccountSummaryAsync(int farmerId) => GetAsync<FarmerAccountSummaryDto>($"api/Farmers/{farmerId}/summary");

    public Task<List<FarmerOrderMobileDto>?> GetFarmerOrderHistoryAsync(int farmerId, DateTime? from, DateTime? to)
        => GetAsync<List<FarmerOrderMobileDto>>($"api/Farmers/{farmerId}/orders{RangeQuery(from, to)}");

    public Task<FarmerPaymentLedgerDto?> GetFarmerPaymentLedgerAsync(int farmerId, DateTime? from, DateTime? to)
        => GetAsync<FarmerPaymentLedgerDto>($"api/Farmers/{farmerId}/ledger{RangeQuery(from, to)}");

    public async Task<CreateReceivePaymentResultMobileDto?> CreateReceivePaymentAsync(CreateReceivePaymentMobileDto request)
    {
        try
        {
            await SetAuthHeaderAsync();
            var response = await _httpClient.PostAsJsonAsync("api/Payments/receive", request);
            // A non-2xx status gives null without reading the body; a 2xx body that isn't valid
            // JSON also gives null.
            return response.IsSuccessStatusCode ? await ReadAsync<CreateReceivePaymentResultMobileDto>(response) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null dates format as empty, so no range gives "?from=&amp;to="; set dates use yyyy-MM-dd.
    /// </summary>
    private static string RangeQuery(DateTime? from, DateTime? to)
        => $"?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";

    private async Task SetAuthHeaderAsync()
    {
        // Read fresh on each call, so a token stored by a new login is used by the next request.
        var token = await SecureStorage.GetAsync("token");
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private async Task<T?> GetAsync<T>(string url) where T : class
    {
        try
        {
            await SetAuthHeaderAsync();
            // This call throws on a non-2xx status, which the catch below turns into null.
            return await _httpClient.GetFromJsonAsync<T>(url);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<bool> SendAsync(HttpMethod method, string url, object body)
    {
        try
        {
            await SetAuthHeaderAsync();
            // The body is serialized with web defaults, as the JSON helpers above do.
            var response = await _httpClient.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>();
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
