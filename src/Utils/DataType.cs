/*
 * Maps column data types to fixed integer codes. The codes skip the value 2.
 */
using System;
using System.Data.SqlTypes;

namespace Vallator.QUANOMEX.Utils
{
    #region DataType

    public enum DataType
    {
        Varchar = 0,
        Integer = 1,
        Bit = 3,
        DateTime = 4,
        Double = 5
    }

    #endregion
}
