/*
 * Wraps one HttpClient that sends JSON requests to the backend API. It attaches an Authorization
 * header from the token provider and turns every outcome into a typed result instead of a thrown
 * exception. Each public verb method passes a request factory to SendWithAutoRefreshAsync, which
 * can rebuild and resend the request after a 401 once a token refresh has run under a lock. When T
 * implements IApiResponseLike, failures are written into it: Success false, the HTTP status as
 * Code, and a message and field errors taken from the body. Exceptions are logged to the console
 * and come back as a code-500 shell where T allows one.
 */
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public class ApiService : IApiService
{
    private readonly HttpClient _httpClient;
    private readonly ITokenProvider _tokenProvider;
    /// <summary>
    /// Lets only one refresh run at a time. A caller waiting here still performs its own refresh
    /// once it gets the lock; it does not reuse a refresh that just finished.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Case-insensitive options without a string enum converter. They serve POST, PUT, DELETE and
    /// PATCH responses and are the first attempt when parsing error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new ReferencePreservedListJsonConverterFactory()
        }
    };
    /// <summary>
    /// DefaultJsonOptions plus JsonStringEnumConverter, so enum values sent as names parse.
    /// GetAsync uses these directly, and error payloads and the token refresh fall back to them
    /// when the default options fail.
    /// </summary>
    private static readonly JsonSerializerOptions EnumJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter(),
            new ReferencePreservedListJsonConverterFactory()
        }
    };

    // API地址 - 根据您的后端配置修改
    private string BaseUrl = "http://192.168.2.106:8000/api/";

    /// <summary>
    /// The BaseUrlApi configuration value, when present, replaces the built-in default and becomes
    /// BaseAddress. Keep its trailing slash: with a base ending in /api/, the endpoint Auth/login
    /// resolves to /api/Auth/login, but without the slash the api segment would be replaced.
    /// </summary>
    public ApiService(ITokenProvider tokenProvider, IConfiguration config)
    {
        _tokenProvider = tokenProvider;
        BaseUrl = config["BaseUrlApi"] ?? BaseUrl;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(BaseUrl)
        };
    }

    /// <summary>
    /// Builds a new request on every call and reads the authorization header at that moment, so a
    /// retry after a refresh carries the new token. A blank header value means the request goes out
    /// with no Authorization header.
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string endpoint, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, endpoint);
        var authHeader = await _tokenProvider.GetAuthorizationHeaderValueAsync();

        if (!string.IsNullOrWhiteSpace(authHeader))
        {
            request.Headers.TryAddWithoutValidation("Authorization", authHeader);
        }

        if (content is not null)
        {
            request.Content = content;
        }

        return request;
    }

    /// <summary>
    /// GET is the only verb parsed with EnumJsonOptions on success.
    /// </summary>
    public async Task<T> GetAsync<T>(string endpoint)
    {
        try
        {
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Get, endpoint));
            return await DeserializeResponseAsync<T>(response, EnumJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"GET request error: {ex.Message}");
            return CreateExceptionResponse<T>(ex.Message);
        }
    }

    public async Task<T> PostAsync<T>(string endpoint, object data)
    {
        try
        {
            // The lambda calls CreateJsonContent each time it runs. A retried request therefore
            // gets fresh content instead of content already disposed along with the first request.
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Post, endpoint, CreateJsonContent(data)));
            return await DeserializeResponseAsync<T>(response, DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"POST request error: {ex.Message}");
            return CreateExceptionResponse<T>(ex.Message);
        }
    }
    /// <summary>
    /// Unlike PostAsync, wraps the parsed body in an outer ApiResponse&lt;T&gt; so the caller also
    /// sees the HTTP status, the message extracted from the body and the field errors. Success
    /// needs both a 2xx status and a non-null Data.
    /// </summary>
    public async Task<ApiResponse<T>> PostAsyncres<T>(string endpoint, object data)
    {
        try
        {
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Post, endpoint, CreateJsonContent(data)));
            var responseJson = await response.Content.ReadAsStringAsync();
            // A body that parses with the default options is kept as is, even on an error status.
            // Only a null result goes through TryDeserializeApiPayload, which retries with enum
            // options or builds a shell marked with the status.
            var directResult = TryDeserialize<T>(responseJson, DefaultJsonOptions);
            var message = Helpers.ApiErrorTranslator.Translate(ExtractMessage(responseJson), (int)response.StatusCode);

            directResult ??= TryDeserializeApiPayload<T>(responseJson, response.StatusCode);

            return new ApiResponse<T>
            {
                Success = response.IsSuccessStatusCode && directResult is not null,
                Data = directResult,
                Message = message,
                Code = (int)response.StatusCode,
                Errors = ExtractErrors(responseJson)
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"POST request error: {ex.Message}");
            // No Data is set here, so callers must handle a null Data with code 500.
            return new ApiResponse<T>
            {
                Success = false,
                Code = 500,
                Message = Helpers.ApiErrorTranslator.Translate(ex.Message, 500)
            };
        }
    }

    public async Task<T> PutAsync<T>(string endpoint, object data)
    {
        try
        {
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Put, endpoint, CreateJsonContent(data)));
            return await DeserializeResponseAsync<T>(response, DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"PUT request error: {ex.Message}");
            return CreateExceptionResponse<T>(ex.Message);
        }
    }

    public async Task<T> DeleteAsync<T>(string endpoint)
    {
        try
        {
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Delete, endpoint));
            return await DeserializeResponseAsync<T>(response, DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"DELETE request error: {ex.Message}");
            return CreateExceptionResponse<T>(ex.Message);
        }
    }

    public async Task<T> PatchAsync<T>(string endpoint, object? data = null)
    {
        try
        {
            // A null data sends a PATCH with no body at all, not a JSON null.
            using var response = await SendWithAutoRefreshAsync(() => CreateRequestAsync(HttpMethod.Patch, endpoint, data is null ? null : CreateJsonContent(data)));
            return await DeserializeResponseAsync<T>(response, DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"PATCH request error: {ex.Message}");
            return CreateExceptionResponse<T>(ex.Message);
        }
    }

    /// <summary>
    /// Sends the request once. On a 401 it discards that response, tries a refresh and sends a
    /// rebuilt request a second time, whether or not the refresh succeeded. If that second attempt
    /// also gets a 401, all stored tokens are cleared, which ends the session for later calls. At
    /// most two requests plus one refresh call go out, and the caller must dispose the returned
    /// response.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithAutoRefreshAsync(Func<Task<HttpRequestMessage>> requestFactory)
    {
        using var request = await requestFactory();
        var response = await _httpClient.SendAsync(request);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The first 401 body is dropped; only the retry's response reaches the caller.
        response.Dispose();

        if (!await TryRefreshAccessTokenAsync())
        {
            // The factory reads the header again, so if the stored token changed while this call
            // waited, the retry carries the new one.
            using var retryUnauthorized = await requestFactory();
            var retryResponse = await _httpClient.SendAsync(retryUnauthorized);
            if (retryResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                await _tokenProvider.SetTokensAsync(null, null, null);
            }
            return retryResponse;
        }

        using var retryRequest = await requestFactory();
        var refreshedResponse = await _httpClient.SendAsync(retryRequest);
        if (refreshedResponse.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _tokenProvider.SetTokensAsync(null, null, null);
        }
        return refreshedResponse;
    }

    /// <summary>
    /// Posts the stored refresh token. On a successful ApiResponse with a non-blank Token, it
    /// stores the new access token, refresh token and serialized user. It returns false for a blank
    /// refresh token, a non-2xx status, an unparsable or unsuccessful body, or any exception, and
    /// it releases the lock in every case.
    /// </summary>
    private async Task<bool> TryRefreshAccessTokenAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            var refreshToken = await _tokenProvider.GetRefreshTokenAsync();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            // Built directly instead of through CreateRequestAsync, so the refresh call carries no
            // Authorization header and does not pass through SendWithAutoRefreshAsync again.
            using var refreshRequest = new HttpRequestMessage(HttpMethod.Post, "Auth/refresh")
            {
                Content = CreateJsonContent(new
                {
                    RefreshToken = refreshToken
                })
            };

            using var refreshResponse = await _httpClient.SendAsync(refreshRequest);
            if (!refreshResponse.IsSuccessStatusCode)
            {
                return false;
            }

            var refreshJson = await refreshResponse.Content.ReadAsStringAsync();
            // Tries the default options first, then the enum-aware ones, in case the login data
            // carries enums sent as names.
            var refreshData =
                TryDeserialize<ApiResponse<LoginResponse>>(refreshJson, DefaultJsonOptions)
                ?? TryDeserialize<ApiResponse<LoginResponse>>(refreshJson, EnumJsonOptions);

            if (refreshData?.Success != true || refreshData.Data is null || string.IsNullOrWhiteSpace(refreshData.Data.Token))
            {
                return false;
            }

            await _tokenProvider.SetTokensAsync(
                refreshData.Data.Token,
                refreshData.Data.RefreshToken,
                refreshData.Data.User is null ? null : JsonSerializer.Serialize(refreshData.Data.User));

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Uses the serializer's default settings, not the class options, so property names keep their
    /// declared casing: RefreshToken goes out as RefreshToken.
    /// </summary>
    private static StringContent CreateJsonContent(object data)
    {
        var json = JsonSerializer.Serialize(data);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// On 2xx, an empty or unparsable body falls back to a new T. For an empty body such as a 204,
    /// an IApiResponseLike result is marked Success true with Code 204. An unparsable non-empty 2xx
    /// body returns the shell with Success left unset. Non-2xx responses go to
    /// TryDeserializeApiPayload.
    /// </summary>
    private async Task<T> DeserializeResponseAsync<T>(HttpResponseMessage response, JsonSerializerOptions options)
    {
        var responseJson = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            var result = TryDeserialize<T>(responseJson, options) ?? CreateApiResponseShell<T>();
            if (string.IsNullOrWhiteSpace(responseJson) && result is IApiResponseLike emptyResponse)
            {
                emptyResponse.Success = true;
                emptyResponse.Code = (int)response.StatusCode;
            }

            return result;
        }

        return TryDeserializeApiPayload<T>(responseJson, response.StatusCode);
    }

    /// <summary>
    /// Turns an error body into T by trying both option sets, then an empty shell. An
    /// IApiResponseLike payload is forced to Success false with the HTTP status as Code. It keeps
    /// errors it already parsed, else takes the body's errors object, and translates its own
    /// message or, if that is blank, the body's message or title. Any other T is returned as
    /// parsed, or as default.
    /// </summary>
    private T TryDeserializeApiPayload<T>(string responseJson, HttpStatusCode statusCode)
    {
        var payload = TryDeserialize<T>(responseJson, DefaultJsonOptions)
            ?? TryDeserialize<T>(responseJson, EnumJsonOptions)
            ?? CreateApiResponseShell<T>();

        if (payload is not IApiResponseLike apiResponse)
        {
            return payload;
        }

        apiResponse.Success = false;
        apiResponse.Code = (int)statusCode;
        apiResponse.Errors ??= ExtractErrors(responseJson);
        apiResponse.Message = Helpers.ApiErrorTranslator.Translate(
            string.IsNullOrWhiteSpace(apiResponse.Message) ? ExtractMessage(responseJson) : apiResponse.Message,
            (int)statusCode);
        return payload;
    }

    /// <summary>
    /// Returns default for blank text and swallows every parse or conversion exception, so callers
    /// treat null as "could not parse" and chain fallbacks with ??.
    /// </summary>
    private static T? TryDeserialize<T>(string responseJson, JsonSerializerOptions options)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(responseJson, options);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Only an IApiResponseLike T carries the error. Any other T comes back as a bare new instance,
    /// or default, with no error information.
    /// </summary>
    private static T CreateExceptionResponse<T>(string message)
    {
        var payload = CreateApiResponseShell<T>();
        if (payload is IApiResponseLike apiResponse)
        {
            apiResponse.Success = false;
            apiResponse.Code = 500;
            apiResponse.Message = Helpers.ApiErrorTranslator.Translate(message, 500);
        }

        return payload;
    }

    /// <summary>
    /// Needs a parameterless constructor; a type without one, or whose constructor throws, yields
    /// default, which is null for reference types.
    /// </summary>
    private static T CreateApiResponseShell<T>()
    {
        try
        {
            return Activator.CreateInstance<T>();
        }
        catch
        {
            return default!;
        }
    }

    /// <summary>
    /// Reads a top-level errors object of string arrays. For example,
    /// {"errors":{"Email":["Required",""]}} gives Email mapped to [Required]. Non-array properties
    /// and blank messages are dropped, and a field left with no messages is omitted. A non-string
    /// array item throws, which stops parsing and returns only the fields collected so far.
    /// </summary>
    private static Dictionary<string, string[]> ExtractErrors(string responseJson)
    {
        var result = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return result;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            if (!document.RootElement.TryGetProperty("errors", out var errorsElement) || errorsElement.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            foreach (var property in errorsElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var messages = new List<string>();
                foreach (var item in property.Value.EnumerateArray())
                {
                    var message = item.GetString();
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        messages.Add(message);
                    }
                }

                if (messages.Count > 0)
                {
                    result[property.Name] = messages.ToArray();
                }
            }
        }
        catch
        {
            // 忽略解析失败，保持兼容性。
        }

        return result;
    }

    /// <summary>
    /// Prefers a string message property, then a string title property as used in problem-details
    /// bodies. Returns an empty string for blank text, a non-object root, invalid JSON, or when
    /// neither property is present.
    /// </summary>
    private static string ExtractMessage(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            if (root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
            {
                return messageElement.GetString() ?? string.Empty;
            }

            if (root.TryGetProperty("title", out var titleElement) && titleElement.ValueKind == JsonValueKind.String)
            {
                return titleElement.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // 忽略解析失败
        }

        return string.Empty;
    }
}
