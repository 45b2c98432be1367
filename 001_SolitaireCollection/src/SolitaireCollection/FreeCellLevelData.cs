namespace SolitaireCollection
{
    /// <summary>
    /// Deal numbers of FreeCellDeck: the game's own hints and automatic moves win the easy ones
    /// and do not win the hard ones (all of which can be won; deal 11982 cannot).
    /// </summary>
    public static class FreeCellLevelData
    {
        public static readonly int[] EASY_LEVELS = { 31536, 55112, 121155, 139057, 166364, 369644 };
        public static readonly int[] HARD_LEVELS = { 1, 617, 1941, 5280, 8436, 12345, 17890, 23190, 28745, 31465 };
    }
}
