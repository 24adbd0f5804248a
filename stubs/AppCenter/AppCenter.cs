// Plain stand-in for the App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), which the package
// registry does not serve. It sends nothing anywhere: Start records the services started,
// and TrackEvent keeps the events in memory once the analytics service has been started.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly List<Type> StartedServices = new List<Type>();

        public static void Start(string appSecret, params Type[] services)
        {
            StartedServices.AddRange(services);
        }

        internal static bool IsStarted(Type service) => StartedServices.Contains(service);
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        private static readonly List<KeyValuePair<string, IDictionary<string, string>>> Events =
            new List<KeyValuePair<string, IDictionary<string, string>>>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (AppCenter.IsStarted(typeof(Analytics)))
            {
                lock (Events)
                {
                    Events.Add(new KeyValuePair<string, IDictionary<string, string>>(name, properties));
                }
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
