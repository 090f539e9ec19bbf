/*
 * Wraps a TagInfo for read-only display. ChannelNo uses the shared
 * TagInfoUtility.ChannelNoConvertor when one is set and otherwise prints channelInfo.no. TagNo and
 * TagComment read straight from the tag.
 */
using MelviRix.Data.Core;
using System;
using System.ComponentModel;

namespace MelviRix.Math
{
    public class TagInfoViewItem : INotifyPropertyChanged
    {
        public TagInfo Tag { get; set; }
        public string ChannelNo
        {
            get
            {
                string tmp = "";
                // A null Tag yields an empty channel number, but TagNo and TagComment dereference
                // Tag and need it set.
                if (Tag != null)
                {
                    if (TagInfoUtility.ChannelNoConvertor != null)
                    {
                        tmp = TagInfoUtility.ChannelNoConvertor(Tag);
                    }
                    else
                    {
                        tmp = Tag.channelInfo.no.ToString();
                    }
                }
                return tmp;
            }
        }
        public string TagNo { get { return Tag.tagNo; } }
        public string TagComment { get { return Tag.tagComment; } }

        public TagInfoViewItem(TagInfo tag)
            : base()
        {
            Tag = tag;
        }


        #region INotifyPropertyChanged implement
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Nothing in this class calls it; derived classes can raise notifications through it.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
