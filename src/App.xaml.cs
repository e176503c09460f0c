using System.Windows;

namespace VBotScanDevice
{
    public partial class App : Application
    {
    }
}
