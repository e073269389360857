// Stand-in for the outside AI providers (no model can run here). It answers the three protocols the
// app's AiProviderCatalog names, each at its path under /ai/ (a custom provider's base URL points at
// /ai/openai/v1, /ai/anthropic/v1 or /ai/gemini/v1beta): OpenAI-compatible chat/completions, Anthropic
// messages and Gemini models/{model}:generateContent. It refuses a request without the protocol's key
// header and builds its answer from the text it is sent: one todo per non-blank line of the user's
// text, titled with that line, the first due an hour after the "now" the app's prompt states and each
// next one an hour later, as the JSON object that prompt asks for.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StubServer.Endpoints;

public static class AiEndpoints
{
    public static void MapAiEndpoints(this WebApplication app)
    {
        app.MapPost("/ai/openai/v1/chat/completions", (HttpContext context, JsonObject body) =>
        {
            if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return MissingKey("Authorization: Bearer");
            var messages = body["messages"]?.AsArray() ?? [];
            var system = string.Join("\n", messages.Where(m => (string?)m?["role"] == "system").Select(m => (string?)m?["content"]));
            var user = (string?)messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
            return Results.Json(new
            {
                @object = "chat.completion",
                model = (string?)body["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = Answer(system, user) }, finish_reason = "stop" } }
            });
        });

        app.MapPost("/ai/anthropic/v1/messages", (HttpContext context, JsonObject body) =>
        {
            if (string.IsNullOrWhiteSpace(context.Request.Headers["x-api-key"]))
                return MissingKey("x-api-key");
            var user = (string?)(body["messages"]?.AsArray() ?? []).LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
            return Results.Json(new
            {
                type = "message",
                role = "assistant",
                model = (string?)body["model"],
                content = new[] { new { type = "text", text = Answer((string?)body["system"], user) } },
                stop_reason = "end_turn"
            });
        });

        app.MapPost("/ai/gemini/v1beta/models/{model}:generateContent", (HttpContext context, string model, JsonObject body) =>
        {
            if (string.IsNullOrWhiteSpace(context.Request.Headers["x-goog-api-key"]))
                return MissingKey("x-goog-api-key");
            var system = (string?)body["systemInstruction"]?["parts"]?[0]?["text"];
            var user = (string?)(body["contents"]?.AsArray() ?? []).LastOrDefault()?["parts"]?[0]?["text"];
            return Results.Json(new
            {
                candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = Answer(system, user) } } }, finishReason = "STOP" } },
                modelVersion = model
            });
        });
    }

    private static IResult MissingKey(string header) =>
        Results.Json(new { error = new { message = $"No API key: the {header} header is missing." } }, statusCode: 401);

    /// <summary>The todos read from the user's text, one per line, timed from the prompt's "now".</summary>
    private static string Answer(string? system, string? text)
    {
        var stated = Regex.Match(system ?? "", @"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}");
        var now = stated.Success ? DateTime.ParseExact(stated.Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : DateTime.Now;
        var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        return JsonSerializer.Serialize(new
        {
            matched = lines.Count > 0,
            message = lines.Count > 0 ? $"{lines.Count} todo(s), one per line." : "No reminder text was sent.",
            todos = lines.Select((line, i) => new
            {
                title = line,
                description = "",
                remindTime = now.AddHours(i + 1).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                isRepeated = false,
                repeatMode = "CustomInterval",
                repeatInterval = 0,
                repeatWeekDays = 0,
                repeatMonthDay = 0
            })
        });
    }
}
