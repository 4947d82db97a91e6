using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace talnoVik.Desktop.Common.ViewModels
{
    /// <summary>
    /// Converts a boolean value to a string. By default true becomes Yes and
    /// false becomes No, but the strings can be overridden through the
    /// converter parameter.
    /// </summary>
    /// <example>
    /// <code>
    ///{Binding Path=Name,
    ///   Converter={StaticResource ResourceKey=boolToString},
    ///   ConverterParameter='True:Yes,False:No'}
    /// </code>
    /// </example>
    public class BoolToStringConverter : IValueConverter
    {
        private const char ParamSeparator = ',';
        private const char PairSeparator = ':';

        /// <inheritdoc cref="IValueConverter"/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or non-string parameter leaves the defaults Yes and No.
            string param = parameter as string ?? string.Empty;
            Dictionary<bool, string> values = GetValues(param);

            // A null or non-bool value is shown as false.
            bool boolValue = value as bool? ?? false;
            return values[boolValue];
        }

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Parses the parameter again on every conversion. Entries that are not valid leave the
        /// defaults in place.
        /// </summary>
        private Dictionary<bool, string> GetValues(string parameter)
        {
            Dictionary<bool, string> result = new Dictionary<bool, string>
            {
                [true] = "Yes",
                [false] = "No",
            };

            // Splits on ',' and then on ':'. For example 'True:On,False:Off' gives On and Off.
            // 'True:a:b' keeps only a. A value cannot contain ',' or ':'.
            string[] strings = parameter.Split(ParamSeparator);
            foreach (string item in strings)
            {
                //extract the two values separated by the separator
                string[] boolWithVal = item.Split(PairSeparator);
                if (boolWithVal.Length < 2)
                    //found only the bool value, separator is missing
                    continue;

                //extract the bool value
                bool b;
                // bool.TryParse ignores case and surrounding spaces, so ' true:Y' counts. A key
                // given twice takes the last value.
                bool isValid = bool.TryParse(boolWithVal[0], out b);

                //if false found, continue
                if (!isValid)
                    continue;

                //found the correct bool param, override default value
                result[b] = boolWithVal[1];
            }

            return result;
        }
    }
}
