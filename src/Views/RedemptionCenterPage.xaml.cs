using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Controls;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class RedemptionCenterPage : ContentPage
{
    private readonly RedemptionCenterViewModel _viewModel;
    private RedemptionCenterPage PageRoot;

    public RedemptionCenterPage(RedemptionCenterViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadAsync();
    }

    /// <summary>
    /// Builds a RedemptionOptions row: a button that exchanges the option's days through the
    /// page's ExchangeCommand. parentValues holds the template's ancestors, innermost first.
    /// </summary>
    private sealed class RedemptionOptionTemplateLoader
    {
        public object[] parentValues = null!;
        public RedemptionCenterPage root = null!;

        public object LoadDataTemplate()
        {
            var button = new Button { Style = (Style)Application.Current!.Resources["ChromeActionPrimaryButton"], Margin = new Thickness(0, 0, 0, 8) };
            button.SetBinding(Button.TextProperty, "DisplayName");
            button.SetBinding(Button.CommandProperty, new Binding("BindingContext.ExchangeCommand", source: root));
            button.SetBinding(Button.CommandParameterProperty, ".");
            return button;
        }
    }

    /// <summary>
    /// Builds an AdminCodes row: the code with its points, tag, description and use, and a delete
    /// button for it (DeleteAdminCodeCommand).
    /// </summary>
    private sealed class AdminCodeTemplateLoader
    {
        public object[] parentValues = null!;
        public RedemptionCenterPage root = null!;

        public object LoadDataTemplate()
        {
            var code = new Label { FontAttributes = FontAttributes.Bold };
            code.SetBinding(Label.TextProperty, "Code");
            code.SetBinding(Label.TextColorProperty, new Binding("IsUsed", converter: (IValueConverter)Application.Current!.Resources["BoolToColorConverter"], converterParameter: "#94A3B8,#0F172A"));
            var details = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            details.SetBinding(Label.TextProperty, new MultiBinding
            {
                StringFormat = "{0} · {1} · {2} {3}",
                Bindings = { new Binding("Points"), new Binding("Tag"), new Binding("Description"), new Binding("UsedByUserName") }
            });
            var delete = new Button { BackgroundColor = Color.FromArgb("#FEE2E2"), TextColor = Color.FromArgb("#B91C1C"), VerticalOptions = LayoutOptions.Center };
            delete.SetBinding(Button.TextProperty, new Binding("[Common_Delete]", source: LocalizationService.Instance));
            delete.SetBinding(Button.CommandProperty, new Binding("BindingContext.DeleteAdminCodeCommand", source: root));
            delete.SetBinding(Button.CommandParameterProperty, ".");
            Grid.SetColumn(delete, 1);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
                Padding = new Thickness(0, 6),
                Children = { new VerticalStackLayout { Spacing = 2, Children = { code, details } }, delete }
            };
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    [MemberNotNull("PageRoot")]
    private void InitializeComponent()
    {
        var resources = Application.Current!.Resources;

        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("PageRoot", this);
        if (StyleId == null)
        {
            StyleId = "PageRoot";
        }
        PageRoot = this;

        BackgroundColor = Color.FromArgb("#F6F8FB");
        this.SetBinding(TitleProperty, "PageTitle");
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);

        var chrome = new AppChromeLayout();
        chrome.SetBinding(AppChromeLayout.TitleTextProperty, new Binding("Title", source: this));

        var contentStack = new VerticalStackLayout
        {
            Padding = new Thickness(20),
            Spacing = 18
        };

        // Points summary
        var summaryFrame = new Frame { Style = (Style)resources["ChromeHighlightFrame"] };
        var summaryStack = new VerticalStackLayout { Spacing = 12 };

        var summaryHeaderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };

        var summaryInfoStack = new VerticalStackLayout { Spacing = 6 };
        Grid.SetColumn(summaryInfoStack, 0);

        var summaryTitleLabel = new Label
        {
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };
        summaryTitleLabel.SetBinding(Label.TextProperty, "SummaryTitle");
        summaryInfoStack.Children.Add(summaryTitleLabel);

        var pointBalanceLabel = new Label
        {
            FontSize = 30,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F766E")
        };
        pointBalanceLabel.SetBinding(Label.TextProperty, "PointBalanceDisplay");
        summaryInfoStack.Children.Add(pointBalanceLabel);

        var membershipStatusLabel = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#475569")
        };
        membershipStatusLabel.SetBinding(Label.TextProperty, "MembershipStatusText");
        summaryInfoStack.Children.Add(membershipStatusLabel);

        var inviteCodeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        var inviteCodeLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#1D4ED8"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(inviteCodeLabel, 0);
        inviteCodeLabel.SetBinding(Label.TextProperty, "InviteCodeDisplay");
        inviteCodeGrid.Children.Add(inviteCodeLabel);

        var copyInviteCodeButton = new Button
        {
            VerticalOptions = LayoutOptions.Center,
            Style = (Style)resources["ChromeActionSecondaryButton"],
            Padding = new Thickness(10, 6),
            FontSize = 12
        };
        Grid.SetColumn(copyInviteCodeButton, 1);
        copyInviteCodeButton.SetBinding(Button.TextProperty, "CopyInviteCodeButtonText");
        copyInviteCodeButton.SetBinding(Button.CommandProperty, "CopyInviteCodeCommand");
        inviteCodeGrid.Children.Add(copyInviteCodeButton);

        summaryInfoStack.Children.Add(inviteCodeGrid);
        summaryHeaderGrid.Children.Add(summaryInfoStack);

        var refreshButton = new Button
        {
            VerticalOptions = LayoutOptions.Start,
            Style = (Style)resources["ChromeActionSecondaryButton"],
            Padding = new Thickness(12, 8)
        };
        Grid.SetColumn(refreshButton, 1);
        refreshButton.SetBinding(Button.TextProperty, "RefreshButtonText");
        refreshButton.SetBinding(Button.CommandProperty, "RefreshCommand");
        summaryHeaderGrid.Children.Add(refreshButton);

        summaryStack.Children.Add(summaryHeaderGrid);

        var statsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12
        };

        var inviteStatsFrame = new Frame
        {
            Style = (Style)resources["ChromeSelectableFrame"],
            BackgroundColor = Color.FromArgb("#ECFDF5"),
            BorderColor = Color.FromArgb("#A7F3D0")
        };
        Grid.SetColumn(inviteStatsFrame, 0);
        var inviteStatsLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#065F46")
        };
        inviteStatsLabel.SetBinding(Label.TextProperty, "InviteStatsText");
        inviteStatsFrame.Content = inviteStatsLabel;
        statsGrid.Children.Add(inviteStatsFrame);

        var usedCodeStatsFrame = new Frame
        {
            Style = (Style)resources["ChromeSelectableFrame"],
            BackgroundColor = Color.FromArgb("#EFF6FF"),
            BorderColor = Color.FromArgb("#BFDBFE")
        };
        Grid.SetColumn(usedCodeStatsFrame, 1);
        var usedCodeStatsLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#1D4ED8")
        };
        usedCodeStatsLabel.SetBinding(Label.TextProperty, "UsedCodeStatsText");
        usedCodeStatsFrame.Content = usedCodeStatsLabel;
        statsGrid.Children.Add(usedCodeStatsFrame);

        summaryStack.Children.Add(statsGrid);
        summaryFrame.Content = summaryStack;
        contentStack.Children.Add(summaryFrame);

        // Exchange options
        var exchangeFrame = new Frame { Style = (Style)resources["ChromeSectionFrame"] };
        var exchangeStack = new VerticalStackLayout { Spacing = 12 };

        var exchangeTitleLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        exchangeTitleLabel.SetBinding(Label.TextProperty, "ExchangeSectionTitle");
        exchangeStack.Children.Add(exchangeTitleLabel);

        var redemptionOptionsView = new CollectionView { SelectionMode = SelectionMode.None };
        redemptionOptionsView.SetBinding(ItemsView.ItemsSourceProperty, "RedemptionOptions");

        var redemptionOptionTemplate = new DataTemplate();
        var redemptionOptionTemplateLoader = new RedemptionOptionTemplateLoader
        {
            parentValues = new object[] { redemptionOptionTemplate, redemptionOptionsView, exchangeStack, exchangeFrame, contentStack, null!, null!, chrome, this },
            root = this
        };

        // Redeem code
        var redeemFrame = new Frame { Style = (Style)resources["ChromeSectionFrame"] };
        var redeemStack = new VerticalStackLayout { Spacing = 12 };

        var redeemTitleLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        redeemTitleLabel.SetBinding(Label.TextProperty, "RedeemCodeSectionTitle");

        var redeemGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };

        var redeemCodeEntry = new Entry
        {
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        Grid.SetColumn(redeemCodeEntry, 0);
        redeemCodeEntry.SetBinding(Entry.TextProperty, "RedeemCode");
        redeemCodeEntry.SetBinding(Entry.PlaceholderProperty, "RedeemCodePlaceholder");

        var redeemButton = new Button { Style = (Style)resources["ChromeActionAccentButton"] };
        Grid.SetColumn(redeemButton, 1);
        redeemButton.SetBinding(Button.TextProperty, "RedeemActionText");
        redeemButton.SetBinding(Button.CommandProperty, "RedeemCodeCommand");

        // Reward rules
        var rewardRuleFrame = new Frame { Style = (Style)resources["ChromeSectionFrame"] };
        var rewardRuleStack = new VerticalStackLayout { Spacing = 8 };

        var rewardRuleTitleLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        rewardRuleTitleLabel.SetBinding(Label.TextProperty, "RewardRuleTitle");

        var rewardRule1Label = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#475569")
        };
        rewardRule1Label.SetBinding(Label.TextProperty, "RewardRule1");

        var rewardRule2Label = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#475569")
        };
        rewardRule2Label.SetBinding(Label.TextProperty, "RewardRule2");

        var rewardRule3Label = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#475569")
        };
        rewardRule3Label.SetBinding(Label.TextProperty, "RewardRule3");

        // Admin controls
        var adminFrame = new Frame { Style = (Style)resources["ChromeSectionFrame"] };
        adminFrame.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");
        var adminStack = new VerticalStackLayout { Spacing = 14 };

        var scrollView = new ScrollView();
        var rootGrid = new Grid();

        redemptionOptionTemplateLoader.parentValues[5] = scrollView;
        redemptionOptionTemplateLoader.parentValues[6] = rootGrid;
        redemptionOptionTemplate.LoadTemplate = redemptionOptionTemplateLoader.LoadDataTemplate;
        redemptionOptionsView.ItemTemplate = redemptionOptionTemplate;
        exchangeStack.Children.Add(redemptionOptionsView);
        exchangeFrame.Content = exchangeStack;
        contentStack.Children.Add(exchangeFrame);

        redeemStack.Children.Add(redeemTitleLabel);
        redeemGrid.Children.Add(redeemCodeEntry);
        redeemGrid.Children.Add(redeemButton);
        redeemStack.Children.Add(redeemGrid);
        redeemFrame.Content = redeemStack;
        contentStack.Children.Add(redeemFrame);

        rewardRuleStack.Children.Add(rewardRuleTitleLabel);
        rewardRuleStack.Children.Add(rewardRule1Label);
        rewardRuleStack.Children.Add(rewardRule2Label);
        rewardRuleStack.Children.Add(rewardRule3Label);
        rewardRuleFrame.Content = rewardRuleStack;
        contentStack.Children.Add(rewardRuleFrame);

        var adminTitleLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        adminTitleLabel.SetBinding(Label.TextProperty, "AdminSectionTitle");
        adminStack.Children.Add(adminTitleLabel);

        var adminInputGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12
        };

        var adminCountStack = new VerticalStackLayout { Spacing = 6 };
        Grid.SetColumn(adminCountStack, 0);
        var adminCountLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        adminCountLabel.SetBinding(Label.TextProperty, "AdminCountLabel");
        adminCountStack.Children.Add(adminCountLabel);
        var adminCountEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        adminCountEntry.SetBinding(Entry.TextProperty, "AdminCountText");
        adminCountStack.Children.Add(adminCountEntry);
        adminInputGrid.Children.Add(adminCountStack);

        var adminPointStack = new VerticalStackLayout { Spacing = 6 };
        Grid.SetColumn(adminPointStack, 1);
        var adminPointLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        adminPointLabel.SetBinding(Label.TextProperty, "AdminPointLabel");
        adminPointStack.Children.Add(adminPointLabel);
        var adminPointPicker = new Picker
        {
            ItemDisplayBinding = new Binding("DisplayName"),
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        adminPointPicker.SetBinding(Picker.ItemsSourceProperty, "AdminPointOptions");
        adminPointPicker.SetBinding(Picker.SelectedItemProperty, "SelectedAdminPointOption");
        adminPointStack.Children.Add(adminPointPicker);
        adminInputGrid.Children.Add(adminPointStack);

        adminStack.Children.Add(adminInputGrid);

        var adminTagStack = new VerticalStackLayout { Spacing = 6 };
        var adminTagLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        adminTagLabel.SetBinding(Label.TextProperty, "AdminTagLabel");
        adminTagStack.Children.Add(adminTagLabel);
        var adminTagEntry = new Entry
        {
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        adminTagEntry.SetBinding(Entry.TextProperty, "AdminTagText");
        adminTagStack.Children.Add(adminTagEntry);
        adminStack.Children.Add(adminTagStack);

        var adminDescriptionStack = new VerticalStackLayout { Spacing = 6 };
        var adminDescriptionLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        adminDescriptionLabel.SetBinding(Label.TextProperty, "AdminDescriptionLabel");
        adminDescriptionStack.Children.Add(adminDescriptionLabel);
        var adminDescriptionEntry = new Entry
        {
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        adminDescriptionEntry.SetBinding(Entry.TextProperty, "AdminDescriptionText");
        adminDescriptionStack.Children.Add(adminDescriptionEntry);
        adminStack.Children.Add(adminDescriptionStack);

        var generateButton = new Button { Style = (Style)resources["ChromeActionPrimaryButton"] };
        generateButton.SetBinding(Button.TextProperty, "AdminGenerateButtonText");
        generateButton.SetBinding(Button.CommandProperty, "GenerateCodesCommand");
        adminStack.Children.Add(generateButton);

        // Generated codes
        var generatedCodesStack = new VerticalStackLayout { Spacing = 6 };
        generatedCodesStack.SetBinding(VisualElement.IsVisibleProperty, "HasLastGeneratedCodes");
        var generatedCodesTitleLabel = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F172A")
        };
        generatedCodesTitleLabel.SetBinding(Label.TextProperty, "AdminGeneratedCodesTitle");
        generatedCodesStack.Children.Add(generatedCodesTitleLabel);
        var generatedCodesEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            IsReadOnly = true,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        generatedCodesEditor.SetBinding(Editor.TextProperty, "LastGeneratedCodesText", BindingMode.OneWay);
        generatedCodesStack.Children.Add(generatedCodesEditor);
        adminStack.Children.Add(generatedCodesStack);

        // Filter
        var filterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };

        var filterAllButton = new Button { CommandParameter = "all" };
        Grid.SetColumn(filterAllButton, 0);
        filterAllButton.SetBinding(Button.TextProperty, "AdminFilterAllText");
        filterAllButton.SetBinding(Button.CommandProperty, "SetAdminFilterCommand");
        filterAllButton.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsAdminFilterAllSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "#0F766E,#E2E8F0"));
        filterAllButton.SetBinding(Button.TextColorProperty,
            new Binding("IsAdminFilterAllSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "White,#0F172A"));
        filterGrid.Children.Add(filterAllButton);

        var filterUnusedButton = new Button { CommandParameter = "unused" };
        Grid.SetColumn(filterUnusedButton, 1);
        filterUnusedButton.SetBinding(Button.TextProperty, "AdminFilterUnusedText");
        filterUnusedButton.SetBinding(Button.CommandProperty, "SetAdminFilterCommand");
        filterUnusedButton.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsAdminFilterUnusedSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "#0F766E,#E2E8F0"));
        filterUnusedButton.SetBinding(Button.TextColorProperty,
            new Binding("IsAdminFilterUnusedSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "White,#0F172A"));
        filterGrid.Children.Add(filterUnusedButton);

        var filterUsedButton = new Button { CommandParameter = "used" };
        Grid.SetColumn(filterUsedButton, 2);
        filterUsedButton.SetBinding(Button.TextProperty, "AdminFilterUsedText");
        filterUsedButton.SetBinding(Button.CommandProperty, "SetAdminFilterCommand");
        filterUsedButton.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsAdminFilterUsedSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "#0F766E,#E2E8F0"));
        filterUsedButton.SetBinding(Button.TextColorProperty,
            new Binding("IsAdminFilterUsedSelected", converter: (IValueConverter)resources["BoolToColorConverter"], converterParameter: "White,#0F172A"));
        filterGrid.Children.Add(filterUsedButton);

        var bulkDeleteButton = new Button
        {
            BackgroundColor = Color.FromArgb("#FEE2E2"),
            TextColor = Color.FromArgb("#B91C1C")
        };
        Grid.SetColumn(bulkDeleteButton, 3);
        bulkDeleteButton.SetBinding(Button.TextProperty, "AdminBulkDeleteButtonText");
        bulkDeleteButton.SetBinding(Button.CommandProperty, "DeleteFilteredAdminCodesCommand");
        bulkDeleteButton.SetBinding(VisualElement.IsEnabledProperty, "HasAdminCodes");
        filterGrid.Children.Add(bulkDeleteButton);

        adminStack.Children.Add(filterGrid);

        // Search
        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(120)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };

        var tagFilterStack = new VerticalStackLayout { Spacing = 6 };
        Grid.SetColumn(tagFilterStack, 0);
        var tagFilterLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        tagFilterLabel.SetBinding(Label.TextProperty, "AdminTagFilterLabel");
        tagFilterStack.Children.Add(tagFilterLabel);
        var tagFilterPicker = new Picker
        {
            ItemDisplayBinding = new Binding("DisplayName"),
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#0F172A")
        };
        tagFilterPicker.SetBinding(Picker.ItemsSourceProperty, "AdminTagFilterOptions");
        tagFilterPicker.SetBinding(Picker.SelectedItemProperty, "SelectedAdminTagFilterOption");
        tagFilterStack.Children.Add(tagFilterPicker);
        searchGrid.Children.Add(tagFilterStack);

        var adminSearchBar = new SearchBar();
        Grid.SetColumn(adminSearchBar, 1);
        adminSearchBar.SetBinding(SearchBar.TextProperty, "AdminSearchText");
        adminSearchBar.SetBinding(SearchBar.PlaceholderProperty, "AdminSearchPlaceholder");
        searchGrid.Children.Add(adminSearchBar);

        var refreshAdminCodesButton = new Button { Style = (Style)resources["ChromeActionSecondaryButton"] };
        Grid.SetColumn(refreshAdminCodesButton, 2);
        refreshAdminCodesButton.SetBinding(Button.TextProperty, "RefreshButtonText");
        refreshAdminCodesButton.SetBinding(Button.CommandProperty, "RefreshAdminCodesCommand");
        searchGrid.Children.Add(refreshAdminCodesButton);

        adminStack.Children.Add(searchGrid);

        var adminCodesView = new CollectionView { SelectionMode = SelectionMode.None };
        adminCodesView.SetBinding(ItemsView.ItemsSourceProperty, "AdminCodes");

        // Empty state
        var adminEmptyLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B")
        };
        adminEmptyLabel.SetBinding(Label.TextProperty, "AdminEmptyText");
        adminCodesView.EmptyView = adminEmptyLabel;

        var adminCodeTemplate = new DataTemplate();
        var adminCodeTemplateLoader = new AdminCodeTemplateLoader
        {
            parentValues = new object[] { adminCodeTemplate, adminCodesView, adminStack, adminFrame, contentStack, scrollView, rootGrid, chrome, this },
            root = this
        };
        adminCodeTemplate.LoadTemplate = adminCodeTemplateLoader.LoadDataTemplate;
        adminCodesView.ItemTemplate = adminCodeTemplate;
        adminStack.Children.Add(adminCodesView);

        adminFrame.Content = adminStack;
        contentStack.Children.Add(adminFrame);

        scrollView.Content = contentStack;
        rootGrid.Children.Add(scrollView);

        // Loading overlay
        var loadingOverlay = new Grid { BackgroundColor = new Color(1f, 1f, 1f, 0.4f) };
        loadingOverlay.SetBinding(VisualElement.IsVisibleProperty, "IsLoading");

        var loadingStack = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 12
        };
        loadingStack.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 50,
            HeightRequest = 50,
            Scale = 1.2
        });
        loadingStack.Children.Add(new Label
        {
            Text = "Loading...",
            FontSize = 16,
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.Center
        });
        loadingOverlay.Children.Add(loadingStack);
        rootGrid.Children.Add(loadingOverlay);

        chrome.BodyContent = rootGrid;
        Content = chrome;
    }
}
