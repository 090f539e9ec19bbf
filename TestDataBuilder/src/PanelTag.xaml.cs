/*
 * User control that edits one channel's TagDataModel through data binding and, on save, builds its
 * harmonic list from thirty rows of text boxes. OnSave reads txtFreqN, txtValN and txtPhiN for N
 * from 1 to 30 by looking up the named controls through reflection in GetControlObject.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Log;

namespace TestDataBuilder
{
    /// <summary>
    /// PanelTag.xaml 的互動邏輯
    /// </summary>
    public partial class PanelTag : UserControl
    {
        public string Title { get; set; }
        public int SampleRate { get; set; }
        /// <summary>
        /// This is the DataContext for the bindings. OnSave returns this same object rather than a
        /// copy, so later edits in the panel also change the returned tag.
        /// </summary>
        public TagDataModel dataModel = new TagDataModel(100000);
        public PanelTag()
        {
            InitializeComponent();
            this.DataContext = dataModel;
            lblTitle.Text = Title;
        }

        private void CmbPhaseType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        public TagDataModel OnSave()
        {
            // Harmonics are rebuilt only for the sine type; for other types the existing Harmons
            // collection is returned untouched.
            if (dataModel.PhaseType == EnumPhaseType.正弦波)
            {
                dataModel.Harmons = new ObservableCollection<HarmonicModel>();
                for (int i = 1; i < 31; i++)
                {
                    TextBox txtFreq = this.GetControlObject<TextBox>("txtFreq" + i.ToString());
                    TextBox txtVal = this.GetControlObject<TextBox>("txtVal" + i.ToString());
                    TextBox txtPhi = this.GetControlObject<TextBox>("txtPhi" + i.ToString());

                    double freq;
                    // Rows whose frequency is empty, unparsable or not above zero are skipped, so
                    // the list keeps only filled rows in row order. Value and phase fall back to 0
                    // when blank or unparsable.
                    if (double.TryParse(txtFreq.Text, out freq) && freq > 0)
                    {
                        HarmonicModel model = new HarmonicModel();
                        model.Freq = freq;
                        model.Val = ConvertToDouble(txtVal.Text);
                        model.Phi = ConvertToDouble(txtPhi.Text);

                        dataModel.Harmons.Add(model);
                    }
                }
            }

            return dataModel;
        }

        /// <summary>
        /// Looks for a non-public instance field by name, ignoring case, which covers the fields
        /// WPF creates for controls named in XAML. Returns default(T) when no field matches, and
        /// logs and returns default(T) if reading or casting throws.
        /// </summary>
        public T GetControlObject<T>(string controlName)
        {
            try
            {
                Type type = this.GetType();

                System.Reflection.FieldInfo field = type.GetField(controlName,
                    System.Reflection.BindingFlags.IgnoreCase
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance);

                if (field != null)
                    return (T)field.GetValue(this);
                else
                    return default(T);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return default(T);
            }
        }

        private double ConvertToDouble(string text, double v = 0)
        {
            double val = 0;
            if (!double.TryParse(text, out val) || val == 0) val = v;
            return val;
        }
    }
}
