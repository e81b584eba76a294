/*
 * Fits a list of tag strings into a fixed width, measuring each tag as Segoe UI 12 text plus 16 of
 * padding, with 8 between tags. Tags are kept in order until the next one would not fit, or would
 * leave no room for a "+N" chip counting every tag not shown; that chip then replaces the rest.
 * The width comes from the parameter when it parses as a double, otherwise 249.2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AISuperBuild.Converters
{
    public class TagTruncateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not a string sequence gives null; an empty sequence comes back as an
            // empty list.
            if (value is not IEnumerable<string> tags)
                return null;

            var tagsList = tags.ToList();
            if (!tagsList.Any())
                return tagsList;

            // 获取容器可用宽度（通过 parameter 传递或使用默认值）
            double availableWidth = 249.2; // 默认宽度，可通过 parameter 覆盖
            // Parsing uses the current culture, so whether a value such as "300.5" is accepted
            // depends on the decimal separator.
            if (parameter != null && double.TryParse(parameter.ToString(), out double width))
            {
                availableWidth = width;
            }

            // 计算每个 tag 的宽度
            var result = new List<string>();
            double currentWidth = 0;
            // All widths assume this face and size; tags rendered in another font would not line
            // up with these measurements.
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
            double fontSize = 12.0;

            for (int i = 0; i < tagsList.Count; i++)
            {
                var tag = tagsList[i];
                // 计算 tag 宽度：文本宽度 + padding (8px * 2) = 文本宽度 + 16px
                double tagWidth = MeasureString(tag, typeface, fontSize) + 16;
                // 如果已经有 tag，需要加上 gap (8px)，第一个 tag 不需要 gap
                // 逻辑：遍历每个 tag，计算它和前面 tags 需要的总空间，如果超出就停止
                double gap = result.Count > 0 ? 8 : 0;

                // 最后一个 tag 的处理：直接判断是否能放下，放不下就显示 "+1"
                if (i == tagsList.Count - 1)
                {
                    // The last tag needs no reserved chip space; if it does not fit it becomes
                    // "+1", which is exact because only it remains.
                    if (currentWidth + gap + tagWidth <= availableWidth)
                    {
                        result.Add(tag);
                    }
                    else
                    {
                        result.Add("+1");
                    }
                    break;
                }

                // 非最后一个 tag：需要预留 "+数字" 的空间
                int remainingCount = tagsList.Count - (i + 1);
                // Example: with 5 tags, at i=1 three follow, so "+3" is measured to reserve room
                // for a chip after this tag.
                string plusText = $"+{remainingCount}";
                double plusWidth = MeasureString(plusText, typeface, fontSize) + 16; // "+数字" 的宽度

                // 检查是否能放下当前 tag
                double currentTotalWidth = currentWidth + gap + tagWidth;

                // 如果当前 tag 超出可用宽度，显示 "+剩余数量"
                if (currentTotalWidth > availableWidth)
                {
                    // 当前 tag 放不下，显示 "+剩余数量"（包括当前 tag 和所有未处理的 tags）
                    int totalRemaining = tagsList.Count - result.Count;
                    // Each earlier pass added exactly one tag, so result.Count equals i and the
                    // count includes the current tag.
                    result.Add($"+{totalRemaining}");
                    return result;
                }

                // 如果放入当前 tag 后，剩余空间不足以放下 "+剩余数量"，不放入当前 tag 并停止
                if (currentTotalWidth + 8 + plusWidth > availableWidth)
                {
                    // 显示剩下的数量（包括当前 tag）
                    int totalRemaining = tagsList.Count - result.Count;
                    // Example: width 249.2, 100 used, gap 8, tag 110 and chip 30 gives 218+8+30 =
                    // 256 > 249.2, so this tag is dropped and counted in the chip.
                    result.Add($"+{totalRemaining}");
                    return result;
                }

                // 可以放下，添加当前 tag
                result.Add(tag);
                // currentWidth spans from the first tag's left edge to this tag's right edge, gaps
                // included.
                currentWidth = currentTotalWidth;
            }

            return result;
        }

        /// <summary>
        /// 测量字符串宽度（通过 FormattedText 实现）
        /// </summary>
        private double MeasureString(string text, Typeface typeface, double fontSize)
        {
            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1.0);

            return formattedText.Width;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
