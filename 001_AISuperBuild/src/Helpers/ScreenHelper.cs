/*
 * Returns the work area (the screen minus the taskbar) of the monitor that holds a window,
 * converted from physical pixels to WPF device-independent units. The scale comes from the
 * window's own presentation source.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;

namespace AISuperBuild.Helpers
{
    public static class ScreenHelper
    {
        /// <summary>
        /// 获取窗口当前所在屏幕的可用区域（WPF 逻辑坐标，相对于虚拟屏幕左上角）
        /// </summary>
        public static System.Windows.Rect GetScreenWorkArea(System.Windows.Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window with no handle yet, for example before it is shown, yields Rect.Empty.
            if (hwnd == IntPtr.Zero) return System.Windows.Rect.Empty;
            
            var screen = Screen.FromHandle(hwnd);
            var workingArea = screen.WorkingArea; // 这是物理像素坐标
            
            var source = PresentationSource.FromVisual(window);
            if (source?.CompositionTarget != null)
            {
                // The diagonal of TransformToDevice holds the DPI scale. At 150%, a 2880x1728 work
                // area at (0,0) becomes 1920x1152.
                var m = source.CompositionTarget.TransformToDevice;
                double dpiScaleX = m.M11; // 缩放倍数 X
                double dpiScaleY = m.M22; // 缩放倍数 Y
                
                // 将物理坐标转换为逻辑坐标（WPF 布局坐标）
                return new System.Windows.Rect(
                    workingArea.X / dpiScaleX,
                    workingArea.Y / dpiScaleY,
                    workingArea.Width / dpiScaleX,
                    workingArea.Height / dpiScaleY
                );
            }
            
            // Without a presentation source, the raw pixel values are returned unscaled.
            return new System.Windows.Rect(workingArea.X, workingArea.Y, workingArea.Width, workingArea.Height);
        }
    }
}
