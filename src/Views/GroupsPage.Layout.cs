/*
 * Builds the groups page in code: it registers page styles, then puts create and join toolbar
 * buttons and a pull-to-refresh group list with an empty state inside the app chrome layout.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Controls;
using TodoReminderApp.Extensions;

namespace TodoReminderApp.Views;

public partial class GroupsPage
{
    private void InitializeComponent()
    {
        PageRoot = this;

        BackgroundColor = Color.FromArgb("#F8FAFC");
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);
        SetBinding(TitleProperty, Translate("Groups_Title"));

        // Styles
        var cardFrameStyle = new Style(typeof(Frame)) { BasedOn = FindStyle("ChromeSectionFrame") };
        cardFrameStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFFFF") });
        cardFrameStyle.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = Color.FromArgb("#E2E8F0") });
        cardFrameStyle.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Frame.CornerRadiusProperty, Value = 16f });
        cardFrameStyle.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Frame.HasShadowProperty, Value = false });
        Resources.Add("GroupsCardFrame", cardFrameStyle);

        var titleLabelStyle = new Style(typeof(Label));
        titleLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 18d });
        titleLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        titleLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#0F172A") });
        Resources.Add("GroupsTitleLabel", titleLabelStyle);

        var bodyLabelStyle = new Style(typeof(Label));
        bodyLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
        bodyLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#475569") });
        Resources.Add("GroupsBodyLabel", bodyLabelStyle);

        var metaLabelStyle = new Style(typeof(Label));
        metaLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
        metaLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#64748B") });
        Resources.Add("GroupsMetaLabel", metaLabelStyle);

        var toolbarPrimaryStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionPrimaryButton") };
        toolbarPrimaryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#2563EB") });
        toolbarPrimaryStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#FFFFFF") });
        toolbarPrimaryStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 0d });
        toolbarPrimaryStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 14 });
        Resources.Add("GroupsToolbarPrimaryButton", toolbarPrimaryStyle);

        var toolbarSecondaryStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionSecondaryButton") };
        toolbarSecondaryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFFFF") });
        toolbarSecondaryStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#0F172A") });
        toolbarSecondaryStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#CBD5E1") });
        toolbarSecondaryStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        toolbarSecondaryStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 14 });
        Resources.Add("GroupsToolbarSecondaryButton", toolbarSecondaryStyle);

        var softActionStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionSecondaryButton") };
        softActionStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFFFF") });
        softActionStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#0F172A") });
        softActionStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#CBD5E1") });
        softActionStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        softActionStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 8) });
        softActionStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 12 });
        softActionStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
        Resources.Add("GroupsSoftActionButton", softActionStyle);

        var primaryActionStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionPrimaryButton") };
        primaryActionStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#2563EB") });
        primaryActionStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#FFFFFF") });
        primaryActionStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 8) });
        primaryActionStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 12 });
        primaryActionStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
        Resources.Add("GroupsPrimaryActionButton", primaryActionStyle);

        var accentActionStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionSecondaryButton") };
        accentActionStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFF7ED") });
        accentActionStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#C2410C") });
        accentActionStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#FED7AA") });
        accentActionStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        accentActionStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 8) });
        accentActionStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 12 });
        accentActionStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
        accentActionStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
        Resources.Add("GroupsAccentActionButton", accentActionStyle);

        var dangerActionStyle = new Style(typeof(Button)) { BasedOn = FindStyle("ChromeActionSecondaryButton") };
        dangerActionStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FEE2E2") });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#B91C1C") });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#FECACA") });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(10, 8) });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 12 });
        dangerActionStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
        Resources.Add("GroupsDangerActionButton", dangerActionStyle);

        // Chrome and toolbar actions
        var chrome = new AppChromeLayout();
        chrome.SetBinding(AppChromeLayout.TitleTextProperty, new Binding("Title", source: this));

        var toolbarActions = new HorizontalStackLayout { Spacing = 8 };

        var toolbarCreateButton = new Button();
        toolbarCreateButton.SetBinding(Button.TextProperty, Translate("Groups_Create"));
        toolbarCreateButton.SetBinding(Button.CommandProperty, new Binding("OnCreateGroupCommand"));
        toolbarCreateButton.Style = (Style)Resources["GroupsToolbarPrimaryButton"];
        toolbarActions.Children.Add(toolbarCreateButton);

        var toolbarJoinButton = new Button();
        toolbarJoinButton.SetBinding(Button.TextProperty, Translate("Groups_Join"));
        toolbarJoinButton.SetBinding(Button.CommandProperty, new Binding("OnJoinGroupCommand"));
        toolbarJoinButton.Style = (Style)Resources["GroupsToolbarSecondaryButton"];
        toolbarActions.Children.Add(toolbarJoinButton);

        chrome.SetValue(AppChromeLayout.RightActionsContentProperty, toolbarActions);

        // Group list
        refreshView = new RefreshView();
        refreshView.Refreshing += OnRefreshed;

        groupsCollectionView = new CollectionView { Margin = new Thickness(10) };
        groupsCollectionView.ItemTemplate = new DataTemplate(new GroupItemTemplateLoader { Root = this }.LoadDataTemplate);

        // Empty state
        var emptyView = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 16,
            Padding = new Thickness(20)
        };

        var emptyTitleLabel = new Label
        {
            FontSize = 18,
            TextColor = Color.FromArgb("#0F172A"),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        emptyTitleLabel.SetBinding(Label.TextProperty, Translate("Groups_Empty"));
        emptyView.Children.Add(emptyTitleLabel);

        var emptyHintLabel = new Label
        {
            FontSize = 16,
            TextColor = Color.FromArgb("#64748B"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        emptyHintLabel.SetBinding(Label.TextProperty, Translate("Groups_EmptyHint"));
        emptyView.Children.Add(emptyHintLabel);

        var emptyActions = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 10
        };

        var emptyCreateButton = new Button();
        emptyCreateButton.SetBinding(Button.TextProperty, Translate("Groups_Create"));
        emptyCreateButton.Style = (Style)Resources["GroupsToolbarPrimaryButton"];
        emptyCreateButton.SetBinding(Button.CommandProperty, new Binding("OnCreateGroupCommand"));
        emptyActions.Children.Add(emptyCreateButton);

        var emptyJoinButton = new Button();
        emptyJoinButton.SetBinding(Button.TextProperty, Translate("Groups_Join"));
        emptyJoinButton.Style = (Style)Resources["GroupsToolbarSecondaryButton"];
        emptyJoinButton.SetBinding(Button.CommandProperty, new Binding("OnJoinGroupCommand"));
        emptyActions.Children.Add(emptyJoinButton);

        emptyView.Children.Add(emptyActions);
        groupsCollectionView.EmptyView = emptyView;

        refreshView.Content = groupsCollectionView;

        var innerGrid = new Grid();
        innerGrid.Children.Add(refreshView);

        var bodyGrid = new Grid();
        bodyGrid.Children.Add(innerGrid);

        chrome.SetValue(AppChromeLayout.BodyContentProperty, bodyGrid);
        Content = chrome;
    }

    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local))
        {
            return local as Style;
        }

        // Page resources are checked first and application resources second. A key found in
        // neither returns null, which leaves a style's BasedOn without a base.
        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true)
        {
            return shared as Style;
        }

        return null;
    }
}
