/*
 * Declares enums for the spider animation phases, the card sizes and the TriPeaks end-of-game
 * animation steps.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Phone.Shell;
using Salad;

namespace SolitaireCollection
{
    public enum SpiderAnimState 
    { 
        Idle, 
        SpiderComingIn, 
        SpiderBlinking, 
        SpiderGoingOut, 
        Done 
    }

    /// <summary>
    /// The numbers match the card texture suffixes loaded in SolitaireGame, such as cards/cards71.
    /// </summary>
    public enum CardSize
    {
        Large71,
        Medium62,
        Small54,
        Mini43,
    }

    public enum TriPeaksGameEndAnimState
    {
        Done,
        Fading,
        AnimTimeBonus,
        AnimCardBonus,
    }
}
