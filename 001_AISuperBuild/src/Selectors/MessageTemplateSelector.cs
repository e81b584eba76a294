/*
 * Picks the chat-bubble template for each item. A ChatMessageViewModel whose Role equals "user" in
 * any letter case gets UserTemplate, every other role gets AssistantTemplate, and any other item
 * falls back to the base selector.
 */
using AISuperBuild.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Selectors
{
    public class MessageTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AssistantTemplate { get; set; }
        public DataTemplate UserTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ChatMessageViewModel message)
            {
                return message.Role.ToLower() == "user" ? UserTemplate : AssistantTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
