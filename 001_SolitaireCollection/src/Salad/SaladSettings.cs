using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using SolitaireCollection;

namespace Salad
{
 /// <summary>
 /// Settings currently represents a grouping of settings that belong to
 /// a provider that implements this type. Interpreting the type of settings object
 /// would need to be done ad hoc in the actions themselves, and keep in mind
 /// that the saved object itself is tied to an array (coming from AppSettings.cs right now);
 /// </summary>
 public class SaladSettings
 {
  /// <summary>
  /// These fields are written into settings.dat as element 0 of the saved object array.
  /// </summary>
  [DataMember]
  public string PlayerName = "Player";
  [DataMember]
  public string PlayerId;
  [DataMember]
  public int AllTimeRankFlag = 0;

  [DataMember]
  public int WeeklyRankFlag = 0;

  [DataMember]
  public bool SFXEnabled = true;
  [DataMember]
  public bool MusicEnabled = true;
  [DataMember]
  public float MusicVolume = 0.5f;
  [DataMember]
  public float SFXVolume = 0.5f;


  /// <summary>
  /// Runs only for fresh settings; when settings are loaded the stored PlayerId is kept, because
  /// DataContractSerializer does not call this constructor.
  /// </summary>
  public SaladSettings()
  {
   PlayerId = AppSettingsManager.CreatePlayerId();
  }
 }
}
