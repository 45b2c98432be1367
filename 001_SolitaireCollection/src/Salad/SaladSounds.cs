/*
 * Plays game audio through XNA: sound effects as numbered pools of instances from AssetHelper,
 * looping background tracks played as effect instance 0, and songs through MediaPlayer.
 * CheckForMusic decides once whether the game may take over the media player, and the
 * music-as-effect methods also need MusicAllowed and MusicEnabled before they play or resume.
 * Fades are started by the Fade methods, which enable the component; Update then steps the volume
 * each frame from the settings' MusicVolume and disables the component again when no fade is left.
 * Effect methods check the settings' SFXEnabled and apply SFXVolume or MusicVolume when they play
 * or resume.
 */
using System;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Salad;

namespace Salad
{
    public class SaladSounds : GameComponent
    {
        public const float MUTE = 0.0f;
        public const string SILENCE = "sounds/silence";

        /// <summary>
        /// Set by CheckForMusic; until then the music-as-effect methods will not start or resume
        /// music.
        /// </summary>
        public bool MusicAllowed;
        public bool CheckedForMusic;

        public SaladSounds(SaladGame game) : base(null) 
        {
            MusicAllowed = false;
            CheckedForMusic = false;
        }

        /// <summary>
        /// Runs its check only once; the message box appears only when the game does not already
        /// control the media player.
        /// </summary>
        public void CheckForMusic()
        {
            if (!CheckedForMusic)
            {
                MusicAllowed = MediaPlayer.GameHasControl ||
                               (MessageBox.Show("Is it ok to stop currently playing music to play our background music?",
                    "Can play background music?",
                    MessageBoxButton.OKCancel) == MessageBoxResult.OK);

                // With consent, the user's music is paused and a silent song is started through
                // MediaPlayer.
                if (MusicAllowed)
                {
                    try {
                        MediaPlayer.Pause();
                        PlaySong(SILENCE);
                    } catch (Exception) {
                    }
                }

                CheckedForMusic = true;
            }
        }


        /// <summary>
        /// Fade state read by Update; the Time fields count elapsed time and the Total fields hold
        /// the full fade length.
        /// </summary>
        public TimeSpan TotalFadingInTime;
        public TimeSpan TotalFadingOutTime;
        public bool FadingIn;
        public bool FadingOut;
        public TimeSpan FadingInTime = TimeSpan.Zero;
        public TimeSpan FadingOutTime = TimeSpan.Zero;
        public string FadingInAsset = "";
        public string FadingOutAsset = "";

        /// <summary>
        /// Starts a fade from silence up to MusicVolume on every instance of the asset; a call
        /// during a running fade-in is ignored.
        /// </summary>
        public void FadeInMusicEffect(string asset, TimeSpan time)
        {
            if (FadingIn)
                return;

            SetSoundEffectVolume(asset, 0.0f);
            FadingIn = true;
            FadingInTime = TimeSpan.Zero;
            TotalFadingInTime = time;
            FadingInAsset = asset;

            // Turning the component on is what makes Update run and step the fade.
            Enabled = true;
        }

        /// <summary>
        /// Starts a fade from MusicVolume down to silence that ends by stopping instance 0 of the
        /// asset; a call during a running fade-out is ignored.
        /// </summary>
        public void FadeOutMusicEffect(string asset, TimeSpan time)
        {
            if (FadingOut)
                return;

            FadingOut = true;
            FadingOutTime = TimeSpan.Zero;
            TotalFadingOutTime = time;
            FadingOutAsset = asset;

            Enabled = true;
        }

        /// <summary>
        /// A fade-in is handled before a fade-out, so when both are set the fade-out waits until
        /// the fade-in has finished.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (FadingIn)
            {
                if (FadingInTime <= TotalFadingInTime)
                {
                    // The fraction of the fade that has passed: 250 ms of a 1000 ms fade gives t =
                    // 0.25 and a volume of a quarter of MusicVolume.
                    float t = (float) (FadingInTime.TotalMilliseconds / TotalFadingInTime.TotalMilliseconds);
                    float v = (float) MathHelper.Lerp(0.0f, AppSettingsManager.SaladSettings.MusicVolume, t);
                    SetSoundEffectVolume(FadingInAsset, v);
                    FadingInTime += gameTime.ElapsedGameTime;
                }
                else
                {
                    // Once the elapsed time passes the total, the exact target volume is set, so
                    // the fade ends on MusicVolume even if the last step fell short.
                    SetSoundEffectVolume(FadingInAsset, AppSettingsManager.SaladSettings.MusicVolume);

                    FadingIn = false;
                }
            }
            else if (FadingOut)
            {
                if (FadingOutTime <= TotalFadingOutTime)
                {
                    float t = (float) (FadingOutTime.TotalMilliseconds/TotalFadingOutTime.TotalMilliseconds);
                    // The volume is MusicVolume minus the fade-in curve: at t = 0.25 it is three
                    // quarters of MusicVolume.
                    float v = AppSettingsManager.SaladSettings.MusicVolume -
                              (float) MathHelper.Lerp(0.0f, AppSettingsManager.SaladSettings.MusicVolume, t);
                    SetSoundEffectVolume(FadingOutAsset, v);
                    FadingOutTime += gameTime.ElapsedGameTime;
                }
                else
                {
                    StopSoundEffectAsSong(FadingOutAsset, true);

                    FadingOut = false;
                }
            }
            else
            {
                // With no fade running, the component turns itself off until the next fade starts.
                Enabled = false;
            }
        }

