/*
 * Shows groups as cards in a list and passes each card action to GroupsViewModel. The constructor
 * makes a new view model as the binding context and points the list at its Groups collection. Both
 * page appearance and pull-to-refresh call LoadGroupsAsync. Card buttons carry their Group as
 * CommandParameter, and the click handlers recover it and call the matching view model method.
 */
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class GroupsPage : ContentPage
{
    private GroupsPage PageRoot;
    private RefreshView refreshView;
    private CollectionView groupsCollectionView;

    public GroupsPage()
    {
        InitializeComponent();
        // This must come before the next line, because ViewModel reads BindingContext; with it
        // unset, the cast yields null and reading Groups throws.
        BindingContext = new ViewModels.GroupsViewModel();
        groupsCollectionView.ItemsSource = ViewModel.Groups;
    }

    /// <summary>
    /// The cast throws if BindingContext is ever set to something other than a GroupsViewModel.
    /// </summary>
    private GroupsViewModel ViewModel => (GroupsViewModel)BindingContext;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so coming back to this page reloads the groups.
        await ViewModel.LoadGroupsAsync();
    }

    /// <summary>
    /// Pull-to-refresh: loads the list, then stops the spinner, which does not stop by itself.
    /// </summary>
    private async void OnRefreshed(object? sender, EventArgs e)
    {
        await ViewModel.LoadGroupsAsync();
        refreshView.IsRefreshing = false;
    }

    /// <summary>
    /// The card buttons carry their Group as CommandParameter.
    /// </summary>
    private static Group? GroupOf(object? sender) => (sender as Button)?.CommandParameter as Group;

    private async void OnViewMembersClicked(object? sender, EventArgs e)
    {
        // When the sender is not a Button, or its parameter is not a Group, GroupOf gives null and
        // the click does nothing. The four handlers below follow the same pattern.
        if (GroupOf(sender) is { } group) await ViewModel.ViewMembersAsync(group);
    }

    private async void OnManageMembersClicked(object? sender, EventArgs e)
    {
        if (GroupOf(sender) is { } group) await ViewModel.ManageMembersAsync(group);
    }

    private async void OnLeaveGroupClicked(object? sender, EventArgs e)
    {
        if (GroupOf(sender) is { } group) await ViewModel.LeaveGroupAsync(group);
    }

    private async void OnEditGroupClicked(object? sender, EventArgs e)
    {
        if (GroupOf(sender) is { } group) await ViewModel.EditGroupAsync(group);
    }

    private async void OnDeleteGroupClicked(object? sender, EventArgs e)
    {
        if (GroupOf(sender) is { } group) await ViewModel.DeleteGroupAsync(group);
    }

    /// <summary>
    /// The list's item template: each card is built by the page's card template.
    /// </summary>
    private sealed class GroupItemTemplateLoader
    {
        /// <summary>
        /// Must be set before LoadDataTemplate is called, or that call throws.
        /// </summary>
        public GroupsPage Root { get; set; }

        public object LoadDataTemplate() => Root.CreateGroupItemTemplate().CreateContent();
    }

    /// <summary>
    /// Static, so every GroupsPage shares this template, but the factory runs once per card and
    /// builds fresh views for each one.
    /// </summary>
    public static DataTemplate GroupItemTemplate { get; } = new DataTemplate(() =>
    {
        var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, nameof(Group.GroupName));

        var idLabel = new Label();
        idLabel.SetBinding(Label.TextProperty, new Binding(nameof(Group.Id), stringFormat: "ID: {0}"));

        var descriptionLabel = new Label();
        descriptionLabel.SetBinding(Label.TextProperty, nameof(Group.Description));
        // Hides the label only when Description equals the empty string exactly.
        var emptyDescriptionTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding(nameof(Group.Description)),
            Value = string.Empty
        };
        emptyDescriptionTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
        descriptionLabel.Triggers.Add(emptyDescriptionTrigger);

        var createTimeLabel = new Label { FontSize = 12 };
        createTimeLabel.SetBinding(Label.TextProperty, new Binding(nameof(Group.CreateTime), stringFormat: "{0:yyyy-MM-dd HH:mm}"));

        var tapGesture = new TapGestureRecognizer();
        // The "." path binds to the card's item itself, the Group, which is what GroupOf expects
        // to find.
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

        var editButton = new Button { Text = "Edit" };
        editButton.SetBinding(Button.CommandParameterProperty, ".");
        // Edit and Delete show only for the creator. The Leave trigger below does the opposite, so
        // each card shows either Edit and Delete, or Leave.
        editButton.SetBinding(VisualElement.IsVisibleProperty, nameof(Group.IsCreator));

        var deleteButton = new Button { Text = "Delete" };
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(Group.IsCreator));
        deleteButton.SetBinding(Button.CommandParameterProperty, ".");

        var leaveButton = new Button { Text = "Leave" };
        var creatorTrigger = new DataTrigger(typeof(Button))
        {
            Binding = new Binding(nameof(Group.IsCreator)),
            Value = true
        };
        creatorTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
        leaveButton.Triggers.Add(creatorTrigger);
        leaveButton.SetBinding(Button.CommandParameterProperty, ".");

        var buttons = new HorizontalStackLayout { Spacing = 8 };
        buttons.Children.Add(editButton);
        buttons.Children.Add(deleteButton);
        buttons.Children.Add(leaveButton);

        var content = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(10) };
        content.Children.Add(nameLabel);
        content.Children.Add(idLabel);
        content.Children.Add(descriptionLabel);
        content.Children.Add(createTimeLabel);
        content.Children.Add(buttons);
        content.GestureRecognizers.Add(tapGesture);

        return content;
    });
}
