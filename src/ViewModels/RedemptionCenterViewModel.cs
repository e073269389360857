/*
 * Backs the redemption centre page, whose texts are read from one summary held in _summary and
 * worded through T for the current language. LoadAsync and every exchange or redemption pass the
 * server's answer to ApplySummaryAsync, which stores it and announces every property at once. Only
 * after a summary marks the user as admin are the tag options and the code list loaded. The code
 * list is read through CreateAdminQuery from the shared filter state (_adminFilter, the selected
 * tag option and AdminSearchText). The same query drives the filtered bulk delete, so that delete
 * is built from the same filter state as the list on screen.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using PlatformClipboard = Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard;

namespace TodoReminderApp.ViewModels
{
    /// <summary>
    /// The redemption centre: day points (from invitations and redemption codes; one point buys one
    /// Pro day) exchanged for Pro, and for administrators the generation, listing and deletion of
    /// codes. Every rule is the server's; this only shows its answers.
    /// </summary>
    public class RedemptionCenterViewModel : BaseViewModel
    {
        /// <summary>
        /// The constructor turns each value into an option whose Code is the number, and it
        /// preselects the first one, so the picker starts at 7 points.
        /// </summary>
        private static readonly int[] AdminPointValues = [7, 30, 90, 365];

        private readonly RedemptionClientService _redemptionService;
        private readonly UserService _userService;
        private readonly LocalizationService _localizer = LocalizationService.Instance;
        private RedemptionCenterSummary? _summary;
        private string _redeemCode = string.Empty;
        /// <summary>
        /// This text is parsed with int.TryParse only when generating; text that is not a number is
        /// sent as a count of 0.
        /// </summary>
        private string _adminCountText = "10";
        private string _adminTagText = string.Empty;
        private string _adminDescriptionText = string.Empty;
        private string _adminSearchText = string.Empty;
        private string _lastGeneratedCodesText = string.Empty;
        /// <summary>
        /// The value is one of "all", "unused" or "used". SetAdminFilterAsync maps any other input
        /// to "all", and CreateAdminQuery turns the three values into IsUsed null, false or true.
        /// </summary>
        private string _adminFilter = "all";
        private SelectableOption? _selectedAdminPointOption;
        private SelectableOption? _selectedAdminTagFilterOption;
        /// <summary>
        /// The list stays empty until LoadAdminTagsAsync runs, and that happens only for
        /// administrators.
        /// </summary>
        private IReadOnlyList<SelectableOption> _adminTagFilterOptions = [];
        private bool _isLoading;

        public RedemptionCenterViewModel(RedemptionClientService redemptionService, UserService userService)
        {
            _redemptionService = redemptionService;
            _userService = userService;
            // AdminPointValues has four entries, so the index 0 read on the next line always
            // exists.
            AdminPointOptions = AdminPointValues.Select(points => new SelectableOption { Code = points.ToString(), DisplayName = PointsText(points) }).ToList();
            _selectedAdminPointOption = AdminPointOptions[0];
            RefreshCommand = new Command(async () => await LoadAsync());
            CopyInviteCodeCommand = new Command(async () => await CopyInviteCodeAsync());
            // The binding passes the tapped option as parameter; ExchangeAsync ignores an option
            // whose Code is not an integer.
            ExchangeCommand = new Command<SelectableOption>(async option => await ExchangeAsync(option));
            RedeemCodeCommand = new Command(async () => await RedeemAsync());
            GenerateCodesCommand = new Command(async () => await GenerateCodesAsync());
            SetAdminFilterCommand = new Command<string>(async filter => await SetAdminFilterAsync(filter));
            RefreshAdminCodesCommand = new Command(async () => await LoadAdminCodesAsync());
            DeleteAdminCodeCommand = new Command<RedemptionCodeAdminDto>(async code => await DeleteCodeAsync(code));
            DeleteFilteredAdminCodesCommand = new Command(async () => await DeleteFilteredCodesAsync());
        }

        public ICommand RefreshCommand { get; }
        public ICommand CopyInviteCodeCommand { get; }
        /// <summary>Item command of RedemptionOptions: exchanges the option's days (its Code).</summary>
        public ICommand ExchangeCommand { get; }
        public ICommand RedeemCodeCommand { get; }
        public ICommand GenerateCodesCommand { get; }
        public ICommand SetAdminFilterCommand { get; }
        public ICommand RefreshAdminCodesCommand { get; }
        /// <summary>Item command of AdminCodes: deletes that code.</summary>
        public ICommand DeleteAdminCodeCommand { get; }
        public ICommand DeleteFilteredAdminCodesCommand { get; }

        public ObservableCollection<RedemptionCodeAdminDto> AdminCodes { get; } = new();

        public IReadOnlyList<SelectableOption> AdminPointOptions { get; }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// These texts are computed on every read. They show new wording or new numbers when
        /// ApplySummaryAsync announces all properties.
        /// </summary>
        public string PageTitle => T("Redemption Center", "兑换中心");
        public string SummaryTitle => T("My day points", "我的兑换点");
        /// <summary>
        /// Before any summary has loaded, the counts show 0.
        /// </summary>
        public string PointBalanceDisplay => T($"{_summary?.PointBalance ?? 0} day points", $"{_summary?.PointBalance ?? 0} 天");
        public string InviteCodeDisplay => T("My invite code: ", "我的邀请码：") + (string.IsNullOrWhiteSpace(_summary?.InviteCode) ? "--" : _summary.InviteCode);
        public string CopyInviteCodeButtonText => T("Copy", "复制");
        public string RefreshButtonText => T("Refresh", "刷新");
        public string InviteStatsText => T($"Invited users: {_summary?.InvitedUserCount ?? 0}", $"已邀请 {_summary?.InvitedUserCount ?? 0} 人");
        public string UsedCodeStatsText => T($"Codes redeemed: {_summary?.RedeemedCodeCount ?? 0}", $"已使用兑换码 {_summary?.RedeemedCodeCount ?? 0} 个");

        /// <summary>
        /// There are three cases: no Pro, Pro with an expiry, and Pro without one. The expiry is
        /// treated as UTC and shown in local time, so 16:00 UTC reads as 00:00 on the next day at
        /// UTC+8.
        /// </summary>
        public string MembershipStatusText
            => _summary?.IsPro != true
                ? T("Pro is not active", "当前未开通 Pro")
                : _summary.ProExpireAtUtc is DateTime expireAt
                    ? T("Pro until ", "Pro 有效期至 ") + DateTime.SpecifyKind(expireAt, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                    : T("Pro is active", "Pro 已开通");

        public string ExchangeSectionTitle => T("Exchange points for Pro", "兑换 Pro 天数");

        /// <summary>The day counts the server offers; Code is the number of days.</summary>
        public IReadOnlyList<SelectableOption> RedemptionOptions
            => (_summary?.ExchangeOptionDays ?? []).Select(days => new SelectableOption
            {
                Code = days.ToString(),
                DisplayName = T($"{days} days of Pro · {days} points", $"{days} 天 Pro · 消耗 {days} 兑换点")
            }).ToList();

        public string RedeemCodeSectionTitle => T("Redeem a code", "兑换码充值");
        public string RedeemCodePlaceholder => T("Enter a redemption code", "请输入兑换码");
        public string RedeemActionText => T("Redeem", "兑换");

        public string RedeemCode
        {
            get => _redeemCode;
            set => SetProperty(ref _redeemCode, value);
        }

        public string RewardRuleTitle => T("Rules", "规则说明");
        public string RewardRule1 => T($"Each friend who registers with your invite code gives you {_summary?.InviteRewardPoints ?? 0} points.", $"好友使用你的邀请码注册，你获得 {_summary?.InviteRewardPoints ?? 0} 兑换点。");
        public string RewardRule2 => T("One point exchanges for one day of Pro.", "1 兑换点可兑换 1 天 Pro。");
        public string RewardRule3 => T("Each redemption code can be used once; its points go to your balance.", "每个兑换码只能使用一次，兑换后点数计入余额。");

        public bool IsAdmin => _summary?.IsAdmin == true;
        public string AdminSectionTitle => T("Redemption codes (admin)", "兑换码管理");
        public string AdminCountLabel => T("Count", "数量");
        public string AdminPointLabel => T("Points per code", "每个兑换码点数");
        public string AdminTagLabel => T("Tag", "标签");
        public string AdminDescriptionLabel => T("Description", "描述");
        public string AdminGenerateButtonText => T("Generate codes", "生成兑换码");
        public string AdminGeneratedCodesTitle => T("Generated codes", "本次生成的兑换码");
        public string AdminFilterAllText => T("All", "全部");
        public string AdminFilterUnusedText => T("Unused", "未使用");
        public string AdminFilterUsedText => T("Used", "已使用");
        public string AdminBulkDeleteButtonText => T("Delete filtered", "删除筛选结果");
        public string AdminTagFilterLabel => T("Tag", "标签筛选");
        public string AdminSearchPlaceholder => T("Search code, tag or description", "搜索兑换码、标签或描述");
        public string AdminEmptyText => T("No codes.", "暂无兑换码。");

        public string AdminCountText
        {
            get => _adminCountText;
            set => SetProperty(ref _adminCountText, value);
        }

        public SelectableOption? SelectedAdminPointOption
        {
            get => _selectedAdminPointOption;
            set => SetProperty(ref _selectedAdminPointOption, value);
        }

        public string AdminTagText
        {
            get => _adminTagText;
            set => SetProperty(ref _adminTagText, value);
        }

        public string AdminDescriptionText
        {
            get => _adminDescriptionText;
            set => SetProperty(ref _adminDescriptionText, value);
        }

        public string LastGeneratedCodesText
        {
            get => _lastGeneratedCodesText;
            private set
            {
                // SetProperty returns true only when the value actually changed, so
                // HasLastGeneratedCodes is re-announced only then.
                if (SetProperty(ref _lastGeneratedCodesText, value))
                {
                    OnPropertyChanged(nameof(HasLastGeneratedCodes));
                }
            }
        }

        public bool HasLastGeneratedCodes => !string.IsNullOrWhiteSpace(LastGeneratedCodesText);

        public bool IsAdminFilterAllSelected => _adminFilter == "all";
        public bool IsAdminFilterUnusedSelected => _adminFilter == "unused";
        public bool IsAdminFilterUsedSelected => _adminFilter == "used";

        /// <summary>
        /// This value is computed, not observed, so each method that changes AdminCodes raises its
        /// change by hand.
        /// </summary>
        public bool HasAdminCodes => AdminCodes.Count > 0;

        /// <summary>The first option (blank Code) lists every tag.</summary>
        public IReadOnlyList<SelectableOption> AdminTagFilterOptions
        {
            get => _adminTagFilterOptions;
            private set => SetProperty(ref _adminTagFilterOptions, value);
        }

        /// <summary>Choosing another tag reloads the list.</summary>
        public SelectableOption? SelectedAdminTagFilterOption
        {
            get => _selectedAdminTagFilterOption;
            set
            {
                // The Codes are compared before SetProperty overwrites the field. A different
                // option object with the same Code is stored but does not reload. The reload runs
                // without being awaited, and only for administrators.
                var changed = value?.Code != _selectedAdminTagFilterOption?.Code;
                if (SetProperty(ref _selectedAdminTagFilterOption, value) && changed && IsAdmin)
                {
                    _ = LoadAdminCodesAsync();
                }
            }
        }

        public string AdminSearchText
        {
            get => _adminSearchText;
            set => SetProperty(ref _adminSearchText, value);
        }

        /// <summary>Loads the summary and, for administrators, the tags and the code list.</summary>
        public async Task LoadAsync()
        {
            // The finally block clears IsLoading on every path, including the early return and
            // exceptions.
            IsLoading = true;
            try
            {
                var response = await _redemptionService.GetCenterAsync();
                // A refused summary has already been shown as an alert, and returning here skips
                // the admin loads.
                if (!await ApplySummaryAsync(response))
                {
                    return;
                }

                // Tags load first so that SelectedAdminTagFilterOption is settled before
                // CreateAdminQuery reads its Code for the code list.
                if (IsAdmin)
                {
                    await LoadAdminTagsAsync();
                    await LoadAdminCodesAsync();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task CopyInviteCodeAsync()
        {
            // Without an invite code, nothing is copied and no alert is shown.
            if (string.IsNullOrWhiteSpace(_summary?.InviteCode))
            {
                return;
            }

            await PlatformClipboard.Default.SetTextAsync(_summary.InviteCode);
            await ShowAlertAsync(T("Copied", "已复制"), T("Invite code copied: ", "邀请码已复制：") + _summary.InviteCode);
        }

        public async Task ExchangeAsync(SelectableOption? option)
        {
            // A null option or a non-numeric Code sends no request.
            if (!int.TryParse(option?.Code, out var days))
            {
                return;
            }

            if (await ApplySummaryAsync(await _redemptionService.ExchangeProAsync(days)))
            {
                // Pro is gated elsewhere on the stored user, so it is read again from the server.
                await _userService.GetUserInfoAsync();
                await ShowAlertAsync(_localizer.Get("Common_Success"), MembershipStatusText);
            }
        }

        public async Task RedeemAsync()
        {
            if (string.IsNullOrWhiteSpace(RedeemCode))
            {
                return;
            }

            // RedeemCode is cleared only on success, so a refused code stays in the field to be
            // corrected.
            if (await ApplySummaryAsync(await _redemptionService.RedeemCodeAsync(RedeemCode)))
            {
                RedeemCode = string.Empty;
                // The alert shows the balance from the summary the server just returned.
                await ShowAlertAsync(_localizer.Get("Common_Success"), PointBalanceDisplay);
            }
        }

        public async Task GenerateCodesAsync()
        {
            // A count or point value that does not parse is sent as 0, and accepting or refusing
            // it is left to the server.
            var response = await _redemptionService.GenerateCodesAsync(new GenerateRedemptionCodesRequest
            {
                Count = int.TryParse(AdminCountText, out var count) ? count : 0,
                Points = int.TryParse(SelectedAdminPointOption?.Code, out var points) ? points : 0,
                Tag = AdminTagText,
                Description = AdminDescriptionText
            });
            if (!response.Success)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), response.Message ?? string.Empty);
                return;
            }

            // The codes are shown one per line. No codes gives an empty text, which hides the
            // generated-codes block through HasLastGeneratedCodes.
            LastGeneratedCodesText = string.Join(Environment.NewLine, response.Data?.Codes ?? []);
            // Tags are read again because the new codes may carry a tag the options did not list.
            await LoadAdminTagsAsync();
            await LoadAdminCodesAsync();
        }

        public async Task SetAdminFilterAsync(string filter)
        {
            // The three flags below are announced by hand because they are computed from
            // _adminFilter.
            _adminFilter = filter is "unused" or "used" ? filter : "all";
            OnPropertyChanged(nameof(IsAdminFilterAllSelected));
            OnPropertyChanged(nameof(IsAdminFilterUnusedSelected));
            OnPropertyChanged(nameof(IsAdminFilterUsedSelected));
            await LoadAdminCodesAsync();
        }

        private async Task LoadAdminTagsAsync()
        {
            var response = await _redemptionService.GetAdminTagsAsync();
            // The previous choice is kept by Code. If its tag is no longer returned, the selection
            // falls back to the first option, "All tags".
            var selectedTag = SelectedAdminTagFilterOption?.Code ?? string.Empty;
            AdminTagFilterOptions = new[] { new SelectableOption { DisplayName = T("All tags", "全部标签") } }
                .Concat((response.Data ?? []).Select(tag => new SelectableOption { Code = tag, DisplayName = tag }))
                .ToList();
            // Writing the field instead of the property skips the setter's reload, and a single
            // change notification is then raised for the binding.
            _selectedAdminTagFilterOption = AdminTagFilterOptions.FirstOrDefault(option => option.Code == selectedTag) ?? AdminTagFilterOptions[0];
            OnPropertyChanged(nameof(SelectedAdminTagFilterOption));
        }

        public async Task LoadAdminCodesAsync()
        {
            var response = await _redemptionService.GetAdminCodesAsync(CreateAdminQuery());
            if (!response.Success)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), response.Message ?? string.Empty);
                return;
            }

            // The list is replaced only after a successful answer; on failure the old list stays
            // on screen.
            AdminCodes.Clear();
            foreach (var code in response.Data?.Items?.Values ?? [])
            {
                AdminCodes.Add(code);
            }

            OnPropertyChanged(nameof(HasAdminCodes));
        }

        public async Task DeleteCodeAsync(RedemptionCodeAdminDto? code)
        {
            if (code is null)
            {
                return;
            }

            var response = await _redemptionService.DeleteCodeAsync(code.Id);
            if (!response.Success)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), response.Message ?? string.Empty);
                return;
            }

            // The code is removed from the shown list directly instead of reloading, so other
            // codes keep their places.
            AdminCodes.Remove(code);
            OnPropertyChanged(nameof(HasAdminCodes));
        }

        /// <summary>Deletes every code the current filter matches (all pages), after the user confirms.</summary>
        public async Task DeleteFilteredCodesAsync()
        {
            // This asks on MainPage. With no page there is no confirmation, so nothing is deleted.
            var page = Application.Current?.MainPage;
            if (page is null || !await page.DisplayAlert(
                    AdminBulkDeleteButtonText,
                    T("Delete every code that matches the current filter?", "删除当前筛选条件下的全部兑换码？"),
                    T("Delete", "删除"),
                    _localizer.Get("Common_Cancel")))
            {
                return;
            }

            var response = await _redemptionService.DeleteCodesByFilterAsync(CreateAdminQuery());
            if (!response.Success)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), response.Message ?? string.Empty);
                return;
            }

            // Both the tags and the list are read again, so the screen shows what the server holds
            // after the deletion.
            await LoadAdminTagsAsync();
            await LoadAdminCodesAsync();
        }

        /// <summary>
        /// The query always asks for page 1 with 100 items. Editing AdminSearchText does not reload
        /// by itself; the keyword applies at the next load, for example a refresh or a filter
        /// change.
        /// </summary>
        private RedemptionCodeAdminQuery CreateAdminQuery() => new()
        {
            PageIndex = 1,
            PageSize = 100,
            IsUsed = _adminFilter switch { "unused" => false, "used" => true, _ => null },
            Tag = SelectedAdminTagFilterOption?.Code,
            Keyword = AdminSearchText
        };

        /// <summary>Shows a refused answer; otherwise takes the new summary and refreshes every bound text.</summary>
        private async Task<bool> ApplySummaryAsync(ApiResponse<RedemptionCenterSummary> response)
        {
            if (!response.Success || response.Data is null)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), response.Message ?? string.Empty);
                return false;
            }

            _summary = response.Data;
            // An empty property name tells bindings that every property changed, so all
            // summary-based texts, IsAdmin and RedemptionOptions are read again.
            OnPropertyChanged(string.Empty);
            return true;
        }

        private string PointsText(int points) => T($"{points} points", $"{points} 点");

        /// <summary>
        /// The language is checked on each call, so the texts follow a language switch at the next
        /// property announcement.
        /// </summary>
        private string T(string english, string chinese) => _localizer.IsEnglish ? english : chinese;

        /// <summary>
        /// With no MainPage, the returned task completes without showing anything.
        /// </summary>
        private Task ShowAlertAsync(string title, string message)
            => Application.Current?.MainPage?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
    }
}
