/*
 * Declares small shared contracts for work panels: pause and resume support, trend image export,
 * document and template kinds, test categories and speed modes. It also declares callbacks for
 * triggers, mark range updates and validity changes.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel
{
    public interface ITestRecoverable
    {
        /// <summary>
        /// Pause and Resume return an ErrorCode; CanPause tells whether pausing is allowed.
        /// </summary>
        MelviRix.Message.ErrorCode Pause();
        MelviRix.Message.ErrorCode Resume();
        bool CanPause();
    }

    public interface IExportTrendImage
    {
        void ExportTrendImage(string path, bool cursorRange);
    }

    public enum DocKind
    {
        Word = 0,
        PDF = 1,
    }

    public enum TemplateKind
    {
        Report = 0,
        Record = 1,
    }

    public enum TestCategory
    {
        /// <summary>
        /// Value 0 covers all categories; 1 and 2 name the two specific ones.
        /// </summary>
        全部试验 = 0,
        型式试验 = 1,
        例行试验 = 2,
    }

    public enum MultiIntervalTestMode
    {
        LowSpeed = 0,
        HighSpeed = 1,
        LowHighSpeed = 2,
    }

    /// <summary>
    /// Returns a bool to the raiser, with triggerNo identifying which trigger fired.
    /// </summary>
    public delegate bool TriggerEventHandler(object sender, int triggerNo);

    /// <summary>
    /// Passes a range as start and end indexes.
    /// </summary>
    public delegate void UpdateMarkHandler(object sender, int startIndex, int endIndex);

    public delegate void ValidChangedEventHandler(bool valid);
}
