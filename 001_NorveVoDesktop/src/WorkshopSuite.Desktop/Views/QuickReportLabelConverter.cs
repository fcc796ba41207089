using System;
using System.Globalization;
using System.Windows.Data;

namespace WorkshopSuite.Views
{
    /// <summary>Shows a quick report's label: the list holds (Label, Action) tuples, whose fields WPF cannot bind.</summary>
    public sealed class QuickReportLabelConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a (string, Action) tuple passes through unchanged, so plain strings
        /// still display.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is ValueTuple<string, Action> report ? report.Item1 : value;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
