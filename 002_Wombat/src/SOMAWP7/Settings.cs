/*
 * Loads or creates two values kept in the application's isolated storage settings: an ownId and a
 * phoneNumberHash. The constructor reads each value under its key, generates and adds one when the
 * key is absent, then saves the settings so generated values persist across runs. A static lock
 * serializes construction across instances. Exceptions are passed to ErrorLog.PutError instead of
 * being thrown.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Cryptography;
using Microsoft.Phone.Info;
using System.Windows.Threading;
using System.Text;

namespace Wombat.SOMAWP7
{
    /// <summary>
    /// Type to wrap access to IsolatedStorageSettings only.
    /// </summary>
    internal class Settings
    {
        /// <summary>
        /// Key to set 
        /// </summary>
        const string ownIDName = "ownID";
        const string phoneNumberHashName = "phoneNumberHash";
        /// <summary>
        /// Holds the stored GUID string, or the newly generated one, once the constructor finishes.
        /// </summary>
        public string ownId;
        public string phoneNumberHash;
        IsolatedStorageSettings mySettings;

        /// <summary>
        /// Static, so every Settings instance shares it, since all of them use the same
        /// ApplicationSettings store.
        /// </summary>
        private static object SettingsLock = new Object();

        private byte[] DeviceUniqueId = new byte[20];

        /// <summary>
        /// Initialize contained IsolatedStorageSettings.ApplicationSettings object and
        /// retrieves or creates devices ownId.
        /// </summary>
        public Settings(SomaAd somaAd)
        {
            lock (SettingsLock)
            {
                try
                {
                    mySettings = IsolatedStorageSettings.ApplicationSettings;

                    if (mySettings.TryGetValue<string>(ownIDName, out ownId))
                    {
                        ownId = (string)mySettings[ownIDName];
                    }
                    else
                    {
                        // Generated only when no stored value exists; later runs read it back, so
                        // the id stays the same for the install.
                        ownId = Guid.NewGuid().ToString();
                        mySettings.Add(ownIDName, ownId);
                    }

                    if (mySettings.TryGetValue<string>(phoneNumberHashName, out phoneNumberHash))
                    {
                        phoneNumberHash = (string)mySettings[phoneNumberHashName];
                    }
                    else
                    {
                        Random randomNumber = new Random(1650234567);
                        SHA256 mySha256 = new SHA256Managed();
                        byte[] bArray = mySha256.ComputeHash(Encoding.BigEndianUnicode.GetBytes(randomNumber.ToString()));
                        StringBuilder sb = new StringBuilder();
                        foreach (byte t in bArray)
                        {
                            // {0:X} writes each byte without padding, so byte 0x0A adds "A" rather
                            // than "0A" and the result can be shorter than 64 characters.
                            sb.Append(string.Format("{0:X}", t));
                        }

                        phoneNumberHash = sb.ToString();
                        mySettings.Add(phoneNumberHashName, phoneNumberHash);
                    }   
                    // Persists any keys added above; without saving, a generated value could be
                    // lost and replaced by a different one next run.
                    mySettings.Save();
                }

                catch (IsolatedStorageException we)
                {
                    string reason = "";
                    if (we.Data != null)
                    {
                       reason = we.Data.ToString();
                    }
                    // PutError only composes an e-mail when somaAd.Debug is set; otherwise the
                    // error is dropped.
                    ErrorLog.PutError("Error processing settings.", we.Message, reason, we.StackTrace, somaAd);
                }
                catch (Exception e)
                {
                    string reason = "";
                    if (e.Data != null)
                    {
                        reason = e.Data.ToString();
                    }
                    ErrorLog.PutError("Error processing settings.", e.Message, reason, e.StackTrace, somaAd);
                }
            }
            
        }

        public void Close()
        {
        }
    }
}
