using TodoReminderApp.Services;

namespace TodoReminderApp.Extensions;

/// <summary>
/// {ext:Translate Key}: a one-way binding to LocalizationService's indexer, so the text follows
/// the language when it changes.
/// </summary>
[ContentProperty(nameof(Key))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider? serviceProvider)
        => new Binding($"[{Key}]", BindingMode.OneWay, source: LocalizationService.Instance);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
