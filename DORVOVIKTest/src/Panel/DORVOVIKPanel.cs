/*
 * Binds a WPF panel's tagged child controls to the sections and tables of a
 * DORVOVIKManualTestSetting. Setup stores the setting and, only when it has no sections and no
 * tables, calls Initialize to build sections and default values from the controls found in the
 * visual tree. ConvertDataToFrame copies model values into the controls and marks changed items;
 * ConvertFrameToData copies control state back into the model. OnCheckChanged and
 * OnConclusionChanged keep a section's check boxes and its conclusion combo box in step. Each
 * handler detaches the other control's handler while it sets that control, so a change does not
 * bounce back. Every pass finds its controls through the Traverse helpers, which parse each
 * control's Tag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Logic;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Base panel that maps tagged child controls to a DORVOVIKManualTestSetting. Text, check and combo
    /// boxes carry a Tag of the form "section|title|field"; tags with any other number of parts are
    /// ignored.
    /// </summary>
    public class DORVOVIKPanel : UserControl
    {
        /// <summary>
        /// Assigned only by Setup. GetSection and GetTable read Setting.Sections and
        /// Setting.Tables, so Setup must run before Initialize, the Convert methods, SetDemoData or
        /// the handlers.
        /// </summary>
        public DORVOVIKManualTestSetting Setting
        {
            get;
            private set;
        }

        public DORVOVIKPanel()
        {
        }

        /// <summary>
        /// Setup stores the setting before Initialize runs, because Initialize adds sections and
        /// tables to Setting. DataContext is assigned afterwards, so bindings see the setting
        /// already filled.
        /// </summary>
        public void Setup(DORVOVIKManualTestSetting setting)
        {
            Setting = setting;

            // A setting that already has sections or tables keeps its stored values. Only an empty
            // one is seeded from the controls.
            if (setting.Sections.Count == 0 && setting.Tables.Count == 0)
            {
                Initialize();
            }

            DataContext = Setting;
        }

        /// <summary>
        /// Each control finds the section named by its tag, or creates and adds it. Three keys are
        /// then seeded per data member: "t"+member holds the title, "c"+member holds the changed
        /// flag as false, and member holds the value. Tables not yet in the setting are added, and
        /// images store their data under "img".
        /// </summary>
        public virtual void Initialize()
        {
            TraverseTextBox((sectionName, title, dataMember, tb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                // Example: Tag "Visual|Scratch|d01" gives section "Visual" with "td01" =
                // "Scratch", "cd01" = false and "d01" = "".
                DORVOVIKHelper.SetModelValue($"t{dataMember}", title, section);
                DORVOVIKHelper.SetModelValue($"c{dataMember}", false, section);
                DORVOVIKHelper.SetModelValue(dataMember, "", section);
            });

            TraverseCheckBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                DORVOVIKHelper.SetModelValue($"t{dataMember}", title, section);
                DORVOVIKHelper.SetModelValue($"c{dataMember}", false, section);
                DORVOVIKHelper.SetModelValue(dataMember, "", section);
            });

            TraverseComboBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                // Combo boxes get no title key. Their value starts as a single space rather than
                // an empty string.
                DORVOVIKHelper.SetModelValue($"c{dataMember}", false, section);
                DORVOVIKHelper.SetModelValue(dataMember, " ", section);
            });

            // Tables are keyed by the table panel's Tag. A panel whose Tag is not a string is
            // passed with a null name.
            TraverseDORVOVIKTable((name, tbPanel) =>
            {
                DORVOVIKTable table = GetTable(name);
                if (table == null)
                {
                    // The panel's own DORVOVIKTable instance is stored in the setting, so both refer to
                    // the same object until UpdateData replaces the panel's table.
                    table = tbPanel.Table;
                    table.Name = name;

                    InitializeTable(name, table);

                    Setting.Tables.Add(table);
                }
            });

            // Every image writes the same "img" key. Two images tagged with the same section write
            // into one value, and the later one in traversal order is the one kept.
            TraverseImage((sectionName, img) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                DORVOVIKHelper.SetModelByteArrayValue("img", img.SelectImageData, section);
            });
        }

        /// <summary>
        /// Called once for each table newly added to the setting, before it is added to
        /// Setting.Tables. The base implementation leaves the table unchanged.
        /// </summary>
        protected virtual void InitializeTable(string name, DORVOVIKTable table)
        {

        }

        /// <summary>
        /// Controls whose section is missing are left untouched. The exception is images, whose
        /// section is created if absent. Changed flags ("c"+member) colour text and combo boxes and
        /// outline check boxes.
        /// </summary>
        public virtual void ConvertDataToFrame()
        {
            TraverseTextBox((sectionName, title, dataMember, tb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    string value = DORVOVIKHelper.GetModelValue(dataMember, section);
                    tb.Text = value;
                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(tb, isChanged);
                }
            });

            TraverseCheckBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    // Only a stored value equal to the name of ConclusionTypes.P checks the box.
                    // Any other value, including "", unchecks it.
                    if (DORVOVIKHelper.GetModelValue(dataMember, section) == ConclusionTypes.P.ToString())
                        cb.IsChecked = true;
                    else
                        cb.IsChecked = false;

                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(cb, isChanged);
                }
            });

            TraverseComboBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    string value = DORVOVIKHelper.GetModelValue(dataMember, section);

                    // Finds the item whose Name equals the stored value and assigns that item's
                    // Value, not its index, to SelectedValue. If several items match, the last one
                    // wins. If none matches, -1 is assigned.
                    int findIndex = -1;
                    for (int i = 0; i < cb.Items.Count; i++)
                    {
                        NameValuePair item = (NameValuePair)cb.Items[i];
                        if (item.Name == value)
                        {
                            findIndex = item.Value;
                        }
                    }

                    cb.SelectedValue = findIndex;

                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(cb, isChanged);
                }
            });

            // The panel switches to the setting's table instance, so later edits in the grid land
            // in the setting's table.
            TraverseDORVOVIKTable((name, tbPanel) =>
            {
                DORVOVIKTable table = GetTable(name);
                if (table != null)
                {
                    tbPanel.UpdateData(table);
                }
            });

            // Unlike the other controls, an image creates its section when it is missing, so the
            // following read always has a section.
            TraverseImage((sectionName, img) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                byte[] bytes = DORVOVIKHelper.GetModelByteArrayValue("img", section);
                img.SelectImageData = bytes;
            });
        }

        /// <summary>
        /// frame data 를 분석하여, result 데이터에 넣어준다.
        /// </summary>
        public virtual void ConvertFrameToData()
        {
            // Writes control state back into existing sections only. Changed flags and titles are
            // not touched.
            TraverseTextBox((sectionName, title, dataMember, tb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    DORVOVIKHelper.SetModelValue(dataMember, tb.Text, section);
                }
            });

            TraverseCheckBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    // A checked box stores the name of ConclusionTypes.P and an unchecked one
                    // stores "". IsChecked.Value requires IsChecked to be non-null.
                    DORVOVIKHelper.SetModelValue(dataMember, cb.IsChecked.Value ? ConclusionTypes.P.ToString() : "", section);
                }
            });

            TraverseComboBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    string value = "";
                    // With no selection, the first item's Name is stored. This needs the combo box
                    // to hold at least one item.
                    if (cb.SelectedItem != null)
                    {
                        NameValuePair item = (NameValuePair)cb.SelectedItem;
                        value = item.Name;
                    }
                    else
                    {
                        value = ((NameValuePair)cb.Items[0]).Name;
                    }

                    DORVOVIKHelper.SetModelValue(dataMember, value, section);
                }
            });

            TraverseDORVOVIKTable((name, tbPanel) =>
            {
                DORVOVIKTable table = GetTable(name);
                if (table != null)
                {
                    // Copies the row list reference, not the rows. After UpdateData the panel and
                    // the setting share one table, so this assigns the list to itself.
                    table.RowItemList = tbPanel.Table.RowItemList;
                }
            });

            TraverseImage((sectionName, img) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section == null)
                {
                    section = new DORVOVIKSection(sectionName);
                    Setting.Sections.Add(section);
                }

                DORVOVIKHelper.SetModelByteArrayValue("img", img.SelectImageData, section);
            });
        }

        /// <summary>
        /// Fills the controls of existing sections with sample values derived from no and does not
        /// write the model. Changed marks are refreshed from the flags already stored.
        /// </summary>
        public void SetDemoData(int no)
        {
            int textboxNo = 1;
            TraverseTextBox((sectionName, title, dataMember, tb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    // The counter runs across all text boxes in traversal order. With no = 5 the
                    // boxes read "06", "07", "08", and so on; "D02" pads to two digits only.
                    tb.Text = (no + (textboxNo++)).ToString("D02");
                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(tb, isChanged);
                }
            });

            TraverseCheckBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    // Even no checks every tagged box; odd no clears them.
                    cb.IsChecked = (no % 2 == 0);
                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(cb, isChanged);
                }
            });

            TraverseComboBox((sectionName, title, dataMember, cb) =>
            {
                DORVOVIKSection section = GetSection(sectionName);
                if (section != null)
                {
                    // Example: no = 5 selects index (5 + 1) % 4 = 2.
                    cb.SelectedIndex = (no + 1) % 4;
                    bool isChanged = DORVOVIKHelper.GetModelBoolValue($"c{dataMember}", section);
                    MarkChangedItem(cb, isChanged);
                }
            });
        }

        /// <summary>
        /// A new conclusion sets every check box in the same section: checked when the selected
        /// item's Name is that of ConclusionTypes.P, unchecked otherwise. The handler reads only
        /// the section part of the sender's tag.
        /// </summary>
        protected void OnConclusionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cbConclusion = sender as ComboBox;
            if (cbConclusion != null)
            {
                string tag = cbConclusion.Tag as string;
                if (tag != null)
                {
                    string[] values = tag.Split('|');
                    if (values.Length == 3)
                    {
                        string sectionName = values[0];
                        string title = values[1];
                        string dataMember = values[2];
                        if (cbConclusion.SelectedItem != null)
                        {
                            NameValuePair value = (NameValuePair)cbConclusion.SelectedItem;

                            TraverseCheckBox((s, t, d, c) =>
                            {
                                if (s == sectionName)
                                {
                                    // OnCheckChanged is detached while IsChecked is set. Otherwise
                                    // each box would recompute the conclusion and reselect this
                                    // combo box in mid-update.
                                    c.Checked -= OnCheckChanged;
                                    c.Unchecked -= OnCheckChanged;
                                    c.IsChecked = (value.Name == ConclusionTypes.P.ToString());
                                    c.Checked += OnCheckChanged;
                                    c.Unchecked += OnCheckChanged;
                                }
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes a section's conclusion from its check boxes: ConclusionTypes.P when every box
        /// in the section is checked, otherwise ConclusionTypes.F. Example: three boxes in section
        /// "A" with two checked give F.
        /// </summary>
        protected void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                string tag = cb.Tag as string;
                if (tag != null)
                {
                    string[] values = tag.Split('|');
                    if (values.Length == 3)
                    {
                        string sectionName = values[0];
                        string title = values[1];
                        string dataMember = values[2];
                        bool allChecked = true;
                        TraverseCheckBox((s, t, d, c) =>
                        {
                            if (s == sectionName)
                            {
                                // A section with no checked-state differences stays true only if
                                // every box is checked. IsChecked.Value requires each box to be
                                // non-null.
                                allChecked = allChecked && c.IsChecked.Value;
                            }
                        });

                        TraverseComboBox((s, t, d, c) =>
                        {
                            // Only a combo box whose data member is exactly "c", in the same
                            // section, is treated as the conclusion.
                            if (s == sectionName && d == "c")
                            {
                                int findIndex = -1;
                                string conclusion = allChecked ? ConclusionTypes.P.ToString() : ConclusionTypes.F.ToString();
                                for (int i = 0; i < c.Items.Count; i++)
                                {
                                    NameValuePair item = (NameValuePair)c.Items[i];
                                    if (item.Name == conclusion)
                                    {
                                        findIndex = item.Value;
                                    }
                                }

                                // OnConclusionChanged is detached so setting the value does not
                                // push the conclusion back onto the check boxes.
                                c.SelectionChanged -= OnConclusionChanged;

                                c.SelectedValue = findIndex;

                                c.SelectionChanged += OnConclusionChanged;
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Visits each TextBox in the panel's visual tree through
        /// DORVOVIKHelper.TraverseVisualChild. A Tag is used only when it splits on '|' into
        /// exactly three parts. "Visual|Scratch|d01" yields section "Visual", title "Scratch" and
        /// member "d01". "||" also passes, with three empty strings.
        /// </summary>
        protected void TraverseTextBox(Action<string, string, string, TextBox> action)
        {
            DORVOVIKHelper.TraverseVisualChild<TextBox>(this, tb =>
            {
                string tag = tb.Tag as string;
                if (tag != null)
                {
                    string[] values = tag.Split('|');
                    if (values.Length == 3)
                    {
                        string sectionName = values[0];
                        string title = values[1];
                        string dataMember = values[2];
                        action?.Invoke(sectionName, title, dataMember, tb);
                    }
                }
            });
        }

        /// <summary>
        /// Same tag rule as TraverseTextBox, applied to check boxes.
        /// </summary>
        protected void TraverseCheckBox(Action<string, string, string, CheckBox> action)
        {
            DORVOVIKHelper.TraverseVisualChild<CheckBox>(this, cb =>
            {
                string tag = cb.Tag as string;
                if (tag != null)
                {
                    string[] values = tag.Split('|');
                    if (values.Length == 3)
                    {
                        string sectionName = values[0];
                        string title = values[1];
                        string dataMember = values[2];
                        action?.Invoke(sectionName, title, dataMember, cb);
                    }
                }
            });
        }

        /// <summary>
        /// Same tag rule as TraverseTextBox, applied to combo boxes.
        /// </summary>
        protected void TraverseComboBox(Action<string, string, string, ComboBox> action)
        {
            DORVOVIKHelper.TraverseVisualChild<ComboBox>(this, cb =>
            {
                string tag = cb.Tag as string;
                if (tag != null)
                {
                    string[] values = tag.Split('|');
                    if (values.Length == 3)
                    {
                        string sectionName = values[0];
                        string title = values[1];
                        string dataMember = values[2];
                        action?.Invoke(sectionName, title, dataMember, cb);
                    }
                }
            });
        }

        /// <summary>
        /// No tag filtering is applied: every table panel is passed, and a non-string Tag yields a
        /// null name.
        /// </summary>
        protected void TraverseDORVOVIKTable(Action<string, DORVOVIKTablePanel> action)
        {
            DORVOVIKHelper.TraverseVisualChild<DORVOVIKTablePanel>(this, cb =>
            {
                string tag = cb.Tag as string;

                action?.Invoke(tag, cb);
            });
        }

        /// <summary>
        /// The whole Tag is the section name, with no '|' splitting. Images without a string Tag
        /// are skipped.
        /// </summary>
        protected void TraverseImage(Action<string, DORVOVIKImage> action)
        {
            DORVOVIKHelper.TraverseVisualChild<DORVOVIKImage>(this, image =>
            {
                string tag = image.Tag as string;
                if (tag != null)
                {
                    var values = tag;
                    string sectionName = values;
                    action?.Invoke(sectionName, image);
                }
            });
        }

        /// <summary>
        /// Returns the first section with a matching name, or null. Later duplicates are never
        /// reached.
        /// </summary>
        protected DORVOVIKSection GetSection(string name)
        {
            return Setting.Sections.Where(s => s.name == name).FirstOrDefault();
        }

        protected DORVOVIKTable GetTable(string name)
        {
            return Setting.Tables.Where(s => s.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// FindResource throws when "LabelForeground" cannot be found, and the cast requires that
        /// resource to be a SolidColorBrush.
        /// </summary>
        protected void MarkChangedItem(ComboBox e, bool changed)
        {
            SolidColorBrush lfgColor = (SolidColorBrush)FindResource("LabelForeground");
            e.Foreground = changed ? Brushes.Red : lfgColor;
        }

        protected void MarkChangedItem(TextBox e, bool changed)
        {
            SolidColorBrush lfgColor = (SolidColorBrush)FindResource("LabelForeground");
            e.Foreground = changed ? Brushes.Red : lfgColor;
        }

        /// <summary>
        /// The unchanged case only sets the thickness to 0, so an earlier red BorderBrush stays
        /// assigned.
        /// </summary>
        protected void MarkChangedItem(CheckBox e, bool changed)
        {
            if(changed)
            {
                e.BorderBrush = Brushes.Red;
                e.BorderThickness = new Thickness(1);
            }
            else
            {
                e.BorderThickness = new Thickness(0);
            }
        }
    }
}
