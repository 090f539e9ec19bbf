using System;
using System.Windows;
using System.Windows.Controls;

namespace CustomWindow
{
    /// <summary>How a caption button of an EssentialWindow is shown.</summary>
    public enum WindowButtonState
    {
        Normal,
        Disabled,
        Hide,
    }

    /// <summary>
    /// Window base of the client, without the system's caption: its own minimize, maximize and
    /// close buttons, placed in the decorator that a derived window names with GetWindowButtonsPlaceholder.
    /// </summary>
    public class EssentialWindow : Window
    {
        /// <summary>
        /// The Content strings are drawn in the Marlett font; they pick glyphs and are not meant to
        /// read as text.
        /// </summary>
        private readonly Button btnMinimize = new Button() { Content = "0", Width = 30, FontFamily = new System.Windows.Media.FontFamily("Marlett") };
        private readonly Button btnMaximize = new Button() { Content = "1", Width = 30, FontFamily = new System.Windows.Media.FontFamily("Marlett") };
        private readonly Button btnClose = new Button() { Content = "r", Width = 30, FontFamily = new System.Windows.Media.FontFamily("Marlett") };
        private WindowButtonState minimizeButtonState = WindowButtonState.Normal;
        private WindowButtonState maximizeButtonState = WindowButtonState.Normal;

        public EssentialWindow()
        {
            // Without the system caption, these buttons are the window's only minimize, maximize
            // and close controls.
            this.WindowStyle = WindowStyle.None;
            btnMinimize.Click += (s, e) => this.WindowState = WindowState.Minimized;
            btnMaximize.Click += (s, e) => this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            btnClose.Click += (s, e) => OnButtonClose_Click(s, e);
            // Placed on Loaded, when the derived window's placeholder exists. The Parent check in
            // PlaceWindowButtons makes a later Loaded do nothing.
            this.Loaded += (s, e) => PlaceWindowButtons();
            // Maximize shows "2" while maximized and "1" otherwise.
            this.StateChanged += (s, e) => btnMaximize.Content = this.WindowState == WindowState.Maximized ? "2" : "1";
        }

        public WindowButtonState MinimizeButtonState
        {
            get { return minimizeButtonState; }
            set { minimizeButtonState = value; ApplyState(btnMinimize, value); }
        }

        public WindowButtonState MaximizeButtonState
        {
            get { return maximizeButtonState; }
            set { maximizeButtonState = value; ApplyState(btnMaximize, value); }
        }

        /// <summary>The decorator that receives the caption buttons; none by default.</summary>
        protected virtual Decorator GetWindowButtonsPlaceholder()
        {
            return null;
        }

        /// <summary>
        /// Derived windows override this to change what the close button does; the base just
        /// closes.
        /// </summary>
        protected virtual void OnButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PlaceWindowButtons()
        {
            Decorator placeholder = GetWindowButtonsPlaceholder();
            if (placeholder == null || btnClose.Parent != null)
                return;
            var panel = new StackPanel() { Orientation = Orientation.Horizontal };
            panel.Children.Add(btnMinimize);
            panel.Children.Add(btnMaximize);
            panel.Children.Add(btnClose);
            placeholder.Child = panel;
        }

        /// <summary>
        /// Normal is shown and enabled, Disabled is shown but not clickable, and Hide is collapsed
        /// and takes no space.
        /// </summary>
        private static void ApplyState(Button button, WindowButtonState state)
        {
            button.IsEnabled = state == WindowButtonState.Normal;
            button.Visibility = state == WindowButtonState.Hide ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
