namespace TodoReminderApp.Models;

/// <summary>
/// The fields every backend reply shares, so ApiService can mark a failure without knowing T.
/// </summary>
public interface IApiResponseLike
{
    bool Success { get; set; }
    int Code { get; set; }
    string? Message { get; set; }
    Dictionary<string, string[]>? Errors { get; set; }
}

/// <summary>
/// The backend's reply envelope: { success, code, message, data, errors }.
/// </summary>
public class ApiResponse<T> : IApiResponseLike
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
    public Dictionary<string, string[]>? Errors { get; set; }
}
