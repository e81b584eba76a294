/*
 * Chooses between the session and session-header templates by the item's runtime type. Other items
 * get the base selector's choice, and so does a matching item whose template property has not been
 * set.
 */
using AISuperBuild.Models.Session;
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Selectors
{
    public class SessionItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SessionTemplate { get; set; }
        public DataTemplate SessionHeaderTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return item switch
            {
                ChatSession => SessionTemplate ?? base.SelectTemplate(item, container),
                ChatSessionHeader => SessionHeaderTemplate ?? base.SelectTemplate(item, container),
                _ => base.SelectTemplate(item, container)
            };
        }
    }
}
