/*
 * Sends text written through a TextWriter into a ListBox, newest line first, keeping at most 1000
 * lines. Each overridden write queues work on the owner window's dispatcher at ContextIdle
 * priority. AppendMessage then queues the list change again, so the ListBox is only touched on the
 * dispatcher thread. The position passed to SetScrollPos decides whether the list scrolls to the
 * newest line.
 */
using System;
using System.IO;
using System.Windows.Controls;

namespace IxvoTro
{
    public class ConsoleMessageWriter : TextWriter
    {
        ListBox listBox;

        System.Windows.Window ownerWindow;
        public ConsoleMessageWriter(System.Windows.Window ownerWindow, ListBox box)
        {
            this.ownerWindow = ownerWindow; listBox = box;
            listBoxScrollPos = 0;
        }
        public override void Write(string value)
        {
            // The call returns at once. The text reaches the list later, when the dispatcher is
            // idle.
            ownerWindow.Dispatcher.BeginInvoke(new Action(() => { AppendMessage(value); }),
                System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }
        public override void WriteLine(string value)
        {
            ownerWindow.Dispatcher.BeginInvoke(new Action(() => { AppendMessage(value); }),
                System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }
        public override void WriteLine(string format, params object[] arg)
        {
            ownerWindow.Dispatcher.BeginInvoke(new Action(() => {
                string s = String.Format(format, arg);
                AppendMessage(s);
            }),
                System.Windows.Threading.DispatcherPriority.ContextIdle, null);

        }
        public override System.Text.Encoding Encoding
        {
            get { return System.Text.Encoding.UTF8; }
        }

        /// <summary>
        /// Zero means the list is viewed from the top, where new lines appear. It starts at 0 and
        /// is changed only through SetScrollPos.
        /// </summary>
        double listBoxScrollPos;
        public void SetScrollPos(double scrollPos)
        {
            listBoxScrollPos = scrollPos;
        }

        private void AppendMessage(string msg)
        {
            ownerWindow.Dispatcher.BeginInvoke(new Action(() => { 
                // Inserting at index 0 puts the newest line on top.
                listBox.Items.Insert(0, MakeMessageString(DateTime.Now, msg));
                if (listBox.Items.Count > 1000)
                {
                    // The last item is the oldest. Removing it keeps the count at 1000.
                    listBox.Items.RemoveAt(listBox.Items.Count - 1);
                }
                // Only scrolls when the stored position is 0, so a user who has scrolled away is
                // not moved.
                if (listBox.Items.Count > 0 && listBoxScrollPos == 0)
                {
                    listBox.ScrollIntoView(listBox.Items[0]);
                }
            }),
                System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }

        private string MakeMessageString(DateTime time, string msg)
        {
            // Prefix is month/day and 24-hour time followed by a tab.
            string s = time.ToString("MM/dd HH:mm:ss") + "\t";
            s += msg;
            return s;
        }

    }
}
