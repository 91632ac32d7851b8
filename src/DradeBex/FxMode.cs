/*
 * Three effect levels: full, reduced or off.
 */
namespace DradeBex;

internal enum FxMode
{
    Full, Reduced, Off
}
