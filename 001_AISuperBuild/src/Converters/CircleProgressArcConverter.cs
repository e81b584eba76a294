/*
 * Builds the geometry for a ring progress indicator from five bound values: current, min, max,
 * size and stroke width. The progress fraction is clamped to 0..1 and drawn as a clockwise arc
 * starting at the top of a circle inset by half the stroke, so the stroke stays inside the size
 * box. Near-full progress yields a full ellipse, while near-zero progress or invalid sizes yield
 * Geometry.Empty. A conversion exception is also turned into Geometry.Empty.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AISuperBuild.Converters
{
    /// <summary>
    /// 环形进度圆弧转换器
    /// </summary>
    public class CircleProgressArcConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 5)
                return Geometry.Empty;

            try
            {
                double current = System.Convert.ToDouble(values[0]);
                double min = System.Convert.ToDouble(values[1]);
                double max = System.Convert.ToDouble(values[2]);
                double size = System.Convert.ToDouble(values[3]);
                double strokeWidth = System.Convert.ToDouble(values[4]);

                // Requiring max greater than min also keeps the percent division below away from a
                // zero divisor.
                if (size <= 0 || strokeWidth <= 0 || max <= min)
                    return Geometry.Empty;

                // 计算进度百分比（0-1）
                double percent = (current - min) / (max - min);
                // Example: current 30, min 0, max 120 gives 0.25; out-of-range values are clamped,
                // so 150 draws a full circle and -10 draws nothing.
                percent = Math.Max(0, Math.Min(1, percent));

                // 计算半径
                double radius = (size - strokeWidth) / 2;

                // 圆心
                double centerX = size / 2;
                double centerY = size / 2;

                // 如果是 100%，返回整圆
                if (percent >= 0.9999)
                {
                    // An arc whose start and end points coincide draws nothing, so the full case
                    // uses an ellipse instead of an ArcSegment.
                    var fullCircle = new EllipseGeometry(new Point(centerX, centerY), radius, radius);
                    return fullCircle;
                }

                // 如果是 0%，返回空
                if (percent <= 0.0001)
                {
                    return Geometry.Empty;
                }

                // 计算起点（顶部，-90度）
                double startAngle = -Math.PI / 2; // -90度
                // Example: size 100 and stroke 10 give radius 45 and centre (50,50), so the start
                // point is (50,5).
                double startX = centerX + radius * Math.Cos(startAngle);
                double startY = centerY + radius * Math.Sin(startAngle);
                Point startPoint = new Point(startX, startY);

                // 计算终点（根据 percent）
                // 终点角度 = startAngle + (percent * 2π)
                double endAngle = startAngle + percent * 2 * Math.PI;
                double endX = centerX + radius * Math.Cos(endAngle);
                double endY = centerY + radius * Math.Sin(endAngle);
                Point endPoint = new Point(endX, endY);

                // 判断是否需要大弧（percent > 0.5 时，超过180度）
                bool isLargeArc = percent * 360 > 180;

                // 创建 PathGeometry 绘制弧线
                PathFigure figure = new PathFigure
                {
                    StartPoint = startPoint,
                    IsClosed = false
                };

                // IsLargeArc must be true past half a turn, or the segment takes the short way
                // between the same two points; at percent 0.25 the end is (95,50) and the small
                // arc is correct.
                ArcSegment arcSegment = new ArcSegment
                {
                    Point = endPoint,
                    Size = new Size(radius, radius),
                    IsLargeArc = isLargeArc,
                    SweepDirection = SweepDirection.Clockwise // 顺时针
                };

                figure.Segments.Add(arcSegment);

                PathGeometry pathGeometry = new PathGeometry();
                pathGeometry.Figures.Add(figure);

                return pathGeometry;
            }
            catch
            {
                return Geometry.Empty;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
