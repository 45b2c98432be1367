namespace SolitaireCollection
{
	public partial class KlondikeLevelData
	{
		/// <summary>
		/// Deck seeds whose deals the game's own hints play to a win; ascending, as Deal
		/// binary-searches it.
		/// </summary>
		public static readonly int[] EASY_LEVELS = { 395209513, 612063871, 654296168, 656551453, 955109699, 1114870385, 1259339572, 1316829693, 1533966635, 1664824555, 1728242326, 2121441302 };

		/// <summary>
		/// Sets nothing, so every field keeps its initializer or default value.
		/// </summary>
		public KlondikeLevelData()
		{
		}
	}
}
