// Stand-in for the Android platform and support library, not the real Xamarin bindings.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using Android.App;
global using Android.Content;
global using Android.OS;
global using Android.Views;
global using Android.Widget;
global using StandIn;

namespace Android.App
{
	public class ApplicationAttribute : Attribute { public string Label, Icon, Theme; }
	public class ActivityAttribute : ApplicationAttribute { public bool MainLauncher; }
	public class ServiceAttribute : Attribute { }
	public enum Result { Canceled = 0, Ok = -1 }
	public enum ProgressDialogStyle { Spinner }
	public class Application : ContextWrapper { public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { } public virtual void OnCreate() { } }
	public abstract class Service : ContextWrapper { public abstract IBinder OnBind(Intent intent); }
	public class Activity : ContextWrapper
	{
		internal View Root, Focus;
		public Intent Intent { get; set; }
		public LayoutInflater LayoutInflater => new();
		public View CurrentFocus => Focus;
		protected internal virtual void OnCreate(Bundle savedInstanceState) { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public void SetContentView(int layoutResID) => Root = Device.Current.Inflate(layoutResID);
		public T FindViewById<T>(int id) where T : View => Root?.FindViewById<T>(id);
		public void RunOnUiThread(Action action) => Device.Current.Run(action);
		public void Finish() => Device.Current.Finish(this);
		public void FinishAffinity() { foreach (var a in Device.Current.Stack.ToList()) a.Finish(); }
	}
	public class Dialog
	{
		internal Context Owner;
		public Dialog(Context context) => Owner = context;
		public void Show() => Device.Current.Open(this);
		public void Dismiss() => Device.Current.Close(this);
		/// <summary>
		/// Does nothing in this stub, unlike Android, where it sets whether a touch outside the
		/// dialog cancels it.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }
		internal virtual string Line => "";
		internal virtual bool Ok() => false;
		internal virtual void Back() => Dismiss();
	}
	public class AlertDialog : Dialog { public AlertDialog(Context context) : base(context) { } }
	public class ProgressDialog : AlertDialog
	{
		string M;
		public ProgressDialog(Context context) : base(context) { }
		public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
		{
			var d = new ProgressDialog(context) { M = message };
			d.Show();
			return d;
		}
		public void SetProgressStyle(ProgressDialogStyle style) { }
		internal override string Line => $"progress \"{M}\"";
		internal override void Back() { }
	}
}

namespace Android.Support.V7.App
{
	public class ActionBar { internal bool Up; public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => Up = showHomeAsUp; }
	public class AppCompatActivity : Activity { public ActionBar SupportActionBar { get; } = new(); public virtual bool OnSupportNavigateUp() => false; }
	public class AlertDialog : Dialog
	{
		string T, M, B;
		EventHandler<DialogClickEventArgs> H;
		AlertDialog(Context context) : base(context) { }
		internal override string Line => $"dialog \"{T}\" \"{M}\" [{B}]";
		internal override bool Ok() { Dismiss(); H?.Invoke(this, new()); return true; }
		public class Builder
		{
			readonly AlertDialog D;
			public Builder(Context context) => D = new(context);
			public Builder SetTitle(string title) { D.T = title; return this; }
			public Builder SetMessage(string message) { D.M = message; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { D.B = text; D.H = handler; return this; }
			public AlertDialog Create() => (AlertDialog)D.MemberwiseClone();
		}
	}
}

namespace Android.Content
{
	public abstract class Context
	{
		public const string TelephonyService = "phone", ConnectivityService = "connectivity", LocationService = "location", InputMethodService = "input_method";
		/// <summary>
		/// An unknown service name gives an InputMethodManager here, unlike Android, which returns
		/// null for names it does not support.
		/// </summary>
		public object GetSystemService(string name) => name switch
		{
			TelephonyService => new Android.Telephony.TelephonyManager(),
			ConnectivityService => new Android.Net.ConnectivityManager(),
			LocationService => new Android.Locations.LocationManager(),
			_ => new Android.Views.InputMethods.InputMethodManager()
		};
		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
		public void StartActivity(Intent intent) => Device.Current.Start(intent);
		/// <summary>
		/// Ignores the receiver and filter and always returns an intent with the battery level out
		/// of 100, unlike Android, which returns the last matching sticky broadcast or null.
		/// </summary>
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) =>
			new Intent(filter.Action).PutExtra("level", Device.Current.Battery).PutExtra("scale", 100);
	}
	public class ContextWrapper : Context { }
	public class Intent
	{
		public const string ActionView = "android.intent.action.VIEW", ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
		internal string Action, Package, Class;
		internal Android.Net.Uri Data;
		internal Type Component;
		readonly Dictionary<string, int> X = new();
		public Intent() { }
		public Intent(string action) => Action = action;
		public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;
		public Intent(Context packageContext, Type type) => Component = type;
		public Intent PutExtra(string name, int value) { X[name] = value; return this; }
		public int GetIntExtra(string name, int defaultValue) => X.TryGetValue(name, out var v) ? v : defaultValue;
		public Intent SetClassName(string packageName, string className) { Package = packageName; Class = className; return this; }
	}
	public class IntentFilter { internal string Action; public IntentFilter(string action) => Action = action; }
	public abstract class BroadcastReceiver { }
	public class DialogClickEventArgs : EventArgs { }
}
namespace Android.Content.PM { public enum ScreenOrientation { Portrait = 1 } }
namespace Android.Webkit { public class URLUtil { } }
namespace Android.OS { public class Bundle { } public interface IBinder { } }
namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer }
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResourceDesignerAttribute : Attribute { public ResourceDesignerAttribute(string fullName) => FullName = fullName; public string FullName { get; } public bool IsApplication { get; set; } }
}
namespace Android.Net
{
	public class Uri { string S; public static Uri Parse(string uriString) => new() { S = uriString }; public override string ToString() => S; }
	/// <summary>
	/// Always true in this stub; on Android it reflects the network's actual connection state.
	/// </summary>
	public class NetworkInfo { public bool IsConnected => true; }
	public class ConnectivityManager { public NetworkInfo ActiveNetworkInfo => Device.Current.Network ? new() : null; }
}
namespace Android.Provider { public static class Settings { public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS"; } }
namespace Android.Util { public static class Log { public static int Debug(string tag, string msg) => 0; } }
namespace Java.Text
{
	/// <summary>
	/// Formats in the invariant culture, so the decimal mark is always a dot, unlike Java's
	/// DecimalFormat(pattern), which uses the default locale's symbols.
	/// </summary>
	public class DecimalFormat { readonly string P; public DecimalFormat(string pattern) => P = pattern; public string Format(double number) => number.ToString(P, System.Globalization.CultureInfo.InvariantCulture); }
}
namespace Android.Views.InputMethods
{
	public enum HideSoftInputFlags { None }
	public class InputMethodManager { public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => true; }
}
namespace Android.Telephony
{
	public enum PhoneStateListenerFlags { None = 0, SignalStrengths = 256 }
	public class SignalStrength { public int GsmSignalStrength { get; internal set; } }
	public class PhoneStateListener { public virtual void OnSignalStrengthsChanged(SignalStrength signalStrength) { } }
	public class TelephonyManager
	{
		public void Listen(PhoneStateListener listener, PhoneStateListenerFlags events)
		{
			var d = Device.Current;
			if (events == 0) { d.Phones.Remove(listener); return; }
			d.Phones.Add(listener);
			d.Post(() => { if (d.Phones.Contains(listener)) listener.OnSignalStrengthsChanged(new() { GsmSignalStrength = d.Signal }); });
		}
	}
}
