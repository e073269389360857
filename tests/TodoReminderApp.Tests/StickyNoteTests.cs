/*
 * Tests the sticky-note list and editor view models through the JSON render state they hand to the
 * page: browsing by day, week and month, adding and editing notes, image upload, the preview
 * document and deletion. The helpers serialize BuildRenderState to a JsonElement and read either
 * the selected day's note titles or a period's per-day count label. Notes are seeded directly in
 * the server store or saved through the editor. After an edit the tests wait until the list's
 * state shows the change.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class StickyNoteTests
{
    private static readonly DateTime Day = new(2030, 5, 15);

    /// <summary>
    /// Serializing and re-reading the state lets the tests check exactly the property names and
    /// values the page receives.
    /// </summary>
    private static JsonElement State(StickyNotesViewModel list) => JsonSerializer.SerializeToElement(list.BuildRenderState());

    private static string[] DayTitles(StickyNotesViewModel list)
        => State(list).GetProperty("Day").GetProperty("Notes").EnumerateArray().Select(n => n.GetProperty("Title").GetString()!).ToArray();

    /// <summary>
    /// Single throws if the period has no entry, or more than one, for the date. The count label is
    /// returned as a string.
    /// </summary>
    private static string? CountOn(JsonElement period, string date)
        => period.GetProperty("Days").EnumerateArray().Single(d => d.GetProperty("Date").GetString() == date).GetProperty("CountLabel").GetString();

    [Fact]
    public async Task Browse_a_days_notes_by_week_and_month_and_jump_to_a_month()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        // May 22 is exactly one week after Day, June 3 falls in the next month, and September 10
        // is the target of the month jump.
        store.AddStickyNote(user.Id, new DateOnly(2030, 5, 15), "A", "");
        store.AddStickyNote(user.Id, new DateOnly(2030, 5, 22), "B", "");
        store.AddStickyNote(user.Id, new DateOnly(2030, 6, 3), "C", "");
        store.AddStickyNote(user.Id, new DateOnly(2030, 9, 10), "D", "");
        var list = services.GetRequiredService<StickyNotesViewModel>();
        await list.LoadAsync();

        await list.SetSelectedDateAsync(Day);
        Assert.Equal(["A"], DayTitles(list));
        Assert.Equal("1", CountOn(State(list).GetProperty("Week"), "2030-05-15"));
        // Moving one week forward moves the selected date to May 22, whose note is B.
        await list.NavigatePeriodAsync(1, "week");
        Assert.Equal(["B"], DayTitles(list));
        await list.NavigateWeekAsync(-1);
        Assert.Equal(["A"], DayTitles(list));

        await list.SetCalendarViewAsync("month");
        var month = State(list).GetProperty("Month");
        // The month grid always has 42 cells, six rows of seven, here spanning some days outside
        // May.
        Assert.Equal(42, month.GetProperty("Days").GetArrayLength());
        Assert.Equal("1", CountOn(month, "2030-05-22"));
        await list.NavigatePeriodAsync(1, "month");
        Assert.Equal("1", CountOn(State(list).GetProperty("Month"), "2030-06-03"));
        // Moving one month forward selects the 1st of the new month, not the same day number.
        Assert.Equal("2030-06-01", State(list).GetProperty("Day").GetProperty("Date").GetString());
        await list.NavigatePeriodAsync(-1, "month");
        Assert.Equal(5, State(list).GetProperty("Month").GetProperty("Month").GetInt32());

        await list.JumpMonthAsync(2030, 9);
        await list.SetSelectedDateAsync(new DateTime(2030, 9, 10));
        Assert.Equal(["D"], DayTitles(list));
        // The jump and the later day selection keep the view in month mode.
        Assert.Equal("month", State(list).GetProperty("View").GetProperty("Mode").GetString());
    }

    [Fact]
    public async Task Add_a_note_for_a_day_then_edit_it_and_the_list_follows()
    {
        using var services = await TestHost.CreateServicesAsync();
        await TestHost.SignInNewUserAsync(services);
        var list = services.GetRequiredService<StickyNotesViewModel>();
        await list.LoadAsync();
        await list.SetSelectedDateAsync(Day);

        var editor = services.GetRequiredService<StickyNoteDetailViewModel>();
        // A null id with a date opens a new note for that date, which the render state reports as
        // NoteDate.
        await editor.InitializeAsync(null, Day);
        var note = JsonSerializer.SerializeToElement(await editor.BuildRenderStateAsync()).GetProperty("Note");
        Assert.Equal("2030-05-15", note.GetProperty("NoteDate").GetString());
        // The page sends camelCase keys. This save passes the date back unchanged.
        await editor.SaveFromJsonAsync(JsonSerializer.Serialize(new { title = "Groceries", contentHtml = "<p>milk</p>", noteDate = note.GetProperty("NoteDate").GetString() }));
        await TestHost.WaitUntilAsync(() => DayTitles(list).SequenceEqual(["Groceries"]));

        var id = Guid.Parse(State(list).GetProperty("Day").GetProperty("Notes")[0].GetProperty("Id").GetString()!);
        var edit = services.GetRequiredService<StickyNoteDetailViewModel>();
        // An id with a null date loads the existing note, including its HTML content.
        await edit.InitializeAsync(id, null);
        Assert.Equal("<p>milk</p>", JsonSerializer.SerializeToElement(await edit.BuildRenderStateAsync()).GetProperty("Note").GetProperty("ContentHtml").GetString());
        await edit.SaveFromJsonAsync("""{"title":"Groceries and bread","contentHtml":"<p>milk &amp; bread</p>","noteDate":"2030-05-15"}""");
        await TestHost.WaitUntilAsync(() => DayTitles(list).SequenceEqual(["Groceries and bread"]));
        // The preview is the content's text, with tags removed and the &amp; entity decoded to &.
        Assert.Equal("milk & bread", State(list).GetProperty("Day").GetProperty("Notes")[0].GetProperty("Preview").GetString());

        // A note with neither title nor content is refused, and the page is given the reason.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => edit.SaveFromJsonAsync("""{"title":" ","contentHtml":""}"""));
        Assert.Contains("title or some content", refused.Message);
    }

    [Fact]
    public async Task An_inserted_image_is_uploaded_served_and_kept_in_the_saved_note()
    {
        using var services = await TestHost.CreateServicesAsync();
        await TestHost.SignInNewUserAsync(services);
        var editor = services.GetRequiredService<StickyNoteDetailViewModel>();
        await editor.InitializeAsync(null, Day);
        // A unique temp name keeps parallel or repeated runs from colliding.
        var png = Path.Combine(Path.GetTempPath(), $"photo-{Guid.NewGuid():N}.png");
        // These bytes are written to the .png file and later compared with what the image URL
        // serves.
        var bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/x8AAwMCAO+ip1sAAAAASUVORK5CYII=");
        await File.WriteAllBytesAsync(png, bytes);

        HeadlessFilePicker.Enqueue(png);
        var image = await editor.PickImageAsync();
        Assert.Equal(Path.GetFileName(png), image!.FileName);
        using var http = new HttpClient();
        // Downloading the returned URL must give back the uploaded bytes.
        Assert.Equal(bytes, await http.GetByteArrayAsync(image.ImageUrl));

        // No noteDate is sent, so the saved note keeps the date the editor was opened with.
        await editor.SaveFromJsonAsync(JsonSerializer.Serialize(new { title = "Photo", contentHtml = $"<p>look</p><img src=\"{image.ImageUrl}\" alt=\"{image.FileName}\">" }));
        var saved = Assert.Single(await services.GetRequiredService<StickyNoteService>().GetAllAsync());
        Assert.Contains($"src=\"{image.ImageUrl}\"", saved.ContentHtml);
        // The saved HTML's one img tag counts as one image.
        Assert.Equal(1, StickyNoteService.GetImageCount(saved));
        Assert.Equal(Day, saved.NoteDate);

        // A file that is not an image is refused; a cancelled pick uploads nothing.
        var text = Path.ChangeExtension(png, ".txt");
        await File.WriteAllTextAsync(text, "not an image");
        HeadlessFilePicker.Enqueue(text);
        await Assert.ThrowsAsync<InvalidOperationException>(editor.PickImageAsync);
        // With nothing queued the picker behaves as cancelled, and null comes back without an
        // upload.
        Assert.Null(await editor.PickImageAsync());
    }

    [Fact]
    public async Task Preview_shows_the_title_dates_and_content_with_loadable_images()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        // The content holds a server-relative image path.
        var stored = server.Store.AddStickyNote(user.Id, new DateOnly(2030, 5, 15), "Trip", "<p>Pack</p><img src=\"/api/StickyNote/images/x.png\">");
        var list = services.GetRequiredService<StickyNotesViewModel>();
        await list.LoadAsync();

        var payloadJson = JsonSerializer.Serialize(await list.BuildPreviewRenderStateAsync(list.GetLoadedNoteById(stored.Id)!));
        var note = JsonDocument.Parse(payloadJson).RootElement.GetProperty("Note");
        Assert.Equal("Trip", note.GetProperty("Title").GetString());
        Assert.Contains("2030", note.GetProperty("DateLabel").GetString());
        Assert.False(string.IsNullOrWhiteSpace(note.GetProperty("UpdatedLabel").GetString()));
        // The preview rewrites the relative src against the server's base URL, dropping the
        // leading slash because BaseUrl ends in one.
        Assert.Equal($"<p>Pack</p><img src=\"{server.BaseUrl}api/StickyNote/images/x.png\">", note.GetProperty("ContentHtml").GetString());

        var document = await StickyNotePreviewHtmlDocumentBuilder.BuildAsync(payloadJson);
        // The page document embeds the payload JSON as UTF-8 Base64 and replaces its placeholder
        // token.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)), document.Html);
        Assert.DoesNotContain("__STICKY_NOTE_PREVIEW", document.Html);
    }

    [Fact]
    public async Task Delete_removes_the_note_and_the_list_refreshes()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var kept = store.AddStickyNote(user.Id, new DateOnly(2030, 5, 15), "Keep", "");
        var gone = store.AddStickyNote(user.Id, new DateOnly(2030, 5, 15), "Gone", "");
        var list = services.GetRequiredService<StickyNotesViewModel>();
        await list.LoadAsync();
        await list.SetSelectedDateAsync(Day);
        Assert.Equal(2, DayTitles(list).Length);

        // Deleting a stored note returns true. The list then refreshes without the note, so it is
        // awaited.
        Assert.True(await list.DeleteNoteAsync(gone.Id));
        await TestHost.WaitUntilAsync(() => DayTitles(list).SequenceEqual(["Keep"]));
        Assert.Null(await list.GetNoteByIdAsync(gone.Id));
        // A second delete of the same id returns false.
        Assert.False(await list.DeleteNoteAsync(gone.Id));

        // The page deleted a note itself (syncDelete): the list drops it at once.
        store.DeleteStickyNote(user.Id, kept.Id);
        list.ApplyDeletedNote(kept.Id);
        // No wait is needed here: ApplyDeletedNote updates the list's state directly.
        Assert.Empty(DayTitles(list));
    }
}
