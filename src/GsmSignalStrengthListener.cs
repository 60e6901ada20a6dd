using Android.Telephony;

namespace VelveVan
{
    /// <summary>
    /// Raises SignalStrengthChanged with the GSM signal strength (0 to 31, 99 when unknown).
    /// </summary>
    public class GsmSignalStrengthListener : PhoneStateListener
    {
        public delegate void SignalStrengthChangedDelegate(int strength);

        public event SignalStrengthChangedDelegate SignalStrengthChanged;

        public override void OnSignalStrengthsChanged(SignalStrength newSignalStrength)
        {
            if (SignalStrengthChanged != null)
            {
                SignalStrengthChanged(newSignalStrength.GsmSignalStrength);
            }
        }
    }
}
