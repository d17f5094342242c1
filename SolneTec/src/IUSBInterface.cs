namespace SolneTec
{
    /// <summary>
    /// The platform's USB serial link to the ground station; MainActivity implements it on Android
    /// and hands itself over through MainPage.InitInterfaces.
    /// </summary>
    public interface IUSBInterface
    {
        int USB_GetAuth(int device);
        bool USB_OpenPort(int device);
        int USB_SendData(string str);
        byte[] USB_GetData();
        int USB_DataReceived();
        void USB_ClosePort();
    }
}
