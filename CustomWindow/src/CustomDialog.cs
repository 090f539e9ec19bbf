using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CustomWindow
{
    /// <summary>Called when OK is pressed; false keeps the dialog open.</summary>
    public delegate bool OkClickedHandler(object sender);

    /// <summary>Buttons of a dialog made with CustomDialog(ToolButton).</summary>
    [Flags]
    public enum ToolButton
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
    }

    /// <summary>
    /// Modal dialog that hosts a panel, with OK and Cancel buttons (or only a close button). OK
    /// ends the dialog with true once the OkClickedHandler, if any, agrees.
    /// </summary>
    public class CustomDialog : Window
    {
        private readonly ContentControl host = new ContentControl();
        /// <summary>
        /// Enter goes through OnPreviewKeyDown so that the two Enter switches apply. As a default
        /// button, OK would be clicked on Enter even when they are off.
        /// </summary>
        private readonly Button btnOk = new Button() { Content = "OK", MinWidth = 80, Margin = new Thickness(4), IsDefault = false };
        private readonly Button btnCancel = new Button() { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4) };
        private readonly OkClickedHandler okClicked;

        public bool CanFinishWhenEnterPressed { get; set; } = true;
        public bool CanFinishFromChildWhenEnterPressed { get; set; } = true;

        /// <summary>
        /// This is the Cancel or Close button. Hiding it also stops Escape from closing the dialog.
        /// </summary>
        public Visibility CloseButtonVisible
        {
            get { return btnCancel.Visibility; }
            set { btnCancel.Visibility = value; }
        }

        public CustomDialog(Window owner, string title, bool showOkCancel, UserControl content, OkClickedHandler ok = null)
            : this(showOkCancel ? ToolButton.Ok | ToolButton.Cancel : ToolButton.Cancel)
        {
            // WPF refuses an owner that is this window or has not been shown, so such an owner is
            // skipped and the dialog has none.
            if (owner != null && owner != this && owner.IsLoaded)
                this.Owner = owner;
            this.Title = title;
            this.okClicked = ok;
            SetContent(content);
            // With only one button, Cancel is relabelled Close and still ends the dialog with
            // false.
            if (!showOkCancel)
                btnCancel.Content = "Close";
        }

        public CustomDialog(ToolButton buttons)
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ShowInTaskbar = false;
            this.ResizeMode = ResizeMode.NoResize;
            btnOk.Visibility = (buttons & ToolButton.Ok) != 0 ? Visibility.Visible : Visibility.Collapsed;
            btnCancel.Visibility = (buttons & ToolButton.Cancel) != 0 ? Visibility.Visible : Visibility.Collapsed;
            btnOk.Click += (s, e) => Finish();
            btnCancel.Click += (s, e) => this.DialogResult = false;

            var buttonBar = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttonBar.Children.Add(btnOk);
            buttonBar.Children.Add(btnCancel);
            var dock = new DockPanel();
            // The bar is added before host so it takes the bottom edge. Host, as the last child,
            // fills the rest.
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            dock.Children.Add(buttonBar);
            dock.Children.Add(host);
            this.Content = dock;
            // Preview lets the dialog see Escape and Enter before the hosted panel's controls do.
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        public void SetContent(UserControl content)
        {
            host.Content = content;
        }

        /// <summary>Enables or disables the OK button.</summary>
        public void SetEnable(bool enable)
        {
            btnOk.IsEnabled = enable;
        }

        private void Finish()
        {
            // A disabled or hidden OK ignores Enter as well as clicks.
            if (!btnOk.IsEnabled || btnOk.Visibility != Visibility.Visible)
                return;
            if (okClicked == null || okClicked(this))
                this.DialogResult = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && btnCancel.Visibility == Visibility.Visible)
            {
                this.DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && CanFinishWhenEnterPressed)
            {
                // An Enter typed inside the hosted panel finishes only when the panel allows it.
                bool fromChild = e.OriginalSource != btnOk && e.OriginalSource != this;
                // When the panel refuses, the key stays unhandled and reaches the panel.
                if (!fromChild || CanFinishFromChildWhenEnterPressed)
                {
                    Finish();
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>A CustomDialog that the user can resize.</summary>
    public class CustomResizableDialog : CustomDialog
    {
        public CustomResizableDialog(Window owner, string title, bool showOkCancel, UserControl content, OkClickedHandler ok = null)
            : base(owner, title, showOkCancel, content, ok)
        {
            this.ResizeMode = ResizeMode.CanResize;
        }
    }
}
