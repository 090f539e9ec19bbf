/*
 * Polls the server data model for instant messages numbered after the last one seen. Visible
 * messages are appended to a collection bound to a ListBox, written to a monthly log file and
 * passed to the alarm light. System test start, pause, resume and end messages raise
 * TestStatusChangedEvent before any filtering. Auto-scroll keeps the newest message in view until
 * the user scrolls or wheels away from the bottom, and a one-minute timer then turns it back on.
 * Setup clears the list and the message number for a new session.
 */
using MelviRix.Message;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Timer = System.Windows.Forms.Timer;

namespace IxvoTro
{
    class InstantMessageManager
    {
        ListBox messageBox;
        /// <summary>
        /// UpdateData asks for this value plus one, so the first poll after a reset starts from -1.
        /// </summary>
        long latestInstantMessageNo = -2; // -2 - 전혀 메세지 읽지 않은 경우
        System.Collections.ObjectModel.ObservableCollection<MessageListItemData> instantMessages = new System.Collections.ObjectModel.ObservableCollection<MessageListItemData>();

        Timer scrollWaitTimer;

        bool isAutoScroll;
        /// <summary>
        /// Index of the top visible item, used to hold the view still while old items are dropped.
        /// </summary>
        int scrollValue;

        bool filterInactiveTestMsg = true;
        public TestStatusChangedHandler TestStatusChangedEvent = null;
        string workFolder;
        AlarmLight alarmLight;

        public InstantMessageManager(ListBox messageBox, AlarmLight alarmLight)
        {
            this.messageBox = messageBox;
            this.messageBox.ItemsSource = instantMessages;
            // Passing true as the last argument means wheel events still reach the handler after
            // the ListBox marks them handled.
            this.messageBox.AddHandler(ListBox.MouseWheelEvent, new MouseWheelEventHandler(this.OnMessageBoxWheel), true);

            this.isAutoScroll = true;
            this.scrollValue = 0;
            this.scrollWaitTimer = new Timer();
            // 60 × 1000 ms, so auto-scroll returns one minute after the last manual scroll.
            scrollWaitTimer.Interval = 60 * 1000;
            scrollWaitTimer.Tick += new EventHandler((object sender, EventArgs e) => {
                scrollWaitTimer.Stop();
                isAutoScroll = true;
            });
            // If the key is missing this is null, and the log path then begins at \Message\.
            workFolder = System.Configuration.ConfigurationManager.AppSettings["WorkFolder"];

            filterInactiveTestMsg = true;
            TestStatusChangedEvent = null;

            this.alarmLight = alarmLight;
        }

        public void Setup(DateTime startTime, TimeSpan serverTimeDiff, bool filterInactiveTestMsg = true)
        {
            scrollWaitTimer.Stop();
            latestInstantMessageNo = -2;
            instantMessages.Clear();
            this.filterInactiveTestMsg = filterInactiveTestMsg;

            alarmLight.Setup(!filterInactiveTestMsg);
        }

        public bool UpdateData(long activeTestID)
        {
            List<InstantMessage> instantMessageList;
            // The result is returned as is. The list is checked separately because it may be null
            // or empty.
            bool result = TestServerDataModel.DataModel.GetInstantMessage(latestInstantMessageNo + 1, out instantMessageList);
           
            if (instantMessageList != null && instantMessageList.Count > 0)
            {
                // Taken from the last item, so the next poll starts one past it.
                latestInstantMessageNo = instantMessageList[instantMessageList.Count - 1].MessageNo;

                foreach (InstantMessage msg in instantMessageList)
                {
                    //$ 서버 시험관련 메세지처리
                    CheckTestMessage(msg);

                    // The status check above runs first, so events still fire for messages that
                    // are hidden here.
                    if (!IsMessageVisible(msg, activeTestID))
                        continue;

                    instantMessages.Add(new MessageListItemData(msg));
                    WriteMessageToLogFile(msg);

                    alarmLight.ProcessAlarmStatus(msg);

                    // Above 1000 items the oldest is dropped. A reader who is not auto-scrolling
                    // has every index shift down by one, so scrollValue is reduced and clamped to
                    // 0..Count-1 to keep the same message in view.
                    if (instantMessages.Count > 1000)
                    {
                        instantMessages.RemoveAt(0);

                        if (!isAutoScroll)
                        {
                            scrollValue--;
                            if (scrollValue < 0)
                                scrollValue = 0;
                            if (scrollValue > instantMessages.Count - 1)
                                scrollValue = instantMessages.Count - 1;
                            messageBox.ScrollIntoView(instantMessages[scrollValue]);
                        }
                    }
                    // Keeps the newest message visible.
                    if (isAutoScroll)
                        messageBox.ScrollIntoView(instantMessages[instantMessages.Count - 1]);
                }
            }

            return result;
        }

