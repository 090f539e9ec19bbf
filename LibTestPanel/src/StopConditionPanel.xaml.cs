/*
 * Hosts the editor for one stop condition, either typed in freely or picked from a server-supplied
 * list that always carries an editable user-defined entry at index 0. RestoreData copies
 * StopCondition into the controls, the event handlers keep the inputs in range and refresh a
 * read-only parameter preview through UpdateParameters, and OnOk writes the controls back into
 * StopCondition through StoreData. The two radio buttons choose which of two parallel control
 * groups, with and without a time limit, is read and written. The isRestoringStopCondition flag
 * lets RestoreData set checkboxes without triggering the rule that keeps one of them checked.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CustomWindow;
using MelviRix.Message;
using MelviRix.Test.Condition;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// Interaction logic for StopConditionPanel.xaml
	/// </summary>
	public partial class StopConditionPanel : UserControl
	{
		private IServerDataModel serverDataModel;
		private string preStr = "";
		/// <summary>
		/// In selection mode this is the list entry currently chosen in cbName, so storing edits it
		/// in the list itself.
		/// </summary>
		public ConditionSetting StopCondition { get; set; }
		public ObservableCollection<ConditionSetting> conditionList { get; set; }
		private bool SelectionMode { get; set; }
		/// <summary>
		/// True only while RestoreData runs, so OnCheckBoxUncheck skips its at-least-one-checked
		/// rule while the checkboxes are set in turn.
		/// </summary>
		private bool isRestoringStopCondition = false;

		public StopConditionPanel(IServerDataModel serverDataModel, ConditionSetting conditionSetting, bool selectionMode, ObservableCollection<ConditionSetting> conditionSettings)
		{
			this.InitializeComponent();
			this.serverDataModel = serverDataModel;
			this.SelectionMode = selectionMode;
			StopCondition = conditionSetting;
			// Must run after StopCondition is assigned, because SetupConditionList looks the
			// condition up by its ID.
			this.SetupConditionList(conditionSettings);
		}

		/// <summary>
		/// Leaves serverDataModel and conditionList unset.
		/// </summary>
		public StopConditionPanel(ConditionSetting conditionSetting, bool selectionMode)
		{
			this.InitializeComponent();
			StopCondition = conditionSetting;
			this.SelectionMode = selectionMode;
		}

		/// <summary>
		/// OKボタンが押されたイベント
		/// </summary>
		public bool OnOk()
		{
			StoreData();
			return true;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Selection mode shows the combo box and the list edit button, hides the free-text
			// name, and locks criterion and description.
			cbName.Visibility = this.SelectionMode ? Visibility.Visible : Visibility.Hidden;
			tbName.Visibility = this.SelectionMode ? Visibility.Hidden : Visibility.Visible;
			btnEditList.Visibility = this.SelectionMode ? Visibility.Visible : Visibility.Hidden;
			tbCriterion.IsEnabled = !this.SelectionMode;
			tbDescription.IsEnabled = !this.SelectionMode;

			if (SelectionMode)
			{
				cbName.ItemsSource = this.conditionList;
				// Selects the list entry with the same ID. Setting SelectedIndex raises
				// cbName_SelectionChanged, which replaces StopCondition with that entry and
				// restores it.
				for (int i = 0; i < this.conditionList.Count; i++)
				{
					if (conditionList[i].ID == StopCondition.ID)
					{
						cbName.SelectedIndex = i;
						break;
					}
				}
			}

			// Runs in both modes, so the controls show StopCondition even when no list entry
			// matched.
			RestoreData();
		}

		private void StoreData()
		{
			if (rbWithTimeLimit.IsChecked.Value)
			{
				StoreDataWithTimeLimit();
			}

			if (rbWithoutTimeLimit.IsChecked.Value)
			{
				StoreDataWithoutTimeLimit();
			}

			// A run time under one minute is raised to one minute. For example, 0 days, 0 hours
			// and 0 minutes is stored as 00:01:00.
			if ((int)StopCondition.RunTime.TotalMinutes == 0)
			{
				StopCondition.RunTime = new TimeSpan(0, 1, 0);
			}

			if (this.SelectionMode)
			{
				// The name comes from the chosen list entry, not from tbName.
				this.StopCondition.Name = this.conditionList[this.cbName.SelectedIndex].Name;
			}
			else
			{
				this.StopCondition.Name = tbName.Text;
			}

			this.StopCondition.ReferCriterion = tbCriterion.Text;
			// The parameter text is rebuilt from the values just stored, not copied from the
			// preview box.
			this.StopCondition.Parameter = ConditionParameterMaker.MakeConditionParameter(this.StopCondition);
			this.StopCondition.Description = tbDescription.Text;

		}

		private void RestoreData()
		{
			// Set before any checkbox changes, and cleared only after UpdateParameters at the end.
			this.isRestoringStopCondition = true;
			tbName.Text = StopCondition.Name;
			tbCriterion.Text = StopCondition.ReferCriterion;
			tbParameter.Text = StopCondition.Parameter;
			tbDescription.Text = StopCondition.Description;

			tbDay.Text = System.Convert.ToString(StopCondition.RunTime.Days);
			tbHour.Text = System.Convert.ToString(StopCondition.RunTime.Hours);
			tbMinute.Text = System.Convert.ToString(StopCondition.RunTime.Minutes);

			tbPercent.Text = System.Convert.ToString(StopCondition.SampleTimePercent);

			tbDataNumWithTimeLimit.Text = System.Convert.ToString(StopCondition.SampleDataNum);
			tbDataNumWithoutTimeLimit.Text = System.Convert.ToString(StopCondition.SampleDataNum);

			// SampleDataInterval is held in seconds and shown in minutes. Integer division drops
			// the remainder, so 90 seconds shows as 1.
			tbIntervalWithTimeLimit.Text = System.Convert.ToString(StopCondition.SampleDataInterval / 60);
			tbIntervalWithoutTimeLimit.Text = System.Convert.ToString(StopCondition.SampleDataInterval / 60);

			// Only the group that matches the stored type gets the stored flags and limit. The
			// other group is reset to defaults: no temperature rise checked, the other two
			// unchecked, and value difference 1.
			if (StopCondition.Type != ConditionType.RUN_WITHOUT_TIME_LIMIT)
			{
				cbWithoutTempUpOne.IsChecked = StopCondition.WithoutTempUp;
				cbWithoutObviousChangeOne.IsChecked = StopCondition.WithoutObviousChange;
				cbValueDiffOne.IsChecked = StopCondition.HasValueDiff;
				tbValueDiffOne.Text = System.Convert.ToString(StopCondition.ValueLimit);


				cbWithoutTempUpTwo.IsChecked = true;
				cbWithoutObviousChangeTwo.IsChecked = false;
				cbValueDiffTwo.IsChecked = false;
				tbValueDiffTwo.Text = "1";
				rbWithTimeLimit.IsChecked = true;
			}
			else
			{
				cbWithoutTempUpOne.IsChecked = true;
				cbWithoutObviousChangeOne.IsChecked = false;
				cbValueDiffOne.IsChecked = false;
				tbValueDiffOne.Text = "1";


				cbWithoutTempUpTwo.IsChecked = StopCondition.WithoutTempUp;
				cbWithoutObviousChangeTwo.IsChecked = StopCondition.WithoutObviousChange;
				cbValueDiffTwo.IsChecked = StopCondition.HasValueDiff;
				tbValueDiffTwo.Text = System.Convert.ToString(StopCondition.ValueLimit);
				rbWithoutTimeLimit.IsChecked = true;
			}
			UpdateParameters();
			this.isRestoringStopCondition = false;
		}

		private void StoreDataWithTimeLimit()
		{
			StopCondition.SampleDataNum = System.Convert.ToInt32(tbDataNumWithTimeLimit.Text);
			// Minutes typed by the user become seconds. For example, 5 is stored as 300.
			StopCondition.SampleDataInterval = System.Convert.ToInt32(tbIntervalWithTimeLimit.Text) * 60;
			StopCondition.ValueLimit = System.Convert.ToDouble(tbValueDiffOne.Text);
			StopCondition.HasValueDiff = cbValueDiffOne.IsChecked.Value;
			StopCondition.WithoutTempUp = cbWithoutTempUpOne.IsChecked.Value;
			StopCondition.WithoutObviousChange = cbWithoutObviousChangeOne.IsChecked.Value;

			StopCondition.Type = ConditionType.RUN_WITH_TIME_LIMIT;
			// Reads the numeric controls' Value, and a null value counts as zero.
			StopCondition.RunTime = new TimeSpan(
				(int)(tbDay.Value ?? 0),
				(int)(tbHour.Value ?? 0),
				(int)(tbMinute.Value ?? 0),
				0);

		}

		private void StoreDataWithoutTimeLimit()
		{
			StopCondition.SampleDataNum = System.Convert.ToInt32(tbDataNumWithoutTimeLimit.Text);
			StopCondition.SampleDataInterval = System.Convert.ToInt32(tbIntervalWithoutTimeLimit.Text) * 60;
			StopCondition.ValueLimit = System.Convert.ToDouble(tbValueDiffTwo.Text);
			StopCondition.HasValueDiff = cbValueDiffTwo.IsChecked.Value;
			StopCondition.WithoutTempUp = cbWithoutTempUpTwo.IsChecked.Value;
			StopCondition.WithoutObviousChange = cbWithoutObviousChangeTwo.IsChecked.Value;

			StopCondition.Type = ConditionType.RUN_WITHOUT_TIME_LIMIT;
			// The sampling percentage is stored only in this mode. The time-limit path leaves the
			// previous value in place.
			StopCondition.SampleTimePercent = System.Convert.ToInt32(tbPercent.Text);
			StopCondition.RunTime = new TimeSpan(
				(int)(tbDay.Value ?? 0),
				(int)(tbHour.Value ?? 0),
				(int)(tbMinute.Value ?? 0),
				0);
		}

		/// <summary>
		/// Builds a temporary setting from the controls so the read-only parameter text tracks
		/// unsaved edits. StopCondition itself is not changed here. The time-limit branch reads the
		/// day, hour and minute fields as text, and an empty or non-integer field counts as zero.
		/// </summary>
		private void UpdateParameters()
		{
			ConditionSetting setting = new ConditionSetting();
			if (rbWithTimeLimit.IsChecked.Value)
			{
				setting.Type = ConditionType.RUN_WITH_TIME_LIMIT;
				setting.RunTime = new TimeSpan(
					ToIntOrZero(tbDay.Text),
					ToIntOrZero(tbHour.Text),
					ToIntOrZero(tbMinute.Text),
					0);
				setting.SampleDataNum = System.Convert.ToInt32(tbDataNumWithTimeLimit.Text);
				setting.SampleDataInterval = 60 * System.Convert.ToInt32(tbIntervalWithTimeLimit.Text);
				setting.WithoutTempUp = cbWithoutTempUpOne.IsChecked.Value;
				setting.WithoutObviousChange = cbWithoutObviousChangeOne.IsChecked.Value;
				setting.HasValueDiff = cbValueDiffOne.IsChecked.Value;
				setting.ValueLimit = System.Convert.ToDouble(tbValueDiffOne.Text);
			}
			if (rbWithoutTimeLimit.IsChecked.Value)
			{
				setting.Type = ConditionType.RUN_WITHOUT_TIME_LIMIT;
				// Values above 100 are capped here, and the capped value is written back into the
				// box. For example, 150 becomes 100.
				setting.SampleTimePercent = System.Convert.ToInt32(tbPercent.Text);
				if (setting.SampleTimePercent > 100)
				{
					setting.SampleTimePercent = 100;
					tbPercent.Text = setting.SampleTimePercent.ToString();
				}
				setting.SampleDataNum = System.Convert.ToInt32(tbDataNumWithoutTimeLimit.Text);
				setting.SampleDataInterval = 60 * System.Convert.ToInt32(tbIntervalWithoutTimeLimit.Text);
				setting.WithoutTempUp = cbWithoutTempUpTwo.IsChecked.Value;
				setting.WithoutObviousChange = cbWithoutObviousChangeTwo.IsChecked.Value;
				setting.HasValueDiff = cbValueDiffTwo.IsChecked.Value;
				setting.ValueLimit = System.Convert.ToDouble(tbValueDiffTwo.Text);
			}

			tbParameter.Text = ConditionParameterMaker.MakeConditionParameter(setting);
		}

		private static int ToIntOrZero(string text)
		{
			int value;
			// Empty or non-numeric text counts as 0, so a cleared day, hour or minute field does
			// not throw.
			return int.TryParse(text, out value) ? value : 0;
		}

		private void OnNumericUpDownMouseUp(object sender, MouseButtonEventArgs e)
		{
			UpdateParameters();
		}

		private void radioButtonClick(object sender, RoutedEventArgs e)
		{
			UpdateParameters();
		}

		private void OnCheckBoxClick(object sender, RoutedEventArgs e)
		{
			UpdateParameters();
		}

		/// <summary>
		/// A -1 selection is ignored, which lets OnConditionListEdit clear the selection without a
		/// restore.
		/// </summary>
		private void cbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.cbName.SelectedIndex == -1)
			{
				return;
			}

			// Takes the list entry itself, not a copy, so later stores write into the shared list.
			this.StopCondition = this.conditionList[this.cbName.SelectedIndex];
			// Only the user-defined entry at index 0 can be edited; every other entry disables the
			// group box.
			if (this.cbName.SelectedIndex == 0)
			{
				this.gbBox.IsEnabled = true;
			}
			else
			{
				this.gbBox.IsEnabled = false;
			}
			RestoreData();
		}

		/// <summary>
		/// Keeps at least one of the three criteria checkboxes checked in the active group. If the
		/// one just unchecked was the last, it is checked again.
		/// </summary>
		private void OnCheckBoxUncheck(object sender, RoutedEventArgs e)
		{
			if (!this.isRestoringStopCondition)
			{
				if (rbWithTimeLimit.IsChecked.Value)
				{
					if (!cbWithoutTempUpOne.IsChecked.Value && !cbWithoutObviousChangeOne.IsChecked.Value && !cbValueDiffOne.IsChecked.Value)
					{
						(sender as CheckBox).IsChecked = true;
					}
				}
				if (rbWithoutTimeLimit.IsChecked.Value)
				{
					if (!cbWithoutTempUpTwo.IsChecked.Value && !cbWithoutObviousChangeTwo.IsChecked.Value && !cbValueDiffTwo.IsChecked.Value)
					{
						(sender as CheckBox).IsChecked = true;
					}
				}
			}
		}

		private void tbValueDiff_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb.Text.Length == 0)
			{
				// An empty box gets the default from a new ConditionSetting when focus leaves. The
				// TextChanged handlers allow the empty text while the user is typing.
				tb.Text = new ConditionSetting().ValueLimit.ToString();
			}

			UpdateParameters();
		}

		private void tbValueDiff_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;

			double number = -1;

			if (tb.Text.Length != 0)
			{
				// Text that does not parse, or parses to a negative number, is replaced at once by
				// the default. For example, typing "-" resets the box.
				if (!double.TryParse(tb.Text, out number) || double.TryParse(tb.Text, out number) && number < 0)
				{
					tb.Text = new ConditionSetting().ValueLimit.ToString();
				}
			}
		}

		private void tbDataNum_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb.Text.Length == 0)
			{
				tb.Text = new ConditionSetting().SampleDataNum.ToString();
			}

			UpdateParameters();
		}

		private void tbDataNum_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			int number = -1;
			if (tb.Text.Length != 0)
			{
				if (!int.TryParse(tb.Text, out number) || int.TryParse(tb.Text, out number) && number < 0)
				{
					tb.Text = new ConditionSetting().SampleDataNum.ToString();
				}
			}
		}

		private void tbInterval_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;

			int number = -1;
			if (tb.Text.Length != 0)
			{
				if (!int.TryParse(tb.Text, out number) || int.TryParse(tb.Text, out number) && number < 0)
				{
					// The default interval is in seconds, so it is divided by 60 to match the
					// minutes shown in the box.
					tb.Text = (new ConditionSetting().SampleDataInterval / 60).ToString();
				}
			}
		}

		private void tbInterval_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb.Text.Length == 0)
			{
				tb.Text = (new ConditionSetting().SampleDataInterval / 60).ToString();
			}
			UpdateParameters();
		}

		private void tbPercent_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb.Text.Length == 0)
			{
				tb.Text = new ConditionSetting().SampleTimePercent.ToString();
			}
			UpdateParameters();
		}

		private void tbPercent_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			int number = -1;
			if (tb.Text.Length != 0)
			{
				// The checks run in order, and a reset returns at once. A value of 100 or more
				// becomes "100", the same cap that UpdateParameters applies.
				if (!int.TryParse(tb.Text, out number))
				{
					tb.Text = new ConditionSetting().SampleTimePercent.ToString();
					return;
				}
				if (int.TryParse(tb.Text, out number) && number < 0)
				{
					tb.Text = new ConditionSetting().SampleTimePercent.ToString();
					return;
				}
				if (int.TryParse(tb.Text, out number) && number >= 100)
				{
					tb.Text = "100";
				}
			}
		}

		private void OnNumericUpDown_LostFocus(object sender, RoutedEventArgs e)
		{
			this.UpdateParameters();
		}

		private void OnConditionListEdit(object sender, RoutedEventArgs e)
		{
			// The dialog is modal, so panel.IsModified can be read right after ShowDialog returns.
			ConditionSettingPanel panel = new ConditionSettingPanel();

			CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_StopCondition, false, panel, null);
			dlg.Width = 800;
			dlg.Height = 450;
			dlg.ShowDialog();

			if (panel.IsModified)
			{
				ObservableCollection<ConditionSetting> serverConditionList = null;
				// The list is reloaded from the server only when the dialog reports a change and
				// the call returns NONE with a list. If either check fails, the current list
				// stays.
				if (TestServiceExecutor.Execute(client => client.GetConditionList(out serverConditionList)) == ErrorCode.NONE && serverConditionList != null)
				{
					this.serverDataModel.ConditionList = serverConditionList;
					// Puts the user-defined entry back at index 0 in the fresh list before it is
					// bound.
					this.SetupConditionList(serverConditionList);
					this.cbName.ItemsSource = this.conditionList;

					// Clearing the selection first makes the next assignment a change even if the
					// index stays the same. That way cbName_SelectionChanged restores from the new
					// list object, and it ignores the -1 step.
					this.cbName.SelectedIndex = -1;

					bool selected = false;
					for (int i = 0; i < this.conditionList.Count; i++)
					{
						if (conditionList[i].ID == StopCondition.ID)
						{
							cbName.SelectedIndex = i;
							selected = true;
							break;
						}
					}

					if (!selected)
					{
						// When the current ID no longer exists, the user-defined entry is chosen.
						cbName.SelectedIndex = 0;
					}

					this.gbBox.IsEnabled = (this.cbName.SelectedIndex == 0);
				}
			}
		}

		private void SetupConditionList(ObservableCollection<ConditionSetting> condList)
		{
			// Finds the list entry with the same ID as the current condition. FirstOrDefault
			// yields null when there is none.
			ConditionSetting selectedSetting = condList.Where(condition => (condition.ID == StopCondition.ID)).FirstOrDefault();
			if (selectedSetting == null)
			{
				// When there is no match, the current condition is renamed to the user-defined
				// label and becomes entry 0, so it stays editable.
				this.StopCondition.Name = Resource.IDS_UserDefined;
				condList.Insert(0, this.StopCondition);
			}

			// When there is a match, a fresh blank user-defined entry is put in front, so index 0
			// is a user-defined entry in both cases.
			if (selectedSetting != null || condList.Count == 0)
			{
				condList.Insert(0, new ConditionSetting() { Name = Resource.IDS_UserDefined });
			}

			// Keeps the same collection object the caller passed in, now holding the inserted
			// entry.
			this.conditionList = condList;
		}
	}
}
