/*
 * Keeps one SaladSettings and one AppSettings object in static fields and persists them together
 * in a single isolated-storage file as a two-element array. LoadSettings must run before the
 * AppSettings and SaladSettings properties are read, since both return null until then. It reads
 * the file when present, otherwise writes fresh defaults, and falls back to new defaults whenever
 * loading throws or yields a null element. SaveSettings rewrites the whole file from the current
 * objects, and CreatePlayerId supplies the id that each new SaladSettings gets.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Phone.Info;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using SolitaireCollection;

namespace Salad
{
 /// <summary>
 /// This class manages AppSettings and SaladSettings
 /// </summary>
 public static class AppSettingsManager
 {
  // string used for getting/creating local isolated storage.
  static string LocalFileName = @"settings.dat";

  static SaladSettings _saladSettings = null;
  static AppSettings _appSettings = null;

  public static AppSettings AppSettings
  {
   get { return _appSettings; }
  }
  public static SaladSettings SaladSettings
  {
   get { return _saladSettings; }
  }
  /// <summary>
  /// True only when the settings came from an existing file; it is reset to false whenever defaults
  /// are created.
  /// </summary>
  static public bool LoadedPastGame = false;

  public static string CreatePlayerId()
  {
   // With a value longer than 35 characters, the 32 characters from index 2 are SHA-1 hashed into
   // a stable 28-character Base64 id; otherwise a random decimal id is returned, which differs on
   // every call.
   string anidString = UserExtendedProperties.GetValue("ANID") as string;
   if (anidString != null && anidString.Length > 35)
   {
    anidString = anidString.Substring(2, 32);
    UTF8Encoding encoding = new UTF8Encoding();
    byte[] bytes = encoding.GetBytes(anidString);

    SHA1 sha1 = new SHA1Managed();
    byte[] hash = sha1.ComputeHash(bytes);

    string hashString = Convert.ToBase64String(hash);
    return hashString;
   }
   else
   {
    Random r = new Random();
    // Next(2137483647) gives 0 to 2137483646, so the id ranges from 10000000 to 2147483646 and the
    // sum stays below int.MaxValue.
    return (r.Next(2137483647) + 10000000).ToString(System.Globalization.CultureInfo.InvariantCulture);
   }
  }

  public static void LoadSettings()
  {
   try
   {
    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
    {
     if (!store.FileExists(LocalFileName))
     {
      _appSettings = new AppSettings();
      _saladSettings = new SaladSettings();
      SaveObject(store);
      LoadedPastGame = false;
     }
     else
     {
      LoadObject(store);
      LoadedPastGame = true;
     }
    }
   }
   catch (Exception)
   {
    //something went really wrong and a file is corrupted
    //later when something queries the settings it'll be set to default
   }
   // Covers both an exception thrown during load and a file that deserialized but whose elements
   // were missing or of the wrong type.
   if (_appSettings == null || _saladSettings == null)
   {
    _appSettings = new AppSettings();
    _saladSettings = new SaladSettings();
    LoadedPastGame = false;
   }
  }

  public static void SaveSettings()
  {
   try
   {
    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
    {
     SaveObject(store);
    }
   }
   catch (Exception)
   {
   }
  }

  static DataContractSerializer GetSerializer()
  {
   // The known types from AppSettings.SerializationTypes let the serializer write and read the
   // concrete objects held in the object array.
   DataContractSerializer serializer
     = new DataContractSerializer(typeof(object[]), AppSettings.SerializationTypes);
   return serializer;
  }

  static void SaveObject(IsolatedStorageFile store)
  {
   DataContractSerializer serializer = GetSerializer();

   // FileMode.Create truncates any existing file, so each save replaces the previous contents
   // entirely.
   using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(LocalFileName, System.IO.FileMode.Create, store))
   {
    // Element order matters: LoadObject reads index 0 as SaladSettings and index 1 as AppSettings.
    serializer.WriteObject(stream, new object[] { _saladSettings, _appSettings });
   }
  }

  static void LoadObject(IsolatedStorageFile store)
  {
   DataContractSerializer serializer = GetSerializer();

   using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(LocalFileName, FileMode.Open, store))
   {
    // If the root is not an object array, nothing is assigned and both fields keep their previous
    // values.
    object[] a = serializer.ReadObject(stream) as object[];
    if (a != null)
    {
     _saladSettings = a[0] as SaladSettings;
     _appSettings = a[1] as AppSettings;
    }
   }
  }
 }
}
