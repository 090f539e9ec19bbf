/*
 * User control that holds one picture with a title and a comment, shows it in imageShowCtrl and
 * lets the user load a JPG file, take a photo through CameraWindow or remove the picture. The
 * control is its own DataContext and raises PropertyChanged for IsEditable, PicTitle and
 * PicComment, so XAML bindings follow their changes. SelectedImage is the single store: the file,
 * camera and delete handlers and the SelectImageData setter all go through its setter, which also
 * refreshes the displayed source.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// DORVOVIKImage.xaml 的交互逻辑
    /// </summary>
    public partial class DORVOVIKImage : INotifyPropertyChanged
    {
        /// <summary>
        /// 是否可编辑
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return editable;
            }
            set
            {
                editable = value;
                OnPropertyChanged("IsEditable");
            }
        }

        /// <summary>
        /// 可编辑属性
        /// </summary>
        bool editable = true;

        /// <summary>
        /// 照片标题
        /// </summary>
        public string PicTitle
        {
            get
            {
                return picTitle;
            }
            set
            {
                picTitle = value;
                OnPropertyChanged("PicTitle");
            }
        }

        /// <summary>
        /// 照片标题属性
        /// </summary>
        string picTitle = "";

        /// <summary>
        /// 照片备注
        /// </summary>
        public string PicComment
        {
            get
            {
                return picComment;
            }
            set
            {
                picComment = value;
                OnPropertyChanged("PicComment");
            }
        }

        /// <summary>
        /// 照片备注属性
        /// </summary>
        string picComment = "";

        /// <summary>
        /// 面板标题
        /// </summary>
        public string PanelTitle { get; set; }

        /// <summary>
        /// 当前图片
        /// </summary>
        private Image selectedImage;
        public Image SelectedImage
        {
            get
            {
                return selectedImage;
            }
            set
            {
                // Every assignment rebuilds the displayed picture by saving the image as PNG into
                // memory and converting that stream into a WPF ImageSource; null clears the
                // display instead.
                selectedImage = value;
                if (selectedImage != null)
                {
                    MemoryStream convertStream = new MemoryStream();
                    selectedImage.Save(convertStream, System.Drawing.Imaging.ImageFormat.Png);
                    ImageSourceConverter converter = new ImageSourceConverter();
                    imageShowCtrl.Source = (ImageSource)converter.ConvertFrom(convertStream);
                }
                else
                {
                    imageShowCtrl.Source = null;
                }
            }
        }

        /// <summary>
        /// 图片二进制数据
        /// </summary>
        public byte[] SelectImageData
        {
            get
            {
                // Bytes are produced through ImageHelper from the current image on each read, so
                // repeated reads encode again; the result is null when no image is set.
                byte[] content = null;
                if (SelectedImage != null)
                {
                    content = ImageHelper.StoreImage(SelectedImage);
                }
                return content;
            }
            set
            {
                // Null clears the picture; otherwise the bytes are restored to an image and pass
                // through the SelectedImage setter, which updates the display.
                if (value != null)
                {
                    SelectedImage = ImageHelper.RestoreImage(value as byte[]);
                }
                else
                {
                    SelectedImage = null;
                }
            }
        }

        /// <summary>
        /// CVC小图片控件
        /// </summary>
        public DORVOVIKImage()
        {
            InitializeComponent();
            PanelTitle = "Title";
            // Setting DataContext to the control itself makes the XAML bindings resolve against
            // these properties.
            this.DataContext = this;
        }

        /// <summary>
        /// 选择文件按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog od = new System.Windows.Forms.OpenFileDialog();
            // The dialog offers only files matching *.JPG, and cancelling it leaves the current
            // picture unchanged.
            od.Filter = "图片文件 (*.JPG)|*.JPG";
            if (od.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Image stepImg = Image.FromFile(od.FileName);
                if (stepImg != null)
                {
                    SelectedImage = stepImg;
                }
            }
        }

        /// <summary>
        /// 删除图片事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDeleteFile_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes through the setter, which also empties the displayed source.
            SelectedImage = null;
        }

        /// <summary>
        /// 拍照按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnTakePhoto_Click(object sender, RoutedEventArgs e)
        {
            var cameraWindow = new CameraWindow();
            // Both the dialog result and Photo must hold, because Ok can close with true while
            // Photo is still null and Cancel can close after a snapshot was already stored.
            if (cameraWindow.ShowDialog().Value && cameraWindow.Photo != null)
            {
                SelectedImage = ImageHelper.RestoreImage(cameraWindow.Photo);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {

            // The null check skips raising the event when nothing is subscribed.
            if (PropertyChanged != null)
            {

                PropertyChanged(this, new PropertyChangedEventArgs(name));

            }

        }

    }
}