        public void OnMessageBoxScrolled(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            System.Windows.Controls.Primitives.ScrollBar scrollBar = e.OriginalSource as System.Windows.Controls.Primitives.ScrollBar;
            if (scrollBar == null)
                return;

            if (scrollBar.Orientation != Orientation.Vertical)
                return;

            scrollValue = (int)e.NewValue;
            // Auto-scroll stays on only when the viewport reaches the end. For example, NewValue
            // 90 with ViewportSize 10 and 100 messages gives 100 >= 100.
            isAutoScroll = e.NewValue + scrollBar.ViewportSize >= this.instantMessages.Count;
            if (!isAutoScroll)
            {
                // Restarting makes the one-minute wait count from the latest scroll.
                scrollWaitTimer.Stop();
                scrollWaitTimer.Start();
            }
        }

        public void OnMessageBoxWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = FindVisualChild<ScrollViewer>((ItemsControl)sender);
            if (scrollViewer == null)
                return;

            scrollValue = (int)scrollViewer.VerticalOffset;
            // A wheel turn turns auto-scroll back on only when scrolling down and the viewport
            // already reaches the last message.
            isAutoScroll = e.Delta < 0 && (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight) >= this.instantMessages.Count;
            if (!isAutoScroll)
            {
                scrollWaitTimer.Stop();
                scrollWaitTimer.Start();
            }
        }

        private void CheckTestMessage(InstantMessage msg)
        {
            if (msg.Type != InstantMessageType.System)
                return;
            // Only these seven system codes count as test status changes.
            if (msg.Code != InstantMessageCode.SysTestStart && msg.Code != InstantMessageCode.SysTestPause && msg.Code != InstantMessageCode.SysTestCalcPause && msg.Code != InstantMessageCode.SysTestResume && msg.Code != InstantMessageCode.SysTestCalcResume && msg.Code != InstantMessageCode.SysTestEnd && msg.Code != InstantMessageCode.SysTestCalcEnd)
                return;
            // Negative ObjectIDs do not raise the event.
            if (TestStatusChangedEvent != null && msg.ObjectID >= 0)
                TestStatusChangedEvent(this, msg.ObjectID);
        }

        private bool IsMessageVisible(InstantMessage msg, long activeTestID)
        {
            bool ret = true;
            // With filtering on, a system message with a code at or above SysTestStart is hidden
            // unless its ObjectID matches the active test. This depends on the numeric order of
            // the enum.
            if (filterInactiveTestMsg && msg.Type == InstantMessageType.System && msg.Code >= InstantMessageCode.SysTestStart && msg.ObjectID != activeTestID)
                ret = false;
            return ret;
        }

        private void WriteMessageToLogFile(InstantMessage msg)
        {
            try
            {
                // Gives one file per month of the message time, named
                // DAQTestClient_yyyyMM_MessageLog.txt under the Message subfolder. Append mode
                // creates the file if needed, and any failure, such as a missing folder, is
                // written to the console instead.
                string pathToFonder = workFolder + "\\Message\\";
                string fileName = "DAQTestClient_";
                using (FileStream fos = File.Open(pathToFonder + fileName + msg.Time.ToString("yyyyMM") + "_MessageLog.txt", FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter wr = new StreamWriter(fos))
                    {
                        string s = MakeLogMessageString(msg);
                        wr.WriteLine(s);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private string MakeLogMessageString(InstantMessage msg)
        {
            string s = msg.Time.ToString("MM/dd HH:mm:ss") + "\t";
            s += msg.Type.ToString() + "\t";
            s += msg.Message;
            // The code is padded to three digits, so code 7 is written as "(007)".
            s += string.Format($"({(int)msg.Code:D3})");
            return s;
        }

        /// <summary>
        /// Depth-first search that checks each child before its descendants. It returns the first
        /// match, or null if there is none or obj is null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is T)
                        return (T)child;

                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

    }
}
