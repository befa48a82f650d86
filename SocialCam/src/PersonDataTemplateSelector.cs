/*
 * Picks a message bubble template by indexing a list with the item's MessageType.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace SocialCam
{
    public class PersonDataTemplateSelector : DataTemplateSelector
    {
        public List<DataTemplate> All;
        public DataTemplate ReceiveTemplate { get; set; }
        public DataTemplate SentTemplate { get; set; }
        public DataTemplate DeliveredTemplate { get; set; }

        public DataTemplate InfoMessageTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The list is built once, on the first call. It holds the template references as they
            // were then, so templates assigned later are never seen. The order Sent, Receive,
            // InfoMessage, Delivered must match MessageType's integer values; for example, value 2
            // picks InfoMessageTemplate.
            if (All == null)
                All = new List<DataTemplate>() { SentTemplate, ReceiveTemplate, InfoMessageTemplate, DeliveredTemplate };

            if (item == null)
            {
                return null;
            }
            // An item that is not an IMessageItem throws InvalidCastException, and a MessageType
            // outside 0–3 throws ArgumentOutOfRangeException.
            return All[(int)((IMessageItem)item).MessageType];
        }
    }

}
