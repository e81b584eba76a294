/*
 * Code-behind for a configuration view that does three things. It makes four toggle buttons act as
 * a single-choice menu. It switches between wide and narrow layouts when the control crosses 1000
 * pixels wide. It passes mouse-wheel scrolling from inner scroll viewers up to their visual
 * parent.
 */
using AISuperBuild.Models;
using AISuperBuild.Services;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AISuperBuild.Views.Configuration
{
    public partial class NewAssistantView : UserControl
    {
        /// <summary>
        /// Buttons that the click handler unchecks as a group; a button wired to MenuButton_Click
        /// but missing here would stay checked.
        /// </summary>
        private readonly List<ToggleButton> _menuButtons;

        public NewAssistantView()
        {
            // Must run before the list is built, because the named buttons are null until the XAML
            // loads.
            InitializeComponent();

            // メニューボタンの初期化
            _menuButtons = new List<ToggleButton>
            {
                RagIngestionButton,
                RagRetrievalButton,
                LLMButton,
                OtherButton
            };
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 特に処理なし
        }

        // 左側のナビゲーションメニュー制御
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = sender as ToggleButton;
            if (clickedButton == null) return;

            // Checked again because clicking an already checked ToggleButton toggles it off, and
            // one menu item should stay selected.
            clickedButton.IsChecked = true;

            foreach (var btn in _menuButtons.Where(btn => btn != clickedButton))
            {
                btn.IsChecked = false;
            }
        }

        private void CharCountTextBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // At 800 pixels the narrow panel shows and the grid gets 2 columns; at 1000 or more it
            // gets 4.
            if (e.NewSize.Width < 1000)
            {
                WideAdvancedPanel.Visibility = Visibility.Collapsed;
                NarrowAdvancedPanel.Visibility = Visibility.Visible;

                if (BasicSettingsGrid != null)
                {
                    BasicSettingsGrid.Columns = 2;
                }
            }
            else
            {
                WideAdvancedPanel.Visibility = Visibility.Visible;
                NarrowAdvancedPanel.Visibility = Visibility.Collapsed;

                if (BasicSettingsGrid != null)
                {
                    BasicSettingsGrid.Columns = 4;
                }
            }
        }

        // ネストしたScrollViewerのホイール操作制御
        private void InnerScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Shift plus wheel is left to the inner viewer.
            if (Keyboard.Modifiers == ModifierKeys.Shift) return;

            if (!e.Handled)
            {
                // Marked handled so the inner viewer does not scroll, then raised as a new
                // MouseWheel event on the visual parent so an outer scroll viewer receives it.
                e.Handled = true;
                
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                var element = sender as UIElement;
                if (element != null)
                {
                    var parent = VisualTreeHelper.GetParent(element) as UIElement;
                    parent?.RaiseEvent(eventArg);
                }
            }
        }
    }
}
