/*
 * Shows a live camera preview in a dialog, lets the user switch capture devices, take a snapshot
 * and crop it, and exposes the result as encoded bytes in Photo. Window_Loaded counts the devices,
 * prefers one whose name contains "rear" and otherwise uses the first, then starts the preview.
 * TakePhoto_OnClick freezes and renders the frame to a JPEG, stores it in Photo and hands it to
 * the cropper. Ok_OnClick replaces Photo with the cropped image if there is one and closes with
 * DialogResult true. cameraIndex and cameraCount are shared by loading and switching, so switching
 * depends on Window_Loaded having counted the devices first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WPFMediaKit.DirectShow.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// CameraWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CameraWindow
    {
        /// <summary>
        /// 照片内容
        /// </summary>
        public byte[] Photo { get; private set; }

        /// <summary>
        /// 摄像头索引
        /// </summary>
        private int cameraIndex;

        /// <summary>
        /// 摄像头个数
        /// </summary>
        private int cameraCount;

        /// <summary>
        /// 初始化拍照窗体
        /// </summary>
        public CameraWindow()
        {
            InitializeComponent();
            // Photo stays null until a snapshot is taken, and callers check it for null before
            // using it.
            Photo = null;
        }

        /// <summary>
        /// 摄像画面加载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no video input the method returns before any device is assigned, so no preview
            // starts.
            if (MultimediaUtil.VideoInputNames.Length == 0)
            {
                MessageBox.Show("电脑没有安装任何可用摄像头", "错误");
                return;
            }

            int rearCameraIndex = -1;
            int tempCameraIndex = -1;

            foreach (var name in MultimediaUtil.VideoInputNames)
            {
                // Counts every device and remembers the last one whose lowercased name contains
                // "rear" after its first character; for names "Integrated Webcam" and "USB Rear
                // Cam" this gives rearCameraIndex 1 and cameraCount 2.
                tempCameraIndex++;
                cameraCount++;
                if (name.ToLower().IndexOf("rear") > 0)
                {
                    rearCameraIndex = tempCameraIndex;
                }
            }
            //优先选择后摄像头
            if (cameraCount > 0 && rearCameraIndex == -1)
            {
                // No rear-named device matched, so the preview falls back to the first device.
                cameraIndex = 0;
            }
            else
            {
                cameraIndex = rearCameraIndex;
            }
            //加载摄像画面
            Stop();
            // Pausing before swapping VideoCaptureDevice and playing after it is the same sequence
            // CameraChange_OnClick uses.
            cameraCaptureElement.VideoCaptureDevice =
                MultimediaUtil.VideoInputDevices[cameraIndex];
            Start();

            photoPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 开始摄像头画面
        /// </summary>
        public void Start()
        {
            cameraCaptureElement.Play();
        }

        /// <summary>
        /// 停止摄像头画面
        /// </summary>
        public void Stop()
        {
            cameraCaptureElement.Pause();
        }

        /// <summary>
        /// 关闭事件（先停止摄像，后关闭数据流）
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            Stop();
            cameraCaptureElement.Stop();
            cameraCaptureElement.Close();
            base.OnClosed(e);
        }

        /// <summary>
        /// 取消选择图片
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves Photo as it was, which can be a snapshot already taken, so callers
            // must check DialogResult and not only Photo.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 确认选择图片
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // A cropped image replaces the uncropped snapshot stored by TakePhoto_OnClick;
            // otherwise Photo keeps that snapshot, or stays null if none was taken.
            var bmp = cameraImageCropper.GetCroppedImage();
            if (bmp != null)
            {
                Photo = ImageHelper.StoreImage(bmp);
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 切换摄像头
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CameraChange_OnClick(object sender, RoutedEventArgs e)
        {
            int temp = -1;
            // Advances cyclically, so with three cameras index 2 wraps to 0; with one camera the
            // next index equals the current one and the method returns without restarting the
            // preview.
            if (cameraIndex + 1 >= cameraCount)
            {
                temp = 0;
            }
            else
            {
                temp = cameraIndex + 1;
            }
            if (temp == cameraIndex)
            {
                return;
            }
            cameraIndex = temp;

            Stop();
            cameraCaptureElement.VideoCaptureDevice =
                MultimediaUtil.VideoInputDevices[cameraIndex];
            Start();
        }

        /// <summary>
        /// 拍照
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TakePhoto_OnClick(object sender, RoutedEventArgs e)
        {
            // Any exception is caught and ignored, so a failure before the panel switch below
            // leaves the photo panel showing.
            try
            {
                cameraCaptureElement.Pause();

                RenderTargetBitmap rtb = null;
                var width = 0;
                var height = 0;
                if (cameraCaptureElement.ActualWidth > 0)
                {
                    width = (int)cameraCaptureElement.ActualWidth;
                }
                if (cameraCaptureElement.ActualHeight > 0)
                {
                    height = (int)cameraCaptureElement.ActualHeight;
                }
                // At 96 DPI the pixel size equals the element's device-independent size, for
                // example a 640 by 480 element gives a 640 by 480 pixel bitmap.
                rtb = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Default);
                // Measuring and arranging at a rect that starts at the origin places the element
                // at its own top-left, so Render captures it without its offset inside the window.
                cameraCaptureElement.Measure(cameraCaptureElement.RenderSize);
                cameraCaptureElement.Arrange(new Rect(cameraCaptureElement.RenderSize));
                rtb.Render(cameraCaptureElement);

                // The frame is JPEG-encoded into memory and read back as a System.Drawing image,
                // so ImageHelper can turn it into the bytes kept in Photo.
                BitmapEncoder enc = new JpegBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));

                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);

                    using (var image = Image.FromStream(ms))
                    {
                        Photo = ImageHelper.StoreImage(image);

                        // The cropper gets its own image restored from Photo, and the live preview
                        // is swapped for it; ReTakePhoto_OnClick reverses this swap.
                        cameraImageCropper.Image = ImageHelper.RestoreImage(Photo);
                        cameraCaptureElement.Visibility = Visibility.Collapsed;
                        cameraImageCropper.Visibility = Visibility.Visible;
                    }
                }

                imagePanel.Visibility = Visibility.Visible;
                photoPanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 重新拍照
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReTakePhoto_OnClick(object sender, RoutedEventArgs e)
        {
            // Restores the preview layout and resumes capture, while Photo keeps the previous
            // snapshot until a new photo or Ok replaces it.
            imagePanel.Visibility = Visibility.Collapsed;
            photoPanel.Visibility = Visibility.Visible;

            cameraCaptureElement.Visibility = Visibility.Visible;
            cameraImageCropper.Visibility = Visibility.Collapsed;
            cameraCaptureElement.Play();
        }
    }
}
