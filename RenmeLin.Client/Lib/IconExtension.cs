/*
 * A XAML markup extension that loads an icon from an application pack URI and returns the frame
 * whose width equals Size, or the narrowest frame when no width matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace RenmeLin.Client.Lib
{
    /// <summary>
    ///     Usage: Icon="{selector:Icon Source=/Images/MyApplication.ico}"
    ///     Source of icon should be marked as a Resource.
    /// </summary>
    public class IconExtension : MarkupExtension
    {
        private string source;
        public string Source
        {
            get
            {
                return source;
            }
            set
            {
                source = "pack://application:,,," + value;

            }
        }
        public int Size { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var decoder = BitmapDecoder.Create(new Uri(Source), BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // Frame width is compared exactly against Size. Size stays 0 when the parameterless
            // constructor is used and no Size is set.
            BitmapFrame result = decoder.Frames.SingleOrDefault(f => f.Width == Size);
            if (result == null)
                result = decoder.Frames.OrderBy(f => f.Width).First();
            return result;
        }

        public IconExtension(string source, int size)
        {
            Source = source;
            Size = size;
        }

        public IconExtension()
        {
        }
    }
}
