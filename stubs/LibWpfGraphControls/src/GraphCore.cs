// Stands in for the maker's graph renderer (MelviRix.Graph.Core): a pane that keeps its layout,
// timers and setting file, and repaints its container; it draws nothing itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MelviRix.Data.Core;
using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>Base of the renderer's panes: position, colours, timers and repaint.</summary>
    public class GraphPane
    {
        protected CanvasContainer container;
        private readonly Dictionary<TimerType, Timer> timers = new Dictionary<TimerType, Timer>();

        public Rectangle Bounds { get; set; }
        public FillMode Fill { get; private set; }
        public PColor ForeColor { get; private set; }
        public PColor BackColor { get; private set; }
        public bool IsArranged { get; private set; }
        public int DisplayCount { get; private set; }

        /// <summary>Raised on each tick of a timer started with SetTimer.</summary>
        public Action<TimerType> TimerTick;

        public GraphPane(int left, int top, int width, int height, int lineWidth, FillMode fill, PColor fore, PColor back, CanvasContainer container)
        {
            this.Bounds = new Rectangle(left, top, width, height);
            this.Fill = fill;
            this.ForeColor = fore;
            this.BackColor = back;
            this.container = container;
        }

        /// <summary>Lays the pane out over its container's client area.</summary>
        public virtual void Arrange()
        {
            if (container != null && container.Owner != null)
                this.Bounds = container.Owner.ClientRectangle;
            this.IsArranged = true;
        }

        /// <summary>Repaints the container.</summary>
        public virtual void Display()
        {
            this.DisplayCount++;
            if (container != null && container.Owner != null)
                container.Owner.Invalidate();
        }

        public void SetTimer(TimerType type, int interval)
        {
            KillTimer(type);
            var timer = new Timer() { Interval = interval };
            timer.Tick += (s, e) => TimerTick?.Invoke(type);
            timers[type] = timer;
            timer.Start();
        }

        public void KillTimer(TimerType type)
        {
            Timer timer;
            if (timers.TryGetValue(type, out timer))
            {
                timer.Stop();
                timer.Dispose();
                timers.Remove(type);
            }
        }

        public bool IsTimerRunning(TimerType type)
        {
            return timers.ContainsKey(type);
        }
    }

    /// <summary>
    /// A user-defined monitor canvas: holds the setting file it was loaded from, the data it shows
    /// and the host hooks its gadgets call.
    /// </summary>
    public class GraphCanvas : GraphPane
    {
        public Action<Rectangle, string, float, Action<string>> TextEditEvent;
        public EventHandler TextEditFinishEvent;
        public Action<Image> ShowImageAction;
        public Action<string> ShowMessageAction;
        public Action<int, double> WriteConstAction;
        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;
        public Func<string, bool> ConfirmAction;
        public Func<double, double, double, double?> InputValueAction;

        public string SettingFile { get; private set; }
        public string SettingText { get; private set; }
        public IDataProvider DataProvider { get; private set; }
        public DisplaySetting DisplaySetting { get; private set; }
        public long LastDataNo { get; private set; } = -1;

        public GraphCanvas(int left, int top, int width, int height, int lineWidth, FillMode fill, PColor fore, PColor back, CanvasContainer container, bool editMode)
            : base(left, top, width, height, lineWidth, fill, fore, back, container)
        {
        }

        /// <summary>Reads the canvas setting file; false when it is missing or unreadable.</summary>
        public bool LoadSettingFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;
            try
            {
                this.SettingText = File.ReadAllText(filePath);
                this.SettingFile = filePath;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
        {
            this.DataProvider = dataProvider;
            this.DisplaySetting = displaySetting;
        }

        /// <summary>Takes the provider's newest data number; repaints when flush is set.</summary>
        public void UpdateData(bool flush = true)
        {
            if (DataProvider != null)
                LastDataNo = DataProvider.NextNo - 1;
            if (flush)
                Display();
        }

        /// <summary>The canvas as an image of its container's size.</summary>
        public Image GetImage()
        {
            int w = Math.Max(1, Bounds.Width), h = Math.Max(1, Bounds.Height);
            var bmp = new Bitmap(w, h);
            if (container != null && container.Owner != null && container.Owner.Width > 0 && container.Owner.Height > 0)
            {
                bmp.Dispose();
                bmp = new Bitmap(container.Owner.Width, container.Owner.Height);
                container.Owner.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            return bmp;
        }
    }
}
