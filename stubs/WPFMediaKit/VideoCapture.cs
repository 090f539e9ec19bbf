// Stands in for WPFMediaKit's DirectShow video capture (WPFMediaKit.DirectShow.Controls): no video
// input exists here, so the device list is empty and the element shows nothing; Play/Pause/Stop/
// Close keep its state.
using System.Windows.Controls;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>A video input device.</summary>
    public class DsDevice
    {
        public string Name { get; set; }
        public string DevicePath { get; set; }
    }

    /// <summary>The video input devices of the machine (DirectShow's video input category).</summary>
    public static class MultimediaUtil
    {
        public static DsDevice[] VideoInputDevices
        {
            get { return new DsDevice[0]; }
        }

        public static string[] VideoInputNames
        {
            get
            {
                DsDevice[] devices = VideoInputDevices;
                var names = new string[devices.Length];
                for (int i = 0; i < devices.Length; ++i)
                    names[i] = devices[i].Name;
                return names;
            }
        }
    }

    public enum MediaState
    {
        Close,
        Stop,
        Pause,
        Play,
    }

    /// <summary>Shows the picture of its VideoCaptureDevice.</summary>
    public class VideoCaptureElement : ContentControl
    {
        public DsDevice VideoCaptureDevice { get; set; }
        public MediaState State { get; private set; } = MediaState.Close;

        public void Play() { if (VideoCaptureDevice != null) State = MediaState.Play; }
        public void Pause() { if (State == MediaState.Play) State = MediaState.Pause; }
        public void Stop() { if (State != MediaState.Close) State = MediaState.Stop; }
        public void Close() { State = MediaState.Close; }
    }
}
