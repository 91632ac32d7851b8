/*
 * Named easing curves, from Linear through to Overshoot.
 */
namespace DradeBex;

internal enum Ease
{
    Linear, OutCubic, InCubic, OutBack, InOutSine, Smooth, Overshoot
}
