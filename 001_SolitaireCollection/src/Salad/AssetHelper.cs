/*
 * Loads game content through the game's ContentManager into a shared keyed dictionary, one list
 * entry per LoadOne call, so a loading screen can report progress between calls. DefineAssets must
 * be called first with the game and the ordered Asset list. LoadOne then walks that list, loading
 * Normal and PreLoad entries at once and parking Demand entries. Demand later loads a parked entry
 * and UnDemand unloads it again. The typed getters read the dictionary by asset key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;


namespace Salad
{
 /// <summary>
 /// Describes one list entry: either content loaded by key and type, or a loader callback run in
 /// sequence with the other entries.
 /// </summary>
 public class Asset
 {
  public string Key;
  public Type Type;
  public AssetLoad Call;
  public LoadType LoadType;
  /// <summary>
  /// Used only for sound effects, where it is the number of separate instances created.
  /// </summary>
  public int NumInstances;

  public Asset(AssetLoad loader)
  {
   Call = loader;
   // typeof(Delegate) is the marker DoLoadAsset uses to run Call instead of loading content; Key
   // stays null.
   Type = typeof(Delegate);
   LoadType = LoadType.Normal;

   NumInstances = 1;
  }

  public Asset(string key, Type type, LoadType loadType = LoadType.Normal, int numInstances = 1)
  {
   Key = key;
   Type = type;
   LoadType = loadType;

   NumInstances = numInstances;
  }
 }

 public static class AssetHelper
 {
  /// <summary>
  /// Position of the next list entry to process; it only moves forward.
  /// </summary>
  static int index = 0;
  static Dictionary<string, object> data = new Dictionary<string, object>();
  static Dictionary<string, Asset> onDemand = new Dictionary<string, Asset>();
  static Dictionary<string, Asset> demandedAssets = new Dictionary<string, Asset>();

  static BlendState blendAlpha = null;
  static BlendState blendColor = null;
  static SaladSpriteBatch batch = null;

  static SaladGame game;
  static List<Asset> assets;

  public static void DefineAssets(SaladGame curGame, List<Asset> curAssets)
  {
   assets = curAssets;
   game = curGame;
  }
  public static bool DoneFirstLoad { get; private set; }
  public static int PercentLoaded
  {
   // Integer percentage of entries processed, e.g. 7 of 20 gives 35.
   get { return 100 * index / assets.Count; }
  }
  public static bool Loaded { get { return index >= assets.Count; } }

  /// <summary>
  /// Sound effects are stored once per instance under the key with the instance number appended,
  /// e.g. "sounds/button" with i 0 reads "sounds/button0". A missing key yields null here, while
  /// the other getters throw through the dictionary indexer.
  /// </summary>
  public static SoundEffectInstance GetSoundEffectInstance(string key, int i = 0)
  {
   key = key + i;
   object obj = null;
   data.TryGetValue(key, out obj);
   return obj as SoundEffectInstance;
  }
  public static Song GetSong(string key)
  {
   return data[key] as Song;
  }
  public static Texture2D GetTexture(string key)
  {
   return data[key] as Texture2D;
  }
  public static SpriteFont GetFont(string key)
  {
   return data[key] as SpriteFont;
  }
  public static Model GetModel(string key)
  {
   return data[key] as Model;
  }

  /// <summary>
  /// Copies the rest of the stream into memory in 1500-byte chunks and rewinds the copy to its
  /// start; the source stream is left open.
  /// </summary>
  public static Stream CacheStream(Stream stream)
  {
   byte[] tmp = new byte[1500];

   Stream cache = new MemoryStream();
   int n = 0;
   while ((n = stream.Read(tmp, 0, 1500)) != 0)
   {
    cache.Write(tmp, 0, n);
   }

   cache.Seek(0, SeekOrigin.Begin);
   return cache;
  }

  static Texture2D LoadTextureStream(GraphicsDevice graphics, string loc)
  {
   Texture2D texture = null;
   RenderTarget2D render = null;

   using (Stream stream = TitleContainer.OpenStream("Content/" + loc + ".png"))
   {
    texture = Texture2D.FromStream(graphics, stream);
   }
   render = new RenderTarget2D(graphics, texture.Width, texture.Height);
   graphics.SetRenderTarget(render);
   graphics.Clear(Color.Black);

   if (blendColor == null)
   {
    blendColor = new BlendState();
    blendColor.ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue;
    blendColor.AlphaDestinationBlend = Blend.One;
    blendColor.ColorDestinationBlend = Blend.One;
    blendColor.AlphaSourceBlend = Blend.SourceAlpha;
    blendColor.ColorSourceBlend = Blend.SourceAlpha;
   }
   if(batch == null)
    batch = new SaladSpriteBatch(graphics);

   batch.Begin(SpriteSortMode.Deferred, blendColor);
   var r = texture.Bounds;
   batch.Draw(texture, r, Color.White);
   batch.End();

   if (blendAlpha == null)
   {
    blendAlpha = new BlendState();
    blendAlpha.ColorWriteChannels = ColorWriteChannels.Alpha;
    blendAlpha.AlphaDestinationBlend = Blend.Zero;
    blendAlpha.ColorDestinationBlend = Blend.One;
    blendAlpha.AlphaSourceBlend = Blend.One;
    blendAlpha.ColorSourceBlend = Blend.Zero;
   }

   batch.Begin(SpriteSortMode.Deferred, blendAlpha);
   batch.Draw(texture, r, Color.White);
   batch.End();

   graphics.SetRenderTarget(null);
   texture.Dispose();

   return render;
  }

  public static bool LoadOne()
  {
   // Returns true only when earlier calls already handled every entry. The call that handles the
   // last entry still returns false, so one more call is needed to see completion.
   if (index >= assets.Count)
    return true;

   var asset = assets[index];
   if (asset.LoadType == LoadType.Demand)
   {
    onDemand[asset.Key] = asset;
   }
   else
   {
    DoLoadAsset(asset);
   }


   ++index;

   // Once any entry that is not PreLoad has been handled, the flag stays true.
   if (asset.LoadType != LoadType.PreLoad)
    DoneFirstLoad = true;

   return false;
  }


  // keys currently demanded will not be loaded upon being defined in DefineAssets
  public static bool Demand(string key)
  {
   // Returns false for keys never parked, already demanded, or not yet reached by LoadOne.
   if (onDemand.ContainsKey(key))
   {
    DoLoadAsset(onDemand[key]);

    demandedAssets[key] = onDemand[key];
    onDemand.Remove(key);
    return true;
   }
   return false;
  }
  public static bool UnDemand(string key)
  {
   if (!demandedAssets.ContainsKey(key))
    return false;

   // The cached reference is removed first so the getters no longer return the unloaded object.
   data.Remove(key);

   // The asset goes back to the parked set so a later Demand can load it again.
   onDemand[key] = demandedAssets[key];
   demandedAssets.Remove(key);

   // Unloading through the content manager disposes the object and drops it from the manager's
   // cache, so a later Demand loads it afresh.
   game.Content.UnloadAsset(key);

   return true;
  }
  static void DoLoadAsset(Asset asset)
  {
   if (asset.Type == typeof(Texture2D))
   {
    data[asset.Key] = game.Content.Load<Texture2D>(asset.Key);
   }
   else if (asset.Type == typeof(Model))
   {
    data[asset.Key] = game.Content.Load<Model>(asset.Key);
   }
   else if (asset.Type == typeof(SpriteFont))
   {
    data[asset.Key] = game.Content.Load<SpriteFont>(asset.Key);
   }
   else if (asset.Type == typeof(Song))
   {
    data[asset.Key] = game.Content.Load<Song>(asset.Key);
   }
   else if (asset.Type == typeof(SoundEffect))
   {
    SoundEffect se = game.Content.Load<SoundEffect>(asset.Key);
    // Creates NumInstances separate instances of the one loaded effect, keyed key0 up to key(N-1).
    for (int i = 0; i < asset.NumInstances; i++)
    {
     data[asset.Key + i] = se.CreateInstance();
    }
   }

   else if (asset.Type == typeof(Delegate))
   {
    // Loader callbacks store nothing in the dictionary; types matched by no branch are skipped
    // silently.
    asset.Call(game, game.Content);
   }
  }
 }
}
