/*
 * Shows the user's groups from GroupApiService and lets the user create, open or delete one. The
 * list reloads each time the page appears. After a successful create or delete, the page calls
 * LoadGroups again instead of editing the list in place. Failures are shown as alerts rather than
 * passed up.
 */
using Microsoft.Maui.Controls;
using TodoReminderApp.Services;
using System;

namespace TodoReminderApp.Views
{
    public partial class GroupsPage : ContentPage
    {
        private readonly GroupApiService _groupService;

        public GroupsPage()
        {
            InitializeComponent();
            _groupService = new GroupApiService();
        }

        /// <summary>
        /// Reloads on every appearance, so returning from another page shows current data.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadGroups();
        }

        private async System.Threading.Tasks.Task LoadGroups()
        {
            try
            {
                var groups = await _groupService.GetGroupsAsync();
                GroupsCollection.ItemsSource = groups;
                // The empty state and the list are toggled as opposites. A null result would throw
                // here and end in the error alert.
                EmptyState.IsVisible = groups.Count == 0;
                GroupsCollection.IsVisible = groups.Count > 0;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to load groups: " + ex.Message, "OK");
            }
        }

        private async void OnNewGroupClicked(object sender, EventArgs e)
        {
            string name = await DisplayPromptAsync("New Group", "Enter group name:",
                maxLength: 50);

            // A cancelled prompt gives null, so both cancel and a blank name end here without
            // calling the service.
            if (string.IsNullOrWhiteSpace(name)) return;

            try
            {
                await _groupService.CreateGroupAsync(name);
                await LoadGroups();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Could not create group: " + ex.Message, "OK");
            }
        }

        private void OnOpenGroupClicked(object sender, EventArgs e)
        {
            // Only acts when the button's CommandParameter holds a Group. Any other value does
            // nothing.
            if (sender is Button btn && btn.CommandParameter is TodoReminderApp.Models.Group group)
            {
                Shell.Current.GoToAsync($"groupdetail?groupId={group.Id}");
            }
        }

        private async void OnDeleteGroupClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is TodoReminderApp.Models.Group group)
            {
                bool confirm = await DisplayAlert("Delete Group",
                    $"Delete \"{group.Name}\" and all its tasks?", "Delete", "Cancel");
                // Deletion proceeds only after the user confirms.
                if (!confirm) return;

                try
                {
                    await _groupService.DeleteGroupAsync(group.Id);
                    await LoadGroups();
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "Could not delete group: " + ex.Message, "OK");
                }
            }
        }
    }
}
