// Stands in for the Xceed WPF Toolkit's DoubleUpDown: a text box holding a number between Minimum
// and Maximum (Up/Down keys step by Increment), with the toolkit's XAML namespace.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : TextBox
    {
        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;
        public double Increment { get; set; } = 1;

        /// <summary>The number shown, clamped to Minimum..Maximum; null when the text is no number.</summary>
        public double? Value
        {
            get
            {
                double value;
                if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                    return null;
                return Math.Max(Minimum, Math.Min(Maximum, value));
            }
            set
            {
                Text = value.HasValue ? Math.Max(Minimum, Math.Min(Maximum, value.Value)).ToString(CultureInfo.CurrentCulture) : "";
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? Increment : -Increment);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // The text is put back in range (or to the minimum when it is no number).
            double? value = Value;
            Value = value ?? Math.Max(Minimum, 0);
            base.OnLostFocus(e);
        }
    }
}
