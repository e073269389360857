// Stand-in for the platform part that the Android and Windows heads play: the user's answers to alerts,
// prompts and action sheets. A test queues them; each dialog is written out and logged.
using Microsoft.Maui.Controls.Internals;

namespace TodoReminderApp.HeadlessHost;

/// <summary>Answers dialogs from queues a test fills; an empty queue answers cancel.</summary>
public static class HeadlessDialogs
{
    /// <summary>A dialog that appeared: Kind is "Alert", "ActionSheet" or "Prompt".</summary>
    public sealed record Dialog(string Kind, string? Title, string? Message, IReadOnlyList<string> Buttons, object? Answer);

    private static readonly object Gate = new();
    private static readonly Queue<bool> AlertAnswers = new();
    private static readonly Queue<string?> TextAnswers = new();
    private static readonly List<Dialog> Log = new();

    /// <summary>Queues the answer of the next two-button alert: true for accept, false for cancel.</summary>
    public static void Enqueue(bool accept)
    {
        lock (Gate) AlertAnswers.Enqueue(accept);
    }

    /// <summary>Queues the answer of the next prompt (the text typed, null to cancel) or action sheet (the button chosen).</summary>
    public static void Enqueue(string? answer)
    {
        lock (Gate) TextAnswers.Enqueue(answer);
    }

    /// <summary>Every dialog shown so far, oldest first (a copy).</summary>
    public static IReadOnlyList<Dialog> Shown
    {
        get { lock (Gate) return Log.ToArray(); }
    }

    /// <summary>Empties the queues and the log.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            AlertAnswers.Clear();
            TextAnswers.Clear();
            Log.Clear();
        }
    }

    // An alert with only a cancel button has nothing to choose: it answers false and takes no queued answer.
    internal static Task<bool> Alert(AlertArguments a)
    {
        lock (Gate)
        {
            var answer = a.Accept != null && AlertAnswers.TryDequeue(out var accept) && accept;
            Record("Alert", a.Title, a.Message, [a.Accept, a.Cancel], answer);
            return Task.FromResult(answer);
        }
    }

    internal static Task<string> ActionSheet(ActionSheetArguments a)
    {
        lock (Gate)
        {
            var answer = TextAnswers.TryDequeue(out var text) ? text : null;
            Record("ActionSheet", a.Title, null, [.. a.Buttons, a.Destruction, a.Cancel], answer);
            return Task.FromResult(answer!);
        }
    }

    internal static Task<string> Prompt(PromptArguments a)
    {
        lock (Gate)
        {
            var answer = TextAnswers.TryDequeue(out var text) ? text : null;
            Record("Prompt", a.Title, a.Message, [a.Accept, a.Cancel], answer);
            return Task.FromResult(answer!);
        }
    }

    private static void Record(string kind, string? title, string? message, string?[] buttons, object? answer)
    {
        var shown = buttons.Where(b => b != null).Select(b => b!).ToArray();
        Log.Add(new Dialog(kind, title, message, shown, answer));
        Console.WriteLine($"[{kind}] {title}: {message} [{string.Join(" | ", shown)}] -> {answer ?? "(none)"}");
    }
}
