using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CustomWindow
{
    /// <summary>Borderless busy window; Start/Stop run its moving indicator.</summary>
    public class LoadingWaitWindow : Window
    {
        private readonly ProgressBar indicator = new ProgressBar() { Width = 200, Height = 16, Margin = new Thickness(12) };

        public LoadingWaitWindow()
        {
            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
            // Sizes to the indicator: 200 + 2×12 = 224 wide, 16 + 2×12 = 40 high.
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Content = indicator;
        }

        /// <summary>
        /// Runs the moving animation; Stop leaves the bar still at its value.
        /// </summary>
        public void Start()
        {
            indicator.IsIndeterminate = true;
        }

        public void Stop()
        {
            indicator.IsIndeterminate = false;
        }
    }

    /// <summary>Borderless window showing a tip and a progress of 0 to 100.</summary>
    public class LoadingProgressWindow : Window
    {
        private readonly TextBlock tipText = new TextBlock() { Margin = new Thickness(12, 12, 12, 4) };
        private readonly ProgressBar progressBar = new ProgressBar() { Width = 300, Height = 16, Minimum = 0, Maximum = 100, Margin = new Thickness(12, 4, 12, 12) };

        public LoadingProgressWindow()
        {
            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel();
            panel.Children.Add(tipText);
            panel.Children.Add(progressBar);
            this.Content = panel;
        }

        public void Setup(string tip)
        {
            tipText.Text = tip;
            // Resets to 0 so a reused window does not start at the last run's value.
            progressBar.Value = 0;
        }

        public void UpdateProgress(int progress, string tip)
        {
            // Clamped to 0..100, so 150 shows 100 and -5 shows 0. A null tip keeps the current
            // text.
            progressBar.Value = Math.Max(0, Math.Min(100, progress));
            if (tip != null)
                tipText.Text = tip;
        }
    }
}
