namespace SolitaireCollection
{
	public partial class KlondikeLevelData
	{
		/// <summary>
		/// Sets nothing, so every field keeps its initializer or default value.
		/// </summary>
		public KlondikeLevelData()
		{
		}
	}
}
