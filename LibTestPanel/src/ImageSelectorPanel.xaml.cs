/*
 * Panel that lets the user pick an image file and shows it in an image control. The selected image
 * is kept as a System.Drawing image. On every assignment it is re-encoded as PNG into a memory
 * stream so it can be turned into a WPF ImageSource for display. Editability and edit-button
 * visibility are bindable flags that raise change notifications, and the panel is its own data
 * context.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Resources;

using Img = System.Drawing.Image;
using DigImg = System.Drawing.Imaging;

namespace MelviRix.Test.Panel
{
    public partial class ImageSelectorPanel : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        #region Property

        private Img selectedImage;
        public string PanelTitle { get; set; }
        /// <summary>
        /// Both flags start true, so a new panel is editable with its edit button shown.
        /// </summary>
        private bool editable = true;
        public bool IsEditable
        {
            get { return editable; }
            set
            {
                editable = value;
                OnPropertyChanged("IsEditable");
            }
        }

        private bool editButtonVisible = true;
        public bool IsEditButtonVisible
        {
            get { return editButtonVisible; }
            set
            {
                editButtonVisible = value;
                OnPropertyChanged("IsEditButtonVisible");
            }
        }

        /// <summary>
        /// Setting null clears the displayed picture; this setter updates the image control
        /// directly and raises no change notification.
        /// </summary>
        public Img SelectedImage
        {
            get { return selectedImage; }
            set
            {
                selectedImage = value;
                if (selectedImage != null)
                {
                    MemoryStream imagestream = new MemoryStream();
                    selectedImage.Save(imagestream, DigImg.ImageFormat.Png);
                    // Saving leaves the stream at its end, so it is rewound before the converter
                    // reads it.
                    imagestream.Position = 0;

                    ImageSourceConverter imgsc = new ImageSourceConverter();
                    imageShowCtrl.Source = (ImageSource)imgsc.ConvertFrom(imagestream);
                }
                else
                {
                    imageShowCtrl.Source = null;
                }
            }
        }
        #endregion

        #region Constructor

        public ImageSelectorPanel()
        {
            InitializeComponent();

            PanelTitle = "Title";
            this.DataContext = this;
        }
        #endregion

        #region UI Event

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
            };
            ResourceManager rs = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            // Filter text comes from the IDS_ImageFileFilter resource for the current UI culture.
            dialog.Filter = rs.GetString("IDS_ImageFileFilter");
            // Only a confirmed dialog loads the file; cancelling keeps the current image.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Img img = Img.FromFile(dialog.FileName);
                if (img != null)
                {
                    this.SelectedImage = img;
                }
            }
        }

        private void btnDeleteFile_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the stored image and the display through the SelectedImage setter.
            this.SelectedImage = null;
        }
        #endregion

        #region INotifyPropertyChanged


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
