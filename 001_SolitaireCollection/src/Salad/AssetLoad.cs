/*
 * Declares the signature of a custom loading step and the timing choices an asset's load can take.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Salad
{
    public delegate void AssetLoad(SaladGame game, Microsoft.Xna.Framework.Content.ContentManager content);

    public enum LoadType
    {
        Normal,
        PreLoad,
        Demand,
    }
}
