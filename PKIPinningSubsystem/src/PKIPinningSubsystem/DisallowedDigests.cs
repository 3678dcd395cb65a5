/*
 * Flag set of digest algorithms to reject; values combine bitwise.
 */
using System;

namespace PKIPinningSubsystem
{
    [Flags]
    public enum DisallowedDigests
    {
        None = 0,
        MD2 = 1,
        MD4 = 2,
        MD5 = 4
    }

}
