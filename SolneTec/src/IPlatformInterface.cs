using System.Threading.Tasks;

namespace SolneTec
{
    /// <summary>
    /// The platform's permission requests; MainActivity implements it on Android and hands itself
    /// over through MainPage.InitInterfaces.
    /// </summary>
    public interface IPlatformInterface
    {
        Task GetBluetoothAuth();
        bool HasBluetoothAuth();
        Task GetLocationAuth();
    }
}
