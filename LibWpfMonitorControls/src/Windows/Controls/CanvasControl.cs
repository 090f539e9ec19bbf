/*
 * Windows Forms graph control whose pane is a GraphCanvas; it forwards the pane's callbacks to
 * public delegate fields and runs an overlay text editor for the pane. Editing starts when the
 * pane raises TextEditEvent, which places and shows tbInput. It ends on Tab or Return, or when the
 * pane raises TextEditFinishEvent, and the edited text is then handed once to the callback stored
 * at the start. Start and Stop switch the pane's scroll timer on and off.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using MelviRix.Platform;
using MelviRix.Graph.Core;
using MelviRix.Graph.Control;
using MelviRix.Data.Core;


namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// 描画用のユーザコントロールです。
    /// GraphCanvasクラスの実装詳細部分です。
    /// </summary>
    public class CanvasControl : GraphControl
    {
        /// <summary>
        /// Placed off-screen but kept visible so it can take focus when editing ends; a hidden
        /// control cannot be focused.
        /// </summary>
        private TextBox tbDummy = new TextBox() { Left = -1000, Top = -1000, Width = 1, Height = 1, Visible = true };
        private TextBox tbInput = new TextBox() { Visible = false };

        /// <summary>
        /// Callback for the edit in progress; it is stored when editing starts and cleared after
        /// its one call.
        /// </summary>
        private Action<string> textChangedAction;

        public Action<Image> ShowImageAction;
        public Action<string> ShowMessageAction;
        public Action<int, double> WriteConstAction;
        public Action StartAction;
        public Action StopAction;
        public Action<string> AppendMarkAction;
        public Func<string, bool> ConfirmAction;
        public Func<double, double, double, double?> InputValueAction;

        public CanvasControl()
            : base()
        {
            tbInput.Multiline = true;
            tbInput.BorderStyle = BorderStyle.FixedSingle;
            tbInput.KeyDown += new KeyEventHandler(TbInput_KeyDown);
            this.Controls.Add(tbDummy);
            this.Controls.Add(tbInput);

            CanvasContainer canvas = new CanvasContainer(this);
            GraphCanvas pane = new GraphCanvas(0, 0, 0, 0, 1, FillMode.Hollow, PColor.Black, PColor.LightGray, canvas, false);
            this.pane = pane;
            pane.TextEditEvent = (location, text, fontSize, textChanged) =>
            {
                tbInput.Left = location.Left;
                tbInput.Top = location.Top;
                tbInput.Width = location.Width;
                tbInput.Height = location.Height;
                tbInput.Text = text;
                var currentFont = tbInput.Font;
                // Keeps the box's font family but uses the size the pane asks for.
                tbInput.Font = new System.Drawing.Font(currentFont.FontFamily, fontSize);
                this.textChangedAction = textChanged;
                this.tbInput.Visible = true;
                this.tbInput.Focus();
            };

            pane.TextEditFinishEvent = (sender, e) =>
            {
                FinisKeyGadget();
            };

            pane.ShowImageAction = image =>
            {
                ShowImageAction?.Invoke(image);
            };
            pane.ShowMessageAction = msg =>
            {
                ShowMessageAction?.Invoke(msg);
            };
            pane.WriteConstAction = (tagNo, value) =>
            {
                WriteConstAction?.Invoke(tagNo, value);
            };
            pane.StartAction = () =>
            {
                StartAction?.Invoke();
            };
            pane.StopAction = () =>
            {
                StopAction?.Invoke();
            };
            pane.AppendMarkAction = mark =>
            {
                AppendMarkAction?.Invoke(mark);
            };
            pane.ConfirmAction = msg =>
            {
                // With no handler, the request counts as confirmed.
                return ConfirmAction?.Invoke(msg) ?? true;
            };
            pane.InputValueAction = (value, min, max) =>
            {
                return InputValueAction == null ? value : InputValueAction(value, min, max);
            };
        }

        public bool LoadSettingFile(string filePath)
        {
            // The pane is arranged and redrawn only when loading succeeds; on failure, false is
            // returned and nothing is redrawn.
            bool result = ((GraphCanvas)pane).LoadSettingFile(filePath);
            if (result)
            {
                pane.Arrange();
                pane.Display();
            }
            return result;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
        {
            ((GraphCanvas)pane).Setup(dataProvider, displaySetting);
        }

        public void UpdateData(bool flush=true)
        {
            ((GraphCanvas)pane).UpdateData(flush);
        }

        public void Start()
        {
            // Starts the pane's scroll timer with an interval of 50; Stop kills the same timer.
            pane.SetTimer(TimerType.Scroll, 50);
        }
        public void Stop()
        {
            pane.KillTimer(TimerType.Scroll);
        }
        public void FinisKeyGadget()
        {
            // Only acts while the box is shown, so a second finish, such as Return followed by the
            // pane's finish event, reports the text once.
            if (this.tbInput.Visible)
            {
                // Focus moves to the dummy box before tbInput is hidden, so the hidden box does
                // not keep focus.
                tbDummy.Focus();
                this.tbInput.Visible = false;
                this.textChangedAction?.Invoke(tbInput.Text);
                this.textChangedAction = null;
            }
        }

        private void TbInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Tab and Return end editing; other keys reach the box as usual.
            if (e.KeyCode == Keys.Tab ||
                e.KeyCode == Keys.Return)
            {
                FinisKeyGadget();
            }
        }
    }
}
