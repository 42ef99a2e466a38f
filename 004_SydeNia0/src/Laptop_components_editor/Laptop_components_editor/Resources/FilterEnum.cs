/*
 * Pairs short codes with full filter names. Both enums give the same values 0–7 in the same order,
 * so converting through the integer maps each code to its name, e.g. BC (3) to BitCrush.
 */
namespace selbevex
{
    public enum FilterShort
    {
        LP = 0,
        HP = 1,
        RC = 2,
        BC = 3,
        CL = 4,
        SC = 5,
        IC = 6,
        RV = 7,
    }

    public enum FilterDo
    {
        LowPass = 0,
        HighPass = 1,
        RateCrush = 2,
        BitCrush = 3,
        Clipper = 4,
        SideChain = 5,
        InverseChain = 6,
        Reverb = 7,
    }
}
