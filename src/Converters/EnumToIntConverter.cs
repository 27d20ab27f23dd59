using Avalonia.Data;
using Avalonia.Data.Converters;
using System;

namespace PelraLio.Converters;

/// <summary>
/// Binds an enum property to a ComboBox SelectedIndex: the enum's number goes to the index and the
/// index comes back as the enum member, so the entries must follow the enum's declaration order.
/// </summary>
public sealed class EnumToIntConverter : IValueConverter
{
    /// <summary>Null (or a non-enum) gives -1, i.e. no selection.</summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is Enum e ? System.Convert.ToInt32(e, System.Globalization.CultureInfo.InvariantCulture) : -1;

    /// <summary>
    /// An index that is not a member of the target enum (for example -1 while the ComboBox is
    /// cleared) leaves the source property as it is.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (!enumType.IsEnum || value is not int index) return BindingOperations.DoNothing;
        var member = Enum.ToObject(enumType, index);
        return Enum.IsDefined(enumType, member) ? member : BindingOperations.DoNothing;
    }
}
