/*
 * Maintains one authenticated SignalR hub connection that turns server reminder pushes into local
 * notifications, channel handling and the ReminderReceived event. StartAsync, ForceReconnectAsync
 * and StopAsync take _connectionSemaphore around changes to the connection. StartAsync builds a
 * fresh connection on each attempt, using the current token. A lost connection first goes through
 * the client's automatic reconnect. Once Closed fires, a one-shot 30-second timer calls StartAsync
 * again and is rearmed after each failed connection attempt until one succeeds or StopAsync sets
 * _isManualStop.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public class SignalRService
{
    private readonly IAuthService _authService;
    private readonly INotificationService _notificationService;
    private readonly INotificationChannelClientService _notificationChannelClientService;
    private HubConnection? _connection;
    private Timer? _reconnectTimer;
    /// <summary>
    /// Set by StopAsync and Dispose so the Closed handler does not arm the reconnect timer after a
    /// deliberate shutdown.
    /// </summary>
    private bool _isManualStop;
    private const int ReconnectIntervalMs = 30000; // 处理重连间隔为30秒

    public event EventHandler<ReminderMessage>? ReminderReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? TestMessageReceived;

    private string HubUrl = "http://192.168.2.106:8000/hubs/reminder";

    // 添加线程安全的连接访问
    private readonly SemaphoreSlim _connectionSemaphore = new(1, 1);

    public SignalRService(
        IAuthService authService,
        INotificationService notificationService,
        INotificationChannelClientService notificationChannelClientService,
        IConfiguration config)
    {
        _authService = authService;
        _notificationService = notificationService;
        _notificationChannelClientService = notificationChannelClientService;
        HubUrl = config["HubUrl"] ?? HubUrl;
    }

    public async Task StartAsync()
    {
        // Cleared before waiting on the semaphore so that any later Closed event from this
        // connection schedules reconnects again.
        _isManualStop = false;
        await _connectionSemaphore.WaitAsync();

        try
        {
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                Console.WriteLine("SignalR: Connection already exists and is connected");
                return;
            }

            // 如果是重连，先清理现有连接
            if (_connection != null)
            {
                // A stale or disconnected connection is stopped if needed, then disposed and
                // dropped before a new one is built.
                await CleanupConnectionAsync();
            }

            var token = await _authService.GetTokenAsync();
            // Without a token the method returns quietly and, unlike the failure path, arms no
            // reconnect timer, so nothing retries until StartAsync is called again.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            Console.WriteLine("SignalR: Creating new connection...");
            
            _connection = new HubConnectionBuilder()
                .WithUrl(HubUrl, options =>
                {
                    // The token is captured once. The client's automatic reconnects reuse it, and
                    // only a new StartAsync fetches a fresh one.
                    options.AccessTokenProvider = () => Task.FromResult(token);
                })
                .WithAutomaticReconnect()
                .Build();

            // Handlers are attached before StartAsync so no hub messages or state changes are
            // missed right after connecting.
            RegisterEventHandlers();

            await _connection.StartAsync();
            ConnectionStatusChanged?.Invoke(this, "connected");
            Console.WriteLine($"SignalR: Connection started successfully. ConnectionId: {_connection.ConnectionId}");
            StopReconnectTimer();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SignalR connection error: {ex.Message}");
            ConnectionStatusChanged?.Invoke(this, "failed");
            // The retry is armed before cleanup, and StartReconnectTimer replaces any earlier
            // timer, so repeated failures keep a single pending attempt.
            StartReconnectTimer();
            // 连接失败时清理
            if (_connection != null)
            {
                await CleanupConnectionAsync();
            }
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    private void RegisterEventHandlers()
    {
        if (_connection == null) return;

        // 注册连接状态变化的处理
        _connection.Reconnecting += error =>
        {
            Console.WriteLine($"SignalR: Reconnecting... Error: {error?.Message}");
            ConnectionStatusChanged?.Invoke(this, "reconnecting");
            return Task.CompletedTask;
        };

        _connection.Reconnected += connectionId =>
        {
            Console.WriteLine($"SignalR: Reconnected with ID: {connectionId}");
            ConnectionStatusChanged?.Invoke(this, "connected");
            StopReconnectTimer();
            return Task.CompletedTask;
        };

        // Closed fires once the automatic reconnect gives up or the connection is stopped. Only
        // unplanned closes rearm the 30-second retry.
        _connection.Closed += error =>
        {
            Console.WriteLine($"SignalR: Connection closed. Error: {error?.Message}");
            ConnectionStatusChanged?.Invoke(this, "disconnected");
            
            // 只在非手动停止时启动重连
            if (!_isManualStop)
            {
                StartReconnectTimer();
            }
            return Task.CompletedTask;
        };

        // Direct and group reminders share one path, so both produce notifications and the
        // ReminderReceived event alike.
        _connection.On<ReminderMessage>("ReceiveReminder", (reminder) =>
        {
            Console.WriteLine($"SignalR: Received ReceiveReminder - TodoId: {reminder?.TodoId}, Title: {reminder?.Title}");
            OnReminderReceived(reminder);
        });

        _connection.On<ReminderMessage>("ReceiveGroupReminder", (reminder) =>
        {
            Console.WriteLine($"SignalR: Received ReceiveGroupReminder - TodoId: {reminder?.TodoId}, Title: {reminder?.Title}");
            OnReminderReceived(reminder);
        });

        _connection.On<string>("TestMessage", (message) =>
        {
            Console.WriteLine($"SignalR: Received TestMessage: {message}");
            TestMessageReceived?.Invoke(this, message);
        });
    }

    private void StartReconnectTimer()
    {
        StopReconnectTimer();
        // The due time is 30 seconds and the period of -1 disables repeating, so each timer fires
        // once. A failed StartAsync inside it arms the next timer, which forms the retry loop.
        _reconnectTimer = new Timer(async _ =>
        {
            Console.WriteLine("SignalR: Attempting to reconnect...");
            try
            {
                await StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SignalR: Reconnect attempt failed: {ex.Message}");
            }
        }, null, ReconnectIntervalMs, -1); // 设置为单次执行
    }

    private void StopReconnectTimer()
    {
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    public HubConnectionState? GetConnectionState()
    {
        return _connection?.State;
    }

    public string? GetConnectionId()
    {
        return _connection?.ConnectionId;
    }

    public async Task SendTestMessage()
    {
        try
        {
            // Sending needs a live connection; otherwise an InvalidOperationException is thrown.
            // Every error is logged and rethrown to the caller.
            if (_connection?.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("SendTestMessage", 
                    $"Test from client at {DateTime.Now:HH:mm:ss}");
                Console.WriteLine("SignalR: Test message sent");
            }
            else
            {
                Console.WriteLine($"SignalR: Cannot send test message - connection state: {_connection?.State}");
                throw new InvalidOperationException($"连接状态不正确: {_connection?.State}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Send test message error: {ex}");
            throw;
        }
    }

    // 添加强制重连方法
    public async Task ForceReconnectAsync()
    {
        // Restarts the existing connection object after a one-second pause and does nothing when
        // none exists. The Closed handler fires on this stop and, with _isManualStop false, arms
        // the reconnect timer. When that timer later fires, StartAsync returns early if this
        // restart left the connection connected.
        await _connectionSemaphore.WaitAsync();
        try
        {
            if (_connection != null)
            {
                await _connection.StopAsync();
                await Task.Delay(1000);
                await _connection.StartAsync();
                Console.WriteLine("SignalR: Force reconnect completed");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Force reconnect error: {ex}");
            throw;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    public async Task StopAsync()
    {
        // The flag and timer are handled before the semaphore so that the Closed event raised by
        // the stop below does not schedule a reconnect.
        _isManualStop = true;
        StopReconnectTimer();
        
        await _connectionSemaphore.WaitAsync();
        try
        {
            if (_connection != null)
            {
                await _connection.StopAsync();
                await _connection.DisposeAsync();
                _connection = null;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error stopping SignalR connection: {ex.Message}");
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Callers hold the semaphore. The field is nulled in finally, so even a failed stop or dispose
    /// leaves no connection behind for the next StartAsync.
    /// </summary>
    private async Task CleanupConnectionAsync()
    {
        if (_connection != null)
        {
            try
            {
                if (_connection.State == HubConnectionState.Connected)
                {
                    await _connection.StopAsync();
                }
                await _connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during connection cleanup: {ex.Message}");
            }
            finally
            {
                _connection = null;
                Console.WriteLine("SignalR: Connection cleaned up");
            }
        }
    }

    /// <summary>
    /// Each step has its own try block so that a failing notification or channel call does not
    /// prevent the steps after it. The order is local notification, then channel handling, then the
    /// ReminderReceived event.
    /// </summary>
    private async void OnReminderReceived(ReminderMessage reminder)
    {
        try
        {
            await _notificationService.ShowReminderAsync(reminder);
        }
        catch (Exception notificationError)
        {
            Console.WriteLine("Show reminder error: " + notificationError.Message);
        }

        try
        {
            await _notificationChannelClientService.HandleReminderAsync(reminder);
        }
        catch (Exception channelError)
        {
            Console.WriteLine("Handle reminder channel error: " + channelError.Message);
        }

        try
        {
            ReminderReceived?.Invoke(this, reminder);
        }
        catch (Exception handlerError)
        {
            Console.WriteLine("Reminder received callback error: " + handlerError.Message);
        }
    }

    public async Task MarkReminderAsReadAsync(int todoId)
    {
        try
        {
            // Marking as read is skipped silently when not connected, and hub errors are logged
            // instead of thrown.
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("MarkReminderAsRead", todoId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Mark reminder as read error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Unlike StopAsync, this disposes without taking the semaphore and blocks on DisposeAsync
        // until it completes.
        _isManualStop = true;
        StopReconnectTimer();
        _connectionSemaphore?.Dispose();
        _connection?.DisposeAsync().AsTask().Wait();
    }
}
