/*
 * Event data carrying the IBinder for App.LocationServiceConnected handlers.
 */
using System;
using Android.OS;

namespace VelveVan.Services
{
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
