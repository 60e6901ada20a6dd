// Stand-in for Google Play services, not the real Xamarin bindings.
namespace Android.Gms.Common
{
	public class ConnectionResult { public const int Success = 0; }
	/// <summary>
	/// Always reports success here, whatever the device. Google Play services returns an error code
	/// when the services are missing or out of date.
	/// </summary>
	public class GoogleApiAvailability { public static GoogleApiAvailability Instance { get; } = new(); public int IsGooglePlayServicesAvailable(Context context) => 0; }
}

namespace Android.Gms.Common.Apis
{
	public class Api { }
	public static class CommonStatusCodes { public const int ResolutionRequired = 6; }
	public class Statuses
	{
		public int StatusCode { get; internal set; }
		public bool IsSuccess => StatusCode <= 0;
		public void StartResolutionForResult(Activity activity, int requestCode) => new Resolution(activity, requestCode).Show();
	}
	public class GoogleApiClient
	{
		IConnectionCallbacks C;
		/// <summary>
		/// Connection always succeeds, on the next UI-loop turn.
		/// </summary>
		public void Connect() => Device.Current.Post(() => C?.OnConnected(null));
		public interface IConnectionCallbacks { void OnConnected(Bundle connectionHint); void OnConnectionSuspended(int cause); }
		public interface IOnConnectionFailedListener { void OnConnectionFailed(ConnectionResult result); }
		public class Builder
		{
			readonly GoogleApiClient G = new();
			public Builder(Context context) { }
			public Builder AddApi(Api api) => this;
			public Builder AddConnectionCallbacks(IConnectionCallbacks listener) { G.C = listener; return this; }
			/// <summary>
			/// The listener is ignored, so connection failures are never reported.
			/// </summary>
			public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener) => this;
			public GoogleApiClient Build() => G;
		}
	}
}

namespace Android.Gms.Location
{
	using Android.Gms.Common.Apis;
	using Fix = Android.Locations.Location;
	public interface ILocationListener { void OnLocationChanged(Fix location); }
	public class LocationRequest
	{
		public const int PriorityHighAccuracy = 100;
		/// <summary>
		/// The interval and priority values are ignored, unlike with the real request.
		/// </summary>
		public LocationRequest SetInterval(long millis) => this;
		public LocationRequest SetFastestInterval(long millis) => this;
		public LocationRequest SetPriority(int priority) => this;
	}
	public class LocationSettingsRequest { public class Builder { public Builder AddLocationRequest(LocationRequest request) => this; public LocationSettingsRequest Build() => new(); } }
	public class LocationSettingsResult { public Statuses Status { get; internal set; } }
	public class FusedLocationProviderApi
	{
		public Fix GetLastLocation(GoogleApiClient client) => Device.Current.Fix;
		public Task RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener)
		{
			var d = Device.Current;
			var f = d.Fix;
			if (!d.Fused.Contains(listener)) d.Fused.Add(listener);
			if (d.Gps && f != null) d.Post(() => listener.OnLocationChanged(f));
			return Task.CompletedTask;
		}
	}
	public class SettingsApi
	{
		public Task<LocationSettingsResult> CheckLocationSettingsAsync(GoogleApiClient client, LocationSettingsRequest request) =>
			Task.FromResult(new LocationSettingsResult { Status = new() { StatusCode = Device.Current.Gps ? 0 : 6 } });
	}
	public static class LocationServices
	{
		public static Api API { get; } = new();
		public static FusedLocationProviderApi FusedLocationApi { get; } = new();
		public static SettingsApi SettingsApi { get; } = new();
	}
}
