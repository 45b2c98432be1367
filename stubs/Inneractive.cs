// Stand-in for the Inneractive ad SDK: only the members Wombat calls. There is no ad network here:
// the control prints the banner it would show, or raises AdFailed when its app key is empty, on the
// frame after it is made (its handlers are attached by then).
using System;
using System.Collections.Generic;
using System.Windows;

namespace Inneractive.Ad
{
    public delegate void InneractiveAdEventHandler(object sender);

    public static class InneractiveAd
    {
        public enum IaAdType
        {
            IA_SMART_BANNER,
        }

        public enum IaAdAlignment
        {
            Top,
        }

        public enum IaOptionalParams
        {
            Key_Align,
            Key_Width,
            Key_Height,
        }
    }
}

namespace Inneractive.Nokia.Ad
{
    using Inneractive.Ad;
    using Params = Inneractive.Ad.InneractiveAd.IaOptionalParams;

    public class InneractiveAd : FrameworkElement
    {
        public InneractiveAd(string appId, Inneractive.Ad.InneractiveAd.IaAdType adType, int reloadTime, Dictionary<Params, string> optionalParams)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (string.IsNullOrEmpty(appId))
                {
                    Console.WriteLine("inneractive: no app key, ad request refused");
                    AdFailed?.Invoke(this);
                }
                else
                {
                    Console.WriteLine("inneractive: " + adType + " of app key " + appId + ", " + optionalParams[Params.Key_Width] + "x" + optionalParams[Params.Key_Height]
                        + " aligned " + optionalParams[Params.Key_Align] + ", every " + reloadTime + " s, margin " + GetValue(MarginProperty) + ", " + Visibility);
                }
            });
        }

        public event InneractiveAdEventHandler AdFailed;
        public event InneractiveAdEventHandler DefaultAdReceived;
    }
}
