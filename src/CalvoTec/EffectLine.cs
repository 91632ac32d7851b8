/*
 * Holds the text, detail, tag and color of one line shown on a card.
 */
using UnityEngine;

namespace CalvoTec;

/// <summary>One effect line on a card's face: its text, detail, tag and color.</summary>
sealed class EffectLine
{
    internal string Text;
    internal string Detail;
    internal string Tag;
    internal Color Color;
}
