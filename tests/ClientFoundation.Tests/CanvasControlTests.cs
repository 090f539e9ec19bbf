using System;
using System.IO;
using MelviRix.Windows.Controls;
using Xunit;

namespace ClientFoundation.Tests
{
    /// <summary>009's canvas control (Windows Forms, runs under Xvfb).</summary>
    public class CanvasControlTests
    {
        [Fact]
        public void CanvasLoadsItsSettingFileOnlyWhenItCanBeRead()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "panel definition");
                using (var control = new CanvasControl() { Width = 320, Height = 200 })
                {
                    // A file that does not exist is rejected.
                    Assert.False(control.LoadSettingFile(file + ".missing"));
                    // A readable file loads whatever its text holds.
                    Assert.True(control.LoadSettingFile(file));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
