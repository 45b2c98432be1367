/*
 * Builds the identity sent with each session start and marks the platform to match. When a long
 * enough user property is present, the identity is a SHA-1 hash of part of it; otherwise it is a
 * random number. The DataContract attributes let these types be serialized with the data-contract
 * serializers.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Wombat
{
    [DataContract]
    public enum PlatformType
    {
        [EnumMember]
        WindowsPhone7,
        [EnumMember]
        WindowsPhone7Emulator,
        [EnumMember]
        Windows8,
        [EnumMember]
        Windows8Emulator,
    }

    /// <summary>
    /// Values count from 0 in declaration order, and the server's type line is cast straight to
    /// this enum, so type:3 means StandardWPBanner.
    /// </summary>
    internal enum AdType
    {
        Unknown,
        Fallback,
        AdsHidden,
        StandardWPBanner,
        FallbackToStandardWPBanner,
        InneractiveAdDeprecated
    }

    [DataContract]
    public sealed class WombatState
    {
        [DataMember]
        public string UserId;

        [DataMember]
        public PlatformType Platform;

        public static int CUR_VERSION = 1;

        [DataMember]
        public Int32 Version = CUR_VERSION;

        public WombatState()
        {
            //// attempt to get ANID payload
            string anid = Microsoft.Phone.Info.UserExtendedProperties.GetValue("ANID") as string;
            // The value needs at least 34 characters. Characters 2 through 33 are hashed and
            // Base64-encoded, so the first two and any tail do not affect the id.
            if ((anid != null) && (anid.Length >= 34))
            {
                anid = anid.Substring(2, 32);
                var enc = new UTF8Encoding();
                byte[] anidData = enc.GetBytes(anid);

                var sha1 = new SHA1Managed();
                byte[] sha1Hash = sha1.ComputeHash(anidData);

                UserId = Convert.ToBase64String(sha1Hash);
                Platform = PlatformType.WindowsPhone7;
            }
            else
            {
                // Next(2137483647) returns 0 to 2137483646, so the id ranges from 10000000 to
                // 2147483646, which still fits in an int.
                UserId = (((new Random()).Next(2137483647)) + 10000000).ToString(CultureInfo.InvariantCulture);
                Platform = PlatformType.WindowsPhone7Emulator;
            }
        }
    }

    [DataContract]
    public enum ElbeRexMode
    {
        [EnumMember]
        SessionTracking,
        [EnumMember]
        Advertising
    }
}
