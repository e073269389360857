// Stand-in for the app's backend (which can't be had): who is connected to the reminder hub, and the
// due reminders to push to them.
using StubServer.Hubs;

namespace StubServer;

public partial class ServerStore
{
    private readonly Dictionary<int, int> _hubConnections = [];

    public void HubConnected(int userId)
    {
        lock (_gate) _hubConnections[userId] = _hubConnections.GetValueOrDefault(userId) + 1;
    }

    public void HubDisconnected(int userId)
    {
        lock (_gate) _hubConnections[userId] = _hubConnections.GetValueOrDefault(userId) - 1;
    }

    /// <summary>
    /// Pending todos whose remind time has passed and that were not sent for that time yet, for users
    /// who are connected; each is marked sent so it goes out once.
    /// </summary>
    public List<(int UserId, ReminderMessage Message)> TakeDueReminders(DateTime nowUtc)
    {
        lock (_gate)
        {
            var due = _todos.Where(t => !t.IsCompleted && t.RemindTimeUtc <= nowUtc && t.ReminderSentForUtc != t.RemindTimeUtc
                                        && _hubConnections.GetValueOrDefault(t.UserId) > 0).ToList();
            foreach (var todo in due)
            {
                todo.ReminderSentForUtc = todo.RemindTimeUtc;
            }

            return due.Select(t => (t.UserId, new ReminderMessage(t.Id, t.Title, t.Description,
                DateTime.SpecifyKind(t.RemindTimeUtc, DateTimeKind.Utc), PriorityName(t.Priority), t.IsRepeated))).ToList();
        }
    }

    public void MarkReminderRead(int userId, int todoId)
    {
        lock (_gate)
        {
            var todo = _todos.FirstOrDefault(t => t.Id == todoId && t.UserId == userId);
            if (todo is not null)
            {
                todo.ReminderReadAtUtc = DateTime.UtcNow;
            }
        }
    }
}
