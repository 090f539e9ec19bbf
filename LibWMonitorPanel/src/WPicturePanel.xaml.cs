/*
 * Shows a set of images, one per tab, each drawn as the zoomed background image of a WinForms
 * panel hosted inside WPF, and keeps the selected one current by polling. Open works out each
 * image's local path, builds the tabs and starts a one-second timer. Open downloads each image
 * through DownloadFileEvent in remote mode, or prefixes a base path otherwise. The pictures,
 * pictureLocalInfos, picModifiedTime and ptsModifiedTime lists are filled in the same loop, so
 * index i in each one belongs to tab i. Each tick reloads the selected image once its file's write
 * time passes the stored one, and in remote mode it uploads that image and any newer companion
 * "pts" file. The buttons open the image for editing, open the data file in an external program,
 * or capture that program's window into the image file for the next poll to pick up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

using MelviRix.Log;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Describes one image as passed to Open. In local mode picPath and dataPath are appended to
    /// the base path; in remote mode they are handed unchanged to the download and upload events. A
    /// null or empty title makes the tab show the image file name instead.
    /// </summary>
    public class PictureInfo
    {
        /// <summary>
        /// 圖片檔案路徑
        /// </summary>
        public string picPath;
        /// <summary>
        /// 數據檔案路徑
        /// </summary>
        public string dataPath;
        /// <summary>
        /// 標題
        /// </summary>
        public string title;

        public PictureInfo()
        {
        }
    }

    /// <summary>
    /// 圖片及數據資料本地端檔案路徑
    /// </summary>
    public class PictureLocalInfo
    {
        /// <summary>
        /// 圖片檔案路徑
        /// </summary>
        public string picPath;
        /// <summary>
        /// 數據檔案路徑
        /// </summary>
        public string dataPath;

        /// <summary>
        /// Both paths start empty rather than null, so callers can test Length without a null
        /// check. In remote mode dataPath stays empty until OnBtnOpenFile downloads the data file.
        /// </summary>
        public PictureLocalInfo()
        {
            this.picPath = "";
            this.dataPath = "";
        }
    }

    public partial class WPicturePanel : UserControl
    {
        /// <summary>
        /// 圖片輪詢的間隔時間(ms)
        /// </summary>
        private const int PIC_POLL_TIME = 1000;

        /// <summary>
        /// 圖片信息列表
        /// </summary>
        private List<PictureInfo> pictures;
        /// <summary>
        /// 圖片本地路徑信息列表
        /// </summary>
        private List<PictureLocalInfo> pictureLocalInfos;
        /// <summary>
        /// 原圖片的修改時間
        /// </summary>
        private List<DateTime> picModifiedTime = new List<DateTime>();
        /// <summary>
        /// 原數據文件的修改時間
        /// </summary>
        private List<DateTime> ptsModifiedTime = new List<DateTime>();
        /// <summary>
        /// 定時更新圖片用的Timer
        /// </summary>
        private System.Windows.Forms.Timer picUpdateTimer;
        /// <summary>
        /// 面板標題名稱
        /// </summary>
        public string PanelTitle {
            get;
            set;
        }

        /// <summary>
        /// 顯示DataWindow時的標題名稱
        /// </summary>
        public string AppDataWindowTitle {
            get;
            set;
        }
        /// <summary>
        /// 執行從數據視圖獲取圖像的區域邊緣
        /// </summary>
        public System.Windows.Forms.Padding AppDataMargin {
            get;
            set;
        }
        /// <summary>
        /// 打開數據檔案程式完整路徑
        /// </summary>
        public string AppDataExeFile {
            get;
            set;
        }
        /// <summary>
        /// 是否為數據視圖圖像
        /// </summary>
        public bool IsAppDataPicture {
            get;
            set;
        }
        /// <summary>
        /// Computed on each read from IsAppDataPicture and read through the DataContext set in the
        /// constructor: collapsed for plain images, visible for data-view images.
        /// </summary>
        public Visibility OpenFileVisibility {
            get {
                if (!IsAppDataPicture) {
                    return Visibility.Collapsed;
                } else {
                    return Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// 是否為監控模式
        /// </summary>
        private bool remoteAccessMode;

        /// <summary>
        /// DataWindow的句柄
        /// </summary>
        protected IntPtr appWindowHandle = IntPtr.Zero;
        /// <summary>
        /// 錯誤發生時的監聽器集合
        /// </summary>
        public PicturePanelErrorHappendHandler PanelErrorEvent;
        /// <summary>
        /// 下載檔案事件監聽器
        /// </summary>
        public DownloadFileHandler DownloadFileEvent;
        /// <summary>
        /// 下載檔案事件監聽器
        /// </summary>
        public DownloadAsyncFileHandler DownloadAsyncFileEvent;
        /// <summary>
        /// 上傳檔案事件監聽器
        /// </summary>
        public UploadFileHandler UploadFileEvent;
        
        /// <summary>
        /// 構建函數
        /// </summary>
        public WPicturePanel()
        {
            // Defaults are assigned before DataContext is set to this control, so the bindings
            // read non-null values from the start.
            this.PanelTitle = "Picture Panel";
            this.AppDataWindowTitle = "";
            this.AppDataMargin = new System.Windows.Forms.Padding();
            this.AppDataExeFile = "";
            this.IsAppDataPicture = false;
            InitializeComponent();
            this.DataContext = this;
            // The resize hook keeps every hosted panel 40 px smaller than the tab control, which
            // matches the 20 px margin on each side that Open gives each host.
            this.tabControlPicture.SizeChanged += new SizeChangedEventHandler(tabControlPicture_SizeChanged);
            // A WinForms timer raises Tick on the UI thread, so the handler can touch the tab
            // control and the panels directly.
            this.picUpdateTimer = new System.Windows.Forms.Timer();
            this.picUpdateTimer.Interval = PIC_POLL_TIME;
            // Only the selected tab is checked on each tick; other tabs are checked once they are
            // selected.
            this.picUpdateTimer.Tick += new EventHandler((sender, args) => {
                // 更新本地新舊圖片
                this.UpdatePicture();
                if (this.remoteAccessMode) {
                    // 當本地與遠端的檔案修改時間不一致時 更新不同的檔案
                    this.UpdatePtsFile();
                }
            });
        }

        /// <summary>
        /// 根據設置顯示所有圖片
        /// </summary>
        /// <param name="pictures">圖片信息列表</param>
        /// <param name="remoteBasePath">檢索目錄</param>
        /// <param name="remoteAccess">遠端監控模式</param>
        public void Open(List<PictureInfo> pictures, string remoteBasePath, bool remoteAccess = false)
        {
            // Keeps the caller's list itself rather than a copy, and every later lookup indexes it
            // next to pictureLocalInfos.
            this.pictures = pictures;
            this.pictureLocalInfos = new List<PictureLocalInfo>();
            this.picModifiedTime.Clear();
            this.ptsModifiedTime.Clear();
            this.remoteAccessMode = remoteAccess;
            // 先清除舊圖
            this.ClearGroupPicture();
            // Each pass appends exactly one entry to pictureLocalInfos, ptsModifiedTime, the tabs
            // and picModifiedTime, which keeps all four aligned by index.
            foreach (PictureInfo picinfo in pictures) {
                WindowsFormsHost hostEx = new WindowsFormsHost();
                hostEx.Margin = new Thickness(20);
                System.Windows.Forms.Panel basePanel = new System.Windows.Forms.Panel();
                basePanel.Dock = System.Windows.Forms.DockStyle.Fill;
                // MinValue stands for "not loaded yet": when the file is missing now, any later
                // write time counts as newer and UpdatePicture loads the image once it appears.
                DateTime picModified = DateTime.MinValue;

                PictureLocalInfo picPath = new PictureLocalInfo();
                System.Windows.Controls.TabItem tabItem;
                // 在遠端監控模式下，將檔案下載到暫存檔
                if (remoteAccess) {
                    string localFile = "";
                    // If the download fails or no handler is attached, picPath stays empty. Only
                    // the image is fetched here; dataPath is left empty in remote mode.
                    if (this.DownloadFileEvent != null && this.DownloadFileEvent(this, picinfo.picPath, out localFile)) {
                        picPath.picPath = localFile;
                    }
                } else {
                    // 非遠端監控模式下
                    picPath.picPath = remoteBasePath + picinfo.picPath;
                    picPath.dataPath = remoteBasePath + picinfo.dataPath;
                }
                this.pictureLocalInfos.Add(picPath);

                // Starting at MinValue means the first pts file UpdatePtsFile finds for this index
                // counts as updated.
                this.ptsModifiedTime.Add(DateTime.MinValue);
                //打开存在的图
                if (File.Exists(picPath.picPath)) {
                    // LoadBitmap copies the file into memory first, so a later capture or edit can
                    // overwrite the file while it is on display.
                    basePanel.BackgroundImage = LoadBitmap(picPath.picPath);
                    basePanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
                    FileInfo fileInfo = new FileInfo(picPath.picPath);
                    picModified = fileInfo.LastWriteTime;
                }
                //双击打开图片编辑
                basePanel.DoubleClick += new EventHandler((sender, args) => {
                    // The target is looked up from the selected tab when the click happens;
                    // nothing from this loop pass is captured.
                    int index = this.GetFocusPictureIndex();
                    PictureLocalInfo pathInfo = this.pictureLocalInfos[index];
                    if (pathInfo != null) {
                        this.OpenBitmap(pathInfo.picPath);
                    }
                });
                hostEx.Child = basePanel;

                tabItem = new System.Windows.Controls.TabItem();
                tabItem.Content = hostEx;
                // 如果圖片標題不為空 使用圖片標題
                if (picinfo.title != null && picinfo.title.Length > 0) {
                    tabItem.Header = picinfo.title;
                } else {
                    // 使用圖片檔名當作標題
                    tabItem.Header = Path.GetFileNameWithoutExtension(picPath.picPath);
                }
                this.tabControlPicture.Items.Add(tabItem);
                // Appended last, after the tab exists, so picModifiedTime[i] matches tab i.
                this.picModifiedTime.Add(picModified);
            }
            // 默認展示第一張圖
            if (tabControlPicture.Items.Count > 0) {
                tabControlPicture.SelectedIndex = 0;
            }
            // Capture stays disabled until OpenDataFile manages to start the data program.
            this.btnGetPicture.IsEnabled = false;
            this.picUpdateTimer.Start();
        }

        /// <summary>
        /// 關閉圖片
        /// </summary>
        public void Close()
        {
            // Only stops polling. The tabs and lists stay as they are until the next Open rebuilds
            // them.
            this.picUpdateTimer.Stop();
        }

        /// <summary>
        /// 圖片尺寸變更時更新圖片大小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabControlPicture_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 重新設定大小
            foreach (object ctrl in this.tabControlPicture.Items) {
                // The cast assumes every item is a TabItem, which holds for the items Open adds.
                WindowsFormsHost host = ((System.Windows.Controls.TabItem)ctrl).Content as WindowsFormsHost;
                if (host != null) {
                    host.Width = this.tabControlPicture.ActualWidth - 40;
                    host.Height = this.tabControlPicture.ActualHeight - 40;
                }
            }
        }

        /// <summary>
        /// 按下編輯原始圖片的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBtnEditPicture(object sender, RoutedEventArgs e)
        {
            int index = this.GetFocusPictureIndex();
            // GetFocusPictureIndex can fall back to 0, so the index is checked again against this
            // list.
            if (index < pictureLocalInfos.Count) {
                PictureLocalInfo pathInfo = pictureLocalInfos[index];
                if (pathInfo != null) {
                    OpenBitmap(pathInfo.picPath);
                }
            }
        }

        /// <summary>
        /// 按下打開數據檔案的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBtnOpenFile(object sender, RoutedEventArgs e)
        {
            int index = this.GetFocusPictureIndex();
            if (index < this.pictures.Count && index < this.pictureLocalInfos.Count) {
                PictureInfo picInfo = this.pictures[index];
                PictureLocalInfo pathInfo = this.pictureLocalInfos[index];

                // 如果本地已經存有檔案則直接打開
                if (pathInfo.dataPath.Length > 0 && File.Exists(pathInfo.dataPath)) {
                    OpenDataFile(pathInfo.dataPath);
                    return;
                // 本地尚未存有檔案時
                } else {
                    // 遠程監控模式，需要先從伺服器下載檔案
                    if (this.remoteAccessMode && this.DownloadFileEvent != null && this.DownloadAsyncFileEvent != null) {
                        // MakePtsFilePath swaps the last three characters, so "data.pps" becomes
                        // "data.pts".
                        string fullPath = MakePtsFilePath(picInfo.dataPath);
                        // 如果存在解析檔，先讀下來
                        string ptsFile = "";
                        if (this.DownloadFileEvent(this, fullPath, out ptsFile)) {
                            if (File.Exists(ptsFile)) {
                                FileInfo fileInfo = new FileInfo(ptsFile);
                                // The downloaded pts file's write time becomes the baseline that
                                // UpdatePtsFile compares against for this index.
                                this.ptsModifiedTime[index] = fileInfo.LastWriteTime;
                            }
                        }
                        // 非同步下載原始資料檔
                        this.DownloadAsyncFileEvent(this, picInfo.dataPath, out pathInfo.dataPath, OpenDataFile);
                    }
                }
            }
        }

        /// <summary>
        /// 按下截取圖片的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnBtnGetPicture(object sender, RoutedEventArgs e)
        {
            int index = this.GetFocusPictureIndex();
            PictureLocalInfo pathInfo = this.pictureLocalInfos[index];

            if (pathInfo != null) {
                // Looks for the external program's window by the configured title; a zero handle
                // means it is not running.
                IntPtr winHandle = WindowHelper.FindWindow(this.AppDataWindowTitle);
                if (winHandle != IntPtr.Zero) {
                    Bitmap grabImg = this.PrintWindow(winHandle, this.AppDataMargin);
                    if (grabImg != null && pathInfo.picPath.Length > 0) {
                        // Overwriting the image file gives it a newer write time, so the
                        // UpdatePicture call right after reloads it and, in remote mode, uploads
                        // it.
                        grabImg.Save(pathInfo.picPath);
                        UpdatePicture();
                    }
                } else {
                    if (this.PanelErrorEvent != null) {
                        this.PanelErrorEvent(this, PicturePanelError.DataViewNotRun);
                    }
                }
            }
        }

        /// <summary>
        /// 獲取當前圖片修改時間
        /// </summary>
        /// <returns></returns>
        private DateTime GetFocusPictureModifiedTime()
        {
            // Reads SelectedIndex directly, which relies on picModifiedTime being aligned with the
            // tabs.
            return this.picModifiedTime[this.tabControlPicture.SelectedIndex];
        }

        /// <summary>
        /// 清空当前群组的图片
        /// </summary>
        private void ClearGroupPicture()
        {
            // Clears only the tabs; Open resets the lists itself.
            this.tabControlPicture.Items.Clear();
        }

        /// <summary>
        /// 更新當前圖片
        /// </summary>
        private void UpdatePicture()
        {
            int index = this.GetFocusPictureIndex();
            if (index >= 0 && index < pictureLocalInfos.Count && index < pictures.Count) {
                PictureLocalInfo pathInfo = pictureLocalInfos[index];
                PictureInfo picInfo = pictures[index];
                // 当图片档案有更新时 更新显示
                if (pathInfo != null && pathInfo.picPath.Length > 4) {
                    DateTime preModified = this.GetFocusPictureModifiedTime();
                    FileInfo file = new FileInfo(pathInfo.picPath);
                    // Only a strictly newer time triggers a reload, so an unchanged file costs one
                    // metadata read per tick.
                    if (file.LastWriteTime > preModified) {
                        var hostEx = this.tabControlPicture.SelectedItem as System.Windows.Controls.TabItem;
                        System.Windows.Forms.Panel basePannel = (hostEx.Content as WindowsFormsHost).Child as System.Windows.Forms.Panel;
                        basePannel.BackgroundImage = LoadBitmap(pathInfo.picPath);
                        basePannel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
                        // The new time is stored before the upload, so the same version is never
                        // reloaded or uploaded twice.
                        this.picModifiedTime[this.tabControlPicture.SelectedIndex] = file.LastWriteTime;
                        // 若為監控模式 將截圖上傳到遠端路徑
                        if (this.remoteAccessMode && this.UploadFileEvent != null) {
                            // The upload goes to the image's remote path (picInfo.picPath) from
                            // its local copy (pathInfo.picPath).
                            this.UploadFileEvent(this, picInfo.picPath, pathInfo.picPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 根據修改時間判定pts數據文件是否已更新 更新時將檔案上傳到伺服器端，更新完遠端檔案頁更新主機端時間
        /// </summary>
        private void UpdatePtsFile()
        {
            int index = this.GetFocusPictureIndex();
            if (index >= 0 && index < pictureLocalInfos.Count && index < pictures.Count) {
                PictureLocalInfo pathInfo = pictureLocalInfos[index];
                if (pathInfo != null && pathInfo.dataPath.Length > 4) {
                    // Works out the local pts path beside the local data file; for example
                    // "data.pps" gives "data.pts".
                    string ptsPath = MakePtsFilePath(pathInfo.dataPath);
                    // 解析檔存在且更新時間不同時判定檔案有更新
                    if (File.Exists(ptsPath)) {
                        DateTime preModified = this.ptsModifiedTime[index];
                        FileInfo file = new FileInfo(ptsPath);
                        if (file.LastWriteTime > preModified) {
                            // The time is recorded before uploading, so a failed upload is not
                            // retried until the file changes again.
                            this.ptsModifiedTime[index] = file.LastWriteTime;
                            PictureInfo picInfo = this.pictures[index];
                            // The remote destination is worked out the same way, from the remote
                            // data path.
                            string remotePtsPath = MakePtsFilePath(picInfo.dataPath);
                            if (this.UploadFileEvent != null) {
                                this.UploadFileEvent(this, remotePtsPath, ptsPath);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 讀取影像檔案清除檔案控制碼
        /// bitmap物件建立時若檔案會一直被印象檔控制會無法處置檔案影響程式持續執行
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static Bitmap LoadBitmap(string path)
        {
            // Returns null when the file is missing or cannot be read; read errors are logged, not
            // thrown.
            Bitmap image = null;
            if (File.Exists(path)) {
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                        using (BinaryReader binaryReader = new BinaryReader(fs)) {
                            // All the bytes go into a MemoryStream, which is left open for GDI+ to
                            // use during the bitmap's life. The file stream closes when the using
                            // block ends, so the file is not locked. The int cast limits this to
                            // files under 2 GB.
                            image = new Bitmap(new MemoryStream(binaryReader.ReadBytes((int)fs.Length)));
                        }
                    }
                } catch (Exception e) {
                    LogWriter.Instance.WriteToLog(e);
                }
            }
            return image;
        }

        /// <summary>
        /// 以mspaint程式打開圖像進行編輯
        /// </summary>
        /// <param name="imageFile"></param>
        private void OpenBitmap(string imageFile)
        {
            // A delay of 0 is used because only the appearance of the editor's window matters
            // here.
            bool bStart = this.StartApp("mspaint.exe", "\"" + imageFile + "\"", 0);
            if (!bStart) {
                if (this.PanelErrorEvent != null) {
                    this.PanelErrorEvent(this, PicturePanelError.OpenBimapFileError);
                }
            }
        }

        /// <summary>
        /// 啟動程式
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="arguments"></param>
        /// <param name="delay"></param>
        /// <returns></returns>
        private bool StartApp(string fileName, string arguments, int delay = 1000)
        {
            // Returns true only when the started process shows a main window. As a side effect it
            // stores that handle in appWindowHandle, which OpenDataFile uses to drop a file. It
            // blocks the calling thread for up to about 10 s plus the delay.
            bool bStart = false;
            try {
                var startInfo = new ProcessStartInfo(fileName, arguments);
                startInfo.WorkingDirectory = Path.GetDirectoryName(fileName);
                Process proc = Process.Start(startInfo);
                if (proc != null) {
                    // WaitForInputIdle throws for a process without a message loop; the catch
                    // below logs it and returns false.
                    proc.WaitForInputIdle(5000);
                    System.Threading.Thread.Sleep(delay);
                    int waited = 0;
                    // Polls every 200 ms until a window handle appears, the process exits, or 5000
                    // ms have passed (at most 25 tries).
                    do {
                        appWindowHandle = proc.MainWindowHandle;
                        System.Threading.Thread.Sleep(200);
                        waited += 200;
                    } while (appWindowHandle == IntPtr.Zero && !proc.HasExited && waited < 5000);
                    bStart = appWindowHandle != IntPtr.Zero;
                }
            } catch (Exception e) {
                LogWriter.Instance.WriteToLog(e);
            }
            return bStart;
        }

        /// <summary>
        /// 截取指定視窗畫面
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="margin"></param>
        private Bitmap PrintWindow(IntPtr hwnd, System.Windows.Forms.Padding margin)
        {
            Win32API.RECT rc;
            rc = new Win32API.RECT();
            // GetWindowRect gives the whole window, borders included, in screen coordinates.
            Win32API.GetWindowRect(hwnd, ref rc);	//取得完整的視窗尺寸

            //建立一個與程式視窗相同大小的點陣圖
            Bitmap bmp = new Bitmap(rc.right - rc.left, rc.bottom - rc.top, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics bmpGraphics = Graphics.FromImage(bmp);
            IntPtr dc1 = bmpGraphics.GetHdc();					//取得繪圖區最外層 DC
            Win32API.PrintWindow(hwnd, dc1, 0);				//將 hwnd 內容複製至點陣圖 DC
            bmpGraphics.ReleaseHdc(dc1);
            bmpGraphics.Dispose();

            // Padding.Horizontal is Left plus Right. For example, an 800x600 window with a margin
            // of 8 on every side gives w=784 and h=584, cropped from (8,8).
            int w = bmp.Width - margin.Horizontal;
            int h = bmp.Height - margin.Vertical;
            Bitmap result = null;
            // A cropped size of 100 px or less on either side is reported as
            // DataViewWindowSizeError and null is returned, so the caller saves nothing.
            if (w > 100 && h > 100) {
                //由於程式視窗會顯示陰影，而陰影是不需要儲存的，
                //所以儲存剪裁後的點陣圖，將陰影的部分剪掉
                result = bmp.Clone(new Rectangle(margin.Left, margin.Top, w, h), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            } else {
                if (this.PanelErrorEvent != null) {
                    this.PanelErrorEvent(this, PicturePanelError.DataViewWindowSizeError);
                }
            }
            return result;
        }

        /// <summary>
        /// 取得焦點圖片編號
        /// </summary>
        /// <returns></returns>
        private int GetFocusPictureIndex()
        {
            // Falls back to 0 when there are no pictures or the selection is out of range, so
            // callers still check the result against their own lists.
            int index = 0;
            if (this.pictures != null && this.pictures.Count > 0 && tabControlPicture.SelectedIndex >= 0 && tabControlPicture.SelectedIndex < pictures.Count) {
                index = tabControlPicture.SelectedIndex;
            }
            return index;
        }

        /// <summary>
        /// 創建PTS檔案路徑，
        /// 原來是pps檔案，避免使用者路徑中有pps字串被取代檔名變更，改用字串長度處理
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string MakePtsFilePath(string path)
        {
            // Assumes a three-character extension: whatever the last three characters are, they
            // become "pts".
            return path.Substring(0, path.Length - 3) + "pts";
        }

        /// <summary>
        /// 根據數據檔路徑打開數據文件並監控
        /// </summary>
        /// <param name="filePath"></param>
        private void OpenDataFile(string filePath)
        {
            if (File.Exists(filePath)) {
                bool bStart = false;
                // A viewer whose name contains this file name is started from the current
                // executable's folder, with the data file passed in /EXP /OPEN= arguments.
                if (AppDataExeFile.Contains("DAQDataViewer.exe")) {
                    string fullpath = Process.GetCurrentProcess().MainModule.FileName; // 包含完整路徑
                    bStart = this.StartApp(Path.GetDirectoryName(fullpath) + "\\" + AppDataExeFile, "/EXP /OPEN=\"" + filePath + "\"");
                } else if (Path.GetFileName(AppDataExeFile) == "x701992.exe") {
                    bStart = this.StartApp(AppDataExeFile, "");
                    if (bStart) {
                        DragDropAPI.DropFile(appWindowHandle, filePath);
                    }
                } else {
                    // Any other program gets the data file as a single quoted argument.
                    bStart = this.StartApp(AppDataExeFile, "\"" + filePath + "\"");
                }
                if (bStart) {
                    // Capture becomes possible only once a data program is running, since
                    // OnBtnGetPicture needs its window.
                    btnGetPicture.IsEnabled = true;
                } else {
                    if (this.PanelErrorEvent != null) {
                        this.PanelErrorEvent(this, PicturePanelError.OpenDataFileError);
                    }
                }
            } else {
                if (this.PanelErrorEvent != null) {
                    this.PanelErrorEvent(this, PicturePanelError.DataFileNotExist);
                }
            }
        }
    }
}
