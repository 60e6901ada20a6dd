using Android.Locations;
using VelveVan.Services;
using System.Linq;
using Android.Content;

namespace VelveVan
{
    /// <summary>
    /// Subscribes to App.Current.LocationService events, but only once the service reports it is
    /// connected.
    /// </summary>
    public class GetLocation    
    {
        Context MyContext;
        string LogTag = "LocationService";

        public GetLocation(Context MyContext)
        {
            this.MyContext = MyContext;

            // LocationService is touched only inside this callback, after the connection is
            // raised, not in the constructor itself.
            App.Current.LocationServiceConnected += (object sender, ServiceConnectedEventArgs e) =>
            {
                Android.Util.Log.Debug(LogTag, "ServiceConnected Event Raised");

                // notifies us of location changes from the system 
                App.Current.LocationService.LocationChanged += HandleLocationChanged;

                //notifies us of user changes to location provider (Ex: the user turns off GPS) 
                App.Current.LocationService.ProviderDisabled += HandleProviderDisabled;

                // Notifies us when the user turns a location provider back on.
                App.Current.LocationService.ProviderEnabled += HandleProviderEnabled;

                //notifies us of the changing status of a provider (Ex: GPS no longer available because 
                //the user is indoors      
                App.Current.LocationService.StatusChanged += HandleStatusChanged;
            };
        }
        public void HandleLocationChanged(object sender, LocationChangedEventArgs e)
        {
        }
        public void HandleProviderDisabled(object sender, ProviderDisabledEventArgs e)
        {
        }

        public void HandleProviderEnabled(object sender, ProviderEnabledEventArgs e)
        {
        }

        public void HandleStatusChanged(object sender, StatusChangedEventArgs e)
        {
        }

    }
}
