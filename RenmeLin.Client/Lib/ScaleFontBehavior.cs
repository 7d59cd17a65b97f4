/*
 * Attached to a Panel, this behavior gives every descendant TextBlock one shared font size
 * whenever the panel is resized. Each text is measured at MaxFontSize and compared with its grid
 * cell, or with the whole panel when there are no rows or columns. An overflow scales MaxFontSize
 * down by the overflow ratio. The smallest result over all blocks is then applied to every block,
 * so they stay uniform.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Threading;

using RenmeLin.Common;

namespace RenmeLin.Client.Lib
{
    public class ScaleFontBehavior : Behavior<Panel>
    {
        public double MaxFontSize
        {
            get { return (double)GetValue(MaxFontSizeProperty); }
            set { SetValue(MaxFontSizeProperty, value); }
        }
        /// <summary>
        /// Upper bound for the shared size and the size every text is measured at; it defaults to
        /// 20.
        /// </summary>
        public static readonly DependencyProperty MaxFontSizeProperty =
          DependencyProperty.Register("MaxFontSize", typeof(double), typeof(ScaleFontBehavior),
            new PropertyMetadata(20.0));

        protected override void OnAttached()
        {
            // Recalculates on each size change of the panel.
            AssociatedObject.SizeChanged += (s, e) => { CalculateFontSize(); };
        }

        public void CalculateFontSize()
        {
            try
            {
                double fontSize = MaxFontSize;

                var allTextBlocks = AssociatedObject.FindVisualChildren<TextBlock>().ToList();

                foreach (var tb in allTextBlocks)
                {
                    // Each block can only lower the running size, so all blocks end up with the
                    // size the tightest one needs.
                    fontSize = CalculateFontSize(tb, fontSize);
                }

                foreach (var tb in allTextBlocks)
                {
                    tb.FontSize = fontSize;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Example: MaxFontSize 20, text 300 wide plus 10 of margin, column 160 wide. The ratio is
        /// (310 - 10) / (160 - 10) = 2, so the size is capped at 20 / 2 = 10.
        /// </summary>
        private double CalculateFontSize(TextBlock tb, double fontSize)
        {
            var Grid = AssociatedObject as Grid;

            var size = MeasureText(tb);

            double horizontalMargin = tb.Margin.Left + tb.Margin.Right;
            double verticalMargin = tb.Margin.Top + tb.Margin.Bottom;

            double requiredHeight = size.Height + verticalMargin;
            double requiredWidth = size.Width + horizontalMargin;

            Double availableHeight = AssociatedObject.ActualHeight;
            if (Grid != null && Grid.RowDefinitions.Count > 0)
            {
                var rd = Grid.RowDefinitions[Grid.GetRow(tb)];
                // An Auto row counts as unlimited height, so it never shrinks the text. Row and
                // column are read from the TextBlock's own Grid attached properties, 0 when unset.
                availableHeight = (rd.Height == GridLength.Auto) ? Double.MaxValue : rd.ActualHeight;
            }

            if (availableHeight < requiredHeight)
            {
                // Margins are taken out of both sides because they don't scale with the font; only
                // the text itself is compared with the space left.
                var scaleRatioVert = (requiredHeight - verticalMargin) / (availableHeight - verticalMargin);
                fontSize = Math.Min(fontSize, MaxFontSize / scaleRatioVert);
            }

            Double availableWidth = AssociatedObject.ActualWidth;
            if (Grid != null && Grid.ColumnDefinitions.Count > 0)
            {
                var cd = Grid.ColumnDefinitions[Grid.GetColumn(tb)];
                availableWidth = (cd.Width == GridLength.Auto) ? Double.MaxValue : cd.ActualWidth;
            }

            if (availableWidth < requiredWidth)
            {
                var scaleRatioHor = (requiredWidth - horizontalMargin) / (availableWidth - horizontalMargin);
                fontSize = Math.Min(fontSize, MaxFontSize / scaleRatioHor);
            }

            return fontSize;
        }

        /// <summary>
        /// Advance widths and heights are in em units, so multiplying them by MaxFontSize gives
        /// sizes at that font size. Width is the sum over all characters, and height the largest
        /// single advance height. Without a glyph typeface, FormattedText measures instead.
        /// </summary>
        private Size MeasureText(TextBlock tb)
        {
            var typeFace = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
            GlyphTypeface glyph;
            if (!typeFace.TryGetGlyphTypeface(out glyph))
            {
                var formattedText = new FormattedText(tb.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeFace, MaxFontSize, Brushes.Black);
                return new Size(formattedText.Width, formattedText.Height);
            }

            double totalWidth = 0;
            double totalHeight = 0;

            foreach (var c in tb.Text)
            {

                // A character the font doesn't map throws here, which CalculateFontSize catches
                // and logs, leaving every block's size unchanged.
                ushort glyphIndex = glyph.CharacterToGlyphMap[c];
                double width = glyph.AdvanceWidths[glyphIndex] * MaxFontSize;

                double height = glyph.AdvanceHeights[glyphIndex] * MaxFontSize;

                if (height > totalHeight)
                    totalHeight = height;

                totalWidth += width;
            }

            return new Size(totalWidth, totalHeight);
        }
    }
}
