/*
 * Serves the app's UI text in two languages through one shared instance. A lookup by key uses the
 * table for the active language, falls back to the Chinese table, and finally returns the key
 * itself. At startup the active language comes from a saved preference if there is one. Otherwise
 * it depends on whether the device UI culture starts with "zh", and the matching .NET culture is
 * then applied to the process. Changing the language normalizes the code, saves it, reapplies the
 * culture, and then raises property-change notifications and a plain event so bound views and
 * other listeners re-read their text. A separate brand-name query keeps using the device culture
 * captured at construction, whatever language is chosen later.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Storage;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services
{
    /// <summary>
    /// Sealed singleton with a private constructor, so every caller shares Instance. It implements
    /// INotifyPropertyChanged so XAML can bind to its indexer and language flags and refresh when
    /// SetLanguage announces a change. It holds no locks, and its only mutable state is the current
    /// language code.
    /// </summary>
    public sealed class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// The current language code is always one of these two constants, because
        /// ResolveInitialLanguageCode and NormalizeSelectedLanguageCode return nothing else. Both
        /// are valid culture names, which ApplyCulture depends on when it builds a CultureInfo from
        /// them.
        /// </summary>
        public const string ChineseCode = "zh-CN";
        /// <summary>
        /// Only this code, compared without regard to case, selects English.
        /// NormalizeSelectedLanguageCode maps every other input to Chinese, including other English
        /// variants such as "en-GB".
        /// </summary>
        public const string EnglishCode = "en-US";
        /// <summary>
        /// Preferences key under which SetLanguage stores the chosen code.
        /// ResolveInitialLanguageCode treats its absence as "nothing saved" and falls back to the
        /// device culture. Renaming it would make existing installs lose their saved choice and
        /// start from the device culture again.
        /// </summary>
        private const string PreferenceKey = "app_language";

        /// <summary>
        /// Active language, always ChineseCode or EnglishCode in canonical casing. IsChinese,
        /// IsEnglish and therefore every Get call read it. It is written only in the constructor
        /// and in SetLanguage.
        /// </summary>
        private string _currentLanguageCode;
        /// <summary>
        /// Field initializers run before the constructor body. This therefore captures the device
        /// UI culture name before ApplyCulture overwrites CurrentUICulture with the chosen
        /// language. GetSystemLanguageBrandName relies on that order to see the device setting
        /// rather than the app setting. Moving this assignment into the constructor after
        /// ApplyCulture would silently change the brand name to follow the chosen language.
        /// </summary>
        private readonly string _systemLanguageCode = CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// Both tables are built once per instance and kept for its lifetime. The Chinese one stays
        /// in use even while English is active, because Get falls back to it for any key the
        /// English table lacks.
        /// </summary>
        private readonly Dictionary<string, string> _zh = BuildChinese();
        /// <summary>
        /// English table, consulted first only while IsEnglish is true. Otherwise Get never reads
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _en = BuildEnglish();

        /// <summary>
        /// Single shared instance. The runtime runs this initializer once, on first use of the
        /// type. That first use runs the constructor, which reads Preferences and changes the
        /// process culture at that moment, so the first access should happen once platform
        /// preferences are available.
        /// </summary>
        public static LocalizationService Instance { get; } = new();

        /// <summary>
        /// Private so Instance is the only way to obtain the service. The field initializers above
        /// have already built both tables and captured the device culture by the time this body
        /// runs.
        /// </summary>
        private LocalizationService()
        {
            // Chooses between the saved preference and the device culture. The result is not
            // written back to Preferences here, so until SetLanguage stores a choice, the device
            // culture is evaluated again on every launch.
            _currentLanguageCode = ResolveInitialLanguageCode();
            // Switches the process culture right away, so dates and numbers formatted through
            // Format match the chosen language from the first lookup. No change events are raised
            // here because nothing can have subscribed before the instance exists.
            ApplyCulture(_currentLanguageCode);
        }

        /// <summary>
        /// Raised several times by SetLanguage for data bindings. Handlers run synchronously on the
        /// thread that called SetLanguage, after the culture and the current code have already been
        /// switched.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised once, last in SetLanguage and after every PropertyChanged call, for code that
        /// rebuilds text by hand instead of through bindings. It is not raised at startup or when
        /// SetLanguage receives the language already active.
        /// </summary>
        public event EventHandler? LanguageChanged;

        /// <summary>
        /// Returns the canonical constant, never the raw string passed to SetLanguage. For example,
        /// SetLanguage("EN-us") leaves this as "en-US".
        /// </summary>
        public string CurrentLanguageCode => _currentLanguageCode;

        /// <summary>
        /// Because the current code is only ever one of the two constants, this is always the
        /// opposite of IsEnglish.
        /// </summary>
        public bool IsChinese
            => string.Equals(_currentLanguageCode, ChineseCode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Drives table selection in Get. It is true only when the current code equals EnglishCode.
        /// </summary>
        public bool IsEnglish
            => string.Equals(_currentLanguageCode, EnglishCode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Indexer form of Get, so XAML can bind with an indexer path on Instance. SetLanguage
        /// raises the "Item[]" change so such bindings read their text again after a language
        /// switch.
        /// </summary>
        public string this[string key] => Get(key);

        /// <summary>
        /// Returns a new list on every call, so a caller can keep or modify it without affecting
        /// others. Each display name is written in its own language and does not change with the
        /// active language, so users can find their language either way. Each Code is a value
        /// SetLanguage accepts unchanged.
        /// </summary>
        public IReadOnlyList<SelectableOption> BuildLanguageOptions()
            => new List<SelectableOption>
            {
                new() { Code = ChineseCode, DisplayName = "中文" },
                new() { Code = EnglishCode, DisplayName = "English" }
            };

        /// <summary>
        /// Looks up a key in at most two tables and never returns null for a non-null key. Example
        /// with English active: a key in both tables returns the English text, a key only in the
        /// Chinese table returns the Chinese text, and a key in neither returns the key string
        /// itself, so a misspelled key appears on screen as its own name. Case is ignored because
        /// both tables use OrdinalIgnoreCase. A null key makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public string Get(string key)
        {
            // Any language that is not English uses the Chinese table. In Chinese mode the
            // fallback below therefore repeats the same lookup, and it only decides between
            // returning text and returning the key.
            var dictionary = IsEnglish ? _en : _zh;
            // TryGetValue avoids an exception on a missing key, so a key that is not in the active
            // table continues to the fallback instead of failing.
            if (dictionary.TryGetValue(key, out var value))
            {
                return value;
            }

            // Fallback chain for a miss in the active table: Chinese text if the Chinese table has
            // the key, otherwise the key itself. Keys added only to BuildChinese therefore still
            // show readable Chinese text in English mode instead of the raw key.
            return _zh.TryGetValue(key, out value) ? value : key;
        }

        public string Format(string key, params object[] args)
            => string.Format(Get(key), args);

        /// <summary>
        /// Steps run in this order: normalize, return if unchanged, store the field, persist,
        /// switch culture, notify bindings, raise LanguageChanged. The field and culture are
        /// updated before any notification, so handlers that call Get or format dates and numbers
        /// already see the new language.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            // Unknown, null or empty input becomes ChineseCode. For example, "fr-FR" gives
            // "zh-CN", "EN-us" gives "en-US", and null gives "zh-CN" without throwing.
            var normalized = NormalizeSelectedLanguageCode(languageCode);
            // Compares normalized values. Selecting the language already active, in any casing or
            // through a code that normalizes to it, counts as no change.
            if (string.Equals(_currentLanguageCode, normalized, StringComparison.OrdinalIgnoreCase))
            {
                // Returning here means no preference write, no culture change and no events. Views
                // therefore do not refresh for a repeated selection.
                return;
            }

            // The backing field changes before anything is announced, so IsEnglish, IsChinese and
            // Get already reflect the new language inside every handler.
            _currentLanguageCode = normalized;
            // Stores the normalized code, not the caller's input, so ResolveInitialLanguageCode
            // restores exactly the same language on the next launch.
            Preferences.Set(PreferenceKey, normalized);
            // From this point, culture-aware formatting on this thread, including Format, uses the
            // new language's date and number rules.
            ApplyCulture(normalized);
            // Announces each affected property by its exact name, because bindings match on the
            // name they are bound to.
            OnPropertyChanged(nameof(CurrentLanguageCode));
            // IsChinese and IsEnglish always flip together, so both are announced.
            OnPropertyChanged(nameof(IsChinese));
            OnPropertyChanged(nameof(IsEnglish));
            // "Item[]" is the change name raised for an indexer. It makes bindings that go through
            // this[key] fetch their text again under the new language.
            OnPropertyChanged("Item[]");
            // An empty property name means, by INotifyPropertyChanged convention, that every
            // property may have changed. It acts as a catch-all for listeners that do not react to
            // the specific names raised above.
            OnPropertyChanged(string.Empty);
            // Raised after all PropertyChanged calls, so by the time it fires every binding
            // listener has already been told about the switch.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets both formatting culture (CurrentCulture) and resource culture (CurrentUICulture),
        /// for the calling thread and as the default for threads without their own setting. It is
        /// called only with the two constants, from the constructor and from SetLanguage.
        /// </summary>
        private static void ApplyCulture(string languageCode)
        {
            // Both constants are valid culture names, so creating the CultureInfo here does not
            // fail for any code this method receives.
            var culture = new CultureInfo(languageCode);
            // The process-wide defaults cover threads started later and other threads that have
            // not set a culture of their own.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            // The UI culture default is set together with the formatting default so the two stay
            // in step.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // The calling thread is also set directly, so code that runs right after this call on
            // the same thread uses the new culture at once.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }

        /// <summary>
        /// Priority: saved preference first, then the device UI culture. Examples: saved "en-us"
        /// gives EnglishCode; nothing saved on a "zh-TW" device gives ChineseCode; nothing saved on
        /// a "ja-JP" device gives EnglishCode. It runs before ApplyCulture in the constructor, so
        /// CurrentUICulture still holds the device value when it is read.
        /// </summary>
        private static string ResolveInitialLanguageCode()
        {
            // A stored value, whatever it is, takes priority over the device culture.
            if (Preferences.ContainsKey(PreferenceKey))
            {
                // The key is known to exist, so the ChineseCode default only covers a missing
                // read. Normalization turns any saved value other than EnglishCode, in any casing,
                // into ChineseCode.
                return NormalizeSelectedLanguageCode(Preferences.Get(PreferenceKey, ChineseCode));
            }

            // The name can be empty, for the invariant culture. StartsWith then returns false and
            // English is chosen.
            var uiCulture = CultureInfo.CurrentUICulture.Name;
            // Every Chinese variant, including traditional-script cultures, maps to the single
            // Chinese table. Every other culture falls to English, which is the opposite default
            // from NormalizeSelectedLanguageCode, where unknown codes become Chinese.
            return uiCulture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? ChineseCode
                : EnglishCode;
        }

        /// <summary>
        /// Canonicalizes to one of the two constants. Only EnglishCode, compared without regard to
        /// case, becomes English; null, empty and all other codes become Chinese. The static
        /// string.Equals accepts null without throwing, so callers need no null check.
        /// </summary>
        private static string NormalizeSelectedLanguageCode(string languageCode)
            => string.Equals(languageCode, EnglishCode, StringComparison.OrdinalIgnoreCase)
                ? EnglishCode
                : ChineseCode;

        /// <summary>
        /// Uses the device culture captured at construction, not the chosen app language. A user on
        /// a Chinese-locale device who switches the app to English still gets the Chinese-script
        /// name, and a non-Chinese device that picks Chinese still gets the Latin-script name. The
        /// result also does not change after SetLanguage.
        /// </summary>
        public string GetSystemLanguageBrandName()
            => IsSystemChinese(_systemLanguageCode) ? "叮办" : "dingban";

        /// <summary>
        /// Null, empty or whitespace names count as not Chinese, so the invariant culture's empty
        /// name gives the Latin-script brand. Otherwise any name starting with "zh", in any casing,
        /// counts as Chinese.
        /// </summary>
        private static bool IsSystemChinese(string languageCode)
            => !string.IsNullOrWhiteSpace(languageCode)
               && languageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Raises the event synchronously. With no subscribers, the null-conditional call does
        /// nothing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Builds the Chinese table, which Get also uses as the fallback for every language.
        /// Entries use index initializers, which assign through the indexer, so a key written twice
        /// does not throw: the later value replaces the earlier one. The case-insensitive comparer
        /// means "weatherkey_UV" finds "WeatherKey_uv". Keys ending in Format are templates for
        /// Format; their placeholder indexes and specifiers, such as {1:F2} or {0:MM/dd HH:mm},
        /// must match the arguments callers pass and the English entry for the same key.
        /// </summary>
        private static Dictionary<string, string> BuildChinese()
            => new(StringComparer.OrdinalIgnoreCase)
            {
                ["Common_Ok"] = "确定",
                ["Common_Cancel"] = "取消",
                ["Common_Save"] = "保存",
                ["Common_Delete"] = "删除",
                ["Common_Edit"] = "编辑",
                ["Common_Create"] = "创建",
                ["Common_Join"] = "加入",
                ["Common_Leave"] = "退出",
                ["Common_Close"] = "关闭",
                ["Common_Loading"] = "正在加载，请稍候...",
                ["Common_Error"] = "错误",
                ["Common_Success"] = "成功",
                ["Common_Notice"] = "提示",
                ["Common_Confirm"] = "确认",
                ["Common_Search"] = "查询",
                ["Common_Status"] = "状态",
                ["Common_Priority"] = "优先级",
                ["Common_Group"] = "分组",
                ["Common_None"] = "无",
                ["Common_Unknown"] = "未知",
                ["Common_Refresh"] = "刷新",
                ["Common_Logout"] = "退出登录",
                ["Common_All"] = "全部",
                ["Common_Previous"] = "上一页",
                ["Common_Next"] = "下一页",
                ["Common_View"] = "查看",
                ["Common_Ignore"] = "忽略",
                ["Shell_Title"] = "叮办",
                ["Shell_HeaderTitle"] = "待办事项提醒",
                ["Shell_UserFormat"] = "用户：{0}",
                ["Shell_StatusFormat"] = "状态：{0}",
                ["Nav_TodoList"] = "待办事项",
                ["Nav_Groups"] = "我的组",
                ["Nav_Profile"] = "个人中心",
                ["Nav_Plans"] = "订阅套餐",
                ["Nav_Pomodoro"] = "番茄钟",
                ["Nav_Weather"] = "天气预报",
                ["Language_Label"] = "语言 / Language",
                ["Language_PickerTitle"] = "选择语言",
                ["Profile_Title"] = "个人中心",
                ["Profile_WelcomeFormat"] = "欢迎你：{0}",
                ["Profile_HeaderTitle"] = "账号与提醒设置",
                ["Profile_SubscriptionMoved"] = "订阅套餐已移动到独立页面，可从侧边栏进入“订阅套餐”。",
                ["Profile_ReminderSettings"] = "提醒设置",
                ["Profile_EmailNotifications"] = "开启邮件通知",
                ["Profile_EmailPlaceholder"] = "请输入邮箱地址",
                ["Profile_EnterpriseWeChatPush"] = "开启企业微信推送通知",
                ["Profile_WebhookPlaceholder"] = "请输入企业微信 webhook 地址",
                ["Profile_SoundAlerts"] = "开启提示音",
                ["Profile_WakeScreen"] = "App 提醒时亮屏",
                ["Profile_AppForwardingTitle"] = "应用转发",
                ["Profile_AppForwardingDescription"] = "复用上方已配置的通知渠道转发应用通知。请先授予通知使用权，再开启应用通知转发；开启“自动消除通知”可避免多条通知堆叠。",
                ["Profile_AppForwardingEnable"] = "转发应用通知",
                ["Profile_AppForwardingPermissionButton"] = "打开通知使用权",
                ["Profile_AppForwardingPermissionGranted"] = "通知使用权已授予。",
                ["Profile_AppForwardingPermissionMissing"] = "请先授予通知使用权，否则无法开启应用通知转发。",
                ["Profile_AppForwardingAutoDismiss"] = "自动消除通知",
                ["Profile_AppForwardingOnlyLocked"] = "仅锁屏状态",
                ["Profile_AppForwardingSmsBroadcast"] = "转发短信广播",
                ["Profile_AppForwardingSmsBroadcastDescription"] = "开启后会把收到的短信广播按当前通知渠道进行转发。",
                ["Profile_AppForwardingSmsPermissionGranted"] = "短信读取、接收和发送权限已授予。",
                ["Profile_AppForwardingSmsPermissionMissing"] = "转发短信广播需要短信读取、接收和发送权限。",
                ["Profile_AppForwardingChannelReuseHint"] = "应用转发会复用现有通知渠道；手机短信渠道支持“仅当无网络时启用”。",
                ["Profile_SaveSettings"] = "保存设置",
                ["Plans_Title"] = "订阅套餐",
                ["Plans_WelcomeFormat"] = "欢迎你：{0}",
                ["Plans_HeaderTitle"] = "Pro 会员",
                ["Plans_HeaderDescription"] = "开通后会自动延长会员有效期，支付完成后状态会自动刷新。",
                ["Plans_PaymentMethod"] = "选择支付方式",
                ["Plans_PaymentMethodPicker"] = "请选择支付方式",
                ["Plans_MonthlyTitle"] = "Pro 月卡",
                ["Plans_MonthlyPrice"] = "¥9.90 / 月",
                ["Plans_MonthlyDescription"] = "赞助作者，支付成功后延长 1 个月。",
                ["Plans_YearlyTitle"] = "Pro 年卡",
                ["Plans_YearlyPrice"] = "¥99.00 / 年",
                ["Plans_YearlyDescription"] = "赞助作者，支付成功后延长 12 个月。",
                ["Plans_BuyNow"] = "立即开通",
                ["Plans_CurrentPayment"] = "当前支付订单",
                ["Plans_SaveQr"] = "保存二维码",
                ["Plans_OpenWeChatScan"] = "打开微信扫一扫",
                ["Plans_RefreshStatus"] = "刷新支付状态",
                ["Plans_ReopenLink"] = "重新打开支付链接",
                ["Plans_CreatingOrder"] = "正在创建支付订单...",
                ["Plans_QrNotReady"] = "二维码还未生成完成，请稍后再试。",
                ["Plans_QrSaved"] = "二维码已保存。",
                ["Plans_QrSavedPathFormat"] = "二维码已保存：{0}",
                ["Plans_SaveFailed"] = "保存失败",
                ["Plans_WeChatOpenFailed"] = "未能拉起微信，请确认已安装微信。",
                ["Plans_AlipayOpenFailed"] = "未能拉起支付宝，请确认已安装支付宝后重试。",
                ["Plans_PCQrHint"] = "PC 端会直接显示支付二维码，请使用手机扫码完成支付。",
                ["Plans_WeChatHint"] = "微信支付会显示二维码，可保存后再扫码。",
                ["Plans_AlipayHint"] = "支付宝会通过系统浏览器打开支付链接。",
                ["Plans_AlipayInAppHint"] = "点击开通按钮后，请在90s内完成支付",
                ["Plans_OrderSummaryFormat"] = "{0} | {1} | 订单号：{2}",
                ["Plans_Pending"] = "待支付",
                ["Plans_PaidFormat"] = "支付成功，{0} 已开通。",
                ["Plans_MembershipRefreshPending"] = "支付已完成，会员到期时间将在连接服务器后刷新。",
                ["Plans_OrderClosed"] = "当前订单已关闭，如需开通请重新创建订单。",
                ["Plans_OpenBrowserHint"] = "已通过系统浏览器打开支付链接，完成支付后返回这里刷新状态。",
                ["Plans_OpenInAppBrowserHint"] = "正在直接拉起支付宝。完成支付后返回这里刷新状态即可。",
                ["Plans_PendingQrHintDesktopFormat"] = "请使用手机{0}扫码完成支付。",
                ["Plans_PendingQrHintMobileFormat"] = "请使用{0}扫一扫扫描下方二维码完成支付。",
                ["Plans_QrCaptionFormat"] = "{0} | ¥{1:F2} | 请使用手机{2}扫码支付",
                ["Plans_InvalidPlan"] = "未识别的套餐。",
                ["Plans_LoginFirst"] = "请先登录后再开通 Pro。",
                ["Plans_ConfigIncomplete"] = "支付配置未完成",
                ["Plans_CreateOrderFailed"] = "创建订单失败",
                ["Plans_OpeningPayment"] = "正在打开支付...",
                ["Membership_ActiveTitle"] = "当前已开通 Pro",
                ["Membership_InactiveTitle"] = "当前未开通 Pro",
                ["Membership_ExpireFormat"] = "到期时间：{0:yyyy-MM-dd HH:mm}。",
                ["Membership_ServerGrantedDescription"] = "当前账号已具备 Pro 权限。",
                ["Payment_Alipay"] = "支付宝",
                ["Payment_WeChat"] = "微信",
                ["Payment_ConfigMissingApiKey"] = "请先在 MauiProgram.cs 中配置 ExternalPayApiKey。",
                ["Payment_InvalidBaseUrl"] = "ExternalPayBaseUrl 不是有效地址。",
                ["Payment_AndroidLocalhost"] = "Android 真机无法访问 localhost，请改成局域网 IP 地址。",
                ["Login_AppTitle"] = "叮办",
                ["Login_Login"] = "登录",
                ["Login_Register"] = "注册",
                ["Login_Username"] = "用户名",
                ["Login_UsernamePlaceholder"] = "请输入用户名",
                ["Login_RegisterUsernamePlaceholder"] = "请输入用户名",
                ["Login_Email"] = "邮箱",
                ["Login_EmailPlaceholder"] = "请输入邮箱",
                ["Login_Password"] = "密码",
                ["Login_PasswordPlaceholder"] = "请输入密码",
                ["Login_RegisterPasswordPlaceholder"] = "密码不少于 6 个字符",
                ["Login_TitleLogin"] = "登录",
                ["Login_TitleRegister"] = "注册",
                ["Login_EmptyUserPass"] = "请填写用户名和密码",
                ["Login_UsernameRequired"] = "请填写用户名或邮箱",
                ["Login_EmailRequired"] = "请填写邮箱",
                ["Login_InvalidEmail"] = "请输入有效的邮箱地址",
                ["Login_VerificationCodeRequired"] = "请填写验证码",
                ["Login_VerificationCodeInvalid"] = "请输入 6 位数字验证码",
                ["Login_PasswordRequired"] = "请填写密码",
                ["Login_PasswordTooShort"] = "密码不少于 6 个字符",
                ["Login_Failed"] = "登录失败，请检查用户名和密码",
                ["Login_EmptyRegister"] = "请填写完整信息",
                ["Login_InvalidUserName"] = "用户名只能包含英文和数字",
                ["Login_SendCodeSuccess"] = "验证码已发送，请注意查收。",
                ["Login_SendCodeFailedDefault"] = "验证码发送失败，请稍后重试。",
                ["Login_RegisterSuccess"] = "注册成功，请登录",
                ["Login_RegisterFailed"] = "注册失败",
                ["Login_RegisterFailedDefault"] = "注册失败，请检查输入信息。",
                ["Login_RegisterCheckHint"] = "请检查邮箱格式和密码（大于 6 个字符）是否正确",
                ["Main_LogoutConfirmTitle"] = "确认",
                ["Main_LogoutConfirmMessage"] = "确定要退出登录吗？",
                ["Connection_Connecting"] = "连接中...",
                ["Connection_Connected"] = "已连接",
                ["Connection_ConnectFailed"] = "连接失败",
                ["Connection_Reconnecting"] = "重连中...",
                ["Connection_ReconnectedFormat"] = "{0} 已连接",
                ["Connection_Disconnected"] = "连接断开",
                ["Todo_Title"] = "待办",
                ["Pomodoro_Title"] = "番茄钟",
                ["Pomodoro_Focus"] = "专注",
                ["Pomodoro_ShortBreak"] = "短休息",
                ["Pomodoro_LongBreak"] = "长休息",
                ["Pomodoro_FocusHint"] = "拿一件最重要的事，只做这一件。",
                ["Pomodoro_ShortBreakHint"] = "离开屏幕一会，走动一下，喝口水。",
                ["Pomodoro_LongBreakHint"] = "完成一组专注后，给自己一段更长的恢复时间。",
                ["Pomodoro_Start"] = "开始",
                ["Pomodoro_Pause"] = "暂停",
                ["Pomodoro_Reset"] = "重置",
                ["Pomodoro_Skip"] = "跳过",
                ["Pomodoro_LayoutMode"] = "布局模式",
                ["Pomodoro_LayoutAuto"] = "自动",
                ["Pomodoro_LayoutPortrait"] = "竖屏",
                ["Pomodoro_LayoutLandscape"] = "横屏",
                ["Pomodoro_SetupTitle"] = "番茄钟设置",
                ["Pomodoro_SetupDescription"] = "先选择倒计时时长和展示页面，开始后会跳转到对应的倒计时页面。",
                ["Pomodoro_SelectLayout"] = "显示模式",
                ["Pomodoro_SelectDuration"] = "倒计时时间",
                ["Pomodoro_DurationValueFormat"] = "{0} 分钟",
                ["Pomodoro_StartSession"] = "开始倒计时",
                ["Pomodoro_PortraitShake"] = "竖屏倒计时抖动",
                ["Pomodoro_PortraitShakeHint"] = "默认关闭，开启后倒计时每秒会有轻微放大/回弹动画。",
                ["Pomodoro_UsePortrait"] = "选择竖屏",
                ["Pomodoro_UseLandscape"] = "选择横屏",
                ["Pomodoro_StartPortraitHint"] = "开始后跳转到独立的竖屏倒计时页，并锁定竖向显示。",
                ["Pomodoro_StartLandscapeHint"] = "开始后跳转到独立的横屏翻页时钟页，并锁定横向显示。",
                ["Pomodoro_PortraitModeDescription"] = "单独竖屏页，适合普通倒计时动画。",
                ["Pomodoro_LandscapeModeDescription"] = "单独横屏页，适合大字体翻页时钟。",
                ["Pomodoro_PortraitTimerTitle"] = "竖屏倒计时",
                ["Pomodoro_LandscapeTimerTitle"] = "横屏翻页时钟",
                ["Pomodoro_PortraitTimerHint"] = "已进入竖屏独立倒计时页面。",
                ["Pomodoro_LandscapeTimerHint"] = "已进入横屏独立翻页时钟页面。",
                ["Pomodoro_CloseTimer"] = "结束",
                ["Pomodoro_Continue"] = "继续",
                ["Pomodoro_TimerRunning"] = "倒计时进行中",
                ["Pomodoro_TimerPaused"] = "倒计时已暂停",
                ["Pomodoro_TimerReady"] = "倒计时已就绪",
                ["Pomodoro_CountdownFinishedFormat"] = "{0} 分钟倒计时已结束。",
                ["Pomodoro_CompletedRounds"] = "已完成专注轮次",
                ["Pomodoro_NextPhase"] = "下一阶段",
                ["Pomodoro_StatusRunningFormat"] = "{0} 进行中",
                ["Pomodoro_StatusPausedFormat"] = "{0} 已暂停",
                ["Pomodoro_StatusReadyFormat"] = "{0} 已就绪",
                ["Pomodoro_CompletedCountFormat"] = "已完成 {0} 个专注回合",
                ["Pomodoro_MinutesFormat"] = "{0} 分钟",
                ["Pomodoro_PortraitHint"] = "竖屏显示倒计时，横屏自动切换为翻页时钟。",
                ["Pomodoro_LandscapeHint"] = "已切换为横屏翻页时钟模式。",
                ["Pomodoro_AutoPortraitHint"] = "当前为自动模式，按实际方向显示标准倒计时。",
                ["Pomodoro_AutoLandscapeHint"] = "当前为自动模式，按实际方向显示翻页时钟。",
                ["Pomodoro_ManualPortraitHint"] = "已手动锁定为竖屏倒计时模式。",
                ["Pomodoro_ManualLandscapeHint"] = "已手动锁定为横屏翻页时钟模式。",
                ["Pomodoro_FinishedTitle"] = "番茄钟结束",
                ["Pomodoro_FinishedMessageFormat"] = "{0}已结束，下一阶段：{1}。",
                ["Pomodoro_LandscapeClockLabel"] = "横屏翻页时钟",
                ["Todo_SearchPlaceholder"] = "搜索待办事项...",
                ["Todo_Add"] = "添加",
                ["Todo_ScopeAll"] = "全部",
                ["Todo_ScopePersonal"] = "个人",
                ["Todo_ScopeTeam"] = "团队",
                ["Todo_ModePersonal"] = "👤 个人待办",
                ["Todo_ModeGroup"] = "👥 组待办",
                ["Todo_SwitchToPersonal"] = "个人待办",
                ["Todo_SwitchToGroup"] = "组待办",
                ["Todo_StatsTotal"] = "📝总计",
                ["Todo_StatsPending"] = "⏳待完成",
                ["Todo_StatsCompleted"] = "✅已完成",
                ["Todo_FilterStatus"] = "📊状态",
                ["Todo_FilterPriority"] = "✨优先级",
                ["Todo_FilterGroup"] = "👥分组",
                ["Todo_NoItems"] = "暂无待办事项",
                ["Todo_NoItemsHint"] = "点击右上角添加按钮创建新的待办事项",
                ["Todo_CurrentPageFormat"] = "第 {0} 页",
                ["Todo_TotalPagesFormat"] = "总 {0} 页",
                ["Todo_TimeFormat"] = "⏰ {0:MM/dd HH:mm}",
                ["Todo_UserFormat"] = "👤 {0}",
                ["Todo_GroupFormat"] = "👥 {0}",
                ["Todo_CompletedOverlay"] = "✅ 已完成",
                ["Todo_StatusAll"] = "全部",
                ["Todo_StatusPending"] = "待完成",
                ["Todo_StatusCompleted"] = "已完成",
                ["Todo_DeleteConfirmFormat"] = "确定要删除 '{0}' 吗？",
                ["Todo_DeleteFailed"] = "删除失败",
                ["Todo_ActionFailed"] = "操作失败",
                ["Todo_SnoozeFailed"] = "稍后提醒失败",
                ["Todo_ReminderComplete"] = "完成",
                ["Todo_ReminderSnooze"] = "稍后提醒",
                ["Todo_ReminderIgnore"] = "忽略",
                ["Todo_ReminderCancel"] = "取消",
                ["Todo_ReminderDone"] = "完成",
                ["Todo_ReminderSnooze"] = "稍后提醒",
                ["Todo_ReminderIgnore"] = "忽略",
                ["Todo_DeleteConfirmFormat"] = "确定要删除 '{0}' 吗？",
                ["Todo_DeleteFailed"] = "删除失败",
                ["Todo_ActionFailed"] = "操作失败",
                ["Todo_SnoozeFailed"] = "稍后提醒失败",
                ["Status_All"] = "全部",
                ["Status_Pending"] = "待完成",
                ["Status_Completed"] = "已完成",
                ["Priority_Low"] = "低优先级",
                ["Priority_Medium"] = "中等优先级",
                ["Priority_High"] = "高优先级",
                ["Priority_Unknown"] = "未知优先级",
                ["Period_Dawn"] = "凌晨",
                ["Period_Morning"] = "上午",
                ["Period_Noon"] = "中午",
                ["Period_Afternoon"] = "下午",
                ["Period_Evening"] = "晚上",
                ["Period_Unknown"] = "未知",
                ["AddEdit_SaveToolbar"] = "保存",
                ["AddEdit_TitleRequired"] = "标题 *",
                ["AddEdit_TitlePlaceholder"] = "请输入待办事项标题",
                ["AddEdit_Description"] = "描述",
                ["AddEdit_DescriptionPlaceholder"] = "请输入详细描述（可选）",
                ["AddEdit_RemindTime"] = "⏰提醒时间",
                ["AddEdit_WeatherLocation"] = "天气预报位置",
                ["AddEdit_WeatherLocationPlaceholder"] = "请输入城市/地区",
                ["AddEdit_RainReminder"] = "下雨提醒",
                ["AddEdit_RainHint"] = "已开启下雨提醒，每 2 小时查询一次降水量",
                ["AddEdit_Priority"] = "✨优先级",
                ["AddEdit_Group"] = "👥所属组",
                ["AddEdit_GroupPickerTitle"] = "选择组（可选）",
                ["AddEdit_Repeat"] = "重复提醒",
                ["AddEdit_RepeatMode"] = "重复模式",
                ["AddEdit_RepeatInterval"] = "重复间隔（分钟）",
                ["AddEdit_RepeatWeekDays"] = "重复星期",
                ["AddEdit_RepeatMonthDay"] = "每月重复日期",
                ["AddEdit_RandomReminder"] = "随机提醒",
                ["AddEdit_RandomRange"] = "随机范围（分钟）",
                ["AddEdit_Cancel"] = "取消",
                ["AddEdit_Save"] = "保存",
                ["AddEdit_AddTodoTitle"] = "添加待办事项",
                ["AddEdit_EditTodoTitle"] = "编辑待办事项",
                ["AddEdit_AddWeatherTitle"] = "添加天气预报提醒",
                ["AddEdit_EditWeatherTitle"] = "编辑天气预报提醒",
                ["AddEdit_WeatherTodoTitle"] = "天气预报",
                ["AddEdit_EnterTitle"] = "请输入标题",
                ["AddEdit_EnterWeatherLocation"] = "请输入天气预报位置",
                ["AddEdit_InvalidRandomRange"] = "随机提醒范围不正确，请检查最小/最大分钟数",
                ["AddEdit_SaveFailed"] = "保存失败",
                ["Groups_Title"] = "我加入的组",
                ["Groups_Create"] = "创建组",
                ["Groups_Join"] = "加入组",
                ["Groups_GroupIdLabel"] = "组ID",
                ["Groups_CreateTimeLabel"] = "创建时间",
                ["Groups_GroupIdFormat"] = "组ID: {0}",
                ["Groups_CreateTimeFormat"] = "创建时间: {0:yyyy/MM/dd HH:mm}",
                ["Groups_Empty"] = "暂无组",
                ["Groups_EmptyHint"] = "点击右上角按钮创建或者加入组",
                ["Groups_CreatePromptTitle"] = "创建我的组",
                ["Groups_CreatePromptMessage"] = "请输入组名:",
                ["Groups_GroupNamePlaceholder"] = "组名",
                ["Groups_MissingUser"] = "未找到用户信息，请重新登录",
                ["Groups_DescriptionFormat"] = "组描述：由用户：{0}-{1}创建",
                ["Groups_CreateSuccess"] = "组创建成功",
                ["Groups_CreateFailed"] = "创建失败",
                ["Groups_JoinPromptTitle"] = "加入组",
                ["Groups_JoinPromptMessage"] = "请输入组ID:",
                ["Groups_GroupIdPlaceholder"] = "组ID",
                ["Groups_InvalidGroupId"] = "请输入有效的组ID",
                ["Groups_JoinSuccess"] = "加入组成功",
                ["Groups_JoinFailed"] = "加入失败",
                ["Groups_MembersTitleFormat"] = "组成员 (ID: {0})",
                ["Groups_NoMembers"] = "暂无成员",
                ["Groups_GetMembersFailed"] = "获取成员失败",
                ["Groups_EditPromptTitle"] = "编辑组",
                ["Groups_EditNamePrompt"] = "请输入新的组名:",
                ["Groups_EditDescriptionPrompt"] = "请输入新的组描述(可选):",
                ["Groups_DescriptionPlaceholder"] = "组描述",
                ["Groups_UpdateSuccess"] = "组信息已更新",
                ["Groups_UpdateFailed"] = "更新失败",
                ["Groups_DeleteConfirmTitle"] = "确认删除",
                ["Groups_DeleteConfirmFormat"] = "确定要删除组 '{0}' 吗？此操作不可撤销！",
                ["Groups_DeleteSuccess"] = "组已删除",
                ["Groups_DeleteFailed"] = "删除失败",
                ["Groups_LeaveConfirmTitle"] = "确认退出",
                ["Groups_LeaveConfirmFormat"] = "确定要退出组 '{0}' 吗？",
                ["Groups_LeaveSuccess"] = "已退出组",
                ["Groups_LeaveFailed"] = "退出失败",
                ["Groups_LoadUserFailedFormat"] = "读取用户信息失败: {0}",
                ["Groups_LoadFailedFormat"] = "加载组失败: {0}",
                ["Groups_ManageMembers"] = "管理成员",
                ["Groups_ManageMembersTitleFormat"] = "管理成员：{0}",
                ["Groups_NoRemovableMembers"] = "暂无可移除的成员",
                ["Groups_RemoveMemberConfirmTitle"] = "移除成员",
                ["Groups_RemoveMemberConfirmFormat"] = "确定将成员“{0}”移出群组“{1}”吗？",
                ["Groups_RemoveMemberSuccess"] = "成员已移除",
                ["Groups_RemoveMemberFailed"] = "移除成员失败",
                ["Groups_CreatorBadge"] = "组主",
                ["Groups_CurrentUserBadge"] = "你",
                ["Weather_Title"] = "天气预报",
                ["Weather_ManualSearch"] = "手动查询",
                ["Weather_CityPlaceholder"] = "城市名称（如：北京 / Tokyo）",
                ["Weather_AdcodePlaceholder"] = "行政区编码（可选，优先级最高）",
                ["Weather_SearchHint"] = "城市和行政区编码都为空时，将按客户端 IP 自动定位",
                ["Weather_AddReminder"] = "添加天气预报提醒",
                ["Weather_Advanced"] = "高级设置",
                ["Weather_Extended"] = "扩展字段",
                ["Weather_Forecast"] = "多天预报",
                ["Weather_Hourly"] = "逐小时预报",
                ["Weather_Minutely"] = "分钟级降水",
                ["Weather_Indices"] = "生活指数",
                ["Weather_LocationFallback"] = "地区位置",
                ["Weather_InfoFallback"] = "天气信息",
                ["Weather_Loading"] = "正在查询天气...",
                ["Weather_LoadFailed"] = "查询失败，请检查网络或授权信息。",
                ["Weather_UpdatedAtFormat"] = "更新时间：{0}",
                ["Weather_NoData"] = "未获取到天气数据。",
                ["Weather_Loaded"] = "已获取最新天气信息。",
                ["Weather_SummaryHumidityFormat"] = "湿度 {0}%",
                ["Weather_SectionForecast"] = "预报",
                ["Weather_SectionHourly"] = "小时",
                ["Weather_SectionMinutely"] = "分钟",
                ["Weather_SectionIndices"] = "指数",
                ["Weather_Value"] = "值",
                ["Weather_True"] = "是",
                ["Weather_False"] = "否",
                ["WeatherField_Province"] = "省份",
                ["WeatherField_City"] = "城市",
                ["WeatherField_District"] = "区县",
                ["WeatherField_Adcode"] = "行政区编码",
                ["WeatherField_Weather"] = "天气",
                ["WeatherField_WeatherIcon"] = "天气图标",
                ["WeatherField_Temperature"] = "温度",
                ["WeatherField_WindDirection"] = "风向",
                ["WeatherField_WindPower"] = "风力",
                ["WeatherField_Humidity"] = "湿度",
                ["WeatherField_ReportTime"] = "更新时间",
                ["WeatherField_FeelsLike"] = "体感温度",
                ["WeatherField_Visibility"] = "能见度",
                ["WeatherField_Pressure"] = "气压",
                ["WeatherField_UvIndex"] = "紫外线指数",
                ["WeatherField_Aqi"] = "空气质量",
                ["WeatherField_Pm25"] = "PM2.5",
                ["WeatherField_Pm10"] = "PM10",
                ["WeatherField_So2"] = "SO2",
                ["WeatherField_No2"] = "NO2",
                ["WeatherField_O3"] = "O3",
                ["WeatherField_Co"] = "CO",
                ["WeatherField_Sunrise"] = "日出",
                ["WeatherField_Sunset"] = "日落",
                ["WeatherField_TempMax"] = "最高温度",
                ["WeatherField_TempMin"] = "最低温度",
                ["WeatherField_WindSpeed"] = "风速",
                ["WeatherField_Precipitation"] = "降水量",
                ["WeatherKey_province"] = "省份",
                ["WeatherKey_city"] = "城市",
                ["WeatherKey_district"] = "区县",
                ["WeatherKey_adcode"] = "行政区编码",
                ["WeatherKey_weather"] = "天气",
                ["WeatherKey_weather_icon"] = "天气图标",
                ["WeatherKey_temperature"] = "温度",
                ["WeatherKey_wind_direction"] = "风向",
                ["WeatherKey_wind_power"] = "风力",
                ["WeatherKey_humidity"] = "湿度",
                ["WeatherKey_report_time"] = "更新时间",
                ["WeatherKey_feels_like"] = "体感温度",
                ["WeatherKey_visibility"] = "能见度",
                ["WeatherKey_pressure"] = "气压",
                ["WeatherKey_uv_index"] = "紫外线指数",
                ["WeatherKey_uv"] = "紫外线指数",
                ["WeatherKey_aqi"] = "空气质量",
                ["WeatherKey_pm2_5"] = "PM2.5",
                ["WeatherKey_pm10"] = "PM10",
                ["WeatherKey_so2"] = "SO2",
                ["WeatherKey_no2"] = "NO2",
                ["WeatherKey_o3"] = "O3",
                ["WeatherKey_co"] = "CO",
                ["WeatherKey_sunrise"] = "日出",
                ["WeatherKey_sunset"] = "日落",
                ["WeatherKey_temp_max"] = "最高温度",
                ["WeatherKey_temp_min"] = "最低温度",
                ["WeatherKey_max"] = "最高温度",
                ["WeatherKey_min"] = "最低温度",
                ["WeatherKey_high"] = "最高温度",
                ["WeatherKey_low"] = "最低温度",
                ["WeatherKey_wind_speed"] = "风速",
                ["WeatherKey_precip"] = "降水量",
                ["WeatherKey_precipitation"] = "降水量",
                ["Splash_Title"] = "叮办",
                ["Test_Title"] = "SignalR 测试",
                ["Test_Header"] = "SignalR 连接测试",
                ["Test_ConnectionStatusFormat"] = "连接状态: {0}",
                ["Test_ConnectionIdFormat"] = "连接 ID: {0}",
                ["Test_Send"] = "发送测试消息",
                ["Test_Reconnect"] = "重新连接",
                ["Test_ReceivedMessages"] = "接收到的消息:",
                ["Test_Unknown"] = "未知",
                ["Test_None"] = "无",
                ["Test_SendSuccess"] = "发送测试消息成功",
                ["Test_SendFailedFormat"] = "发送测试消息失败: {0}",
                ["Test_Reconnecting"] = "正在重新连接...",
                ["Test_ReconnectFailedFormat"] = "重连失败: {0}",
                ["Test_StatusChangedFormat"] = "连接状态变更: {0}",
                ["Test_ReminderReceivedFormat"] = "收到提醒: {0} (TodoId: {1})",
                ["Test_TestMessageReceivedFormat"] = "收到测试消息: {0}",
                ["Test_MessageTypeSent"] = "发送",
                ["Test_MessageTypeReceived"] = "接收",
                ["Test_MessageTypeError"] = "错误",
                ["Test_MessageTypeInfo"] = "信息",
                ["Download_Title"] = "下载更新",
                ["Download_Preparing"] = "准备下载...",
                ["Download_Completed"] = "下载完成!",
                ["Download_Downloading"] = "下载中...",
                ["Download_CancelConfirmTitle"] = "确认取消",
                ["Download_CancelConfirmMessage"] = "确定要取消下载吗？",
                ["Download_KeepDownloading"] = "继续下载",
                ["Download_Start"] = "开始下载...",
                ["Download_PrepareInstall"] = "下载完成，准备更新...",
                ["Download_Cancelled"] = "下载已取消",
                ["Download_FailedFormat"] = "下载失败: {0}",
                ["Download_ProgressFormat"] = "已下载 {0:F0}%",
                ["Update_NewVersionTitle"] = "发现新版本",
                ["Update_NewVersionMessageFormat"] = "当前版本：{0}\n最新版本：{1}\n是否更新？",
                ["Update_UpdateNow"] = "立即更新",
                ["Update_MissingApkUrl"] = "未获取到 APK 下载地址",
                ["Update_MissingPcUrl"] = "未获取到 PC 更新包下载地址",
                ["Update_ChannelName"] = "应用更新",
                ["Update_ChannelDescription"] = "应用更新下载进度",
                ["Notification_ChannelName"] = "待办提醒",
                ["Notification_DefaultDescription"] = "提醒时间到了！",
                ["Background_RunningFormat"] = "应用正在后台运行 - {0}"
            };

        /// <summary>
        /// English table with the same key layout as BuildChinese. Any key left out here is served
        /// in Chinese by Get rather than shown as its key name. Repeated keys overwrite earlier
        /// ones, as in the Chinese table, and lookups ignore case. Callers pass one argument list
        /// for both languages, so each template must use the same placeholder indexes as its
        /// Chinese counterpart. For example, Plans_QrCaptionFormat needs three arguments, with the
        /// second one numeric so F2 applies.
        /// </summary>
        private static Dictionary<string, string> BuildEnglish()
            => new(StringComparer.OrdinalIgnoreCase)
            {
                ["Common_Ok"] = "OK",
                ["Common_Cancel"] = "Cancel",
                ["Common_Save"] = "Save",
                ["Common_Delete"] = "Delete",
                ["Common_Edit"] = "Edit",
                ["Common_Create"] = "Create",
                ["Common_Join"] = "Join",
                ["Common_Leave"] = "Leave",
                ["Common_Close"] = "Close",
                ["Common_Loading"] = "Loading...",
                ["Common_Error"] = "Error",
                ["Common_Success"] = "Success",
                ["Common_Notice"] = "Notice",
                ["Common_Confirm"] = "Confirm",
                ["Common_Search"] = "Search",
                ["Common_Status"] = "Status",
                ["Common_Priority"] = "Priority",
                ["Common_Group"] = "Group",
                ["Common_None"] = "None",
                ["Common_Unknown"] = "Unknown",
                ["Common_Refresh"] = "Refresh",
                ["Common_Logout"] = "Logout",
                ["Common_All"] = "All",
                ["Common_Previous"] = "Previous",
                ["Common_Next"] = "Next",
                ["Common_View"] = "View",
                ["Common_Ignore"] = "Ignore",
                ["Shell_Title"] = "dingban",
                ["Shell_HeaderTitle"] = "dingban",
                ["Shell_UserFormat"] = "User: {0}",
                ["Shell_StatusFormat"] = "Status: {0}",
                ["Nav_TodoList"] = "Todo List",
                ["Nav_Groups"] = "Groups",
                ["Nav_Profile"] = "Profile",
                ["Nav_Plans"] = "Plans",
                ["Nav_Pomodoro"] = "Pomodoro",
                ["Nav_Weather"] = "Weather",
                ["Language_Label"] = "语言 / Language",
                ["Language_PickerTitle"] = "Choose language",
                ["Profile_Title"] = "Profile",
                ["Profile_WelcomeFormat"] = "Welcome: {0}",
                ["Profile_HeaderTitle"] = "Account & Reminder Settings",
                ["Profile_SubscriptionMoved"] = "Subscription plans have been moved to a dedicated page in the side menu.",
                ["Profile_ReminderSettings"] = "Reminder Settings",
                ["Profile_EmailNotifications"] = "Email notifications",
                ["Profile_EmailPlaceholder"] = "Enter email address",
                ["Profile_EnterpriseWeChatPush"] = "Enterprise WeChat push",
                ["Profile_WebhookPlaceholder"] = "Enter Enterprise WeChat webhook",
                ["Profile_SoundAlerts"] = "Sound alerts",
                ["Profile_WakeScreen"] = "Wake screen on alert",
                ["Profile_AppForwardingTitle"] = "App Forwarding",
                ["Profile_AppForwardingDescription"] = "Reuse the configured notification channels above to forward app notifications. Grant notification access before turning this on. Enabling auto-dismiss helps prevent notification stacking.",
                ["Profile_AppForwardingEnable"] = "Forward App Notifications",
                ["Profile_AppForwardingPermissionButton"] = "Open Notification Access",
                ["Profile_AppForwardingPermissionGranted"] = "Notification access has been granted.",
                ["Profile_AppForwardingPermissionMissing"] = "Grant notification access before enabling app notification forwarding.",
                ["Profile_AppForwardingAutoDismiss"] = "Auto-dismiss Notifications",
                ["Profile_AppForwardingOnlyLocked"] = "Only When Locked",
                ["Profile_AppForwardingSmsBroadcast"] = "Forward SMS Broadcasts",
                ["Profile_AppForwardingSmsBroadcastDescription"] = "When enabled, received SMS broadcasts are forwarded through the current notification channels.",
                ["Profile_AppForwardingSmsPermissionGranted"] = "SMS read, receive, and send permissions have been granted.",
                ["Profile_AppForwardingSmsPermissionMissing"] = "Forwarding SMS broadcasts requires SMS read, receive, and send permissions.",
                ["Profile_AppForwardingChannelReuseHint"] = "App forwarding reuses the existing notification channels. The SMS channel also supports an offline-only option.",
                ["Profile_SaveSettings"] = "Save Settings",
                ["Plans_Title"] = "Plans",
                ["Plans_WelcomeFormat"] = "Welcome: {0}",
                ["Plans_HeaderTitle"] = "Pro Membership",
                ["Plans_HeaderDescription"] = "After payment, the membership period is extended automatically and status refreshes in place.",
                ["Plans_PaymentMethod"] = "Payment Method",
                ["Plans_PaymentMethodPicker"] = "Choose a payment method",
                ["Plans_MonthlyTitle"] = "Pro Monthly",
                ["Plans_MonthlyPrice"] = "$9.90 / month",
                ["Plans_MonthlyDescription"] = "Support the author and extend Pro for 1 month after payment.",
                ["Plans_YearlyTitle"] = "Pro Yearly",
                ["Plans_YearlyPrice"] = "$99.00 / year",
                ["Plans_YearlyDescription"] = "Support the author and extend Pro for 12 months after payment.",
                ["Plans_BuyNow"] = "Buy Now",
                ["Plans_CurrentPayment"] = "Current Payment",
                ["Plans_SaveQr"] = "Save QR Code",
                ["Plans_OpenWeChatScan"] = "Open WeChat Scan",
                ["Plans_RefreshStatus"] = "Refresh Status",
                ["Plans_ReopenLink"] = "Reopen Link",
                ["Plans_CreatingOrder"] = "Creating payment order...",
                ["Plans_QrNotReady"] = "The QR code is not ready yet. Please try again shortly.",
                ["Plans_QrSaved"] = "The QR code has been saved.",
                ["Plans_QrSavedPathFormat"] = "The QR code has been saved to: {0}",
                ["Plans_SaveFailed"] = "Save Failed",
                ["Plans_WeChatOpenFailed"] = "WeChat could not be opened. Please make sure WeChat is installed.",
                ["Plans_AlipayOpenFailed"] = "Alipay could not be opened. Please make sure Alipay is installed and try again.",
                ["Plans_PCQrHint"] = "Desktop shows the payment QR code directly. Scan it with your phone to pay.",
                ["Plans_WeChatHint"] = "WeChat payment shows a QR code that you can save and scan later.",
                ["Plans_AlipayHint"] = "Alipay opens the payment link in the system browser.",
                ["Plans_AlipayInAppHint"] = "Please complete the payment within 90s.",
                ["Plans_OrderSummaryFormat"] = "{0} | {1} | Order: {2}",
                ["Plans_Pending"] = "Pending Payment",
                ["Plans_PaidFormat"] = "Payment succeeded. {0} is now active.",
                ["Plans_MembershipRefreshPending"] = "Payment is complete. The membership expiry will refresh after the app reconnects to the server.",
                ["Plans_OrderClosed"] = "The current order has been closed. Create a new order to continue.",
                ["Plans_OpenBrowserHint"] = "The payment link was opened in the system browser. Return here after payment and refresh the status.",
                ["Plans_OpenInAppBrowserHint"] = "Alipay is being launched directly. Return here after payment and refresh the status.",
                ["Plans_PendingQrHintDesktopFormat"] = "Use your phone's {0} app to scan and complete the payment.",
                ["Plans_PendingQrHintMobileFormat"] = "Use {0} Scan to scan the QR code below and complete the payment.",
                ["Plans_QrCaptionFormat"] = "{0} | ¥{1:F2} | Scan with mobile {2} to pay",
                ["Plans_InvalidPlan"] = "Unknown subscription plan.",
                ["Plans_LoginFirst"] = "Please log in before activating Pro.",
                ["Plans_ConfigIncomplete"] = "Payment configuration is incomplete",
                ["Plans_CreateOrderFailed"] = "Create Order Failed",
                ["Plans_OpeningPayment"] = "Opening payment...",
                ["Membership_ActiveTitle"] = "Pro is active",
                ["Membership_InactiveTitle"] = "Pro is not active",
                ["Membership_ExpireFormat"] = "Expires at: {0:yyyy-MM-dd HH:mm}.",
                ["Membership_ServerGrantedDescription"] = "This account already has Pro access.",
                ["Payment_Alipay"] = "Alipay",
                ["Payment_WeChat"] = "WeChat",
                ["Payment_ConfigMissingApiKey"] = "Please configure ExternalPayApiKey in MauiProgram.cs.",
                ["Payment_InvalidBaseUrl"] = "ExternalPayBaseUrl is not a valid address.",
                ["Payment_AndroidLocalhost"] = "On a physical Android device, localhost cannot reach the PC service. Use a LAN IP instead.",
                ["Login_AppTitle"] = "Todo",
                ["Login_Login"] = "Login",
                ["Login_Register"] = "Register",
                ["Login_Username"] = "Username",
                ["Login_UsernamePlaceholder"] = "Enter username",
                ["Login_RegisterUsernamePlaceholder"] = "Enter username",
                ["Login_Email"] = "Email",
                ["Login_EmailPlaceholder"] = "Enter email",
                ["Login_Password"] = "Password",
                ["Login_PasswordPlaceholder"] = "Enter password",
                ["Login_RegisterPasswordPlaceholder"] = "Password must be at least 6 characters",
                ["Login_TitleLogin"] = "Login",
                ["Login_TitleRegister"] = "Register",
                ["Login_EmptyUserPass"] = "Please enter both username and password.",
                ["Login_UsernameRequired"] = "Enter your email or username.",
                ["Login_EmailRequired"] = "Enter your email address.",
                ["Login_InvalidEmail"] = "Please enter a valid email address.",
                ["Login_VerificationCodeRequired"] = "Enter the verification code.",
                ["Login_VerificationCodeInvalid"] = "Enter the 6-digit numeric verification code.",
                ["Login_PasswordRequired"] = "Enter your password.",
                ["Login_PasswordTooShort"] = "Password must be at least 6 characters.",
                ["Login_Failed"] = "Login failed. Please check your username and password.",
                ["Login_EmptyRegister"] = "Please complete all fields.",
                ["Login_InvalidUserName"] = "Username can only contain letters and numbers.",
                ["Login_SendCodeSuccess"] = "Verification code sent. Check your inbox.",
                ["Login_SendCodeFailedDefault"] = "Failed to send the verification code. Please try again later.",
                ["Login_RegisterSuccess"] = "Registration succeeded. Please log in.",
                ["Login_RegisterFailed"] = "Registration Failed",
                ["Login_RegisterFailedDefault"] = "Registration failed. Please check your input.",
                ["Login_RegisterCheckHint"] = "Check the email format and ensure the password is longer than 6 characters.",
                ["Main_LogoutConfirmTitle"] = "Confirm",
                ["Main_LogoutConfirmMessage"] = "Do you want to log out?",
                ["Connection_Connecting"] = "Connecting...",
                ["Connection_Connected"] = "Connected",
                ["Connection_ConnectFailed"] = "Connection failed",
                ["Connection_Reconnecting"] = "Reconnecting...",
                ["Connection_ReconnectedFormat"] = "{0} connected",
                ["Connection_Disconnected"] = "Disconnected",
                ["Todo_Title"] = "Todo List",
                ["Pomodoro_Title"] = "Pomodoro",
                ["Pomodoro_Focus"] = "Focus",
                ["Pomodoro_ShortBreak"] = "Short Break",
                ["Pomodoro_LongBreak"] = "Long Break",
                ["Pomodoro_FocusHint"] = "Pick the most important task and stay with only that one.",
                ["Pomodoro_ShortBreakHint"] = "Step away from the screen, move a little, and drink some water.",
                ["Pomodoro_LongBreakHint"] = "After a full focus set, take a longer recovery break.",
                ["Pomodoro_Start"] = "Start",
                ["Pomodoro_Pause"] = "Pause",
                ["Pomodoro_Reset"] = "Reset",
                ["Pomodoro_Skip"] = "Skip",
                ["Pomodoro_LayoutMode"] = "Layout Mode",
                ["Pomodoro_LayoutAuto"] = "Auto",
                ["Pomodoro_LayoutPortrait"] = "Portrait",
                ["Pomodoro_LayoutLandscape"] = "Landscape",
                ["Pomodoro_SetupTitle"] = "Pomodoro Setup",
                ["Pomodoro_SetupDescription"] = "Choose the countdown duration and the display page first. Starting will open a dedicated timer page for the selected orientation.",
                ["Pomodoro_SelectLayout"] = "Display Mode",
                ["Pomodoro_SelectDuration"] = "Countdown Duration",
                ["Pomodoro_DurationValueFormat"] = "{0} min",
                ["Pomodoro_StartSession"] = "Start Countdown",
                ["Pomodoro_PortraitShake"] = "Portrait Shake",
                ["Pomodoro_PortraitShakeHint"] = "Off by default. When enabled, the portrait timer gently pulses every second.",
                ["Pomodoro_UsePortrait"] = "Use Portrait",
                ["Pomodoro_UseLandscape"] = "Use Landscape",
                ["Pomodoro_StartPortraitHint"] = "Start opens a dedicated portrait countdown page and locks portrait orientation.",
                ["Pomodoro_StartLandscapeHint"] = "Start opens a dedicated landscape flip-clock page and locks landscape orientation.",
                ["Pomodoro_PortraitModeDescription"] = "A dedicated portrait page for the standard countdown animation.",
                ["Pomodoro_LandscapeModeDescription"] = "A dedicated landscape page for the large flip-clock layout.",
                ["Pomodoro_PortraitTimerTitle"] = "Portrait Countdown",
                ["Pomodoro_LandscapeTimerTitle"] = "Landscape Flip Clock",
                ["Pomodoro_PortraitTimerHint"] = "You are on the dedicated portrait countdown page.",
                ["Pomodoro_LandscapeTimerHint"] = "You are on the dedicated landscape flip-clock page.",
                ["Pomodoro_CloseTimer"] = "Close",
                ["Pomodoro_Continue"] = "Continue",
                ["Pomodoro_TimerRunning"] = "Countdown running",
                ["Pomodoro_TimerPaused"] = "Countdown paused",
                ["Pomodoro_TimerReady"] = "Countdown ready",
                ["Pomodoro_CountdownFinishedFormat"] = "{0}-minute countdown finished.",
                ["Pomodoro_CompletedRounds"] = "Completed focus rounds",
                ["Pomodoro_NextPhase"] = "Next phase",
                ["Pomodoro_StatusRunningFormat"] = "{0} in progress",
                ["Pomodoro_StatusPausedFormat"] = "{0} paused",
                ["Pomodoro_StatusReadyFormat"] = "{0} ready",
                ["Pomodoro_CompletedCountFormat"] = "{0} focus rounds completed",
                ["Pomodoro_MinutesFormat"] = "{0} min",
                ["Pomodoro_PortraitHint"] = "Portrait shows the standard countdown. Rotate to landscape for the flip clock.",
                ["Pomodoro_LandscapeHint"] = "Landscape flip-clock mode is active.",
                ["Pomodoro_AutoPortraitHint"] = "Auto mode is active. The standard countdown is shown for the current orientation.",
                ["Pomodoro_AutoLandscapeHint"] = "Auto mode is active. The flip clock is shown for the current orientation.",
                ["Pomodoro_ManualPortraitHint"] = "Portrait countdown mode is locked manually.",
                ["Pomodoro_ManualLandscapeHint"] = "Landscape flip-clock mode is locked manually.",
                ["Pomodoro_FinishedTitle"] = "Pomodoro Finished",
                ["Pomodoro_FinishedMessageFormat"] = "{0} finished. Next up: {1}.",
                ["Pomodoro_LandscapeClockLabel"] = "Landscape Flip Clock",
                ["Todo_SearchPlaceholder"] = "Search todos...",
                ["Todo_Add"] = "Add",
                ["Todo_ScopeAll"] = "All",
                ["Todo_ScopePersonal"] = "Personal",
                ["Todo_ScopeTeam"] = "Team",
                ["Todo_ModePersonal"] = "👤 Personal",
                ["Todo_ModeGroup"] = "👥 Group",
                ["Todo_SwitchToPersonal"] = "Personal",
                ["Todo_SwitchToGroup"] = "Group",
                ["Todo_StatsTotal"] = "📝 Total",
                ["Todo_StatsPending"] = "⏳ Pending",
                ["Todo_StatsCompleted"] = "✅ Completed",
                ["Todo_FilterStatus"] = "📊 Status",
                ["Todo_FilterPriority"] = "✨ Priority",
                ["Todo_FilterGroup"] = "👥 Group",
                ["Todo_NoItems"] = "No todo items yet",
                ["Todo_NoItemsHint"] = "Tap the add button in the top-right corner to create a new todo item.",
                ["Todo_CurrentPageFormat"] = "Page {0}",
                ["Todo_TotalPagesFormat"] = "of {0}",
                ["Todo_TimeFormat"] = "⏰ {0:MM/dd HH:mm}",
                ["Todo_UserFormat"] = "👤 {0}",
                ["Todo_GroupFormat"] = "👥 {0}",
                ["Todo_CompletedOverlay"] = "✅ Completed",
                ["Todo_StatusAll"] = "All",
                ["Todo_StatusPending"] = "Pending",
                ["Todo_StatusCompleted"] = "Completed",
                ["Todo_DeleteConfirmFormat"] = "Delete '{0}'?",
                ["Todo_DeleteFailed"] = "Delete failed",
                ["Todo_ActionFailed"] = "Action failed",
                ["Todo_SnoozeFailed"] = "Snooze failed",
                ["Todo_ReminderComplete"] = "Complete",
                ["Todo_ReminderSnooze"] = "Snooze",
                ["Todo_ReminderIgnore"] = "Ignore",
                ["Todo_ReminderCancel"] = "Cancel",
                ["Todo_ReminderDone"] = "Complete",
                ["Todo_ReminderSnooze"] = "Snooze",
                ["Todo_ReminderIgnore"] = "Ignore",
                ["Todo_DeleteConfirmFormat"] = "Delete '{0}'?",
                ["Todo_DeleteFailed"] = "Delete failed",
                ["Todo_ActionFailed"] = "Action failed",
                ["Todo_SnoozeFailed"] = "Snooze failed",
                ["Status_All"] = "All",
                ["Status_Pending"] = "Pending",
                ["Status_Completed"] = "Completed",
                ["Priority_Low"] = "Low",
                ["Priority_Medium"] = "Medium",
                ["Priority_High"] = "High",
                ["Priority_Unknown"] = "Unknown",
                ["Period_Dawn"] = "Early Morning",
                ["Period_Morning"] = "Morning",
                ["Period_Noon"] = "Noon",
                ["Period_Afternoon"] = "Afternoon",
                ["Period_Evening"] = "Evening",
                ["Period_Unknown"] = "Unknown",
                ["AddEdit_SaveToolbar"] = "Save",
                ["AddEdit_TitleRequired"] = "Title *",
                ["AddEdit_TitlePlaceholder"] = "Enter a todo title",
                ["AddEdit_Description"] = "Description",
                ["AddEdit_DescriptionPlaceholder"] = "Enter details (optional)",
                ["AddEdit_RemindTime"] = "⏰ Reminder Time",
                ["AddEdit_WeatherLocation"] = "Weather Location",
                ["AddEdit_WeatherLocationPlaceholder"] = "Enter city or region",
                ["AddEdit_RainReminder"] = "Rain reminder",
                ["AddEdit_RainHint"] = "Rain reminder is enabled and checks precipitation every 2 hours.",
                ["AddEdit_Priority"] = "✨ Priority",
                ["AddEdit_Group"] = "👥 Group",
                ["AddEdit_GroupPickerTitle"] = "Choose a group (optional)",
                ["AddEdit_Repeat"] = "Repeat reminder",
                ["AddEdit_RepeatMode"] = "Repeat mode",
                ["AddEdit_RepeatInterval"] = "Repeat interval (minutes)",
                ["AddEdit_RepeatWeekDays"] = "Repeat weekdays",
                ["AddEdit_RepeatMonthDay"] = "Repeat day of month",
                ["AddEdit_RandomReminder"] = "Random reminder",
                ["AddEdit_RandomRange"] = "Random range (minutes)",
                ["AddEdit_Cancel"] = "Cancel",
                ["AddEdit_Save"] = "Save",
                ["AddEdit_AddTodoTitle"] = "Add Todo",
                ["AddEdit_EditTodoTitle"] = "Edit Todo",
                ["AddEdit_AddWeatherTitle"] = "Add Weather Reminder",
                ["AddEdit_EditWeatherTitle"] = "Edit Weather Reminder",
                ["AddEdit_WeatherTodoTitle"] = "Weather Forecast",
                ["AddEdit_EnterTitle"] = "Please enter a title.",
                ["AddEdit_EnterWeatherLocation"] = "Please enter a weather location.",
                ["AddEdit_InvalidRandomRange"] = "The random reminder range is invalid. Check the min and max minutes.",
                ["AddEdit_SaveFailed"] = "Save failed",
                ["Groups_Title"] = "My Groups",
                ["Groups_Create"] = "Create Group",
                ["Groups_Join"] = "Join Group",
                ["Groups_GroupIdLabel"] = "Group ID",
                ["Groups_CreateTimeLabel"] = "Created",
                ["Groups_GroupIdFormat"] = "Group ID: {0}",
                ["Groups_CreateTimeFormat"] = "Created: {0:yyyy/MM/dd HH:mm}",
                ["Groups_Empty"] = "No groups yet",
                ["Groups_EmptyHint"] = "Use the top-right actions to create or join a group.",
                ["Groups_CreatePromptTitle"] = "Create Group",
                ["Groups_CreatePromptMessage"] = "Enter a group name:",
                ["Groups_GroupNamePlaceholder"] = "Group name",
                ["Groups_MissingUser"] = "User info was not found. Please log in again.",
                ["Groups_DescriptionFormat"] = "Created by user: {0}-{1}",
                ["Groups_CreateSuccess"] = "Group created successfully.",
                ["Groups_CreateFailed"] = "Create failed",
                ["Groups_JoinPromptTitle"] = "Join Group",
                ["Groups_JoinPromptMessage"] = "Enter a group ID:",
                ["Groups_GroupIdPlaceholder"] = "Group ID",
                ["Groups_InvalidGroupId"] = "Please enter a valid group ID.",
                ["Groups_JoinSuccess"] = "Joined the group successfully.",
                ["Groups_JoinFailed"] = "Join failed",
                ["Groups_MembersTitleFormat"] = "Group Members (ID: {0})",
                ["Groups_NoMembers"] = "No members yet",
                ["Groups_GetMembersFailed"] = "Failed to load members",
                ["Groups_EditPromptTitle"] = "Edit Group",
                ["Groups_EditNamePrompt"] = "Enter a new group name:",
                ["Groups_EditDescriptionPrompt"] = "Enter a new description (optional):",
                ["Groups_DescriptionPlaceholder"] = "Description",
                ["Groups_UpdateSuccess"] = "Group updated successfully.",
                ["Groups_UpdateFailed"] = "Update failed",
                ["Groups_DeleteConfirmTitle"] = "Delete Group",
                ["Groups_DeleteConfirmFormat"] = "Delete group '{0}'? This action cannot be undone.",
                ["Groups_DeleteSuccess"] = "Group deleted.",
                ["Groups_DeleteFailed"] = "Delete failed",
                ["Groups_LeaveConfirmTitle"] = "Leave Group",
                ["Groups_LeaveConfirmFormat"] = "Leave group '{0}'?",
                ["Groups_LeaveSuccess"] = "Left the group.",
                ["Groups_LeaveFailed"] = "Leave failed",
                ["Groups_LoadUserFailedFormat"] = "Failed to read user info: {0}",
                ["Groups_LoadFailedFormat"] = "Failed to load groups: {0}",
                ["Groups_ManageMembers"] = "Manage Members",
                ["Groups_ManageMembersTitleFormat"] = "Manage Members: {0}",
                ["Groups_NoRemovableMembers"] = "There are no removable members in this group.",
                ["Groups_RemoveMemberConfirmTitle"] = "Remove Member",
                ["Groups_RemoveMemberConfirmFormat"] = "Remove '{0}' from group '{1}'?",
                ["Groups_RemoveMemberSuccess"] = "Member removed.",
                ["Groups_RemoveMemberFailed"] = "Failed to remove the member",
                ["Groups_CreatorBadge"] = "Owner",
                ["Groups_CurrentUserBadge"] = "You",
                ["Weather_Title"] = "Weather Forecast",
                ["Weather_ManualSearch"] = "Manual Search",
                ["Weather_CityPlaceholder"] = "City name (e.g. Beijing / Tokyo)",
                ["Weather_AdcodePlaceholder"] = "Administrative code (optional, highest priority)",
                ["Weather_SearchHint"] = "If both city and code are empty, the client IP is used for auto location.",
                ["Weather_AddReminder"] = "Add Weather Reminder",
                ["Weather_Advanced"] = "Advanced Settings",
                ["Weather_Extended"] = "Extended fields",
                ["Weather_Forecast"] = "Daily forecast",
                ["Weather_Hourly"] = "Hourly forecast",
                ["Weather_Minutely"] = "Minute precipitation",
                ["Weather_Indices"] = "Life indices",
                ["Weather_LocationFallback"] = "Location",
                ["Weather_InfoFallback"] = "Weather Information",
                ["Weather_Loading"] = "Loading weather...",
                ["Weather_LoadFailed"] = "Weather query failed. Check your network or credentials.",
                ["Weather_UpdatedAtFormat"] = "Updated at: {0}",
                ["Weather_NoData"] = "No weather data was returned.",
                ["Weather_Loaded"] = "Weather data loaded.",
                ["Weather_SummaryHumidityFormat"] = "Humidity {0}%",
                ["Weather_SectionForecast"] = "Forecast",
                ["Weather_SectionHourly"] = "Hourly",
                ["Weather_SectionMinutely"] = "Minutely",
                ["Weather_SectionIndices"] = "Indices",
                ["Weather_Value"] = "Value",
                ["Weather_True"] = "Yes",
                ["Weather_False"] = "No",
                ["WeatherField_Province"] = "Province",
                ["WeatherField_City"] = "City",
                ["WeatherField_District"] = "District",
                ["WeatherField_Adcode"] = "Administrative Code",
                ["WeatherField_Weather"] = "Weather",
                ["WeatherField_WeatherIcon"] = "Weather Icon",
                ["WeatherField_Temperature"] = "Temperature",
                ["WeatherField_WindDirection"] = "Wind Direction",
                ["WeatherField_WindPower"] = "Wind Power",
                ["WeatherField_Humidity"] = "Humidity",
                ["WeatherField_ReportTime"] = "Report Time",
                ["WeatherField_FeelsLike"] = "Feels Like",
                ["WeatherField_Visibility"] = "Visibility",
                ["WeatherField_Pressure"] = "Pressure",
                ["WeatherField_UvIndex"] = "UV Index",
                ["WeatherField_Aqi"] = "AQI",
                ["WeatherField_Pm25"] = "PM2.5",
                ["WeatherField_Pm10"] = "PM10",
                ["WeatherField_So2"] = "SO2",
                ["WeatherField_No2"] = "NO2",
                ["WeatherField_O3"] = "O3",
                ["WeatherField_Co"] = "CO",
                ["WeatherField_Sunrise"] = "Sunrise",
                ["WeatherField_Sunset"] = "Sunset",
                ["WeatherField_TempMax"] = "High Temperature",
                ["WeatherField_TempMin"] = "Low Temperature",
                ["WeatherField_WindSpeed"] = "Wind Speed",
                ["WeatherField_Precipitation"] = "Precipitation",
                ["WeatherKey_province"] = "Province",
                ["WeatherKey_city"] = "City",
                ["WeatherKey_district"] = "District",
                ["WeatherKey_adcode"] = "Adcode",
                ["WeatherKey_weather"] = "Weather",
                ["WeatherKey_weather_icon"] = "Icon",
                ["WeatherKey_temperature"] = "Temperature",
                ["WeatherKey_wind_direction"] = "Wind Direction",
                ["WeatherKey_wind_power"] = "Wind Power",
                ["WeatherKey_humidity"] = "Humidity",
                ["WeatherKey_report_time"] = "Report Time",
                ["WeatherKey_feels_like"] = "Feels Like",
                ["WeatherKey_visibility"] = "Visibility",
                ["WeatherKey_pressure"] = "Pressure",
                ["WeatherKey_uv_index"] = "UV Index",
                ["WeatherKey_uv"] = "UV Index",
                ["WeatherKey_aqi"] = "AQI",
                ["WeatherKey_pm2_5"] = "PM2.5",
                ["WeatherKey_pm10"] = "PM10",
                ["WeatherKey_so2"] = "SO2",
                ["WeatherKey_no2"] = "NO2",
                ["WeatherKey_o3"] = "O3",
                ["WeatherKey_co"] = "CO",
                ["WeatherKey_sunrise"] = "Sunrise",
                ["WeatherKey_sunset"] = "Sunset",
                ["WeatherKey_temp_max"] = "Max Temp",
                ["WeatherKey_temp_min"] = "Min Temp",
                ["WeatherKey_max"] = "Max Temp",
                ["WeatherKey_min"] = "Min Temp",
                ["WeatherKey_high"] = "High",
                ["WeatherKey_low"] = "Low",
                ["WeatherKey_wind_speed"] = "Wind Speed",
                ["WeatherKey_precip"] = "Precipitation",
                ["WeatherKey_precipitation"] = "Precipitation",
                ["Splash_Title"] = "Todo",
                ["Test_Title"] = "SignalR Test",
                ["Test_Header"] = "SignalR Connection Test",
                ["Test_ConnectionStatusFormat"] = "Connection Status: {0}",
                ["Test_ConnectionIdFormat"] = "Connection ID: {0}",
                ["Test_Send"] = "Send Test Message",
                ["Test_Reconnect"] = "Reconnect",
                ["Test_ReceivedMessages"] = "Received Messages:",
                ["Test_Unknown"] = "Unknown",
                ["Test_None"] = "None",
                ["Test_SendSuccess"] = "Test message sent successfully.",
                ["Test_SendFailedFormat"] = "Failed to send test message: {0}",
                ["Test_Reconnecting"] = "Reconnecting...",
                ["Test_ReconnectFailedFormat"] = "Reconnect failed: {0}",
                ["Test_StatusChangedFormat"] = "Connection status changed: {0}",
                ["Test_ReminderReceivedFormat"] = "Reminder received: {0} (TodoId: {1})",
                ["Test_TestMessageReceivedFormat"] = "Test message received: {0}",
                ["Test_MessageTypeSent"] = "Sent",
                ["Test_MessageTypeReceived"] = "Received",
                ["Test_MessageTypeError"] = "Error",
                ["Test_MessageTypeInfo"] = "Info",
                ["Download_Title"] = "Download Update",
                ["Download_Preparing"] = "Preparing download...",
                ["Download_Completed"] = "Download complete!",
                ["Download_Downloading"] = "Downloading...",
                ["Download_CancelConfirmTitle"] = "Cancel Download",
                ["Download_CancelConfirmMessage"] = "Do you want to cancel the download?",
                ["Download_KeepDownloading"] = "Keep Downloading",
                ["Download_Start"] = "Starting download...",
                ["Download_PrepareInstall"] = "Download complete. Preparing the update...",
                ["Download_Cancelled"] = "Download cancelled",
                ["Download_FailedFormat"] = "Download failed: {0}",
                ["Download_ProgressFormat"] = "Downloaded {0:F0}%",
                ["Update_NewVersionTitle"] = "New Version Available",
                ["Update_NewVersionMessageFormat"] = "Current version: {0}\nLatest version: {1}\nDo you want to update now?",
                ["Update_UpdateNow"] = "Update Now",
                ["Update_MissingApkUrl"] = "The APK download URL is missing.",
                ["Update_MissingPcUrl"] = "The desktop update package URL is missing.",
                ["Update_ChannelName"] = "App Update",
                ["Update_ChannelDescription"] = "App update download progress",
                ["Notification_ChannelName"] = "Todo Reminders",
                ["Notification_DefaultDescription"] = "The reminder time has arrived!",
                ["Background_RunningFormat"] = "The app is running in the background - {0}"
            };
    }
}