        /// <summary>
        /// Like the other pool methods, walks instance numbers 0, 1, 2 and so on until AssetHelper
        /// returns null; only stopped instances are switched to looping.
        /// </summary>
        public void SetSoundToLoop(string asset)
        {
            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                if (sound.State == SoundState.Stopped)
                {
                    sound.IsLooped = true;
                }

                n++;
            }
        }

        public void SetSoundEffectVolume(string asset, float volume)
        {
            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                sound.Volume = volume;

                n++;
            }
        }

        public void PlaySong(string asset)
        {
            Song song = AssetHelper.GetSong(asset);
            MediaPlayer.Play(song);
        }

        public void PauseCurrentSong()
        {
            MediaPlayer.Pause();
        }

        /// <summary>
        /// Pauses every playing instance of the asset; nothing happens while effects are disabled
        /// in settings.
        /// </summary>
        public void PauseSoundEffect(string asset) {
            if (!AppSettingsManager.SaladSettings.SFXEnabled) {
                return;
            }

            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                if (sound.State == SoundState.Playing)
                {
                    sound.Pause();
                }

                n++;
            }
        }

        /// <summary>
        /// Resumes paused instances at the current SFXVolume, so a volume change made during the
        /// pause takes effect.
        /// </summary>
        public void ResumeSoundEffect(string asset)
        {
            if (!AppSettingsManager.SaladSettings.SFXEnabled)
			{
				return;
			}

            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                if (sound.State == SoundState.Paused)
                {
                    sound.Volume = AppSettingsManager.SaladSettings.SFXVolume;
                    sound.Resume();
                }

                n++;
            }
        }

        public void MuteSoundEffect(string asset)
        {
            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                sound.Volume = 0;

                n++;
            }
        }

        /// <summary>
        /// Restores the settings volume after MuteSoundEffect, using MusicVolume when isSong is set
        /// and SFXVolume otherwise.
        /// </summary>
        public void UnMuteSoundEffect(string asset, bool isSong)
        {
            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                sound.Volume = isSong ? AppSettingsManager.SaladSettings.MusicVolume : AppSettingsManager.SaladSettings.SFXVolume;

                n++;
            }
        }

        /// <summary>
        /// Plays the first stopped instance in the pool, so overlapping plays of one asset use
        /// separate instances; when every instance is busy, nothing plays.
        /// </summary>
        public void PlaySoundEffect(string asset)
        {
            if (!AppSettingsManager.SaladSettings.SFXEnabled)
			{
				return;
			}

            int n = 0;
            while (true) {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                if (sound.State == SoundState.Stopped)
                {
                    sound.Volume = AppSettingsManager.SaladSettings.SFXVolume;
                    sound.Play();
                    break;
                }

                n++;
            }
        }

        public void StopSoundEffect(string asset)
        {
            int n = 0;
            while (true)
            {
                SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, n);
                if (sound == null)
                {
                    break;
                }

                if (sound.State == SoundState.Playing)
                {
                    sound.Stop();
                }

                n++;
            }
        }

        /// <summary>
        /// Music played as a sound effect uses instance 0 only, and it starts only from the stopped
        /// state, so a call while it is playing or paused does nothing.
        /// </summary>
        public void PlaySoundEffectAsSong(string asset, bool looped)
        {
            SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, 0);
            if (sound.State == SoundState.Stopped && MusicAllowed && AppSettingsManager.SaladSettings.MusicEnabled)
            {
                sound.Volume = AppSettingsManager.SaladSettings.MusicVolume;
                if (sound.IsLooped != looped)
                {
                    sound.IsLooped = looped;
                }
                sound.Play();
            }
        }

        public void ResumeSoundEffectAsSong(string asset)
        {
            SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, 0);
            if (sound.State == SoundState.Paused && MusicAllowed && AppSettingsManager.SaladSettings.MusicEnabled)
            {
                sound.Volume = AppSettingsManager.SaladSettings.MusicVolume;
                sound.Resume();
            }
        }

        /// <summary>
        /// Pausing and stopping music as an effect also need MediaPlayer.GameHasControl, unlike
        /// playing and resuming, which check MusicAllowed.
        /// </summary>
        public void PauseSoundEffectAsSong(string asset)
        {
            SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, 0);
            if (sound.State == SoundState.Playing && MediaPlayer.GameHasControl)
            {
                sound.Pause();
            }
        }

        /// <summary>
        /// Stops instance 0 unless it is already stopped; forceStop is passed through to
        /// SoundEffectInstance.Stop, and a true value stops it at once.
        /// </summary>
        public void StopSoundEffectAsSong(string asset, bool forceStop = true)
        {
            SoundEffectInstance sound = AssetHelper.GetSoundEffectInstance(asset, 0);
            if (sound.State != SoundState.Stopped && MediaPlayer.GameHasControl)
            {
                sound.Stop(forceStop);
            }
        }
    }
}
