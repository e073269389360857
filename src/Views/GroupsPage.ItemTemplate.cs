/*
 * Builds, in code, the card shown for each group on the groups page: a header with the group's
 * name, id, optional description and creation time, a thin separator, and a block of action
 * buttons. The data bindings read from the item the card is bound to. Each button sends that same
 * item as its CommandParameter, and its Clicked event goes to a page handler. Styles and
 * converters come from FindResource, and localized captions come from Translate. The group's
 * IsCreator flag decides which buttons appear.
 */
using Microsoft.Maui.Controls.Xaml;
using TodoReminderApp.Extensions;
using TodoReminderApp.Models;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class GroupsPage : ContentPage
{
    private DataTemplate CreateGroupItemTemplate()
    {
        // The factory runs for each item view the list creates, so every card gets its own
        // controls and event subscriptions. Only the looked-up resources are shared between cards.
        return new DataTemplate(() =>
        {
            var root = new Grid { Padding = new Thickness(5) };

            // If a key is missing, FindResource returns null and the cast gives a null Style
            // rather than throwing.
            var card = new Frame
            {
                Style = (Style)FindResource("GroupsCardFrame"),
                Padding = new Thickness(15),
                CornerRadius = 16f,
                HasShadow = false
            };

            // Row 0 holds the header, row 1 the separator and row 2 the actions.
            var cardGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            // Header: name, number, description and creation time
            var infoStack = new StackLayout { Spacing = 8 };
            Grid.SetRow(infoStack, 0);

            // The star column gives the name whatever width is left, while the auto column keeps
            // the id block at its natural width on the right.
            var titleGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var nameLabel = new Label { Style = (Style)FindResource("GroupsTitleLabel") };
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(Group.GroupName)));
            titleGrid.Children.Add(nameLabel);

            var idStack = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(idStack, 1);

            var idCaption = new Label { Style = (Style)FindResource("GroupsMetaLabel") };
            idCaption.SetBinding(Label.TextProperty, Translate("Groups_GroupIdLabel"));
            idStack.Children.Add(idCaption);

            var idLabel = new Label { Style = (Style)FindResource("GroupsMetaLabel") };
            idLabel.SetBinding(Label.TextProperty, new Binding(nameof(Group.Id)));
            idStack.Children.Add(idLabel);

            titleGrid.Children.Add(idStack);
            infoStack.Children.Add(titleGrid);

            var descriptionLabel = new Label { Style = (Style)FindResource("GroupsBodyLabel") };
            descriptionLabel.SetBinding(Label.TextProperty, new Binding(nameof(Group.Description)));
            // Hiding the label when the description is null or empty avoids an empty slot, plus
            // its 8-unit spacing, in the header stack.
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(nameof(Group.Description), converter: (IValueConverter)FindResource("IsNotNullOrEmptyConverter")));
            infoStack.Children.Add(descriptionLabel);

            var timeStack = new HorizontalStackLayout { Spacing = 4 };

            var timeCaption = new Label { Style = (Style)FindResource("GroupsMetaLabel") };
            timeCaption.SetBinding(Label.TextProperty, Translate("Groups_CreateTimeLabel"));
            timeStack.Children.Add(timeCaption);

            var timeLabel = new Label { Style = (Style)FindResource("GroupsMetaLabel") };
            // The format shows a four-digit year, zero-padded month and day, and a 24-hour clock,
            // so an hour of 14 and a minute of 7 appear as 14:07.
            timeLabel.SetBinding(Label.TextProperty,
                new Binding(nameof(Group.CreateTime), stringFormat: "{0:yyyy/MM/dd HH:mm}"));
            timeStack.Children.Add(timeLabel);

            infoStack.Children.Add(timeStack);
            cardGrid.Children.Add(infoStack);

            // The separator is a one-pixel line between the header and the actions.
            var separator = new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromArgb("#E2E8F0"),
                Margin = new Thickness(0, 10)
            };
            Grid.SetRow(separator, 1);
            cardGrid.Children.Add(separator);

            // Actions
            var actionsStack = new VerticalStackLayout { Margin = new Thickness(2), Spacing = 8 };
            Grid.SetRow(actionsStack, 2);

            var memberGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };

            var viewButton = new Button { Style = (Style)FindResource("GroupsSoftActionButton") };
            Grid.SetColumn(viewButton, 0);
            viewButton.SetBinding(Button.TextProperty, Translate("Common_View"));
            viewButton.Clicked += OnViewMembersClicked;
            // Binding to "." makes the parameter the whole item, so the Clicked handler can take
            // the group from the button that raised the event.
            viewButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            memberGrid.Children.Add(viewButton);

            var manageButton = new Button { Style = (Style)FindResource("GroupsSoftActionButton") };
            Grid.SetColumn(manageButton, 1);
            manageButton.SetBinding(Button.TextProperty, Translate("Groups_ManageMembers"));
            manageButton.Clicked += OnManageMembersClicked;
            manageButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            manageButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(Group.IsCreator)));
            memberGrid.Children.Add(manageButton);

            // This button shares column 1 with the manage button. Its visibility runs the same
            // IsCreator flag through InvertedBoolConverter, so the two are meant to take turns in
            // that cell.
            var leaveButton = new Button { Style = (Style)FindResource("GroupsAccentActionButton") };
            Grid.SetColumn(leaveButton, 1);
            leaveButton.SetBinding(Button.TextProperty, Translate("Common_Leave"));
            leaveButton.Clicked += OnLeaveGroupClicked;
            leaveButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            leaveButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(nameof(Group.IsCreator), converter: (IValueConverter)FindResource("InvertedBoolConverter")));
            memberGrid.Children.Add(leaveButton);

            actionsStack.Children.Add(memberGrid);

            var creatorGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };
            // The edit and delete row is tied to IsCreator, so when it is hidden the vertical
            // stack closes up the space.
            creatorGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(Group.IsCreator)));

            var editButton = new Button { Style = (Style)FindResource("GroupsPrimaryActionButton") };
            Grid.SetColumn(editButton, 0);
            editButton.SetBinding(Button.TextProperty, Translate("Common_Edit"));
            editButton.Clicked += OnEditGroupClicked;
            editButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            creatorGrid.Children.Add(editButton);

            var deleteButton = new Button { Style = (Style)FindResource("GroupsDangerActionButton") };
            Grid.SetColumn(deleteButton, 1);
            deleteButton.SetBinding(Button.TextProperty, Translate("Common_Delete"));
            deleteButton.Clicked += OnDeleteGroupClicked;
            deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            creatorGrid.Children.Add(deleteButton);

            actionsStack.Children.Add(creatorGrid);
            cardGrid.Children.Add(actionsStack);

            card.Content = cardGrid;
            root.Children.Add(card);
            return root;
        });
    }

    /// <summary>
    /// The page's own dictionary is checked before the application's, so a page-level style
    /// overrides an app-wide one with the same key. The method returns null when neither dictionary
    /// has the key.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// The cast selects the typed ProvideValue, which returns a BindingBase directly. Null is
    /// passed as the service provider because no XAML parser is involved here.
    /// </summary>
    private static BindingBase Translate(string key)
    {
        return ((IMarkupExtension<BindingBase>)new TranslateExtension { Key = key }).ProvideValue(null);
    }
}
