/*
 * Serves as a WPF binding converter that XAML can create inline; it ignores the bound value and
 * returns LanguageViewModel's translation of the ConverterParameter, sharing one cached instance
 * across every use.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SelfUI.ViewModel
{
    public class LanguageConverter : MarkupExtension, IValueConverter
    {
        private static LanguageConverter _instance;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new LanguageConverter());
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string parameter yields a null key.
            var key = parameter as string;
            return LanguageViewModel.Instance.Translate(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way conversion is supported.
            throw new NotImplementedException();
        }
    }
}
