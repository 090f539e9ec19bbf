/*
 * Shows console output in a window. While the window is visible, Console output goes to a
 * ConsoleMessageWriter that fills the msgBox list; when it is hidden, the writer captured at
 * construction is restored. Clear empties the list, Copy puts its lines on the clipboard joined by
 * CRLF, and scrolling passes the vertical offset to the writer.
 */
using MelviRix.Message;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// ConsoleMessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ConsoleMessageWindow : Window
    {
        private ConsoleMessageWriter messageWriter;
        private TextWriter defaultOut;
        public ConsoleMessageWindow()
        {
            InitializeComponent();
            // Captured before any redirection, so HideMessageWindows restores the writer that was
            // in use when the window was created.
            defaultOut = Console.Out;
            messageWriter = new ConsoleMessageWriter(this,msgBox);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                ShowMessageWindow();
            }
            else
            {
                HideMessageWindows();
            }
        }

        public void ShowMessageWindow()
        {
            Console.SetOut(messageWriter);
        }

        public void HideMessageWindows()
        {
            Console.SetOut(defaultOut);
        }

        private void OnClearBtnClicked(object sender, RoutedEventArgs e)
        {
            msgBox.Items.Clear();
        }

        private void OnCopyBtnClicked(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(String.Join("\r\n",msgBox.Items.Cast<Object>().Select(x=>x.ToString())));
        }

        private void msgBox_ScrollChanged(object sender, RoutedEventArgs e)
        {
            ScrollViewer view = e.OriginalSource as ScrollViewer;
            if (view != null)
            {
                messageWriter.SetScrollPos(view.VerticalOffset);
            }
        }
    }
}
