// Stand-in for the app's backend (which can't be had): the users' sticky notes, and the images
// uploaded for them, kept to be served back by address.
namespace StubServer;

public sealed class ServerStickyNote
{
    public Guid Id { get; init; }
    public int UserId { get; init; }
    public DateOnly NoteDate { get; set; }
    public string Title { get; set; } = "";
    public string ContentHtml { get; set; } = "";
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; set; }
}

public partial class ServerStore
{
    private readonly List<ServerStickyNote> _stickyNotes = [];
    private readonly Dictionary<string, byte[]> _noteImages = [];

    public ServerStickyNote AddStickyNote(int userId, DateOnly noteDate, string title, string contentHtml)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var note = new ServerStickyNote
            {
                Id = Guid.NewGuid(), UserId = userId, NoteDate = noteDate, Title = title, ContentHtml = contentHtml,
                CreatedAtUtc = now, UpdatedAtUtc = now
            };
            _stickyNotes.Add(note);
            return note;
        }
    }

    /// <summary>The user's notes by day, newest edit first within a day.</summary>
    public List<ServerStickyNote> StickyNotesOf(int userId)
    {
        lock (_gate)
        {
            return _stickyNotes.Where(n => n.UserId == userId).OrderBy(n => n.NoteDate).ThenByDescending(n => n.UpdatedAtUtc).ToList();
        }
    }

    /// <summary>The note if it is the user's own, else null.</summary>
    public ServerStickyNote? FindStickyNote(int userId, Guid id)
    {
        lock (_gate)
        {
            return _stickyNotes.FirstOrDefault(n => n.Id == id && n.UserId == userId);
        }
    }

    /// <summary>Changes the user's own note; null when there is none with that id.</summary>
    public ServerStickyNote? UpdateStickyNote(int userId, Guid id, DateOnly noteDate, string title, string contentHtml)
    {
        lock (_gate)
        {
            var note = _stickyNotes.FirstOrDefault(n => n.Id == id && n.UserId == userId);
            if (note is not null)
            {
                (note.NoteDate, note.Title, note.ContentHtml, note.UpdatedAtUtc) = (noteDate, title, contentHtml, DateTime.UtcNow);
            }
            return note;
        }
    }

    public bool DeleteStickyNote(int userId, Guid id)
    {
        lock (_gate)
        {
            return _stickyNotes.RemoveAll(n => n.Id == id && n.UserId == userId) > 0;
        }
    }

    /// <summary>Keeps an image under a new unguessable name with the given extension; returns the name.</summary>
    public string AddNoteImage(string extension, byte[] content)
    {
        lock (_gate)
        {
            var name = Guid.NewGuid().ToString("N") + extension;
            _noteImages[name] = content;
            return name;
        }
    }

    public byte[]? FindNoteImage(string name)
    {
        lock (_gate)
        {
            return _noteImages.GetValueOrDefault(name);
        }
    }

    /// <summary>The note as the client reads it: the day as yyyy-MM-dd, times in <paramref name="zone"/>.</summary>
    public static object StickyNoteToClient(ServerStickyNote n, TimeZoneInfo? zone) => new
    {
        id = n.Id, noteDate = n.NoteDate.ToString("yyyy-MM-dd"), title = n.Title, contentHtml = n.ContentHtml,
        createdAt = ToClientTime(n.CreatedAtUtc, zone), updatedAt = ToClientTime(n.UpdatedAtUtc, zone)
    };
}
