/*
 * I1–I12 take values 1–12 and U1–U12 take 13–24, so a U channel's value is its number plus 12;
 * None is 0.
 */
namespace MelviRix.Osci
{
    public enum ChannelRelationType
    {
        None = 0,
        I1 = 1,
        I2 = 2,
        I3 = 3,
        I4 = 4,
        I5 = 5,
        I6 = 6,
        I7 = 7,
        I8 = 8,
        I9 = 9,
        I10 = 10,
        I11 = 11,
        I12 = 12,
        U1 = 13,
        U2 = 14,
        U3 = 15,
        U4 = 16,
        U5 = 17,
        U6 = 18,
        U7 = 19,
        U8 = 20,
        U9 = 21,
        U10 = 22,
        U11 = 23,
        U12 = 24,
    }
}
