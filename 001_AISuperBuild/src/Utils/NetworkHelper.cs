using System.Net.NetworkInformation;

namespace AISuperBuild.Utils
{
    /// <summary>
    /// Quick local check before work that needs the network; callers only warn on false.
    /// </summary>
    public static class NetworkHelper
    {
        public static bool IsNetworkAvailable() => NetworkInterface.GetIsNetworkAvailable();
    }
}
