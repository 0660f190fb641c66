using System.Globalization;

namespace MT4Platform.Mobile.Localization;

/// <summary>
/// {loc:Tr Key=tab.quotes} or {loc:Tr tab.quotes}: the text Loc.Instance[key], bound to
/// Loc.Instance's Language so it follows a language change at once.
/// </summary>
[ContentProperty(nameof(Key))]
public class TrExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = "";

    public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(Loc.Language), BindingMode.OneWay, new KeyConverter(Key), source: Loc.Instance);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

    private sealed class KeyConverter(string key) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Loc.Instance[key];
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
