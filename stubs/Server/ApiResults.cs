// Stand-in for the app's backend (which can't be had): the reply shapes every area uses, i.e. the
// app's ApiResponse { success, code, message, data, errors } and the "$values" list wrapper.
using System.Text.Json.Serialization;

namespace StubServer;

public sealed record ApiResponse(bool Success, int Code, string Message, object? Data, Dictionary<string, string[]>? Errors);

/// <summary>A list as the client reads it through <c>.Values</c>: { "$id": "1", "$values": [ ... ] }.</summary>
public sealed class RefList<T>(IEnumerable<T> items)
{
    [JsonPropertyName("$id")] public string Id => "1";
    [JsonPropertyName("$values")] public List<T> Values { get; } = items.ToList();
}

public sealed record PagedResult<T>(RefList<T> Items, int TotalCount, int Page, int PageSize, int TotalPages);

public static class ApiResults
{
    public static IResult Ok(object? data, string message = "OK") =>
        Results.Json(new ApiResponse(true, 200, message, data, null));

    /// <summary>A failure with the HTTP status and the same ApiResponse body, so the message reaches the caller.</summary>
    public static IResult Fail(int status, string message, Dictionary<string, string[]>? errors = null) =>
        Results.Json(new ApiResponse(false, status, message, null, errors), statusCode: status);

    /// <summary>A 400 with the message also filed under <paramref name="field"/> in errors.</summary>
    public static IResult Invalid(string field, string message) =>
        Fail(400, message, new() { [field] = [message] });

    public static RefList<T> List<T>(IEnumerable<T> items) => new(items);

    /// <summary>One page (1-based) of <paramref name="all"/>; page size defaults to 20, at most 200.</summary>
    public static PagedResult<T> Paged<T>(IReadOnlyList<T> all, int? page, int? pageSize)
    {
        var size = Math.Clamp(pageSize ?? 20, 1, 200);
        var number = Math.Max(page ?? 1, 1);
        var totalPages = (all.Count + size - 1) / size;
        return new PagedResult<T>(List(all.Skip((number - 1) * size).Take(size)), all.Count, number, size, totalPages);
    }
}
