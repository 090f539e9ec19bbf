/*
 * Declares the CAN transport contract that the TCP gateway and Kvaser adapters implement.
 */
using System.Collections.Generic;

namespace MelviRix.CAN
{
    public interface ICANComm
    {
        bool Open(string param);
        void Close();
        bool Read(out List<CANFrame> dataList);
        bool Write(CANFrame data);
    }
}
