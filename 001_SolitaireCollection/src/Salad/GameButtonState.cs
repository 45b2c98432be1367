/*
 * Pairs whether a button takes clicks with one of four looks: normal, grey, highlighted or
 * invisible.
 */
namespace Salad
{
    public enum GameButtonState
    {
        ClickableNormal,
        ClickableGrey,
        ClickableHighlighted,
        ClickableInvisible,
        NonClickableNormal,
        NonClickableGrey,
        NonClickableHighlighted,
        NonClickableInvisible,
    }
}
