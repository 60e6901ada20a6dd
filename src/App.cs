using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Locations;
using Android.Net;
using Android.Runtime;
using Android.Views.InputMethods;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelveVan.Services;

namespace VelveVan
{
    /// <summary>
    /// The application: settings, the signed-in driver, the phone's last location, battery and
    /// signal, the local Sqlite database and the server calls that every screen shares.
    /// </summary>
    [Application]
    public class App : Application
    {
        public static App Current;

        // Settings //

        public static string ServerUrl;
        public static string MapsUrl;
        public static string DBConn;

        // Driver And Device State //

        public static int DriverID;
        public static string DriverUserName = "";
        public static string DriverPassword = "";
        public static DateTime DriverRefreshTime;
        public static double Latitude, Longitude;
        public static string BatteryPercentage = "";
        public static string NetworkStrength = "";

        public event EventHandler<ServiceConnectedEventArgs> LocationServiceConnected;
        public new LocationService LocationService { get; set; }

        public App(IntPtr Handle, JniHandleOwnership Transfer) : base(Handle, Transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Current = this;

            ServerUrl = Environment.GetEnvironmentVariable("VELVEVAN_SERVER") ?? "http://localhost:5080/";
            MapsUrl = Environment.GetEnvironmentVariable("VELVEVAN_MAPS") ?? "https://maps.googleapis.com/";

            // CREATE LOCAL DATABASE ON FIRST START //

            string DBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VelveVan.db3");
            DBConn = "Data Source=" + DBPath;
            if (File.Exists(DBPath)) return;

            using (SqliteConnection SQLConn = new SqliteConnection(DBConn))
            {
                SQLConn.Open();
                SqliteCommand SQLCommand = SQLConn.CreateCommand();
                SQLCommand.CommandText = "CREATE TABLE EmpLogin (EmpID INTEGER, EmpName TEXT, UserName TEXT, Password TEXT, LoginStatus INTEGER);" +
                                         "INSERT INTO EmpLogin VALUES (0, '', '', '', 0);" +
                                         "CREATE TABLE Shops (ShopID INTEGER PRIMARY KEY, ShopName TEXT, Address TEXT, PostCode TEXT, Phone TEXT, Latitude REAL, Longitude REAL);" +
                                         "CREATE TABLE JobsCustomer (CustomerID INTEGER PRIMARY KEY, Name TEXT, Phone TEXT, HouseNo TEXT, Address TEXT, PostCode TEXT, Latitude REAL, Longitude REAL);" +
                                         "CREATE TABLE Jobs (JobID INTEGER PRIMARY KEY, ShopID INTEGER, CustomerID INTEGER, DriverID INTEGER, Amount REAL, JobRef TEXT, " +
                                         "AddDate TEXT, AcceptDate TEXT, PickDate TEXT, CompleteDate TEXT, SpecialNote TEXT, JobDate DATETIME)";
                SQLCommand.ExecuteNonQuery();
            }
        }

        public static bool IsPlayServicesAvailable(Context MyContext)
        {
            return GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(MyContext) == ConnectionResult.Success;
        }

