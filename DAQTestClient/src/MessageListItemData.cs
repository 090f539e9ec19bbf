using MelviRix.Message;

namespace IxvoTro
{
    public delegate void TestStatusChangedHandler(object sender, long testID);

    /// <summary>
    /// One row of the main window's message list.
    /// </summary>
    public class MessageListItemData
    {
        public MessageListItemData(InstantMessage msg)
        {
            Message = msg;
        }

        public InstantMessage Message { get; private set; }

        public string Time
        {
            // Month/day and 24-hour time with no year, e.g. "03/07 14:05:09". The "/" becomes the
            // current culture's date separator.
            get { return Message.Time.ToString("MM/dd HH:mm:ss"); }
        }

        public string Text
        {
            get { return Message.GetDisplayMessage(); }
        }
    }
}
