// Stand-in for the Android and Windows heads: starts the app through MauiProgram.CreateMauiApp on the
// headless platform, prints each page that appears (alerts and notifications print themselves), and
// runs until stopped (Ctrl+C).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using TodoReminderApp;
using TodoReminderApp.HeadlessHost;

HeadlessPlatform.Init();
var app = MauiProgram.CreateMauiApp(builder => builder.UseHeadlessHost());
await HeadlessPlatform.Dispatcher!.DispatchAsync(() =>
{
    var window = HeadlessPlatform.Attach(app);
    Console.WriteLine($"[page] {window.Page?.GetType().Name}");
    Application.Current!.PageAppearing += (_, page) => Console.WriteLine($"[page] {page.GetType().Name}");
});

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
