/*
 * Shows a script message in a non-modal window whose icon and title follow the message type, and
 * reports the outcome by writing flags back into the Script.Message passed to ShowDialog.
 * ShowDialog copies the message's button flags, type and countdown into bindable properties and
 * then raises PropertyChanged by hand, because their setters do not notify. When a show time is
 * given, a one-second timer rewrites the text with the seconds left and closes the dialog when the
 * count runs out. Every way of closing sets dialogClosed and stops the timer, either through
 * HideDialog or through the Closed handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// ScriptMesssageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ScriptMessageDialog: CustomWindow.EssentialWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// The backing fields below have private setters that raise no change notification, so code
        /// that changes them must call OnPropertyChanged with the property name afterwards.
        /// </summary>
        private Visibility _okCancelButtonVisible;
        public Visibility OkCancelButtonVisible
        {      
            get { return _okCancelButtonVisible; }
            private set { _okCancelButtonVisible = value; }
        }

        private Visibility _closeButtonVisible;
        public Visibility CloseButtonVisible
        {
            get { return _closeButtonVisible; }
            private set { _closeButtonVisible = value; }
        }

        /// <summary>
        /// The message that receives the results: the button handlers, the countdown and every
        /// close path write their flags into this object.
        /// </summary>
        private Script.Message scriptMessage;

        private Script.MessageType _msgType;
        public Script.MessageType MsgType
        {
            get { return _msgType; }
            private set { _msgType = value; }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            private set { _message = value; }
        }

        /// <summary>
        /// Picks the icon brush by message type from the first merged dictionary of the application
        /// resources, and the cast throws if that key does not hold an ImageBrush. Any type other
        /// than Error or Warning gets the information icon.
        /// </summary>
        public ImageSource ImagePath
        {
            get
            {
                ImageSource img = null;
                if (MsgType == Script.MessageType.Error)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["error_32"]).ImageSource;
                }
                else if (MsgType == Script.MessageType.Warning)
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["warning_32"]).ImageSource;
                }
                else
                {
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["information_32"]).ImageSource;
                }

                return img;
            }
        }

        /// <summary>
        /// Uses the same three-way choice as ImagePath, with Information as the fallback, and takes
        /// the text from the localized Resource strings.
        /// </summary>
        public string DialogTitle
        {
            get
            {
                string title = "";
                if (MsgType == Script.MessageType.Error)
                {
                    title = Resource.IDS_Error;
                }
                else if (MsgType == Script.MessageType.Warning)
                {
                    title = Resource.IDS_Warning;
                }
                else
                {
                    title = Resource.IDS_Information;
                }

                return title;
            }
        }

        /// <summary>
        /// showTime counts the seconds left. A value of zero or less means there is no countdown.
        /// </summary>
        private System.Windows.Forms.Timer showTimer;
        private int showTime;

        public ScriptMessageDialog()
        {
            InitializeComponent();

            // A placeholder message, so HideDialog and the Closed handler have an object to write
            // to even if the window closes before ShowDialog supplies the real one.
            scriptMessage = new Script.Message("", false, Script.MessageType.Information, false, false, 0, false, false, false, false);
            MsgType = scriptMessage.messageType;
            this.Message = scriptMessage.content;

            this.MinimizeButtonState = CustomWindow.WindowButtonState.Hide;
            this.MaximizeButtonState = CustomWindow.WindowButtonState.Hide;

            // Ticks once a second, and ShowTimer_Tick takes one second off showTime on each tick.
            showTimer = new System.Windows.Forms.Timer();
            showTimer.Interval = 1000;
            showTimer.Tick += ShowTimer_Tick;
            // Handles closing through the title bar or by the owner, so dialogClosed is still set
            // and no tick fires after the window is gone.
            this.Closed += (s, e) => { scriptMessage.dialogClosed = true; showTimer.Stop(); };

            // for refreshing the view
            this.DataContext = this;
        }

        /// <summary>
        /// Despite its name, this ends with Show rather than a modal call, so it returns at once.
        /// The caller learns the result only from the flags later written into message.
        /// </summary>
        public void ShowDialog(Window owner, Script.Message message)
        {
            this.Owner = owner;

            this.scriptMessage = message;
            OkCancelButtonVisible = message.showOkCancelButton ? Visibility.Visible : Visibility.Collapsed;
            CloseButtonVisible = message.showCloseButton ? Visibility.Visible : Visibility.Collapsed;
            MsgType = message.messageType;
            showTime = message.showTime;
            this.Message = GetShowMessageContent();

            if (showTime > 0)
            {
                showTimer.Start();
            }

            // The bindings read these properties only when notified, and ImagePath and DialogTitle
            // are computed from MsgType, so they need their own notifications too.
            OnPropertyChanged("OkCancelButtonVisible");
            OnPropertyChanged("CloseButtonVisible");
            OnPropertyChanged("MsgType");
            OnPropertyChanged("Message");
            OnPropertyChanged("ImagePath");
            OnPropertyChanged("DialogTitle");


            if (owner != null)
            {
                System.Drawing.Rectangle rect = GetWindowRectangle(this.Owner);
                // Uses integer division on the rectangle. For example, an owner at Left 100 with
                // Width 801 gives a center of 100 + 400 = 500, and a dialog 300 wide then gets
                // Left 350.
                double ownerCenterX = rect.Left + rect.Width / 2;
                double ownerCenterY = rect.Top + rect.Height / 2;
                this.Left = ownerCenterX - this.Width / 2;
                this.Top = ownerCenterY - this.Height / 2;
            }

            this.Show();
        }

        /// <summary>
        /// The buttons and the countdown close through here, so dialogClosed is set and the timer stops
        /// before the window closes. Other ways of closing are handled by the Closed handler.
        /// </summary>
        public void HideDialog()
        {
            scriptMessage.dialogClosed = true;
            showTimer.Stop();
            this.Close();
        }

        private void EssentialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // move focus to OK button
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        protected override Decorator GetWindowButtonsPlaceholder()
        {
            return WindowButtonsPlaceholder;
        }

        /// <summary>
        /// DragMove is only valid while the left button is held down, hence the check.
        /// </summary>
        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// The three click flags are set so that exactly one of them is true, and then the dialog
        /// closes through HideDialog.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            scriptMessage.okButtonClicked = true;
            scriptMessage.cancelButtonClicked = false;
            scriptMessage.closeButtonClicked = false;
            HideDialog();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            scriptMessage.okButtonClicked = false;
            scriptMessage.cancelButtonClicked = true;
            scriptMessage.closeButtonClicked = false;
            HideDialog();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            scriptMessage.okButtonClicked = false;
            scriptMessage.cancelButtonClicked = false;
            scriptMessage.closeButtonClicked = true;
            HideDialog();
        }

        /// <summary>
        /// For example, with showTime 3 the dialog opens showing 3, the first two ticks show 2 and
        /// 1, and the third tick reaches 0 and closes the dialog.
        /// </summary>
        private void ShowTimer_Tick(object sender, EventArgs e)
        {
            showTime--;

            if (showTime > 0)
            {

                this.Message = GetShowMessageContent();

                OnPropertyChanged("Message");

            }
            else
            {
                showTimer.Stop();
                HideDialog();

                // A timeout counts as the close button when that button is shown, otherwise as
                // Cancel when OK/Cancel are shown, and with neither shown no button flag is set.
                // These flags are written after HideDialog, so dialogClosed is already true when
                // they change.
                if (scriptMessage.showCloseButton)
                {
                    scriptMessage.closeButtonClicked = true;
                }
                else if (scriptMessage.showOkCancelButton)
                {
                    scriptMessage.cancelButtonClicked = true;
                }
            }
        }

        /// <summary>
        /// While the countdown runs, the content has the remaining seconds appended in brackets.
        /// Once the count reaches zero, the plain content is shown.
        /// </summary>
        private string GetShowMessageContent()
        {
            string msg = "";
            if (showTime > 0)
            {
                msg = scriptMessage.content + string.Format("[{0}秒]", showTime);
            }
            else
            {
                msg = scriptMessage.content;
            }

            return msg;
        }

        /// <summary>
        /// A maximized window's Left and Top still hold its restored position, so the working area
        /// of the monitor it is on is used instead. Otherwise the window's position and rendered
        /// size are truncated to integers.
        /// </summary>
        private static System.Drawing.Rectangle GetWindowRectangle(Window w)
        {
            if (w.WindowState == WindowState.Maximized)
            {
                return System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(w).Handle).WorkingArea;
            }
            else
            {
                return new System.Drawing.Rectangle((int)w.Left, (int)w.Top, (int)w.ActualWidth, (int)w.ActualHeight);
            }
        }

        #region INotifyPropertyChanged Implementation.

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks for subscribers, so raising an event with no bindings attached does nothing.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
