using System.Linq;
using System.Windows.Input;

namespace AirScreenPCServer
{
    /// <summary>
    /// Records whether a touch digitizer is connected; touch input is forwarded to clients only when
    /// one is.
    /// </summary>
    class PQTouchDeviceSTListener
    {
        public PQTouchDeviceSTListener(MainViewer viewer)
        {
            AirScreenGlobalParameters.isPQDeviceConnected = Tablet.TabletDevices.Cast<TabletDevice>().Any(d => d.Type == TabletDeviceType.Touch);
        }
    }
}
