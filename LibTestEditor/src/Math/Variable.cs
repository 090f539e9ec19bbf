/*
 * Holds a named numeric value with a comment. All three properties are DataContract members, so
 * serialization writes each of them.
 */
using System;
using System.ComponentModel;


using System.Runtime.Serialization;

namespace MelviRix.Math
{
    [DataContract]
    public class Variable : INotifyPropertyChanged
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public double Value { get; set; }
        [DataMember]
        public string Comment { get; set; }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="name">名称</param>
        /// <param name="value">値</param>
        /// <param name="comment">説明</param>
        public Variable(string name, double value, string comment = "")
        {
            Name = name;
            Value = value;
            Comment = comment;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The auto-properties do not call this, so callers must raise change notifications
        /// themselves.
        /// </summary>
        public void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
}
