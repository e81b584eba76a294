/*
 * Produces an open, clockwise arc StreamGeometry for a circular progress bar from six bound
 * values: value, minimum, maximum, actual width, actual height and stroke thickness. The circle is
 * centred in the element and sized from the smaller dimension, less the stroke, with a further 3
 * taken off the radius. Passing "Background" as the parameter forces a complete track ring
 * whatever the value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AISuperBuild.Converters
{
    public class CircularProgressConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first value is UnsetValue while its binding is unresolved, and an empty geometry
            // is returned until it resolves.
            if (values.Length < 6 || values[0] == DependencyProperty.UnsetValue)
                return Geometry.Empty;

            double value = System.Convert.ToDouble(values[0]);      // ProgressValue
            double minimum = System.Convert.ToDouble(values[1]);    // Minimum
            double maximum = System.Convert.ToDouble(values[2]);    // Maximum
            double actualWidth = System.Convert.ToDouble(values[3]); // ActualWidth
            double actualHeight = System.Convert.ToDouble(values[4]); // ActualHeight
            double strokeThickness = System.Convert.ToDouble(values[5]); // StrokeThickness

            if (actualWidth <= 0 || actualHeight <= 0)
                return Geometry.Empty;

            // 计算半径和圆心
            double radius = (Math.Min(actualWidth, actualHeight) - strokeThickness) / 2 - 3; // -3 对应 X/Y offset
            // Example: a 40x40 element with stroke 4 gives (40-4)/2-3 = 15.
            if (radius <= 0)
                return Geometry.Empty;

            double centerX = actualWidth / 2;
            double centerY = actualHeight / 2;

            // 计算进度百分比
            double percent = parameter != null && parameter.ToString() == "Background" ? 1.0 : (value - minimum) / (maximum - minimum);
            // A sweep of exactly 360 degrees puts the end point on the start point and the arc
            // disappears, so full progress is capped just below 1, leaving an invisible gap.
            if (percent >= 1.0) percent = 0.99999; // Full circle case

            double sweepAngle = percent * 360;
            double startAngle = -90; // Start from top
            double endAngle = startAngle + sweepAngle;

            // 转换为弧度
            double startRad = startAngle * Math.PI / 180;
            double endRad = endAngle * Math.PI / 180;

            // 计算起点和终点
            Point startPoint = new Point(
                centerX + radius * Math.Cos(startRad),
                centerY + radius * Math.Sin(startRad)
            );

            Point endPoint = new Point(
                centerX + radius * Math.Cos(endRad),
                centerY + radius * Math.Sin(endRad)
            );

            // 创建路径几何图形
            bool isLargeArc = sweepAngle >= 180; // Handle large arcs

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // Unfilled and unclosed, so only the stroke along the arc is drawn.
                ctx.BeginFigure(startPoint, false, false);
                // Large-arc is chosen from 180 degrees up; the arc is stroked and not
                // smooth-joined.
                ctx.ArcTo(endPoint, new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, true, false);
            }

            return geometry;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
