/*
 * Numeric codes for device makers, with Unknown set to UInt16.MaxValue.
 */
using System;

namespace Torlanex.Warpper
{
    public enum CustomerType
    {
        Dell = 1,
        Leveno = 2,
        ASUS = 3,
        HP = 4,
        Samsung = 5,
        Xiaomi = 6,
        Huawei = 7,
        LGE = 8,
        NEC = 9,
        WhiteBox = 10,
        Unknown = UInt16.MaxValue
    }

}
