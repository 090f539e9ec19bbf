/*
 * Holds twenty-one values for U, IP, IQ, P, Q, S and PF, each in Pos, Neg and Zero variants. Every
 * value starts as NaN, and Init sets them all back to NaN, so a value never assigned can be told
 * apart from a real zero. The properties are plain auto-properties that raise no notification
 * themselves. Bound views refresh only when a caller invokes OnPropertyChanged with the property's
 * name after setting it.
 */
using System.ComponentModel;

namespace MelviRix.Power.Base
{
    public class VectorItem : INotifyPropertyChanged
    {
        public double UPos { get; set; }

        public double UNeg { get; set; }

        public double UZero { get; set; }

        public double IPPos { get; set; }

        public double IPNeg { get; set; }

        public double IPZero { get; set; }

        public double IQPos { get; set; }

        public double IQNeg { get; set; }

        public double IQZero { get; set; }        
        
        public double PPos { get; set; }

        public double PNeg { get; set; }

        public double PZero { get; set; }

        public double QPos { get; set; }

        public double QNeg { get; set; }

        public double QZero { get; set; }

        public double SPos { get; set; }

        public double SNeg { get; set; }

        public double SZero { get; set; }
        
        public double PFPos { get; set; }

        public double PFNeg { get; set; }

        public double PFZero { get; set; }

        public VectorItem()
        {
            UPos = double.NaN;
            UNeg = double.NaN;
            UZero = double.NaN;

            IPPos = double.NaN;
            IPNeg = double.NaN;
            IPZero = double.NaN;
            IQPos = double.NaN;
            IQNeg = double.NaN;
            IQZero = double.NaN;

            PPos = double.NaN;
            PNeg = double.NaN;
            PZero = double.NaN;
            QPos = double.NaN;
            QNeg = double.NaN;
            QZero = double.NaN;
            SPos = double.NaN;
            SNeg = double.NaN;
            SZero = double.NaN;
            PFPos = double.NaN;
            PFNeg = double.NaN;
            PFZero = double.NaN;
        }

        /// <summary>
        /// Resets the same twenty-one properties as the constructor without raising
        /// PropertyChanged, so bindings keep showing the old values until they are notified.
        /// </summary>
        public void Init()
        {
            UPos = double.NaN;
            UNeg = double.NaN;
            UZero = double.NaN;

            IPPos = double.NaN;
            IPNeg = double.NaN;
            IPZero = double.NaN;
            IQPos = double.NaN;
            IQNeg = double.NaN;
            IQZero = double.NaN;

            PPos = double.NaN;
            PNeg = double.NaN;
            PZero = double.NaN;
            QPos = double.NaN;
            QNeg = double.NaN;
            QZero = double.NaN;
            SPos = double.NaN;
            SNeg = double.NaN;
            SZero = double.NaN;
            PFPos = double.NaN;
            PFNeg = double.NaN;
            PFZero = double.NaN;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached. The name must match a property for a binding
        /// to refresh, and WPF treats a null or empty name as a change to every property.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));//需要绑定的属性名
            }
        }
    }
}
