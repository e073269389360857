using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// Client of the external payment service (settings ExternalPayBaseUrl and ExternalPayApiKey):
/// creates an order for a plan and reads its state. Whether an order grants Pro is decided by the
/// app's server, which asks the payment service itself.
/// </summary>
public class ExternalPaymentService
{
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient = new();

    public ExternalPaymentService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>The text telling what is wrong with the payment settings; null when they are usable.</summary>
    public string? GetConfigurationIssue()
    {
        var localizer = LocalizationService.Instance;
        if (string.IsNullOrWhiteSpace(_configuration["ExternalPayApiKey"]))
        {
            return localizer.Get("Payment_ConfigMissingApiKey");
        }

        if (!Uri.TryCreate(_configuration["ExternalPayBaseUrl"], UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            return localizer.Get("Payment_InvalidBaseUrl");
        }

        return OperatingSystem.IsAndroid() && baseUri.IsLoopback ? localizer.Get("Payment_AndroidLocalhost") : null;
    }

    public async Task<ExternalPaymentOrder> CreateOrderAsync(string externalUserId, ProSubscriptionPlan plan, string channelCode, CancellationToken cancellationToken)
    {
        var request = CreateRequest(HttpMethod.Post, "orders");
        request.Content = JsonContent.Create(new { externalUserId, planId = plan.Id, amount = plan.Amount, channel = channelCode });
        return await SendAsync<ExternalPaymentOrder>(request, cancellationToken);
    }

    public async Task<ExternalPaymentOrderStatus> CheckOrderAsync(string orderId, CancellationToken cancellationToken)
        => await SendAsync<ExternalPaymentOrderStatus>(CreateRequest(HttpMethod.Get, $"orders/{Uri.EscapeDataString(orderId)}"), cancellationToken);

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var baseUrl = _configuration["ExternalPayBaseUrl"]!.TrimEnd('/') + "/";
        var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), path));
        request.Headers.Add("X-Api-Key", _configuration["ExternalPayApiKey"]);
        return request;
    }

    /// <summary>Failures throw with the service's text, which the plans page shows.</summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (request)
        using (var response = await _httpClient.SendAsync(request, cancellationToken))
        {
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException(string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text, null, response.StatusCode);
            }

            return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
                   ?? throw new HttpRequestException("The payment service sent an empty answer.");
        }
    }
}
