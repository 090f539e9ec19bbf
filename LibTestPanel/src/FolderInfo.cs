/*
 * Wraps a tree Node together with the server data model so a list row can show a localized type
 * name and an icon for it. FolderType asks the server data model for a string resource keyed by
 * the node type and the system language ID. NodeImage picks an ImageBrush from the first merged
 * resource dictionary of the running application by node type. For any type outside 2 to 16 it
 * falls back to the folder_16 brush unless a node handler supplies an image URI. Both getters read
 * Node on every call, so assigning a new Node changes what they return.
 */
using MelviRix.Test.Base;
using System.Windows.Media;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MelviRix.Test.Panel
{
    public class FolderInfo
    {
        /// <summary>
        /// Supplied once by the constructor; FolderType uses it for every lookup.
        /// </summary>
        private IServerDataModel serverDataModel;
        /// <summary>
        /// noode对象
        /// </summary>
        public Node Node { get; set; }

        /// <summary>
        /// 节点类型字符串
        /// </summary>
        public string FolderType
        {
            get
            {
                // The node type is cast to int and used as the string resource ID. The result also
                // depends on the language ID the system setting returns at call time, so it is
                // looked up on each read rather than cached.
                return serverDataModel.GetStringRes((int)Node.Type, SystemSetting.Setting.GetSystemLCID());           
            }
        }

        /// <summary>
        /// Node图片
        /// </summary>
        public ImageSource NodeImage
        {
            get
            {
                ImageSource ImgSrc ;

                // Types 2 through 16 each map to a fixed brush key in the first merged dictionary.
                // Each lookup casts the entry to ImageBrush and takes its ImageSource, so every
                // key must exist there as an ImageBrush.
                if (Node.Type == 2)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_file_16"]).ImageSource;
                }
                else if (Node.Type == 3)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_16"]).ImageSource;
                }
                else if (Node.Type == 4)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["project_16"]).ImageSource;
                }
                else if (Node.Type == 5)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
                }
                else if (Node.Type == 6)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_table_16"]).ImageSource;
                }
                else if (Node.Type == 7)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["table_16"]).ImageSource;
                }
                else if (Node.Type == 8)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_device_16"]).ImageSource;
                }
                else if (Node.Type == 9)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_16"]).ImageSource;
                }
                else if (Node.Type == 10)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_access_16"]).ImageSource;
                }
                else if (Node.Type == 11)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_user_16"]).ImageSource;
                }
                else if (Node.Type == 12)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["user_16"]).ImageSource;
                }
                else if (Node.Type == 13)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_role_16"]).ImageSource;
                }
                else if (Node.Type == 14)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["role_16"]).ImageSource;
                }
                else if (Node.Type == 15)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["search_16"]).ImageSource;
                }
                else if (Node.Type == 16)
                {
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["offline_data_16"]).ImageSource;
                }
                else
                {
                    //当图片不存在的情况下使用此图片
                    ImgSrc = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_16"]).ImageSource;

                    // For other types folder_16 stays as the default. It is replaced only when the
                    // factory returns a handler and that handler's URI string is non-empty; a
                    // handler returning an empty string keeps folder_16.
                    INodeHandler nodeHandler = NodeHandlerFactory.GetHandler(Node.Type);
                    if (nodeHandler != null)
                    {
                        string imagePath = nodeHandler.GetNodeImageUri();
                        if (imagePath.Length > 0)
                        {
                            // The string goes straight to the Uri constructor, which accepts only
                            // an absolute URI.
                            ImgSrc = new BitmapImage(new Uri(imagePath));
                        }

                    }

                }

                return ImgSrc;
            }
        }

        /// <summary>
        /// Stores both arguments as given; resources and strings are read only when the bound
        /// properties are read.
        /// </summary>
        public FolderInfo(IServerDataModel serverDataModel, Node node)
        {
           this.serverDataModel = serverDataModel;
           Node = node;
       
        }


    }
}
