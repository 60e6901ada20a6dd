/*
 * Shows the driver's job list, refreshed on every resume. OnResume puts up a blocking spinner and
 * runs App.GetJobs on a worker thread, which replaces the local Shops, JobsCustomer and Jobs
 * tables with the server's copy or leaves them as they were. Back on the UI thread, LoadJobs
 * rebuilds JobItems from the local database, then the spinner is dismissed. JobItems is the list
 * that JobAdapter was built over, so the adapter is told to redraw after each rebuild. Tapping a
 * row opens JobDetail with that row's item id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Mono.Data.Sqlite;

namespace VelveVan
{
    /// <summary>
    /// The job list: on every resume the jobs are fetched from the server into the local Sqlite
    /// copy, then listed from it. A row opens JobDetail for that job.
    /// </summary>
    [Activity(Label = "VelveVan - Job List", Theme = "@style/Theme.Activity", Icon = "@drawable/Icon")]
    public class Main : AppCompatActivity
    {
        /// <summary>
        /// One builder serves every message on this screen: each use sets the message and then
        /// calls Create, so the title and OK button set in OnCreate carry over.
        /// </summary>
        private Android.Support.V7.App.AlertDialog.Builder MsgBox;
        private ProgressDialog ProgBar;

        private ListView JobList;
        private List<JobListItem> JobItems = new List<JobListItem>();
        private JobListAdapter JobAdapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            MsgBox = new Android.Support.V7.App.AlertDialog.Builder(this);
            MsgBox.SetTitle("Message");
            MsgBox.SetPositiveButton("OK", (senderAlert, args) => { });

            SetContentView(Resource.Layout.Main);

            JobAdapter = new JobListAdapter(this, JobItems);
            JobList = FindViewById<ListView>(Resource.Id.JobList);
            JobList.Adapter = JobAdapter;
            JobList.ItemClick += JobList_ItemClick;
        }

        protected override void OnResume()
        {
            base.OnResume();

            // The dialog is indeterminate and not cancelable, so the list can't be used until the
            // UI-thread callback below dismisses it.
            ProgBar = ProgressDialog.Show(this, "", "Loading Jobs Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);

            // GetJobs makes a blocking WebClient call, and Android does not allow network calls on
            // the main thread.
            new Thread(new ThreadStart(delegate
            {
                App.GetJobs();

                // LoadJobs changes JobItems and the adapter, and views may only be touched on the
                // UI thread.
                RunOnUiThread(() =>
                {
                    LoadJobs();
                    ProgBar.Dismiss();
                });
            })).Start();
        }

        private void LoadJobs()
        {
            // Clearing first means each resume rebuilds the list instead of appending to it. If
            // the read fails part way, the rows read before the failure stay listed.
            JobItems.Clear();
            try
            {
                // LOAD JOBS FROM LOCAL DATABASE //

                using (SqliteConnection SQLConn = new SqliteConnection(App.DBConn))
                {
                    SQLConn.Open();
                    SqliteCommand SQLCommand = SQLConn.CreateCommand();
                    // The inner joins drop any job whose shop or customer row is missing. Column 2
                    // joins house number, address and post code with spaces, so "12", "High St"
                    // and "AB1" give "12 High St AB1".
                    SQLCommand.CommandText = "SELECT J.JobID, S.ShopName, JS.HouseNo || ' ' || JS.Address || ' ' || JS.PostCode, J.JobDate " +
                                             "FROM Jobs J INNER JOIN Shops S ON J.ShopID = S.ShopID INNER JOIN JobsCustomer JS ON J.CustomerID = JS.CustomerID " +
                                             "ORDER BY J.JobDate";
                    using (SqliteDataReader SQLReader = SQLCommand.ExecuteReader())
                    {
                        while (SQLReader.Read())
                        {
                            // The sub-heading is the address, " - ", then the job date as day,
                            // short month name, year and 12-hour time with AM or PM.
                            JobItems.Add(new JobListItem
                            {
                                ID = SQLReader.GetInt32(0),
                                Heading = SQLReader.GetString(1),
                                SubHeading = SQLReader.GetString(2) + " - " + SQLReader.GetDateTime(3).ToString("dd-MMM-yyyy hh:mm tt"),
                                Image = Resource.Drawable.Icon
                            });
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any failure, such as a missing table or a failed open, is shown here instead of
                // crashing the screen.
                MsgBox.SetMessage("Job List Loading Failed ..." + Ex.Message);
                MsgBox.Create().Show();
            }
            // This runs after both success and failure, so the view always matches JobItems.
            JobAdapter.NotifyDataSetChanged();
        }

        private void JobList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Intent JobIntent = new Intent(this, typeof(JobDetail));
            // The item id is a long. It is narrowed to int because JobDetail is handed the id
            // under the "JobID" extra.
            JobIntent.PutExtra("JobID", (int)e.Id);
            StartActivity(JobIntent);
        }
    }
}
