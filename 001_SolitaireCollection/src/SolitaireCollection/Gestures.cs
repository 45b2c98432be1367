/*
 * Declares per-game states for the touch in progress, from inactive through pressing a button,
 * card, stack or deck to dragging a card or stack.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public enum KlondikeGestureState
    {
        Inactive,
        PressingButton,
        ScrollArea,
        MadeSelection,
        PressedCard,
        DraggingCard,
        PressedStack,
        DraggingStack,
        PressedDeck,
    }

    /// <summary>
    /// Spider has no stack or scroll states, but it adds one for a press on auto-move.
    /// </summary>
    public enum SpiderGestureState
    {
        Inactive,
        PressingButton,
        PressedCard,
        DraggingCard,
        PressedDeck,
        PressedAutoMove,
    }

    public enum TriPeaksGestureState
    {
        Inactive,
        PressingButton,
        ScrollArea,
        MadeSelection,
        PressedCard,
        DraggingCard,
        PressedDeck,
    }

    public enum FreeCellGestureState
    {
        Inactive,
        PressingButton,
        MadeSelection,
        PressedCard,
        DraggingCard,
        PressedStack,
        DraggingStack,
    }
}
