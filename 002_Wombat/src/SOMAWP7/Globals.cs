using System;
using System.Reflection;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Info;


namespace Wombat.SOMAWP7
{
    public class Globals
    {
        /// <summary>
        /// Request URL for Mobile Ad Request Protocol (MARP); SMAATO_AD_URL points it at another server.
        /// </summary>
        public static string HttpUrl = Environment.GetEnvironmentVariable("SMAATO_AD_URL") ?? "http://soma.smaato.net/oapi/reqAd.jsp";
        public static string appPath = "SOMA";
        public static int adImageCount = 0;
        public static int htmlFileCount = 0;

        /// <summary>
        /// Full name of the executing assembly
        /// </summary>
        public static string MyFullName;

        internal static Settings mySettings;

        /// <summary>
        /// Variable Device Parameters assigned by the Results of Device Queries at RTS Start
        /// </summary>
        public static string DeviceManufacturer;
        public static string DeviceName;
        public static string DeviceFirmwareVersion;
        public static string DeviceHardwareVersion;
        public static string AnonymousUserId;
        public static string userAgent;
        public static string client;
        public static string version;

        /// <summary>
        /// Initialize the Device Information Variables
        /// </summary>
        public static void InitializeGlobals(SomaAd somaAd)
        {
            // Initialize Global Settings
            // The Settings object is used to set and read in custom key and value pairs that apply to the entire Application

            mySettings = new Settings(somaAd);

            MyFullName = Assembly.GetExecutingAssembly().FullName;
            int indx = MyFullName.IndexOf("Version");

            // Only the major digit and, two places later, the minor digit are kept, so
            // "Version=1.2..." yields "120". A major or minor of two or more digits would be cut
            // short.
            version = MyFullName.Substring(indx + 8, 1);
            version = version + MyFullName.Substring(indx + 10, 1);
            version = version + "0";

            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            // The storage folder is created once and reused on later starts.
            if (!storage.DirectoryExists(appPath))
            {
                storage.CreateDirectory(appPath);
            }


            // These properties are read once here and then reused in the user agent for every
            // request.
            DeviceManufacturer = DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
            DeviceName = DeviceExtendedProperties.GetValue("DeviceName").ToString();
            DeviceFirmwareVersion = DeviceExtendedProperties.GetValue("DeviceFirmwareVersion").ToString();
            DeviceHardwareVersion = DeviceExtendedProperties.GetValue("DeviceHardwareVersion").ToString();

            Version osVersion = System.Environment.OSVersion.Version;
            // Major 8 gets the Windows Phone 8 browser identity; otherwise minor 0 means 7.0, and
            // any other minor is reported as 7.5.
            if ((osVersion.Major == 8))
            {
                userAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone OS 8.0; Trident/6.0; IEMobile/10.0; ARM; Touch; "
                             + DeviceManufacturer + "; " + DeviceName + ")";
                client = "sdkwp8-110";
            }
            else if ((osVersion.Minor== 0))
            {
                userAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.0; Trident/3.1; IEMobile/7.0; "
                             + DeviceManufacturer + "; " + DeviceName + ")";
                client = "sdkwp7-190";
            }
            else
            {
                userAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; "
                             + DeviceManufacturer + "; " + DeviceName + ")";
                client = "sdkwp7-190";
            }

            ErrorLog.Initialize();

        }

        /// <summary>
        /// Fails if InitializeGlobals has not run first, because mySettings is still null.
        /// </summary>
        public static void Dispose()
        {
            mySettings.Close();
        }

    }
}
