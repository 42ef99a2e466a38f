/*
 * Defines product kinds and license bit flags that combine, so Paid plus HasDemo gives 6.
 */
using System;

namespace dorvezo.valleVio
{
    public enum ProductType
    {
        Product,
        LoopPack,
        Machine
    }

    [Flags]
    public enum LicenseAssigned
    {
        Free = 1,
        Paid = 2,
        HasDemo = 4,
        CanBeRented = 8
    }
}
