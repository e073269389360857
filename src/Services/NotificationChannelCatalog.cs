/*
 * Defines every notification channel the app offers, the settings form each one shows, and the
 * starting configuration for a new channel. GetDefinitions builds the full list again on each call
 * and picks English or Chinese text from the localization service at that moment, so labels follow
 * the current language. GetDefinition, GetDisplayName and CreateDefaultConfig all find a channel
 * in that list by its Type string. CreateDefaultConfig walks the chosen channel's fields to give
 * each field key a value, then applies overrides for some channel types. Private helpers build the
 * field and option records so each input kind gets the same defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public static class NotificationChannelCatalog
{
    /// <summary>
    /// Read through the singleton on every access, so each ternary in GetDefinitions sees the
    /// language in effect when that call runs, not the language in effect when the class was first
    /// loaded.
    /// </summary>
    private static LocalizationService Localizer => LocalizationService.Instance;

    /// <summary>
    /// Returns a new list on every call and caches nothing. A language switch therefore shows up on
    /// the next call, but each lookup below rebuilds all seventeen entries to find one. Only the
    /// sms entry sets ClientSideOnly, and only its onlyNoNetwork field sets
    /// RequiresAppForwardingEnabled.
    /// </summary>
    public static IReadOnlyList<NotificationChannelDefinition> GetDefinitions()
        => new List<NotificationChannelDefinition>
        {
            new()
            {
                // Type is the key that every lookup compares with case-sensitive, ordinal
                // equality, and CreateDefaultConfig compares it to pick its overrides. Each field
                // Key in an entry likewise becomes a key in that channel's Settings, so renaming a
                // Type or Key changes which stored values match. Several types reuse the same
                // field keys, such as webhook and secret.
                Type = "dingtalk_group",
                DisplayName = Localizer.IsEnglish ? "DingTalk Group Bot" : "钉钉群机器人",
                Description = Localizer.IsEnglish ? "Send reminder text to a DingTalk group robot." : "通过群机器人把提醒发到钉钉群。",
                IconSource = "icon_dingtalk.webp",
                Fields = new[]
                {
                    TextField("webhook", Localizer.IsEnglish ? "Webhook" : "Webhook", required: true),
                    SecretField("secret", Localizer.IsEnglish ? "Sign Secret" : "加签 Secret")
                }
            },
            new()
            {
                Type = "dingtalk_inner",
                DisplayName = Localizer.IsEnglish ? "DingTalk Internal Bot" : "钉钉企业机器人",
                Description = Localizer.IsEnglish ? "Send internal robot messages inside DingTalk." : "向钉钉企业内部机器人发送消息。",
                IconSource = "icon_dingtalk_inner.webp",
                Fields = new[]
                {
                    TextField("appKey", Localizer.IsEnglish ? "App Key" : "App Key", required: true),
                    SecretField("appSecret", Localizer.IsEnglish ? "App Secret" : "App Secret", required: true),
                    TextField("userIds", Localizer.IsEnglish ? "User IDs" : "用户 ID", required: true, hint: Localizer.IsEnglish ? "Separate multiple IDs with commas." : "多个用户用逗号分隔。"),
                    ChoiceField(
                        "msgKey",
                        Localizer.IsEnglish ? "Message Type" : "消息类型",
                        Choice("sampleText", Localizer.IsEnglish ? "Text" : "文本"),
                        Choice("sampleMarkdown", Localizer.IsEnglish ? "Markdown" : "Markdown"))
                }
            },
            new()
            {
                Type = "wework_robot",
                DisplayName = Localizer.IsEnglish ? "WeCom Group Bot" : "企业微信群机器人",
                Description = Localizer.IsEnglish ? "Send reminder text to a WeCom group bot." : "通过企业微信群机器人发送提醒。",
                IconSource = "icon_wework_robot.webp",
                Fields = new[]
                {
                    TextField("webhook", Localizer.IsEnglish ? "Webhook" : "Webhook", required: true),
                    ToggleField("mentionAll", Localizer.IsEnglish ? "Mention all" : "@所有人")
                }
            },
            new()
            {
                Type = "wework_agent",
                DisplayName = Localizer.IsEnglish ? "WeCom App Message" : "企业微信应用消息",
                Description = Localizer.IsEnglish ? "Push reminders through a WeCom application." : "通过企业微信应用消息推送提醒。",
                IconSource = "icon_wework_agent.webp",
                Fields = new[]
                {
                    TextField("corpId", Localizer.IsEnglish ? "Corp ID" : "企业 ID", required: true),
                    TextField("agentId", Localizer.IsEnglish ? "Agent ID" : "Agent ID", required: true),
                    SecretField("secret", Localizer.IsEnglish ? "Secret" : "Secret", required: true),
                    TextField("toUser", Localizer.IsEnglish ? "To User" : "接收用户", hint: Localizer.IsEnglish ? "Default is @all." : "默认 @all。"),
                    TextField("toParty", Localizer.IsEnglish ? "To Party" : "接收部门"),
                    TextField("toTag", Localizer.IsEnglish ? "To Tag" : "接收标签"),
                    TextField("customizeApi", Localizer.IsEnglish ? "Custom API" : "自定义 API", hint: Localizer.IsEnglish ? "Optional. Default is https://qyapi.weixin.qq.com." : "可选，默认 https://qyapi.weixin.qq.com。")
                }
            },
            new()
            {
                Type = "gotify",
                DisplayName = "Gotify",
                Description = Localizer.IsEnglish ? "Send reminders to a Gotify endpoint." : "发送到 Gotify 推送地址。",
                IconSource = "icon_gotify.webp",
                Fields = new[]
                {
                    TextField("serverUrl", Localizer.IsEnglish ? "Message URL" : "消息地址", required: true),
                    TextField("title", Localizer.IsEnglish ? "Title" : "标题"),
                    NumberField("priority", Localizer.IsEnglish ? "Priority" : "优先级", Localizer.IsEnglish ? "Default is 5." : "默认 5。")
                }
            },
            new()
            {
                Type = "feishu",
                DisplayName = Localizer.IsEnglish ? "Feishu Group Bot" : "飞书群机器人",
                Description = Localizer.IsEnglish ? "Send reminder text to a Feishu bot webhook." : "通过飞书群机器人发送提醒。",
                IconSource = "icon_feishu.webp",
                Fields = new[]
                {
                    TextField("webhook", Localizer.IsEnglish ? "Webhook" : "Webhook", required: true),
                    SecretField("secret", Localizer.IsEnglish ? "Sign Secret" : "加签 Secret")
                }
            },
            new()
            {
                Type = "feishu_app",
                DisplayName = Localizer.IsEnglish ? "Feishu App" : "飞书企业应用",
                Description = Localizer.IsEnglish ? "Push reminders through a Feishu application." : "通过飞书企业应用消息推送提醒。",
                IconSource = "icon_feishu_app.webp",
                Fields = new[]
                {
                    TextField("appId", Localizer.IsEnglish ? "App ID" : "App ID", required: true),
                    SecretField("appSecret", Localizer.IsEnglish ? "App Secret" : "App Secret", required: true),
                    TextField("receiveId", Localizer.IsEnglish ? "Receive ID" : "接收者 ID", required: true),
                    ChoiceField(
                        "receiveIdType",
                        Localizer.IsEnglish ? "Receive ID Type" : "接收者 ID 类型",
                        Choice("user_id", Localizer.IsEnglish ? "User ID" : "用户 ID"),
                        Choice("open_id", "Open ID"),
                        Choice("email", Localizer.IsEnglish ? "Email" : "邮箱"),
                        Choice("chat_id", Localizer.IsEnglish ? "Chat ID" : "群聊 ID"))
                }
            },
            new()
            {
                Type = "email",
                DisplayName = Localizer.IsEnglish ? "Email" : "邮箱",
                Description = Localizer.IsEnglish ? "Use the server SMTP settings to send reminder emails." : "使用服务端 SMTP 配置发送提醒邮件。",
                IconSource = "icon_email.webp",
                Fields = new[]
                {
                    TextField("recipientEmail", Localizer.IsEnglish ? "Recipient Email" : "收件邮箱", hint: Localizer.IsEnglish ? "This address is used only for notification delivery." : "该邮箱仅用于通知投递。")
                }
            },
            new()
            {
                Type = "bark",
                DisplayName = "Bark",
                Description = Localizer.IsEnglish ? "Send iPhone notifications through Bark." : "通过 Bark 给 iPhone 推送提醒。",
                IconSource = "icon_bark.webp",
                Fields = new[]
                {
                    TextField("serverUrl", Localizer.IsEnglish ? "Bark Server URL" : "Bark 地址", required: true),
                    TextField("group", Localizer.IsEnglish ? "Group" : "分组"),
                    TextField("sound", Localizer.IsEnglish ? "Sound" : "声音"),
                    ChoiceField(
                        "level",
                        Localizer.IsEnglish ? "Level" : "通知级别",
                        Choice("active", Localizer.IsEnglish ? "Active" : "Active"),
                        Choice("timeSensitive", Localizer.IsEnglish ? "Time Sensitive" : "时效"),
                        Choice("passive", Localizer.IsEnglish ? "Passive" : "Passive"))
                }
            },
            new()
            {
                Type = "socket",
                DisplayName = "Socket",
                Description = Localizer.IsEnglish ? "Send reminders through TCP, UDP, or MQTT." : "通过 TCP、UDP 或 MQTT 发送提醒。",
                IconSource = "icon_socket.webp",
                Fields = new[]
                {
                    ChoiceField(
                        "method",
                        Localizer.IsEnglish ? "Method" : "方式",
                        Choice("MQTT", "MQTT"),
                        Choice("TCP", "TCP"),
                        Choice("UDP", "UDP")),
                    TextField("address", Localizer.IsEnglish ? "Address" : "地址", required: true),
                    NumberField("port", Localizer.IsEnglish ? "Port" : "端口"),
                    MultilineField("messageTemplate", Localizer.IsEnglish ? "Message Template" : "消息模板", Localizer.IsEnglish ? "Leave empty to send the default reminder text." : "留空则发送默认提醒内容。"),
                    TextField("response", Localizer.IsEnglish ? "Success Response" : "成功响应", hint: Localizer.IsEnglish ? "Optional. If set, the reply must contain this text." : "可选，设置后返回内容需包含此文本。"),
                    TextField("username", Localizer.IsEnglish ? "Username" : "用户名"),
                    SecretField("password", Localizer.IsEnglish ? "Password" : "密码"),
                    TextField("inCharset", Localizer.IsEnglish ? "Input Charset" : "输入编码", hint: Localizer.IsEnglish ? "Default UTF-8." : "默认 UTF-8。"),
                    TextField("outCharset", Localizer.IsEnglish ? "Output Charset" : "输出编码", hint: Localizer.IsEnglish ? "Default UTF-8." : "默认 UTF-8。"),
                    TextField("inMessageTopic", Localizer.IsEnglish ? "MQTT In Topic" : "MQTT 输入主题"),
                    TextField("outMessageTopic", Localizer.IsEnglish ? "MQTT Out Topic" : "MQTT 输出主题"),
                    ChoiceField(
                        "uriType",
                        Localizer.IsEnglish ? "MQTT URI Type" : "MQTT 协议",
                        Choice("tcp", "tcp"),
                        Choice("ssl", "ssl"),
                        Choice("ws", "ws"),
                        Choice("wss", "wss")),
                    TextField("path", Localizer.IsEnglish ? "MQTT Path" : "MQTT 路径"),
                    TextField("clientId", Localizer.IsEnglish ? "Client ID" : "客户端 ID"),
                    ChoiceField(
                        "qos",
                        "QoS",
                        Choice("0", "0"),
                        Choice("1", "1"),
                        Choice("2", "2")),
                    ToggleField("retained", Localizer.IsEnglish ? "Retained Message" : "保留消息")
                }
            },
            new()
            {
                Type = "webhook",
                DisplayName = "Webhook",
                Description = Localizer.IsEnglish ? "Send the reminder payload to any HTTP endpoint." : "把提醒内容发到任意 HTTP 接口。",
                IconSource = "icon_webhook.webp",
                Fields = new[]
                {
                    TextField("url", Localizer.IsEnglish ? "URL" : "URL", required: true),
                    ChoiceField(
                        "method",
                        Localizer.IsEnglish ? "Method" : "方法",
                        Choice("POST", "POST"),
                        Choice("PUT", "PUT"),
                        Choice("PATCH", "PATCH"),
                        Choice("GET", "GET")),
                    MultilineField("headersJson", Localizer.IsEnglish ? "Headers JSON" : "请求头 JSON", Localizer.IsEnglish ? "Example: {\"Authorization\":\"Bearer xxx\"}" : "例如：{\"Authorization\":\"Bearer xxx\"}"),
                    MultilineField("bodyTemplate", Localizer.IsEnglish ? "Body Template" : "请求体模板", Localizer.IsEnglish ? "Supports {{title}}, {{description}}, {{group}}, {{remind_time}}, {{message}}." : "支持 {{title}}、{{description}}、{{group}}、{{remind_time}}、{{message}}。")
                }
            },
            new()
            {
                Type = "telegram",
                DisplayName = "Telegram",
                Description = Localizer.IsEnglish ? "Send reminders through a Telegram bot." : "通过 Telegram 机器人发送提醒。",
                IconSource = "icon_telegram.webp",
                Fields = new[]
                {
                    TextField("apiToken", Localizer.IsEnglish ? "Bot Token or URL" : "Bot Token 或代理地址", required: true),
                    TextField("chatId", Localizer.IsEnglish ? "Chat ID" : "Chat ID", required: true),
                    TextField("messageThreadId", Localizer.IsEnglish ? "Topic ID" : "话题 ID"),
                    ChoiceField(
                        "parseMode",
                        Localizer.IsEnglish ? "Parse Mode" : "解析模式",
                        Choice("HTML", "HTML"),
                        Choice("MarkdownV2", "MarkdownV2"),
                        Choice("TEXT", Localizer.IsEnglish ? "Plain Text" : "纯文本"))
                }
            },
            new()
            {
                Type = "serverchan",
                DisplayName = Localizer.IsEnglish ? "ServerChan" : "Server酱",
                Description = Localizer.IsEnglish ? "Push reminder text through ServerChan." : "通过 Server酱 推送提醒。",
                IconSource = "icon_serverchan.webp",
                Fields = new[]
                {
                    TextField("sendKey", Localizer.IsEnglish ? "Send Key" : "Send Key", required: true),
                    TextField("channel", Localizer.IsEnglish ? "Channel" : "通道"),
                    TextField("openId", Localizer.IsEnglish ? "Open ID / Group" : "OpenID / 分组")
                }
            },
            new()
            {
                Type = "pushplus",
                DisplayName = "PushPlus",
                Description = Localizer.IsEnglish ? "Push reminders through PushPlus." : "通过 PushPlus 推送提醒。",
                IconSource = "icon_pushplus.webp",
                Fields = new[]
                {
                    TextField("token", Localizer.IsEnglish ? "Token" : "Token", required: true),
                    ChoiceField(
                        "website",
                        Localizer.IsEnglish ? "Website" : "站点",
                        Choice("www.pushplus.plus", "www.pushplus.plus"),
                        Choice("pushplus.hxtrip.com", "pushplus.hxtrip.com")),
                    TextField("topic", Localizer.IsEnglish ? "Topic" : "群组编码"),
                    ChoiceField(
                        "template",
                        Localizer.IsEnglish ? "Template" : "模板",
                        Choice(string.Empty, Localizer.IsEnglish ? "Default" : "默认"),
                        Choice("html", "HTML"),
                        Choice("markdown", "Markdown")),
                    TextField("channel", Localizer.IsEnglish ? "Channel" : "渠道")
                }
            },
            new()
            {
                Type = "qmsg",
                DisplayName = Localizer.IsEnglish ? "Qmsg" : "Qmsg酱",
                Description = Localizer.IsEnglish ? "Send reminders to a QQ user or QQ group through Qmsg." : "通过 Qmsg酱 把提醒发送到 QQ 个人或 QQ 群。",
                IconSource = "icon_qmsg.webp",
                Fields =
                [
                    SecretField("key", Localizer.IsEnglish ? "Key" : "Key", required: true),
                    TextField("qq", Localizer.IsEnglish ? "QQ / Group Number" : "QQ号 / 群号", required: true),
                    ChoiceField(
                        "sendType",
                        Localizer.IsEnglish ? "Target Type" : "发送类型",
                        Choice("send", Localizer.IsEnglish ? "Personal" : "个人"),
                        Choice("group", Localizer.IsEnglish ? "QQ Group" : "QQ群组")),
                    MultilineField(
                        "messageTemplate",
                        Localizer.IsEnglish ? "Message Template" : "消息模板",
                        Localizer.IsEnglish
                            ? "Optional. Supports {{title}}, {{description}}, {{group}}, {{remind_time}}, {{message}}. For group mentions, use @at=QQ@ or @at=-1@."
                            : "可选。支持 {{title}}、{{description}}、{{group}}、{{remind_time}}、{{message}}。群@成员使用 @at=QQ号@，@全体使用 @at=-1@。")
                ]
            },
            new()
            {
                Type = "discord_bot",
                DisplayName = Localizer.IsEnglish ? "Discord Bot" : "Discord 机器人",
                Description = Localizer.IsEnglish ? "Send reminders through a Discord webhook." : "通过 Discord Webhook 机器人发送提醒。",
                IconSource = "icon_discord.webp",
                Fields =
                [
                    TextField("webhookUrl", Localizer.IsEnglish ? "Webhook URL" : "Webhook 地址", required: true),
                    MultilineField(
                        "contentTemplate",
                        Localizer.IsEnglish ? "Content Template" : "消息内容模板",
                        Localizer.IsEnglish
                            ? "Optional. Supports {{title}}, {{description}}, {{group}}, {{remind_time}}, {{message}}."
                            : "可选。支持 {{title}}、{{description}}、{{group}}、{{remind_time}}、{{message}}。"),
                    TextField("username", Localizer.IsEnglish ? "Username" : "用户名"),
                    TextField("avatarUrl", Localizer.IsEnglish ? "Avatar URL" : "头像 URL")
                ]
            },
            new()
            {
                Type = "sms",
                DisplayName = Localizer.IsEnglish ? "SMS" : "手机短信",
                Description = Localizer.IsEnglish ? "Send reminder SMS locally on Android devices." : "在 Android 设备本机发送短信提醒。",
                IconSource = "icon_sms.webp",
                ClientSideOnly = true,
                Fields =
                [
                    TextField("phoneNumbers", Localizer.IsEnglish ? "Phone Numbers" : "手机号", required: true, hint: Localizer.IsEnglish ? "Separate multiple numbers with commas." : "多个手机号用逗号分隔。"),
                    new NotificationFieldDefinition
                    {
                        Key = "simSlot",
                        Label = Localizer.IsEnglish ? "Sending SIM" : "发送卡槽",
                        Placeholder = Localizer.IsEnglish ? "Sending SIM" : "发送卡槽",
                        Hint = Localizer.IsEnglish ? "Choose SIM 1 or SIM 2 to send." : "指定卡1或卡2发送。",
                        InputType = NotificationFieldInputType.Choice,
                        Options =
                        [
                            Choice("1", Localizer.IsEnglish ? "SIM 1" : "卡1"),
                            Choice("2", Localizer.IsEnglish ? "SIM 2" : "卡2")
                        ]
                    },
                    new NotificationFieldDefinition
                    {
                        Key = "onlyNoNetwork",
                        Label = Localizer.IsEnglish ? "Only When Offline" : "仅当无网络时启用",
                        Hint = Localizer.IsEnglish ? "Used by SMS broadcast forwarding on Android. When enabled, local SMS forwarding runs only if the device has no network." : "用于 Android 的短信广播转发。开启后，仅在设备无网络时才会触发本机短信转发。",
                        InputType = NotificationFieldInputType.Toggle,
                        RequiresAppForwardingEnabled = true
                    }
                ]
            }
        };

    /// <summary>
    /// First throws InvalidOperationException when no entry has this Type, so callers must pass a
    /// known type. If two entries ever shared a Type, the earlier one in the list would win. Each
    /// call builds the whole list just to return one entry.
    /// </summary>
    public static NotificationChannelDefinition GetDefinition(string type)
        => GetDefinitions().First(definition => definition.Type == type);

    /// <summary>
    /// Unlike GetDefinition, this never throws for an unknown type and falls back to the raw
    /// string. For example, "foo" returns "foo", "gotify" returns "Gotify" in both languages, and
    /// "sms" returns "SMS" or the Chinese name depending on the current language.
    /// </summary>
    public static string GetDisplayName(string type)
        => GetDefinitions().FirstOrDefault(definition => definition.Type == type)?.DisplayName ?? type;

    /// <summary>
    /// Builds a disabled config whose Settings have a value for every field of the channel, so a
    /// form has an entry for each key before the user edits anything. An unknown type throws from
    /// GetDefinition and no config is returned.
    /// </summary>
    public static NotificationChannelConfig CreateDefaultConfig(string type)
    {
        // Enabled starts false, so a freshly created channel is switched off until something sets
        // it.
        var config = new NotificationChannelConfig
        {
            Type = type,
            Enabled = false
        };

        // The definition is resolved only after the config object exists; for an unknown type the
        // exception leaves here and the partly built config is discarded.
        var definition = GetDefinition(type);
        // Fields are visited in the order GetDefinitions lists them. Every field gets a value,
        // including optional, secret and number fields.
        foreach (var field in definition.Fields)
        {
            // Toggles are tested before options, so a toggle always stores the string "false", not
            // a bool. For example, wework_robot mentionAll, socket retained and sms onlyNoNetwork
            // all start as "false".
            if (field.InputType == NotificationFieldInputType.Toggle)
            {
                config.Settings[field.Key] = "false";
            }
            else if (field.Options.Count > 0)
            {
                // A choice field defaults to its first option's Code, so the option order in
                // GetDefinitions decides the default. For example, feishu_app receiveIdType starts
                // as "user_id", bark level as "active", webhook method as "POST", telegram
                // parseMode as "HTML" and sms simSlot as "1".
                config.Settings[field.Key] = field.Options[0].Code;
            }
            else
            {
                // Text, secret, number and multiline fields start empty. Required ones, such as a
                // webhook URL or a token, therefore begin unfilled, and number fields such as
                // gotify priority or socket port are stored as text, not numbers.
                config.Settings[field.Key] = string.Empty;
            }
        }

        // Overrides run after the loop and overwrite values the loop already wrote under the same
        // keys. Each key they set is also a field key of that channel's definition.
        if (type == "wework_agent")
        {
            // Replaces the empty text default with "@all", the recipient the field's hint names as
            // the default.
            config.Settings["toUser"] = "@all";
            // Stores the API base that the customizeApi hint states as its default, instead of
            // leaving the text field empty.
            config.Settings["customizeApi"] = "https://qyapi.weixin.qq.com";
        }

        // For socket, the two charset fields are text fields the loop left empty, so they gain
        // "UTF-8", the default their hints state. Method, uriType, qos and retained are set
        // explicitly, so they keep these values even if the option order in the definition
        // changes.
        if (type == "socket")
        {
            config.Settings["method"] = "MQTT";
            config.Settings["uriType"] = "tcp";
            config.Settings["inCharset"] = "UTF-8";
            config.Settings["outCharset"] = "UTF-8";
            // QoS is stored as the option code string "0", the first of the three levels the qos
            // choice offers.
            config.Settings["qos"] = "0";
            config.Settings["retained"] = "false";
        }

        // Every key written to Settings, including the override keys, is a field key of the
        // channel's definition.
        return config;
    }

    /// <summary>
    /// Text fields reuse the label as placeholder and are optional with no hint unless the caller
    /// says otherwise. Of all the helpers, only this one accepts both required and hint, which is
    /// why most hints in the catalog sit on text fields.
    /// </summary>
    private static NotificationFieldDefinition TextField(string key, string label, bool required = false, string hint = "")
        => new()
        {
            Key = key,
            Label = label,
            Placeholder = label,
            Hint = hint,
            Required = required,
            InputType = NotificationFieldInputType.Text
        };

    /// <summary>
    /// Secret fields can be marked required but take no hint argument and set no Hint. The field's
    /// InputType is the only thing that sets them apart from text fields.
    /// </summary>
    private static NotificationFieldDefinition SecretField(string key, string label, bool required = false)
        => new()
        {
            Key = key,
            Label = label,
            Placeholder = label,
            Required = required,
            InputType = NotificationFieldInputType.Secret
        };

    /// <summary>
    /// Number fields are always optional and get a placeholder and an optional hint, as gotify
    /// priority does with its default-5 note. CreateDefaultConfig still stores their value as an
    /// empty string.
    /// </summary>
    private static NotificationFieldDefinition NumberField(string key, string label, string hint = "")
        => new()
        {
            Key = key,
            Label = label,
            Placeholder = label,
            Hint = hint,
            InputType = NotificationFieldInputType.Number
        };

    /// <summary>
    /// Toggles set no placeholder, hint or required flag. That is why sms onlyNoNetwork is built by
    /// hand: it needs a Hint and RequiresAppForwardingEnabled, which this helper cannot set.
    /// CreateDefaultConfig gives every toggle "false".
    /// </summary>
    private static NotificationFieldDefinition ToggleField(string key, string label)
        => new()
        {
            Key = key,
            Label = label,
            InputType = NotificationFieldInputType.Toggle
        };

    /// <summary>
    /// Multiline fields carry a hint, which the catalog uses to describe template placeholders such
    /// as {{title}} and {{message}}. They are never marked required.
    /// </summary>
    private static NotificationFieldDefinition MultilineField(string key, string label, string hint = "")
        => new()
        {
            Key = key,
            Label = label,
            Placeholder = label,
            Hint = hint,
            InputType = NotificationFieldInputType.Multiline
        };

    /// <summary>
    /// Options keep the order given here, and CreateDefaultConfig takes the first one as the
    /// default. There is no hint or required parameter, so sms simSlot is built by hand to carry
    /// its SIM hint.
    /// </summary>
    private static NotificationFieldDefinition ChoiceField(string key, string label, params SelectableOption[] options)
        => new()
        {
            Key = key,
            Label = label,
            Placeholder = label,
            InputType = NotificationFieldInputType.Choice,
            Options = options
        };

    /// <summary>
    /// Code is the value stored in Settings and DisplayName is only the text shown to the user.
    /// Codes stay the same in both languages while names switch; for example, Choice("2", …) always
    /// stores "2", whether it shows "SIM 2" or the Chinese label.
    /// </summary>
    private static SelectableOption Choice(string code, string displayName)
        => new()
        {
            Code = code,
            DisplayName = displayName
        };
}
