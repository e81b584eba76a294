/*
 * Shows a license text read from an RTF file, in a window that copies its owner's size and
 * position once it has loaded. The constructor clears the rich text box and loads the named file
 * from the application's License folder. Load errors are reported in message boxes rather than
 * thrown, which leaves the box empty.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class OpenSourceLicenseInfo : Window
    {
        public OpenSourceLicenseInfo(string rtfFileName)
        {
            InitializeComponent();
            this.Loaded += OpenSourceLicenseInfo_Loaded;
            // 清空
            licenseRTB.Document.Blocks.Clear();
            // This path is already absolute, so the Path.Combine with BaseDirectory inside
            // LoadRTFFile returns it unchanged.
            string rtfPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License"), rtfFileName);
            LoadRTFFile(rtfPath, this.licenseRTB);
        }

        private void OpenSourceLicenseInfo_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs at Loaded rather than in the constructor because Owner can only be assigned by
            // the caller after construction. Without an owner, the window keeps its own size and
            // position.
            SyncWithMainWindow();
        }

        private void SyncWithMainWindow()
        {
            var mainWin = this.Owner;
            if (mainWin != null)
            {
                this.Width = mainWin.ActualWidth;
                this.Height = mainWin.ActualHeight;
                this.Left = mainWin.Left;
                this.Top = mainWin.Top;
            }
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void LoadRTFFile(string fileName, RichTextBox richTextBox)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            try
            {
                if (!File.Exists(path))
                {
                    MessageBox.Show($"Cannot find file: {path}", "error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // Selecting everything first makes the load replace the whole document instead
                    // of inserting at the caret.
                    richTextBox.SelectAll();
                    richTextBox.Selection.Load(fileStream, DataFormats.Rtf);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // The handlers are tried from most specific to least, so any other exception falls
                // through to the last one.
                MessageBox.Show($"Access deny: {ex.Message}", "error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (IOException ex)
            {
                MessageBox.Show($"Read fail: {ex.Message}", "error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unknow fail: {ex.Message}", "error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
