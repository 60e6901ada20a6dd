/*
 * Turns each ILocationListener callback from the system into a matching C# event, raised with this
 * service as sender and the callback's arguments wrapped in the event args.
 */
using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;

namespace VelveVan.Services
{
    /// <summary>
    /// Passes the system's location callbacks on as events.
    /// </summary>
    [Service]
    public class LocationService : Service, ILocationListener
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw a NullReferenceException.
        /// </summary>
        public event EventHandler<LocationChangedEventArgs> LocationChanged = delegate { };
        public event EventHandler<ProviderDisabledEventArgs> ProviderDisabled = delegate { };
        public event EventHandler<ProviderEnabledEventArgs> ProviderEnabled = delegate { };
        public event EventHandler<StatusChangedEventArgs> StatusChanged = delegate { };

        public override IBinder OnBind(Intent intent)
        {
            // A null binder means clients binding to this service get no interface back.
            return null;
        }

        public void OnLocationChanged(Location location)
        {
            LocationChanged(this, new LocationChangedEventArgs(location));
        }

        public void OnProviderDisabled(string provider)
        {
            ProviderDisabled(this, new ProviderDisabledEventArgs(provider));
        }

        public void OnProviderEnabled(string provider)
        {
            ProviderEnabled(this, new ProviderEnabledEventArgs(provider));
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
            StatusChanged(this, new StatusChangedEventArgs(provider, status, extras));
        }
    }
}
