/*
 * Declares a menu callback type that receives one integer argument.
 */
namespace selbevex
{
    public delegate void MenuAction(int actionArg);
}
