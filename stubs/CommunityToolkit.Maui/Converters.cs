// Stands in for CommunityToolkit.Maui's converters (the package is not served here).
using System.Collections;
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>
    /// One-way converters usable as a resource or inline as a markup extension.
    /// </summary>
    public abstract class BaseConverterOneWay : IValueConverter, IMarkupExtension
    {
        /// <summary>
        /// Unlike the toolkit's generic converter bases, this one has no typed input or output and
        /// no DefaultConvertReturnValue property.
        /// </summary>
        public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

        public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    public class IsNotNullConverter : BaseConverterOneWay
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;
    }

    public class IsStringNotNullOrEmptyConverter : BaseConverterOneWay
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
    }

    public class IsListNotNullOrEmptyConverter : BaseConverterOneWay
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is IEnumerable list && list.GetEnumerator().MoveNext();
    }

    public class InvertedBoolConverter : BaseConverterOneWay
    {
        public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : throw new ArgumentException("Value is not a bool", nameof(value));

        public override object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Convert(value, targetType, parameter, culture);
    }
}
