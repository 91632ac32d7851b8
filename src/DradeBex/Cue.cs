/*
 * Named sound cues; each member's value is its position in the declaration.
 */
namespace DradeBex;

internal enum Cue
{
    Tick, TickDone, Scan, Injury, Notify, Tip, Warning, Bleep,
    LevelUp, XpDown, Collect, CollectSmall, XpUp, LevelDown,
    Flip, Reveal, Chime, Jackpot, Sting,
    Alert, Deny, Enter, Leave, Key, Purchase, Broadcast, Suit,
    Select, Press, Cancel, Tune
}
