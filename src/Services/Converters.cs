/*
 * A WPF value converter that turns a category into its icon image from the application resources.
 * The category code picks one of the A or B icons, with Overview and All as fallbacks, and each
 * image is created once per key and then reused from a cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeZa.Haushaltsplan.Data;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.Services
{
    public sealed class CategoryIconConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Cache per icon key, shared by every binding that uses this converter instance.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _images = new Dictionary<string, BitmapImage>();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var category = value as Category; var key = "All"; BitmapImage image;
            // Null and the synthetic Id -1 show the Overview icon; other negative ids such as -2
            // keep All.
            if (category == null || category.Id == -1) key = "Overview";
            else if (category.Id >= 0)
            {
                var code = category.Code ?? "";
                int n;
                // The code must be a letter, a dot and a number in range: B.12 gives key B12, A.03
                // gives A3, while A.6 or C.1 stay All.
                if (code.Length > 2 && code[1] == '.' && int.TryParse(code.Substring(2), out n)
                    && ((code[0] == 'A' && n >= 1 && n <= 5) || (code[0] == 'B' && n >= 1 && n <= 15)))
                    key = code[0] + n.ToString(CultureInfo.InvariantCulture);
            }
            // Freezing makes the cached image read-only, so one instance can be shared by many
            // bindings.
            if (!_images.TryGetValue(key, out image)) { image = new BitmapImage(new Uri("pack://application:,,,/RM-Collection.Haushaltsplan;component/Images/Categories/" + key + ".png")); image.Freeze(); _images.Add(key, image); }
            return image;
        }
        /// <summary>
        /// Conversion is one-way; binding back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
}
