/*
 * Attached DocumentRtf property that loads an RTF string into a RichTextBox. Each new value
 * replaces the whole document. The binding runs one way only: edits in the box are never written
 * back. Because the default is null, nothing loads until a value is set.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AISuperBuild.Helpers
{
    public static class RichTextBoxHelper
    {
        public static readonly DependencyProperty DocumentRtfProperty =
            DependencyProperty.RegisterAttached("DocumentRtf", typeof(string), typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata((string?)null, OnDocumentRtfChanged));

        public static string GetDocumentRtf(DependencyObject dp)
        {
            return (string)dp.GetValue(DocumentRtfProperty);
        }

        public static void SetDocumentRtf(DependencyObject dp, string value)
        {
            dp.SetValue(DocumentRtfProperty, value);
        }

        private static void OnDocumentRtfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RichTextBox rtb)
            {
                var newValue = e.NewValue as string;
                
                var doc = rtb.Document;
                // The range spans the whole document, so loading into it replaces all existing
                // content rather than appending.
                var textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                
                if (!string.IsNullOrEmpty(newValue))
                {
                    // The string is encoded as UTF-8 bytes because TextRange.Load reads from a
                    // stream.
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(newValue)))
                    {
                        try 
                        {
                            textRange.Load(ms, DataFormats.Rtf);
                        }
                        catch 
                        {
                            // Malformed RTF shows a fallback message instead of letting the
                            // exception escape the property callback.
                            textRange.Text = "Invalid RTF content.";
                        }
                    }
                }
                else
                {
                    // A null or empty value clears the document.
                    textRange.Text = "";
                }
            }
        }
    }
}
