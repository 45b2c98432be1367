using System;
using System.Text;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;

namespace Wombat.SOMAWP7
{
/// <summary>
/// Convenience Static Type to allow the interim debugging
/// information to be isolated, captured and separated
/// </summary>
    internal class ErrorLog
    {
/// <summary>
/// Idempotent Static Initialization Call
/// </summary>

        public static bool Initialize()
        {
           return true; 
        }

/// <summary>
/// Compose an Error Report E-mail when debugging is enabled
/// </summary>
/// <param name="Error">One line Error Title Message</param>
/// <param name="Reason">Error Reason Message</param>
/// <param name="Response">Host Error Response Code and Error Message</param>
        public static void PutError(string Error, string Reason, string Response, string sXML, SomaAd somaAd)
        {
            try
            {
                // Nothing is composed unless Debug is on; release builds drop the report silently.
                if (somaAd.Debug)
                {
                    DateTime myDateTime = DateTime.Now;
                    // Six fractional digits give a timestamp such as 2012-03-04 05:06:07.123456,
                    // keeping close reports apart.
                    string sTime = myDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                    EmailComposeTask mailComposer = new EmailComposeTask();
                    mailComposer.To = "errorreports@support.example";
                    mailComposer.Subject = "SOMA Error Report";

                    StringBuilder sb = new StringBuilder();
                    sb.Append(" ");
                    sb.Append("SOMA Error " + sTime + " - " + Globals.MyFullName + "\r\n\r\n");
                    sb.Append("Pub:" + somaAd.Pub + "\r\n");
                    sb.Append("Adspace:" + somaAd.Adspace + "\r\n\r\n");
                    sb.Append("Error: " + Error + "\r\n\r\n");
                    sb.Append("Reason: " + Reason + "\r\n\r\n");
                    sb.Append("Response: " + Response + "\r\n\r\n");
                    sb.Append(sXML);
                    sb.Append(" ");
                    mailComposer.Body = sb.ToString();
                    // Show opens a draft for the user to send; nothing is sent without the user.
                    mailComposer.Show();
                }
            }
            catch
            { }

        }

        private static void Close()
        {
        }
    }
}
