/*
 * Shows one alarm button whose image alternates between two brushes, and reports its alarm and
 * acknowledge state to a shared manager. Each panel registers with the process-wide
 * AlarmGroupManager when it is constructed. The manager's 500 ms timer calls OnTimedEvent on every
 * registered panel with an index that toggles between 0 and 1, and each panel queues the image
 * swap on its own dispatcher. Refresh passes the Ack and Alarm dependency properties to
 * ChangeStatus, which picks the two-brush list to cycle and, on a real change, raises
 * AlarmAckChangedHandler. The manager then folds every panel's state into one of four device
 * states and sends it to AlarmDevManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using MelviRix.ZENTATIX.LibAlarm;

namespace IxvoTro
{
    using System.Windows.Threading;

    /// <summary>
    /// AlarmAckPanel.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmAckPanel : UserControl
    {
        /// <summary>
        /// The two-entry list that OnTimedEvent indexes. Steady states hold the same brush twice,
        /// so the toggle leaves the image unchanged.
        /// </summary>
        List<ImageBrush> currentImages;
        /// <summary>
        /// Invoked on each button click once the panel has loaded. While it is null, clicks do
        /// nothing.
        /// </summary>
        public Action AlarmClickHandler;
        private bool _alarm;
        /// <summary>
        /// Set true in the constructor. It makes an acknowledged alarm show the steady alarm image
        /// instead of the normal one.
        /// </summary>
        private bool _showAlarmAfterAck;
        public AlarmAckPanel()
        {
            InitializeComponent();
            this.Loaded += AlarmAckPanel_Loaded;
            this.AlarmNormalFlash = new List<ImageBrush>();
            this.AlarmNormalFlash.Add((ImageBrush)this.FindResource("alarm_normal_flash_0"));
            this.AlarmNormalFlash.Add((ImageBrush)this.FindResource("alarm_normal_flash_1"));
            this.AlarmOccurredFlash = new List<ImageBrush>();
            this.AlarmOccurredFlash.Add((ImageBrush)this.FindResource("alarm_occurred_flash_0"));
            this.AlarmOccurredFlash.Add((ImageBrush)this.FindResource("alarm_occurred_flash_1"));
            this.AlarmNormal = new List<ImageBrush>();
            this.AlarmNormal.Add((ImageBrush)this.FindResource("alarm_normal"));
            // Added twice so that both index 0 and index 1 resolve to the same steady image.
            this.AlarmNormal.Add((ImageBrush)this.FindResource("alarm_normal"));
            this.AlarmOccurred = new List<ImageBrush>();
            this.AlarmOccurred.Add((ImageBrush)this.FindResource("alarm_occurred"));
            this.AlarmOccurred.Add((ImageBrush)this.FindResource("alarm_occurred"));
            this.currentImages = this.AlarmNormal;
            // Registering also subscribes the manager to this panel's change event. Registering
            // the same panel again is ignored.
            AlarmGroupManager.Instance.Register(this);
            alarmBtn.Focusable = false;
            _showAlarmAfterAck = true;

        }

        private void AlarmAckPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on the first Loaded event only, so a panel loaded again invokes the
            // handler once per click.
            this.Loaded -= AlarmAckPanel_Loaded;
            alarmBtn.Click += (s, args) =>
            {
                AlarmClickHandler?.Invoke();
            };
        }

        public event EventHandler AlarmAckChangedHandler;
        public string PanelBtn { get; set; }

        public List<ImageBrush> AlarmNormalFlash { get; set; }

        public List<ImageBrush> AlarmOccurredFlash { get; set; }
        public List<ImageBrush> AlarmNormal { get; set; }

        public List<ImageBrush> AlarmOccurred { get; set; }

        public bool Ack
        {
            get
            {
                return (bool)this.GetValue(AckProperty);
            }
            set
            {
                this.SetValue(AckProperty, value);
            }
        }

        public bool Alarm
        {
            get
            {
                return (bool)this.GetValue(AlarmProperty);
            }
            set
            {
                this.SetValue(AlarmProperty, value);
            }
        }

        public string AlarmText
        {
            get
            {
                return (string)this.GetValue(AlarmTextProperty);
            }
            set
            {
                // The label is updated only through this CLR setter. Values applied through
                // bindings or SetValue go straight to the dependency property and skip this line.
                title.Content = value;
                this.SetValue(AlarmTextProperty, value);
            }
        }

        #region 闪烁

        /// <summary>
        /// Selects whether acknowledgement matters. When false, ChangeStatus chooses images from
        /// the alarm flag alone.
        /// </summary>
        private bool _ackCtl = true;
        /// <summary>
        /// The new ackCtl takes effect only when Ack or Alarm differs from the last values
        /// ChangeStatus cached. Otherwise nothing is recomputed.
        /// </summary>
        public void Refresh(bool ackCtl=true)
        {
            _ackCtl = ackCtl;
            ChangeStatus(Ack, Alarm);
        }


        /// <summary>
        /// Runs on the timer thread. A missing or empty image list skips the tick.
        /// </summary>
        public void OnTimedEvent(int index)
        {
            if (currentImages == null || currentImages.Count == 0)
                return;

            // BeginInvoke queues the swap on the UI thread, because btnImage belongs to that
            // thread. Exceptions raised inside the swap are discarded.
            btnImage.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(
            () => {
                try
                {
                    // An index past the end wraps to 0, so a one-entry list keeps showing its only
                    // brush.
                    if (index >= this.currentImages.Count)
                        index = 0;
                    btnImage.Source = this.currentImages[index].ImageSource;
                }
                catch (Exception )
                {
                }
            }));
        }

        #endregion 闪烁


        #region 属性

        /// <summary>
        /// 确认状态 Ack状态
        /// </summary>
        public static readonly DependencyProperty AckProperty =
            DependencyProperty.Register("Ack", typeof(bool), typeof(AlarmAckPanel), new PropertyMetadata(true));

        /// <summary>
        /// 报警状态 Alarm
        /// </summary>
        public static readonly DependencyProperty AlarmProperty =
            DependencyProperty.Register("Alarm", typeof(bool), typeof(AlarmAckPanel), new PropertyMetadata(false));

        /// <summary>
        /// 报警状态 Alarm Text
        /// </summary>
        public static readonly DependencyProperty AlarmTextProperty =
            DependencyProperty.Register("AlarmText", typeof(string), typeof(AlarmAckPanel), new PropertyMetadata("null"));

        #endregion 属性

        private readonly object lockobj = new object();
        #region 报警声光控制
        private bool _ack = true;
        /// <summary>
        /// Compares against the cached _ack and _alarm, which start at true and false to match the
        /// property defaults. So a first call with Ack true and Alarm false changes nothing and
        /// raises no event.
        /// </summary>
        private void ChangeStatus(bool ack, bool alarm)
        {
            if (ack != _ack || alarm != _alarm)
            {
                _ack = ack;
                _alarm = alarm;
                if (!_ackCtl)
                {
                    try
                    {
                        // Without ack control, an alarm flashes the occurred pair and any other
                        // state shows the steady normal image.
                        currentImages = alarm ? AlarmOccurredFlash : AlarmNormal;
                    }
                    catch (Exception )
                    {
                        currentImages = alarm ? AlarmOccurredFlash : AlarmNormal;
                    }

                }
                else
                {
                    try
                    {
                        // With ack control, acknowledged states are steady and unacknowledged ones
                        // flash. For example, Ack false with Alarm true flashes the occurred pair,
                        // and Ack true with Alarm true shows the steady alarm image.
                        if (ack)
                        {
                            currentImages = (alarm && _showAlarmAfterAck) ? AlarmOccurred : AlarmNormal;
                        }
                        else
                        {
                            currentImages = alarm ? AlarmOccurredFlash : AlarmNormalFlash;
                        }
                    }
                    catch (Exception )
                    {
                        //总出现值的集合已被修改
                        if (ack)
                        {
                            currentImages = (alarm && _showAlarmAfterAck) ? AlarmOccurred : AlarmNormal;
                        }
                        else
                        {
                            currentImages = alarm ? AlarmOccurredFlash : AlarmNormalFlash;
                        }
                    }

                }

                // Raised only on a real state change. The manager then recomputes the device state
                // from all panels.
                if (this.AlarmAckChangedHandler != null)
                {
                    this.AlarmAckChangedHandler(this, null);
                }
            }
        }

        #endregion 报警声光控制
    }

    /// <summary>
    /// alarm管理
    /// </summary>
    class AlarmGroupManager
    {
        /// <summary>
        /// Runs on the first access to Instance, so the 500 ms flash timer starts when the first
        /// panel is constructed.
        /// </summary>
        private AlarmGroupManager()
        {
            AlarmAckPanels = new List<AlarmAckPanel>();
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += OnTimedEvent;
            aTimer.Interval = 500;
            aTimer.Enabled = true;
            aTimer.Start();
        }

        private static AlarmGroupManager alarmGroup;

        private System.Timers.Timer aTimer;
        private int index = 0;

        private void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each tick passes the same index to all panels in parallel. Each panel only queues
            // work on its own dispatcher.
            System.Threading.Tasks.Parallel.ForEach(AlarmAckPanels, item =>
            {
                item.OnTimedEvent(index);
            });
            // The index cycles 0, 1, 0, and so on, so each two-frame flash takes one second.
            index++;
            if (index >= 2)
                index = 0;
        }

        public List<AlarmAckPanel> AlarmAckPanels { get; private set; }

        /// <summary>
        /// Created lazily on first access and kept for the life of the process.
        /// </summary>
        public static AlarmGroupManager Instance
        {
            get
            {
                if (alarmGroup == null)
                {
                    alarmGroup = new AlarmGroupManager();
                }
                return alarmGroup;
            }
        }

        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="alarmAckPanel"></param>
        public void Register(AlarmAckPanel alarmAckPanel)
        {
            if (!AlarmAckPanels.Contains(alarmAckPanel))
            {
                AlarmAckPanels.Add(alarmAckPanel);
                alarmAckPanel.AlarmAckChangedHandler += AlarmAckPanel_AlarmAckChangedHandler;
            }
        }
        /// <summary>
        /// 报警通道记录状态改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AlarmAckPanel_AlarmAckChangedHandler(object sender, EventArgs e)
        {
            // n is true when some panel is unacknowledged, and a is true when some panel is
            // alarming. For example, one panel with Ack false and Alarm false plus another with
            // Ack true and Alarm true makes both true, so 报警未ACK is sent even though no single
            // panel is in that state.
            var n = this.AlarmAckPanels.Any(t => t.Ack == false);
            var a = this.AlarmAckPanels.Any(t => t.Alarm);
            if (n && a)
            {
                AlarmDevManager.Instance.SetAlarm(enumAlarmType.报警未ACK);
            }
            else if (!n && a)
            {
                AlarmDevManager.Instance.SetAlarm(enumAlarmType.报警已ACK);
            }
            else if (n && !a)
            {
                AlarmDevManager.Instance.SetAlarm(enumAlarmType.正常未ACK);
            }
            else if (!n && !a)
            {
                AlarmDevManager.Instance.SetAlarm(enumAlarmType.正常已ACK);
            }
        }
    }
}
