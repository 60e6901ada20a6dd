// Stand-in for Android locations, not the real Xamarin bindings.
namespace Android.Locations;

public enum Availability { OutOfService, TemporarilyUnavailable, Available }
public class Location
{
	public Location(string provider) => Provider = provider;
	public string Provider { get; set; }
	public double Latitude { get; set; }
	public double Longitude { get; set; }
	public long Time { get; set; }
}
public interface ILocationListener
{
	void OnLocationChanged(Location location);
	void OnProviderDisabled(string provider);
	void OnProviderEnabled(string provider);
	void OnStatusChanged(string provider, Availability status, Bundle extras);
}
public class LocationChangedEventArgs : EventArgs { public LocationChangedEventArgs(Location location) => Location = location; public Location Location { get; } }
public class ProviderDisabledEventArgs : EventArgs { public ProviderDisabledEventArgs(string provider) => Provider = provider; public string Provider { get; } }
public class ProviderEnabledEventArgs : EventArgs { public ProviderEnabledEventArgs(string provider) => Provider = provider; public string Provider { get; } }
public class StatusChangedEventArgs : EventArgs
{
	public StatusChangedEventArgs(string provider, Availability status, Bundle extras) { Provider = provider; Status = status; Extras = extras; }
	public string Provider { get; }
	public Availability Status { get; }
	public Bundle Extras { get; }
}
public class LocationManager
{
	public const string GpsProvider = "gps";
	/// <summary>
	/// Any provider other than gps gives false in this stub, unlike Android, where each provider,
	/// such as network, reports its own enabled setting.
	/// </summary>
	public bool IsProviderEnabled(string provider) => provider == GpsProvider && Device.Current.Gps;
}
