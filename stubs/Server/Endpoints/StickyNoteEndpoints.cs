// Stand-in for the app's backend (which can't be had): the caller's sticky notes and their images.
namespace StubServer.Endpoints;

public sealed record StickyNoteBody(DateOnly? NoteDate, string? Title, string? ContentHtml);

public sealed record NoteImageBody(string? FileName, string? ContentBase64);

public static class StickyNoteEndpoints
{
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp", [".bmp"] = "image/bmp"
    };

    public static void MapStickyNoteEndpoints(this WebApplication app)
    {
        var notes = app.MapGroup("/api/StickyNote").RequireUser();

        notes.MapGet("", (HttpContext context, ServerStore store, string? timeZoneId) =>
        {
            var zone = ServerStore.FindZone(timeZoneId);
            return ApiResults.Ok(ApiResults.List(store.StickyNotesOf(context.CurrentUser().Id).Select(n => ServerStore.StickyNoteToClient(n, zone))));
        });

        notes.MapGet("{id:guid}", (HttpContext context, ServerStore store, Guid id, string? timeZoneId) =>
            Reply(store.FindStickyNote(context.CurrentUser().Id, id), timeZoneId));

        notes.MapPost("", (HttpContext context, ServerStore store, StickyNoteBody body, string? timeZoneId) =>
            Refusal(body) ?? Reply(store.AddStickyNote(context.CurrentUser().Id, body.NoteDate!.Value, body.Title?.Trim() ?? "", body.ContentHtml ?? ""), timeZoneId, "Note created"));

        notes.MapPut("{id:guid}", (HttpContext context, ServerStore store, Guid id, StickyNoteBody body, string? timeZoneId) =>
            Refusal(body) ?? Reply(store.UpdateStickyNote(context.CurrentUser().Id, id, body.NoteDate!.Value, body.Title?.Trim() ?? "", body.ContentHtml ?? ""), timeZoneId, "Note saved"));

        notes.MapDelete("{id:guid}", (HttpContext context, ServerStore store, Guid id) =>
            store.DeleteStickyNote(context.CurrentUser().Id, id) ? ApiResults.Ok(null, "Note deleted") : NotFound());

        // JSON { fileName, contentBase64 }; the reply's imageUrl is rooted at this server.
        notes.MapPost("upload-image", (ServerStore store, NoteImageBody body) =>
        {
            var extension = Path.GetExtension(body.FileName ?? "").ToLowerInvariant();
            if (!ImageTypes.ContainsKey(extension))
            {
                return ApiResults.Invalid("FileName", "Only image files (png, jpg, gif, webp, bmp) can be uploaded.");
            }

            byte[] content;
            try
            {
                content = Convert.FromBase64String(body.ContentBase64 ?? "");
            }
            catch (FormatException)
            {
                content = [];
            }

            return content.Length == 0
                ? ApiResults.Invalid("ContentBase64", "The image is empty or not Base64.")
                : ApiResults.Ok(new { fileName = body.FileName, imageUrl = "/api/StickyNote/images/" + store.AddNoteImage(extension, content) }, "Image uploaded");
        });

        // <img> tags send no token, so images are served to whoever has their (unguessable) address.
        app.MapGet("/api/StickyNote/images/{name}", (ServerStore store, string name) =>
            store.FindNoteImage(name) is { } content ? Results.File(content, ImageTypes[Path.GetExtension(name)]) : Results.NotFound());
    }

    /// <summary>A 400 for a note without a day, or with neither a title nor content; null when fine.</summary>
    private static IResult? Refusal(StickyNoteBody body) =>
        body.NoteDate is null ? ApiResults.Invalid("NoteDate", "The note needs a date.")
        : string.IsNullOrWhiteSpace(body.Title) && string.IsNullOrWhiteSpace(body.ContentHtml) ? ApiResults.Invalid("Title", "A note needs a title or some content.")
        : null;

    private static IResult Reply(ServerStickyNote? note, string? timeZoneId, string message = "OK") =>
        note is null ? NotFound() : ApiResults.Ok(ServerStore.StickyNoteToClient(note, ServerStore.FindZone(timeZoneId)), message);

    private static IResult NotFound() => ApiResults.Fail(404, "The note was not found.");
}
