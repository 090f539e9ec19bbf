using System.IO;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Panel;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// The test-type editor the client opens from its new-test dialog (CreateTestPanel's edit and
    /// delete of a test template): it edits one test of DAQTest.json through TestTypeDataMode.
    /// </summary>
    public partial class WTestTypeEditor : UserControl
    {
        private TestTypeDataMode dataModel = null;
        private string testName = "";

        public WTestTypeEditor()
        {
            InitializeComponent();
        }

        /// <summary>Loads DAQTest.json and the test named testName of the project (test: its JSON entry).</summary>
        public void Setup(IServerDataModel serverDataModel, string projectName, string testName, JToken test)
        {
            this.testName = testName;
            dataModel = new TestTypeDataMode(serverDataModel, projectName);
            dataModel.LoadConfig();
            if (test != null)
            {
                dataModel.ConvertFromData(test);
                if (File.Exists(dataModel.GetScriptPath()))
                {
                    dataModel.TestScript = File.ReadAllText(dataModel.GetScriptPath());
                }
            }
            this.DataContext = dataModel;
        }

        /// <summary>
        /// Checks the math channels and the script, writes the script file and puts the test in
        /// place of the one edited; false (after telling the user) when a check or the write fails.
        /// </summary>
        public bool Save()
        {
            string message;
            if (!dataModel.CheckMath(out message))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, message);
                return false;
            }
            if (!dataModel.CheckScript(dataModel.TestScript, out message))
            {
                return false;
            }

            TestTypeData data = dataModel.ConvertToData();
            if (data.名称 != testName && dataModel.IsTestExisted(data.名称))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, string.Format("[{0}] already exists.", data.名称));
                return false;
            }
            if (data.名称 != testName)
            {
                dataModel.DeleteTestType(dataModel.ProjectName, testName);
            }
            dataModel.AppendTest(data);
            try
            {
                File.WriteAllText(dataModel.GetScriptPath(), dataModel.TestScript ?? "");
            }
            catch (IOException ex)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ex.Message);
                return false;
            }
            return dataModel.SaveConfig();
        }

        /// <summary>Removes the test from the project in DAQTest.json and saves the file.</summary>
        public bool DeleteTestType(string projectName, string testName)
        {
            return dataModel.DeleteTestType(projectName, testName) && dataModel.SaveConfig();
        }
    }
}
