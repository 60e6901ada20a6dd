/*
 * Launcher activity that signs a driver in and starts reporting the device's location. OnResume
 * reads the local EmpLogin table and, if its first row is marked logged in, copies the stored
 * credentials into App and jumps straight to Main. Otherwise the login button checks the input,
 * connectivity and location, then runs CheckLogin on a background thread. CheckLogin waits for a
 * location fix, posts the credentials as JSON through App.SendJson, and on success saves the
 * driver's details to EmpLogin before opening Main. In parallel, a Play Services location client
 * feeds DescribeLocation, which writes position, signal strength and battery level into App
 * statics and calls App.SendLocation.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VelveVan.Services;
using Mono.Data.Sqlite;
using System.Threading;
using System.IO;
using Android.Support.V7.App;
using Android.Locations;
using Android.Gms.Common;
using AlertDialog = Android.App.AlertDialog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Android.Webkit;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using static Android.Gms.Common.Apis.GoogleApiClient;

namespace VelveVan
{
    /// <summary>
    /// MainLauncher = true makes this the activity that opens when the app starts.
    /// </summary>
    [Activity(Label = "VelveVan - Driver Login", Icon = "@drawable/Icon", Theme = "@style/Theme.Activity", MainLauncher = true)]
    public class Login : AppCompatActivity, IConnectionCallbacks, IOnConnectionFailedListener, global::Android.Gms.Location.ILocationListener
    {
        // Reference Objects //

        private Android.Support.V7.App.AlertDialog.Builder MsgBox;
        /// <summary>
        /// Built in OnCreate and rebuilt by BtnLogin_Click when location is off; either way its
        /// callbacks arrive in OnConnected or OnConnectionFailed below.
        /// </summary>
        private global::Android.Gms.Common.Apis.GoogleApiClient googleApiClient;

        private Android.Telephony.TelephonyManager _telephonyManager;
       
        /// <summary>
        /// Subscribed only while a reading is wanted: DisplaySignalStrength attaches it and
        /// HandleSignalStrengthChangedDelegate detaches it after the first value.
        /// </summary>
        private GsmSignalStrengthListener _signalStrengthListener;

        // Local Objects //

        private ProgressDialog ProgBar;

        // Database Objects //

        private SqliteConnection SQLConn = null;
        /// <summary>
        /// The connection and command are created in OnResume and reused by CheckLogin, which
        /// reopens SQLConn rather than making a new one, so CheckLogin depends on OnResume having
        /// run first.
        /// </summary>
        private SqliteCommand SQLCommand = null;
        private SqliteDataReader SQLReader = null;

        // Local Widgets //

        private LinearLayout MainLayout;
        private EditText TxtUserName;
        private EditText TxtPassword;
        private Button BtnLogin;
        private TextView BtnForgot;
        private TextView BtnCreate;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                MsgBox = new Android.Support.V7.App.AlertDialog.Builder(this);
                MsgBox.SetTitle("Warning ...");
                // The single builder is reused for every warning: the title stays "Warning ..."
                // and each SetMessage call replaces the previous text before Create().Show().
                MsgBox.SetPositiveButton("OK", (senderAlert, args) => { return; });

                // Set our view from the "login" layout resource
                SetContentView(Resource.Layout.Login);

                googleApiClient = new global::Android.Gms.Common.Apis.GoogleApiClient.Builder(this)
                        .AddApi(global::Android.Gms.Location.LocationServices.API)
                        .AddConnectionCallbacks(this)
                        .AddOnConnectionFailedListener(this)
                        .Build();
                // Connect returns at once; OnConnected is called later once Play Services is
                // reachable, which is where location updates begin.
                googleApiClient.Connect();

                _telephonyManager = (Android.Telephony.TelephonyManager)GetSystemService(Context.TelephonyService);

                _signalStrengthListener = new GsmSignalStrengthListener();

                // GET SCREEN HANDLES //

                MainLayout = FindViewById<LinearLayout>(Resource.Id.MainLayout);

                // Get our button from the layout resource, and attach an event to it
                TxtUserName = FindViewById<EditText>(Resource.Id.TxtNumber);
                TxtPassword = FindViewById<EditText>(Resource.Id.TxtPIN);
                BtnLogin = FindViewById<Button>(Resource.Id.BtnLogin);
                BtnLogin.Click += BtnLogin_Click;

                BtnForgot = FindViewById<TextView>(Resource.Id.BtnForgot);
                BtnForgot.Click += BtnForgot_Click;

                BtnCreate = FindViewById<TextView>(Resource.Id.BtnCreate);
                BtnCreate.Click += BtnCreate_Click;
                MainLayout.Visibility = ViewStates.Visible;
            }
            catch (Exception ex)
            {
                MainLayout.Visibility = ViewStates.Visible;
                MsgBox.SetMessage("App Loading Failed ..." + ex.Message);
                MsgBox.Create().Show();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Set inside the try but acted on in the finally, so navigation happens only after the
            // reader and connection are closed.
            bool blnNavigate = false;

            // A missing Play Services install only produces a warning; the auto-login check below
            // still runs.
            if (!App.IsPlayServicesAvailable(this))
            {
                MainLayout.Visibility = ViewStates.Visible;
                MsgBox.SetMessage("App Notifications Are Disabled - Please Enable");
                MsgBox.Create().Show();
            }

            try
            {
                SQLConn = new SqliteConnection(App.DBConn);
                SQLConn.Open();

                // CHECK IF USER IS ALREADY REGISTERED //

                SQLCommand = SQLConn.CreateCommand();
                // The query has no WHERE clause, so only the first row returned is examined.
                SQLCommand.CommandText = "SELECT UserName, Password, LoginStatus, EmpID FROM EmpLogin";
                SQLReader = SQLCommand.ExecuteReader();

                if (SQLReader.HasRows)
                {
                    // AUTO NAVIGATE TO NEXT SCREEN //

                    SQLReader.Read();

                    // Column 2 is LoginStatus; 1 means a previous login succeeded (CheckLogin
                    // writes 1), so the saved credentials are reused without contacting the
                    // server.
                    if (SQLReader.GetInt16(2) == 1)
                    {
                        TxtUserName.Enabled = false;
                        TxtPassword.Enabled = false;

                        // HIDE LAYOUT UNTIL LOADED //

                        MainLayout.Visibility = ViewStates.Invisible;

                        TxtUserName.Text = SQLReader.GetString(0);
                        TxtPassword.Text = SQLReader.GetString(1);
                        App.DriverID = SQLReader.GetInt32(3);
                        App.DriverUserName = TxtUserName.Text;
                        App.DriverPassword = TxtPassword.Text;

                        // Marks the moment the credentials were loaded.
                        App.DriverRefreshTime = DateTime.Now;

                        // SET NAVIGATION FLAG //

                        blnNavigate = true;
                    }
                }
            }
            catch (Exception Ex)
            {
                MainLayout.Visibility = ViewStates.Visible;
                MsgBox.SetMessage("App Auto Login Failed - Try Again - " + Ex.Message);
                MsgBox.Create().Show();
            }
            finally
            {
                // CLOSE DATABASE CONNECTION //

                if (!(SQLReader == null)) if (!SQLReader.IsClosed) SQLReader.Close();
                // Closing here means CheckLogin finds a closed connection and must open it again
                // itself.
                if (!(SQLConn == null)) if (SQLConn.State == System.Data.ConnectionState.Open) SQLConn.Close();

                // PERFORM NAVIGATION //

                if (blnNavigate)
                {
                    // CLEAR ALL PREVIOUS ACTIVITIES //

                    FinishAffinity();

                    // SHOW MAIN SCREEN //

                    StartActivity(typeof(Main));
                }
            }
        }

        private void BtnLogin_Click(object sender, EventArgs e)
        {
            // Checks run in order (user name, PIN, connectivity, location) and the first failure
            // shows a message and stops.
            if (TxtUserName.Text.Length <= 0)
            {
                MainLayout.Visibility = ViewStates.Visible;
                MsgBox.SetMessage("Please Enter Your Mobile Number !");
                MsgBox.Create().Show();
                return;
            }

            if (TxtPassword.Text.Length <= 0)
            {
                MainLayout.Visibility = ViewStates.Visible;
                MsgBox.SetMessage("Please Enter Pin Code !");
                MsgBox.Create().Show();
                return;
            }

            if (!App.IsConnected(this))
            {
                MainLayout.Visibility = ViewStates.Visible;

                var builder = new Android.Support.V7.App.AlertDialog.Builder(this);
                builder.SetTitle("Internet Connectivity is Not Available");
                builder.SetMessage(" Enable Wifi or Mobile Data To Proceed");
                // The Enable button sends the user to the system Wi-Fi settings; they must tap
                // Login again afterwards.
                builder.SetPositiveButton("Enable", (senderAlert, args) => {
                    Intent td = new Intent(Android.Provider.Settings.ActionWifiSettings);
                    StartActivity(td);
                });
                var dialog = builder.Create();
                // The dialog cannot be dismissed by tapping outside it.
                dialog.SetCanceledOnTouchOutside(false);
                dialog.Show();
                return;
            }

            if (!App.IsLocationOn(this))
            {
                MainLayout.Visibility = ViewStates.Visible;
                // With location off, the client is rebuilt and reconnected so OnConnected runs
                // CheckLocationAvailability, which can show the system prompt to turn location on.
                // Login itself does not continue; the user must tap the button again.
                googleApiClient = new global::Android.Gms.Common.Apis.GoogleApiClient.Builder(this)
                        .AddApi(global::Android.Gms.Location.LocationServices.API)
                        .AddConnectionCallbacks(this)
                        .AddOnConnectionFailedListener(this)
                        .Build();
                googleApiClient.Connect();
                return;
            }

            // HIDE KEYBOARD //

            App.CloseKeyboard(this);

            // SETUP PROGRESS BAR //

            ProgBar = ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            // The dialog is indeterminate and not cancelable, so it stays up until the background
            // thread dismisses it.
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);

            // The network call and the location wait run off the UI thread. Because CheckLogin
            // catches its own exceptions, the dismiss line after it is reached on success and on
            // failure.
            new Thread(new ThreadStart(delegate
            {
                CheckLogin();

                RunOnUiThread(() => ProgBar.Dismiss());

            })).Start();
        }

        private void CheckLogin()
        {
            // Result protocol read in the finally: "" means nothing more to show, "Login_Done"
            // means success, and any other text is an error message for the user.
            string MsgResult = "";

            // DRIVER ID //
            int DriverID = 0;

            try
            {
                string DriverName;
                string JsonData;

                // SEEK GEO-LOCATION //

                while (!App.CheckLocation() && DriverID < 100)
                {
                    // DriverID doubles as the retry counter here: at most 100 tries of 100 ms, so
                    // about 10 seconds of waiting for App.CheckLocation to succeed.
                    DriverID++;
                    Thread.Sleep(100);
                }

                // The return still runs the finally, which shows "Unable To Login - No Location".
                if (!App.CheckLocation())
                {
                    MsgResult = "No Location";
                    return;
                }

                DriverName = "";

                // SEND LOGIN REQUEST //

                JsonData = App.GetJson("Login", TxtUserName.Text, TxtPassword.Text);
                // The [ExtraJson] placeholder in the template is replaced with nothing, so the
                // login request carries no extra fields.
                JsonData = JsonData.Replace("[ExtraJson]", "");
                JsonData = App.SendJson(JsonData);

                // An empty reply is reported as a connection failure.
                if (JsonData == "")
                {
                    MsgResult = "Unable To Login - Can't Connect";
                }
                else if (JsonData.IndexOf("JSON Error", StringComparison.Ordinal) >= 0)
                {
                    // Shows only the text after the marker: a reply of "JSON Error - Timeout"
                    // becomes "Unable To Login - Timeout".
                    MsgResult = "Unable To Login - " + JsonData.Substring(JsonData.IndexOf("JSON Error - ", StringComparison.Ordinal) + "JSON Error - ".Length);
                }
                else
                {
                    JObject Response = JObject.Parse(JsonData);

                    // The server reply has a Head.Document.DocType; "Error" means Body.Message
                    // holds the reason, and any other value means Body carries DriverID and
                    // DriverName.
                    if ((string)Response["Head"]["Document"]["DocType"] == "Error")
                    {
                        MsgResult = (string)Response["Body"]["Message"];
                    }
                    else
                    {
                        // This overwrites the retry count left in DriverID by the wait loop.
                        DriverID = (int)Response["Body"]["DriverID"];
                        DriverName = (string)Response["Body"]["DriverName"];
                    }
                }

                // SAVE LOGIN DETAILS //

                if (MsgResult == "")
                {
                    // Reopens the connection that OnResume created and closed; SQLCommand is still
                    // bound to it.
                    SQLConn.Open();
                    SQLCommand.CommandType = System.Data.CommandType.Text;

                    App.DriverUserName = TxtUserName.Text;
                    App.DriverPassword = TxtPassword.Text;
                    App.DriverRefreshTime = DateTime.Now;

                    // With no WHERE clause every row in EmpLogin is overwritten. If the table has
                    // no rows nothing is stored, and the next OnResume will not auto-login.
                    SQLCommand.CommandText = "UPDATE EmpLogin SET  EmpID       =  @EmpID" +
                                             ", EmpName     = @EmpName" +
                                             ", UserName    = @UserName" +
                                             ", Password    = @Password" +
                                             ", LoginStatus = 1";
                    // The command object is shared with OnResume, so earlier parameters are
                    // cleared first.
                    SQLCommand.Parameters.Clear();
                    SQLCommand.Parameters.AddWithValue("@EmpID", DriverID);
                    SQLCommand.Parameters.AddWithValue("@EmpName", DriverName);
                    SQLCommand.Parameters.AddWithValue("@UserName", TxtUserName.Text);
                    SQLCommand.Parameters.AddWithValue("@Password", TxtPassword.Text);
                    SQLCommand.ExecuteNonQuery();

                    MsgResult = "Login_Done";
                }
            }
            catch (Exception Ex)
            {
                // Exceptions are shown here directly. MsgResult keeps the value it had, so if it
                // is still "" the finally adds no second message.
                RunOnUiThread(() =>
                {
                    MainLayout.Visibility = ViewStates.Visible;
                    MsgBox.SetMessage("Unable To Login - " + Ex.Message);
                    MsgBox.Create().Show();
                });
            }
            finally
            {
                // CLOSE DATABASE CONNECTION //

                if (!(SQLConn == null)) if (SQLConn.State == System.Data.ConnectionState.Open) SQLConn.Close();

                // The finally chooses the outcome even after the early "No Location" return; UI
                // work is posted to the main thread because this runs on the background thread.
                if (MsgResult == "Login_Done")
                {
                    RunOnUiThread(() =>
                    {
                        App.DriverID = DriverID;
                        App.DriverUserName = TxtUserName.Text;
                        App.DriverPassword = TxtPassword.Text;

                        // Fields are cleared before leaving so the typed PIN is not left on this
                        // screen.
                        TxtUserName.Text = "";
                        TxtPassword.Text = "";

                        // CLEAR ALL PREVIOUS ACTIVITIES //

                        FinishAffinity();

                        // SHOW MAIN SCREEN //

                        StartActivity(typeof(Main));
                    });
                }
                else if (MsgResult != "")
                {
                    RunOnUiThread(() =>
                    {
                        MainLayout.Visibility = ViewStates.Visible;
                        MsgBox.SetMessage("Unable To Login - " + MsgResult);
                        MsgBox.Create().Show();
                    });
                }
            }
        }

        private void BtnForgot_Click(object sender, EventArgs e)
        {
            StartActivity(typeof(Resend));
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            StartActivity(typeof(Register));
        }

        /// <summary>
        /// Interface callback run when googleApiClient connects; it is async void because the
        /// callback signature cannot return a Task.
        /// </summary>
        public async void OnConnected(Bundle connectionHint)
        {
            global::Android.Gms.Location.LocationServices.FusedLocationApi.GetLastLocation(googleApiClient);
            await RequestLocationUpdates();
        }

        private async Task RequestLocationUpdates()
        {
            // An update about every 25 seconds, but no more often than every 18 seconds, using the
            // most accurate source.
            var locationRequest = new global::Android.Gms.Location.LocationRequest()
                    .SetInterval(25000)
                    .SetFastestInterval(18000)
                    .SetPriority(global::Android.Gms.Location.LocationRequest.PriorityHighAccuracy);

            // Updates are requested only when the device's location settings already satisfy the
            // request.
            if (await CheckLocationAvailability(locationRequest))
            {
                await global::Android.Gms.Location.LocationServices.FusedLocationApi.RequestLocationUpdates(googleApiClient, locationRequest, this);
            }
        }

        private async Task<bool> CheckLocationAvailability(global::Android.Gms.Location.LocationRequest locationRequest)
        {
            var settingsRequest = new LocationSettingsRequest.Builder()
                    .AddLocationRequest(locationRequest)
                    .Build();

            // The reply states whether the current device settings can serve the request.
            var settingsResult = await global::Android.Gms.Location.LocationServices.SettingsApi.CheckLocationSettingsAsync(googleApiClient, settingsRequest);

            if (!settingsResult.Status.IsSuccess)
            {
                if (settingsResult.Status.StatusCode == CommonStatusCodes.ResolutionRequired)
                {
                    // Shows the system dialog to change settings; its answer comes back in
                    // OnActivityResult with request code 101.
                    settingsResult.Status.StartResolutionForResult(this, 101);
                }
                else
                {
                    Toast.MakeText(this, "Location Services Not Available for the given request.", ToastLength.Long).Show();
                }
                // False in both cases; after a successful resolution, OnActivityResult calls
                // RequestLocationUpdates again.
                return false;
            }

            return true;
        }

        public void OnConnectionSuspended(int cause)
        {
            // Suspension and failure are only logged; nothing retries the connection here.
            Console.WriteLine("GooglePlayServices Connection Suspended: {0}", cause);
        }

        public void OnConnectionFailed(ConnectionResult result)
        {
            Console.WriteLine("GooglePlayServices Connection Failed: {0}", result);
        }

        public void OnLocationChanged(Android.Locations.Location location)
        {
            // Each fused location update refreshes the App statics and sends them to the server.
            DescribeLocation(location);
        }

        protected override async void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // 101 matches the code passed to StartResolutionForResult; if the user accepted the
            // settings change, updates are requested again.
            if (requestCode == 101 && resultCode == Android.App.Result.Ok)
            {
                await RequestLocationUpdates();
            }
        }

        private string DescribeLocation(Android.Locations.Location location)
        {
            // Stored in App statics for App.SendLocation to read.
            App.Latitude = location.Latitude;
            App.Longitude = location.Longitude;

            // The signal reading arrives later through a callback, so App.NetworkStrength may
            // still hold the previous value when SendLocation runs below.
            DisplaySignalStrength();

            // BATTERY LEVEL //

            IntentFilter BatteryFilter = new IntentFilter(Intent.ActionBatteryChanged);
            // Passing a null receiver returns the last sticky battery broadcast without
            // registering anything.
            Intent BatteryStatus = RegisterReceiver(null, BatteryFilter);
            int Level = BatteryStatus.GetIntExtra("level", -1);
            int Scale = BatteryStatus.GetIntExtra("scale", -1);
            // Level scaled to a whole percentage: level 45 with scale 50 gives floor(45 * 100 /
            // 50) = 90, stored as "90". If both extras are missing, -1 * 100 / -1 gives 100.
            App.BatteryPercentage = ((int)Math.Floor(Level * 100d / Scale)).ToString();

            App.SendLocation();

            // location.Time is milliseconds since 1970-01-01, so 86400000 becomes 1970-01-02
            // 00:00:00.
            return string.Format("{0}: {1}, {2} @ {3}", location.Provider, location.Latitude, location.Longitude, new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(location.Time));
        }

        private void DisplaySignalStrength()
        {
            // Starts signal-strength callbacks. Each call also adds the handler, which removes
            // itself after the first reading, so one reading is taken per location update.
            _telephonyManager.Listen(_signalStrengthListener, Android.Telephony.PhoneStateListenerFlags.SignalStrengths);
            _signalStrengthListener.SignalStrengthChanged += HandleSignalStrengthChangedDelegate;
        }

        private void HandleSignalStrengthChangedDelegate(int strength)
        {
            // Stored as text for App.SendLocation to send with the next location.
            App.NetworkStrength = strength.ToString();

            // Detaching and stopping the listener here keeps the radio from being watched between
            // location updates.
            _signalStrengthListener.SignalStrengthChanged -= HandleSignalStrengthChangedDelegate;
            _telephonyManager.Listen(_signalStrengthListener, Android.Telephony.PhoneStateListenerFlags.None);
        }
    }
}
