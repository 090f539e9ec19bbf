/*
 * Defines result codes and byte-order values; SET_ERR is zero, MSB_First is zero.
 */
using MelviRix.Driver;
using MelviRix.Log;


namespace MelviRix.Driver
{
    public enum WTCmdResults
    {
        SET_OK = 1,
        SET_ERR = 0,
        SET_AUTO_NG = 2,
    }

    public enum WTCmdByteOrders
    {
        MSB_First = 0,
        LSB_First = 1,
    }
}
