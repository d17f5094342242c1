// Stand-in for Microsoft.AppCenter with its Analytics and Crashes services: Start takes the app
// secret and sends nothing, as no analytics service is reached from here.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}
