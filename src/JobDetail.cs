/*
 * Shows one delivery job read from the local SQLite database and lets the assigned driver move it
 * through accept, pick-up and completion. OnCreate loads the job row and fills the views. It also
 * starts two distance lookups and enables only the next stage whose date is still unset. Each
 * stage button runs UpdateJob on a worker thread, which reports the new status to the server
 * through App, writes the server's date into the matching local column, and then either advances
 * the buttons or shows the server's message. SQLConn and SQLCommand are created in OnCreate and
 * reused by UpdateJob, so OnCreate must run first.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;
using Android.Telephony;
using System;
using System.Net;
using System.Data;
using Android.Support.V7.App;
using Java.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Globalization;

namespace VelveVan
{
    [Activity(Label = "VelveVan - Job Detail", MainLauncher = false, Theme = "@style/Theme.Activity", Icon = "@drawable/Icon")]
    public class JobDetail : AppCompatActivity
    {
        /// <summary>
        /// One builder serves every dialog on this screen; UpdateJob can replace its OK handler,
        /// and the new handler then applies to later dialogs built from it too.
        /// </summary>
        private Android.Support.V7.App.AlertDialog.Builder MsgBox;
        private ProgressDialog ProgBar;
        /// <summary>
        /// Opened and closed in OnCreate, then reopened for each status update by UpdateJob, which
        /// also reuses the same command object.
        /// </summary>
        private SqliteConnection SQLConn;
        private SqliteCommand SQLCommand;
        private SqliteDataReader SQLReader;

        /// <summary>
        /// Job key taken from the launching intent; it is 0 when the extra is missing, which
        /// matches no row and leaves the views unfilled.
        /// </summary>
        private int JobID;
        private TextView TxtJobID, TxtJobPrice, TxtSourceName, TxtSourceAddress, TxtSourcePhone, TxtSourceMile;
        private TextView TxtDestinName, TxtDestinAddress, TxtDestinPhone, TxtDestinMile, TxtInstruction, TxtDateTime, TxtAnotherDriver;
        private Button BtnJobAccept, BtnJobDirection, BtnJobPicked, BtnJobDone, BtnSourceMap, BtnDestinMap;
        /// <summary>
        /// Two fixed decimals with at least one integer digit: 7.5 shows as 7.50 and 0.5 as 0.50.
        /// </summary>
        private DecimalFormat DecFormat = new DecimalFormat("#0.00");

        /// <summary>
        /// Coordinates from the job row; a 0 in either part is treated as unknown by the distance
        /// and map code.
        /// </summary>
        private double SourceLat, SourceLon, DestinLat, DestinLon;
        /// <summary>
        /// {0} and {1} take "lat,lon" pairs filled in by GetDistance; imperial units make the
        /// returned distance text read in miles.
        /// </summary>
        private string DistanceMatrixUrl = App.MapsUrl + "maps/api/distancematrix/json?units=imperial&origins={0}&destinations={1}&key=YOUR_GOOGLE_MAPS_API_KEY";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                MsgBox = new Android.Support.V7.App.AlertDialog.Builder(this);
                MsgBox.SetTitle("Message");
                MsgBox.SetPositiveButton("OK", (senderAlert, args) => { });

                SetContentView(Resource.Layout.JobDetail);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                JobID = Intent.GetIntExtra("JobID", 0);

                TxtDateTime = FindViewById<TextView>(Resource.Id.txtDateTime);
                TxtJobID = FindViewById<TextView>(Resource.Id.txtJobID);
                TxtJobPrice = FindViewById<TextView>(Resource.Id.txtJobPrice);
                TxtSourceName = FindViewById<TextView>(Resource.Id.txtSourceName);
                TxtSourceAddress = FindViewById<TextView>(Resource.Id.txtSourceAddress);
                TxtSourcePhone = FindViewById<TextView>(Resource.Id.txtSourcePhone);
                TxtSourceMile = FindViewById<TextView>(Resource.Id.txtSourceMile);
                TxtAnotherDriver = FindViewById<TextView>(Resource.Id.txtAnotherDriver);
                // Stays hidden unless the row shows the job belongs to another driver.
                TxtAnotherDriver.Visibility = ViewStates.Gone;
                BtnSourceMap = FindViewById<Button>(Resource.Id.btnSourceMap);
                BtnSourceMap.Click += BtnSourceMap_Click;
                TxtDestinName = FindViewById<TextView>(Resource.Id.txtDestinName);
                TxtDestinAddress = FindViewById<TextView>(Resource.Id.txtDestinAddress);
                TxtDestinPhone = FindViewById<TextView>(Resource.Id.txtDestinPhone);
                TxtDestinMile = FindViewById<TextView>(Resource.Id.txtDestinMile);
                TxtInstruction = FindViewById<TextView>(Resource.Id.txtInstruction);
                BtnDestinMap = FindViewById<Button>(Resource.Id.btnDestinMap);
                BtnDestinMap.Click += BtnDestinMap_Click;
                BtnJobAccept = FindViewById<Button>(Resource.Id.btnJobAccept);
                BtnJobAccept.Click += BtnJobAccept_Click;
                BtnJobDirection = FindViewById<Button>(Resource.Id.btnJobDirection);
                BtnJobDirection.Click += BtnJobDirection_Click;
                BtnJobPicked = FindViewById<Button>(Resource.Id.btnJobPicked);
                BtnJobPicked.Click += BtnJobPicked_Click;
                BtnJobDone = FindViewById<Button>(Resource.Id.btnJobDone);
                BtnJobDone.Click += BtnJobDone_Click;

                SQLConn = new SqliteConnection(App.DBConn);
                SQLConn.Open();
                SQLCommand = SQLConn.CreateCommand();
                // The column order in this query fixes the reader indices used below: 14 to 16 are
                // the accept, pick and complete dates, 17 the note, 18 the job date and 19 the
                // driver id.
                SQLCommand.CommandText = @"SELECT J.JobID, S.ShopName, J.Amount, S.Address || ' ' || S.PostCode As Address1, " +
                                         "J.JobRef, S.Phone, JS.Name, JS.Phone, JS.HouseNo || ' ' || JS.address || ' ' || JS.PostCode As Address2, " +
                                         " S.Latitude As SourceLat, S.Longitude As SourceLon, JS.Latitude As DestinLat, JS.Longitude As DestinLon, " +
                                         "J.AddDate, J.AcceptDate, J.PickDate, J.CompleteDate, J.SpecialNote, J.JobDate, J.DriverID " +
                                         "FROM Jobs J INNER JOIN Shops S ON J.ShopID = S.ShopID INNER JOIN JobsCustomer JS ON J.CustomerID = JS.CustomerID " +
                                         "WHERE J.JobID = " + JobID;
                SQLReader = SQLCommand.ExecuteReader();
                if (SQLReader.HasRows)
                {
                    // Only the first row is read, since the filter is on a single JobID.
                    SQLReader.Read();
                    TxtJobID.Text = SQLReader.GetInt64(0).ToString();
                    TxtJobPrice.Text = DecFormat.Format(SQLReader.GetDouble(2));
                    TxtSourceName.Text = SQLReader.GetString(1);
                    TxtSourceAddress.Text = SQLReader.GetString(3);
                    TxtSourcePhone.Text = SQLReader.GetString(5);
                    TxtDestinName.Text = SQLReader.GetString(6);
                    TxtDestinAddress.Text = SQLReader.GetString(8);
                    TxtDestinPhone.Text = SQLReader.GetString(7);
                    TxtInstruction.Text = SQLReader.GetString(17);
                    // Day and abbreviated month come first, then a 12-hour time with an AM/PM
                    // marker.
                    TxtDateTime.Text = SQLReader.GetDateTime(18).ToString("dd-MMM-yyyy hh:mm tt");

                    SourceLat = SQLReader.GetDouble(9);
                    SourceLon = SQLReader.GetDouble(10);
                    DestinLat = SQLReader.GetDouble(11);
                    DestinLon = SQLReader.GetDouble(12);

                    // A driver id above 0 that differs from this device's App.DriverID means
                    // someone else holds the job. In that case the stage and direction buttons are
                    // hidden, while the two map buttons stay usable.
                    if (SQLReader.GetInt32(19) > 0 && SQLReader.GetInt32(19) != App.DriverID)
                    {
                        TxtAnotherDriver.Visibility = ViewStates.Visible;
                        BtnJobDirection.Visibility = ViewStates.Gone;
                        BtnJobAccept.Visibility = ViewStates.Gone;
                        BtnJobPicked.Visibility = ViewStates.Gone;
                        BtnJobDone.Visibility = ViewStates.Gone;
                    }

                    // GetDistance is async void, so each call returns at its first await and the
                    // mile labels fill in later. Type 1 measures from the device's last known
                    // position to the shop, and type 2 from shop to customer. A zero coordinate
                    // skips the lookup.
                    if (SourceLat != 0 && SourceLon != 0)
                    {
                        GetDistance(1, App.Latitude, App.Longitude, SourceLat, SourceLon);
                    }
                    if (SourceLat != 0 && SourceLon != 0 && DestinLat != 0 && DestinLon != 0)
                    {
                        GetDistance(2, SourceLat, SourceLon, DestinLat, DestinLon);
                    }

                    // hide becomes 1 at the first stage whose date is still the all-zero string,
                    // so at most one button is blue and enabled. Example: accepted but not picked
                    // gives Accept silver, Picked blue and Done silver; with all three dates set,
                    // all three are silver.
                    int hide = 0;
                    if (SQLReader.GetString(14) == "0000-00-00 00:00:00")
                    {
                        hide = 1;
                        BtnJobAccept.Enabled = true;
                        BtnJobAccept.SetBackgroundResource(Resource.Drawable.button_blue);
                    }
                    else
                    {
                        BtnJobAccept.SetBackgroundResource(Resource.Drawable.button_silver);
                        BtnJobAccept.Enabled = false;
                    }

                    if (SQLReader.GetString(15) == "0000-00-00 00:00:00" && hide == 0)
                    {
                        hide = 1;
                        BtnJobPicked.Enabled = true;
                        BtnJobPicked.SetBackgroundResource(Resource.Drawable.button_blue);
                    }
                    else
                    {
                        BtnJobPicked.SetBackgroundResource(Resource.Drawable.button_silver);
                        BtnJobPicked.Enabled = false;
                    }

                    if (SQLReader.GetString(16) == "0000-00-00 00:00:00" && hide == 0)
                    {
                        hide = 1;
                        BtnJobDone.Enabled = true;
                        BtnJobDone.SetBackgroundResource(Resource.Drawable.button_blue);
                    }
                    else
                    {
                        BtnJobDone.SetBackgroundResource(Resource.Drawable.button_silver);
                        BtnJobDone.Enabled = false;
                    }

                }
            }
            catch (Exception Ex)
            {
                MsgBox.SetMessage("Job Detail Loading Failed ..." + Ex.Message);
                MsgBox.Create().Show();
            }
            finally
            {
                if (SQLReader != null && SQLReader.IsClosed == false) { SQLReader.Close(); };
                // The connection is closed but the object is kept, because UpdateJob reopens it.
                if (SQLConn != null && SQLConn.State == ConnectionState.Open) { SQLConn.Close(); }
            }
        }

        public override bool OnSupportNavigateUp()
        {
            // The action-bar up arrow only closes this activity, returning to whatever started it.
            Finish();
            return true;
        }
        
        /// <summary>
        /// Type selects the label to write: 1 writes TxtSourceMile, and any other value writes
        /// TxtDestinMile.
        /// </summary>
        private async void GetDistance(int Type, double SLat, double SLon, double DLat, double DLon)
        {
            string Response;
            string Miles = "";

            // Coordinates are written with the invariant culture, so a comma-decimal locale still
            // sends "51.5,-0.1".
            string Url = string.Format(DistanceMatrixUrl, SLat.ToString(CultureInfo.InvariantCulture) + "," + SLon.ToString(CultureInfo.InvariantCulture),
                                       DLat.ToString(CultureInfo.InvariantCulture) + "," + DLon.ToString(CultureInfo.InvariantCulture));
            Response = await FnHttpRequest(Url);
            // "Exception" is the failure marker returned by FnHttpRequest, so a failed request
            // leaves the mile text untouched, as does an element without a distance (no route).
            if (Response != "Exception")
            {
                GoogleDistanceClass arrDistance = JsonConvert.DeserializeObject<GoogleDistanceClass>(Response);
                // Only the first element is used, because each request sends a single origin and a
                // single destination.
                if (arrDistance.rows.Count > 0 && arrDistance.rows[0].elements[0].distance != null)
                {
                    Miles = arrDistance.rows[0].elements[0].distance.text;
                    // Views are changed only through the UI thread.
                    RunOnUiThread(() =>
                    {
                        if (Type == 1)
                        { TxtSourceMile.Text = Miles; }
                        else
                        { TxtDestinMile.Text = Miles; }
                    });
                }
            }
        }

        /// <summary>
        /// Returns the body text, or the literal "Exception" on any error. Each call has its own
        /// webclient, disposed when done.
        /// </summary>
        private async Task<string> FnHttpRequest(string strUri)
        {
            string Output;
            WebClient webclient = new WebClient();
            try
            {
                Output = await webclient.DownloadStringTaskAsync(new System.Uri(strUri));
                // Logs the full response body to the console.
                Console.WriteLine(Output);
            }
            catch
            {
                Output = "Exception";
            }
            finally
            {
                if (webclient != null)
                {
                    webclient.Dispose();
                    webclient = null;
                }
            }
            return Output;
        }

        /// <summary>
        /// Runs on a worker thread started by a stage button, so every view change goes through
        /// RunOnUiThread. Returns "Job_Done" on success, the server's or the connection message on
        /// a reported failure, and an empty string after an exception.
        /// </summary>
        private string UpdateJob(string JobStatus)
        {
            string Message = "";
            try
            {
                string strTexts;
                JObject jsonParse;

                // App.GetJson builds the JobStatus request, and its [ExtraJson] marker is replaced
                // with this job's fields. For example, JobID 42 with "Picked" inserts "JobID":
                // "42", "JobStatus": "Picked",.
                strTexts = App.GetJson("JobStatus", "~", "~");
                strTexts = strTexts.Replace("[ExtraJson]", "\"JobID\": \"" + JobID + "\", \"JobStatus\": \"" + JobStatus + "\",");
                strTexts = App.SendJson(strTexts);
                // An empty reply from App.SendJson is read as no connection.
                if (strTexts == "")
                {
                    Message = "Unable To Update Job Status - Can't Connect";
                    return Message;
                }
                else if (strTexts.IndexOf("JSON Error", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    // The marker "JSON Error - " is skipped, so the message keeps only the reason.
                    Message = "Unable To Update Job Status - " + strTexts.Substring(strTexts.IndexOf("JSON Error - ", StringComparison.CurrentCultureIgnoreCase) + "JSON Error - ".Length);
                    return Message;
                }

                jsonParse = JObject.Parse(strTexts);
                // A reply whose document type is Error carries its reason in Body.Message.
                if ((string)jsonParse["Head"]["Document"]["DocType"] == "Error")
                {
                    Message = (string)jsonParse["Body"]["Message"];
                    return Message;
                }

                // Stamped only once the server has accepted the status.
                App.DriverRefreshTime = DateTime.Now;

                // Reuses the connection and command from OnCreate; clearing the parameters drops
                // any @DocDate left by an earlier update on this screen.
                SQLConn.Open();
                SQLCommand.Parameters.Clear();
                // A status other than these three writes nothing but still ends as Job_Done.
                switch (JobStatus)
                {
                    case "Accept":
                        SQLCommand.CommandText = "UPDATE Jobs SET AcceptDate = @DocDate WHERE JobID = " + JobID;
                        // The local column stores the server's DocDate rather than the device
                        // clock, so the checks in OnCreate see the date the server recorded.
                        SQLCommand.Parameters.AddWithValue("@DocDate", (string)jsonParse["Head"]["Document"]["DocDate"]);
                        SQLCommand.ExecuteNonQuery();
                        break;
                    case "Picked":
                        SQLCommand.CommandText = "UPDATE Jobs SET PickDate = @DocDate WHERE JobID = " + JobID;
                        SQLCommand.Parameters.AddWithValue("@DocDate", (string)jsonParse["Head"]["Document"]["DocDate"]);
                        SQLCommand.ExecuteNonQuery();
                        break;
                    case "Complete":
                        SQLCommand.CommandText = "UPDATE Jobs SET CompleteDate = @DocDate WHERE JobID = " + JobID;
                        SQLCommand.Parameters.AddWithValue("@DocDate", (string)jsonParse["Head"]["Document"]["DocDate"]);
                        SQLCommand.ExecuteNonQuery();
                        break;
                }

                Message = "Job_Done";
            }
            catch (Exception Ex)
            {
                RunOnUiThread(() =>
                {
                    MsgBox.SetMessage("Unable To Update Job Status - " + Ex.Message);
                    MsgBox.Create().Show();
                });
            }
            finally
            {
                // Runs on every path; the early returns happen before the connection is opened,
                // and the state check skips closing in that case.
                if (SQLConn != null && SQLConn.State == ConnectionState.Open) { SQLConn.Close(); }
                // An empty Message is left when an exception was already shown, so no second
                // dialog follows it.
                if (Message == "Job_Done")
                {
                    // On success the buttons advance one stage to match what OnCreate would show
                    // on reload, and completing the job closes the screen.
                    RunOnUiThread(() =>
                    {
                        switch (JobStatus)
                        {
                            case "Accept":
                                BtnJobAccept.Enabled = false;
                                BtnJobAccept.SetBackgroundResource(Resource.Drawable.button_silver);
                                BtnJobPicked.Enabled = true;
                                BtnJobPicked.SetBackgroundResource(Resource.Drawable.button_blue);
                                break;
                            case "Picked":
                                BtnJobPicked.Enabled = false;
                                BtnJobPicked.SetBackgroundResource(Resource.Drawable.button_silver);
                                BtnJobDone.Enabled = true;
                                BtnJobDone.SetBackgroundResource(Resource.Drawable.button_blue);
                                break;
                            case "Complete":
                                Finish();
                                break;
                        }
                    });
                }
                else if (Message != "")
                {
                    // The OK handler set here replaces the builder's no-op one: it closes this
                    // screen, opens Main and calls App.GetJobs. It stays attached to MsgBox for
                    // any later dialog.
                    RunOnUiThread(() =>
                    {
                        MsgBox.SetMessage(Message);
                        MsgBox.SetPositiveButton("OK", (senderAlert, args) => {
                            Finish();
                            StartActivity(typeof(Main));
                            App.GetJobs();
                        });
                        MsgBox.Create().Show();
                    });
                }
            }
            return Message;
        }

        private void LoadMap(string Address)
        {
            Android.Net.Uri gmmIntentUri = Android.Net.Uri.Parse(Address);
            Intent mapIntent = new Intent(Intent.ActionView, gmmIntentUri);
            // Pinning the intent to the Maps app's activity sends the URI straight there instead
            // of offering a chooser.
            mapIntent.SetClassName("com.google.android.apps.maps", "com.google.android.maps.MapsActivity");
            this.StartActivity(mapIntent);
        }
        private void BtnSourceMap_Click(object sender, EventArgs e)
        {
            // The button does nothing while the shop's coordinates are unknown (zero).
            if (SourceLat != 0 && SourceLon != 0)
            {
                LoadMap("google.navigation:q=" + SourceLat.ToString(CultureInfo.InvariantCulture) + "," + SourceLon.ToString(CultureInfo.InvariantCulture));
            }
        }
        private void BtnDestinMap_Click(object sender, EventArgs e)
        {
            if (DestinLat != 0 && DestinLon != 0)
            {
                LoadMap("google.navigation:q=" + DestinLat.ToString(CultureInfo.InvariantCulture) + "," + DestinLon.ToString(CultureInfo.InvariantCulture));
            }
        }
        private void BtnJobAccept_Click(object sender, EventArgs e)
        {
            // The spinner cannot be cancelled and covers the screen while UpdateJob runs on a new
            // thread, keeping its server call off the UI thread.
            ProgBar = Android.App.ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                UpdateJob("Accept");
                // Dismiss is queued after any UI work that UpdateJob posted, so the button and
                // dialog updates run before it.
                RunOnUiThread(() => { ProgBar.Dismiss(); });
            })).Start();

        }
        private void BtnJobDirection_Click(object sender, EventArgs e)
        {
            // Opens a route from shop to customer using saddr and daddr, with each coordinate
            // written in the invariant culture.
            LoadMap("http://maps.google.com/maps?saddr=" + SourceLat.ToString(CultureInfo.InvariantCulture) + "," + SourceLon.ToString(CultureInfo.InvariantCulture) +
                    "&daddr=" + DestinLat.ToString(CultureInfo.InvariantCulture) + "," + DestinLon.ToString(CultureInfo.InvariantCulture));
        }
        private void BtnJobPicked_Click(object sender, EventArgs e)
        {
            // Same flow as BtnJobAccept_Click, with the Picked status.
            ProgBar = Android.App.ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                UpdateJob("Picked");
                RunOnUiThread(() => { ProgBar.Dismiss(); });
            })).Start();
        }

        private void BtnJobDone_Click(object sender, EventArgs e)
        {
            // Same flow with the Complete status; on success UpdateJob finishes this activity
            // before the spinner is dismissed.
            ProgBar = Android.App.ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                UpdateJob("Complete");
                RunOnUiThread(() => { ProgBar.Dismiss(); });
            })).Start();
        }
    }
}
