/*
 * Pairs a display name with a value of any type; both are data-contract members and both are set
 * by the constructor.
 */
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    [DataContract]
    public class ComboBoxDataItem
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public object Value { get; set; }

        public ComboBoxDataItem(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