        public static bool IsConnected(Context MyContext)
        {
            NetworkInfo Network = ((ConnectivityManager)MyContext.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;
            return Network != null && Network.IsConnected;
        }

        public static bool IsLocationOn(Context MyContext)
        {
            return ((LocationManager)MyContext.GetSystemService(Context.LocationService)).IsProviderEnabled(LocationManager.GpsProvider);
        }

        /// <summary>
        /// True once a location fix has come in: 0,0 is taken as no fix.
        /// </summary>
        public static bool CheckLocation()
        {
            return Latitude != 0 || Longitude != 0;
        }

        public static void CloseKeyboard(Activity MyActivity)
        {
            if (MyActivity.CurrentFocus != null)
            {
                ((InputMethodManager)MyActivity.GetSystemService(Context.InputMethodService)).HideSoftInputFromWindow(MyActivity.CurrentFocus.WindowToken, HideSoftInputFlags.None);
            }
        }

        /// <summary>
        /// Builds a request document. "~" as the user name or password stands for the saved
        /// driver's. Body starts with the [ExtraJson] slot, which the caller replaces with "" or
        /// with its own fields, each followed by a comma. Numbers use the invariant culture.
        /// </summary>
        public static string GetJson(string DocType, string UserName, string Password)
        {
            if (UserName == "~") UserName = DriverUserName;
            if (Password == "~") Password = DriverPassword;

            return string.Format(CultureInfo.InvariantCulture,
                "{{\"Head\": {{\"Document\": {{\"DocType\": {0}, \"DocDate\": \"{1:yyyy-MM-dd HH:mm:ss}\"}}}}, " +
                "\"Body\": {{[ExtraJson]\"DriverID\": \"{2}\", \"UserName\": {3}, \"Password\": {4}, " +
                "\"Latitude\": \"{5}\", \"Longitude\": \"{6}\", \"Battery\": {7}, \"Network\": {8}}}}}",
                JsonConvert.ToString(DocType), DateTime.Now, DriverID, JsonConvert.ToString(UserName), JsonConvert.ToString(Password),
                Latitude, Longitude, JsonConvert.ToString(BatteryPercentage), JsonConvert.ToString(NetworkStrength));
        }

        /// <summary>
        /// Posts the document to the server and returns the reply, or "" when the server can't be
        /// reached.
        /// </summary>
        public static string SendJson(string JsonData)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    Client.Encoding = Encoding.UTF8;
                    Client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return Client.UploadString(ServerUrl, JsonData);
                }
            }
            catch (WebException)
            {
                return "";
            }
        }

        /// <summary>
        /// Shows the server's reply to Resend or Register, or Failure with the reason when there is
        /// none. After a success OK finishes the screen, back to Login.
        /// </summary>
        public static void ShowReply(Activity MyActivity, Android.Support.V7.App.AlertDialog.Builder MsgBox, string JsonData, string Failure)
        {
            bool Done = false;

            if (JsonData == "")
            {
                MsgBox.SetMessage(Failure + " - Can't Connect");
            }
            else if (JsonData.IndexOf("JSON Error", StringComparison.Ordinal) >= 0)
            {
                MsgBox.SetMessage(Failure + " - " + JsonData);
            }
            else
            {
                JObject Response = JObject.Parse(JsonData);
                Done = (string)Response["Head"]["Document"]["DocType"] != "Error";
                MsgBox.SetMessage((string)Response["Body"]["Message"]);
            }

            MsgBox.SetPositiveButton("OK", (senderAlert, args) => { if (Done) MyActivity.Finish(); });
            MsgBox.Create().Show();
        }

        /// <summary>
        /// Replaces the local Shops, JobsCustomer and Jobs with the server's open jobs. A failed or
        /// refused request leaves the local rows as they are.
        /// </summary>
        public static void GetJobs()
        {
            string JsonData = SendJson(GetJson("GetJobs", "~", "~").Replace("[ExtraJson]", ""));
            if (JsonData == "" || JsonData.IndexOf("JSON Error", StringComparison.Ordinal) >= 0) return;

            JObject Response = JObject.Parse(JsonData);
            if ((string)Response["Head"]["Document"]["DocType"] == "Error") return;

            using (SqliteConnection SQLConn = new SqliteConnection(DBConn))
            {
                SQLConn.Open();
                using (SqliteTransaction SQLTrans = SQLConn.BeginTransaction())
                {
                    SqliteCommand SQLCommand = SQLConn.CreateCommand();
                    foreach (string Table in new[] { "Shops", "JobsCustomer", "Jobs" })
                    {
                        SQLCommand.CommandText = "DELETE FROM " + Table;
                        SQLCommand.ExecuteNonQuery();

                        // The server names each field as the local column //

                        foreach (JObject Row in Response["Body"][Table])
                        {
                            SQLCommand.CommandText = "INSERT INTO " + Table + " (" + string.Join(", ", Row.Properties().Select(Field => Field.Name)) +
                                                     ") VALUES (" + string.Join(", ", Row.Properties().Select(Field => "@" + Field.Name)) + ")";
                            SQLCommand.Parameters.Clear();
                            foreach (JProperty Field in Row.Properties())
                            {
                                SQLCommand.Parameters.AddWithValue("@" + Field.Name, ((JValue)Field.Value).Value);
                            }
                            SQLCommand.ExecuteNonQuery();
                        }
                    }
                    SQLTrans.Commit();
                }
            }
        }

        /// <summary>
        /// Sends the last location, battery and signal to the server on a worker thread.
        /// </summary>
        public static void SendLocation()
        {
            string JsonData = GetJson("Location", "~", "~").Replace("[ExtraJson]", "");
            new Thread(new ThreadStart(delegate { SendJson(JsonData); })).Start();
        }
    }
}
