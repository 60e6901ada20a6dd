/*
 * End-to-end tests drive the app's screens against the in-process back-end replacement. The
 * constructor takes a free loopback port, starts BackEnd there with its log captured in ServerLog,
 * points VELVEVAN_SERVER and VELVEVAN_MAPS at it and deletes the local database, so every test
 * begins from a new one. A test calls Start to launch the app on a new Device, then Run sends text
 * commands and returns the screen text after the last one; Query reads the database directly and
 * ServerPrinted polls the server log. Dispose quits the device, stops the listener and resets the
 * default culture. Parallel runs are disabled for the assembly, since tests share environment
 * variables, the database file and the default culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using StandIn;
using VelveVan.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelveVan.Tests
{
    /// <summary>
    /// Each test starts the back-end replacement on a free port and the app on the device with a
    /// fresh local database, then works the screens as a driver does.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Read by Query and deleted in the constructor; the tests expect the app to keep its
        /// database in this file.
        /// </summary>
        private readonly string DBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VelveVan.db3");
        /// <summary>
        /// Collects the lines BackEnd prints, such as the SMS text and location reports, for
        /// ServerPrinted to search.
        /// </summary>
        private readonly StringWriter ServerLog = new StringWriter();
        private readonly BackEnd Server;
        private readonly string ServerUrl;
        /// <summary>
        /// Null until Start runs, which is why Start and Dispose use ?. on it.
        /// </summary>
        private Device Phone;

        public JobTests()
        {
            // Binding to port 0 makes the system pick a free port; the listener is stopped at once
            // so BackEnd can bind that port.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
            Free.Stop();

            ServerUrl = "http://localhost:" + Port + "/";
            // Writes go through a synchronized wrapper because BackEnd prints from its own
            // background thread while the test thread reads the log.
            Server = new BackEnd(Port) { Out = TextWriter.Synchronized(ServerLog) };
            Server.Start();
            Environment.SetEnvironmentVariable("VELVEVAN_SERVER", ServerUrl);
            // The maps URL points at the same listener, which answers any path ending in
            // distancematrix/json as a distance request and everything else as a document.
            Environment.SetEnvironmentVariable("VELVEVAN_MAPS", ServerUrl);
            // File.Delete does not throw when the file is absent, so the first run needs no check.
            File.Delete(DBPath);
        }

        public void Dispose()
        {
            Phone?.Quit();
            Server.Stop();
            // Undoes the de-DE culture that MapsOpenWithTheRightAddress sets, so later tests run
            // in the default culture.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        private string Start()
        {
            // A second Start in the same test quits the previous device but keeps the database,
            // which lets SavedSignInOpensTheJobList see the saved login.
            Phone?.Quit();
            Phone = new Device(typeof(App).Assembly);
            return Phone.Screen();
        }

        /// <summary>
        /// Screens of the earlier commands are discarded; with no lines the result is the empty
        /// string.
        /// </summary>
        private string Run(params string[] Lines)
        {
            string Screen = "";
            foreach (string Line in Lines) Screen = Phone.Command(Line);
            return Screen;
        }

        private string SignIn(string Number = "07700900001", string PIN = "1234")
        {
            // A location fix is given before the login tap; the defaults are the seeded driver
            // that the tests expect to sign in as EmpID 1.
            return Run("geo 51.5074 -0.1278", "type TxtNumber " + Number, "type TxtPIN " + PIN, "tap BtnLogin");
        }

        private object Query(string Sql)
        {
            // A new connection per call; ExecuteScalar returns the first column of the first row,
            // and SQLite integers come back as long, hence 0L below.
            using (SqliteConnection SQLConn = new SqliteConnection("Data Source=" + DBPath))
            {
                SQLConn.Open();
                SqliteCommand SQLCommand = SQLConn.CreateCommand();
                SQLCommand.CommandText = Sql;
                return SQLCommand.ExecuteScalar();
            }
        }

        private bool ServerPrinted(string Text)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, because the server writes its lines
            // on its own thread, possibly after the command that caused them has returned.
            for (int Wait = 0; Wait < 50 && !ServerLog.ToString().Contains(Text); Wait++) Thread.Sleep(100);
            return ServerLog.ToString().Contains(Text);
        }

        [Fact]
        public void StartShowsLoginOnANewDatabase()
        {
            string Screen = Start();
            Assert.Contains("[VelveVan - Driver Login]", Screen);
            Assert.Contains("TxtNumber EditText", Screen);
            Assert.Equal(0L, Query("SELECT LoginStatus FROM EmpLogin"));
        }

        [Fact]
        public void SignInListsTheServersJobsAndSavesTheLogin()
        {
            Start();
            string Screen = SignIn();
            Assert.Contains("[VelveVan - Job List]", Screen);
            Assert.Contains("#1 \"Corner Pizza\" \"22 Oxford Street London W1D 1BS - 13-Dec-2026 12:30 PM\"", Screen);
            Assert.Contains("#2 \"Curry House\"", Screen);
            // Job 4 must be missing because the back-end lists only jobs whose CompleteDate is
            // still 0000-00-00 00:00:00.
            Assert.DoesNotContain("#4", Screen);
            // SQLite's || joins EmpID and LoginStatus, so "1 1" means driver 1 with a saved login.
            Assert.Equal("1 1", Query("SELECT EmpID || ' ' || LoginStatus FROM EmpLogin"));
        }

        [Fact]
        public void SignInMistakesAreShownAndFixed()
        {
            Start();
            Assert.Contains("\"Please Enter Your Mobile Number !\"", Run("tap BtnLogin"));
            // Each ok dismisses the previous dialog while the typed fields stay filled, so each
            // step adds only the missing input.
            Assert.Contains("\"Please Enter Pin Code !\"", Run("ok", "type TxtNumber 07700900001", "tap BtnLogin"));
            Assert.Contains("\"Unable To Login - Invalid Mobile Number Or PIN\"", Run("ok", "geo 51.5074 -0.1278", "type TxtPIN 9999", "tap BtnLogin"));
            Assert.Contains("\"Internet Connectivity is Not Available\"", Run("ok", "type TxtPIN 1234", "net off", "tap BtnLogin"));
            // Confirming the connectivity message opens the Wi-Fi settings action, which the
            // device prints as an open line.
            Assert.Contains("device: open android.settings.WIFI_SETTINGS", Run("ok"));
            Assert.Contains("device dialog \"Turn on location?\"", Run("net on", "gps off", "tap BtnLogin"));
            // Once the location dialog is confirmed, the same login tap reaches the job list.
            Assert.Contains("[VelveVan - Job List]", Run("ok", "tap BtnLogin"));
        }

        [Fact]
        public void SavedSignInOpensTheJobList()
        {
            Start();
            SignIn();
            Assert.Contains("[VelveVan - Job List]", Start());
        }

        [Fact]
        public void ForgotPINSendsTheSMSToAKnownNumberOnly()
        {
            Start();
            Assert.Contains("[VelveVan - Forgot PIN]", Run("tap BtnForgot"));
            Assert.Contains("\"Mobile Number Not Registered\"", Run("type TxtNumber 07000000000", "tap BtnResend"));
            Assert.Contains("[VelveVan - Forgot PIN]", Run("ok"));
            Assert.Contains("\"Your PIN Has Been Sent By SMS\"", Run("type TxtNumber 07700900001", "tap BtnResend"));
            // The back-end prints the PIN in place of an SMS, so the log is the only place it can
            // be checked.
            Assert.True(ServerPrinted("SMS to 07700900001: Your VelveVan PIN is 1234"));
            Assert.Contains("[VelveVan - Driver Login]", Run("ok"));
        }

        [Fact]
        public void CreateAccountRegistersANewNumberWhoCanSignIn()
        {
            Start();
            Assert.Contains("[VelveVan - Create Account]", Run("tap BtnCreate"));
            Assert.Contains("\"Please Enter Your Name !\"", Run("tap BtnRegister"));
            Assert.Contains("\"Mobile Number Already Registered\"", Run("ok", "type TxtName Ann", "type TxtNumber 07700900001", "type TxtPIN 1111", "tap BtnRegister"));
            // Only the number changes; the name Ann and PIN 1111 typed before stay in their
            // fields.
            Assert.Contains("\"Registration Done - Please Login\"", Run("ok", "type TxtNumber 07700900009", "tap BtnRegister"));
            Assert.Contains("[VelveVan - Driver Login]", Run("ok"));
            Assert.Contains("[VelveVan - Job List]", SignIn("07700900009", "1111"));
        }

        [Fact]
        public void JobListRowOpensThatJob()
        {
            Start();
            SignIn();
            // Row positions start at 0, so item 2 is the third row, job 3.
            Assert.Contains("txtJobID TextView \"3\"", Run("item 2"));
        }

        [Fact]
        public void JobDetailShowsTheJobWithDistances()
        {
            Start();
            SignIn();
            string Screen = Run("item 0");
            Assert.Contains("[VelveVan - Job Detail]", Screen);
            Assert.Contains("txtDateTime TextView \"13-Dec-2026 12:30 PM\"", Screen);
            Assert.Contains("txtJobPrice TextView \"12.50\"", Screen);
            Assert.Contains("txtSourceAddress TextView \"12 High Street London SW1A 1AA\"", Screen);
            Assert.Contains("txtDestinAddress TextView \"22 Oxford Street London W1D 1BS\"", Screen);
            Assert.Contains("txtInstruction TextView \"Ring the bell\"", Screen);
            // The back-end formats miles with one decimal, so a pickup under a mile away reads
            // like 0.7 mi.
            Assert.Matches("txtSourceMile TextView \"0\\.[0-9] mi\"", Screen);
            Assert.Matches("txtDestinMile TextView \"[0-9.]+ mi\"", Screen);
            Assert.Contains("txtAnotherDriver TextView \"This Job Is Taken By Another Driver\" gone", Screen);
            Assert.Contains("btnJobAccept Button \"Accept\" bg=button_blue", Screen);
            // Before Accept, Picked is disabled and shown with the silver background.
            Assert.Contains("btnJobPicked Button \"Picked\" disabled bg=button_silver", Screen);

            // A Distance Matrix element without a distance (no route) leaves the miles empty //
            HttpListener Unroutable = new HttpListener();
            // HttpListener routes a request to the longest matching prefix, so URLs under
            // unroutable/ reach this listener and not BackEnd.
            Unroutable.Prefixes.Add(ServerUrl + "unroutable/");
            Unroutable.Start();
            // Answers every request with status OK but an element that has only ZERO_RESULTS and
            // no distance; the loop ends when Close makes GetContext throw.
            new Thread(() => { try { while (true) Unroutable.GetContext().Response.Close(Encoding.UTF8.GetBytes("{\"rows\": [{\"elements\": [{\"status\": \"ZERO_RESULTS\"}]}], \"status\": \"OK\"}"), false); } catch { } }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("VELVEVAN_MAPS", ServerUrl + "unroutable/");
            Start();
            Assert.Contains("txtSourceMile TextView \"\"", Run("item 0"));
            // VELVEVAN_MAPS still points here, but xUnit builds a new JobTests for each test and
            // its constructor sets the variable again.
            Unroutable.Close();
        }

        [Fact]
        public void AcceptPickedDoneAreSavedOnTheServerAndLocally()
        {
            Start();
            SignIn();
            Run("item 0");
            Assert.Contains("btnJobPicked Button \"Picked\" bg=button_blue", Run("tap btnJobAccept"));
            Assert.NotEqual("0000-00-00 00:00:00", Query("SELECT AcceptDate FROM Jobs WHERE JobID = 1"));
            Assert.Contains("btnJobDone Button \"Done\" bg=button_blue", Run("tap btnJobPicked"));
            Assert.NotEqual("0000-00-00 00:00:00", Query("SELECT PickDate FROM Jobs WHERE JobID = 1"));
            string Screen = Run("tap btnJobDone");
            Assert.Contains("[VelveVan - Job List]", Screen);
            // Once done, job 1 has a CompleteDate, so GetJobs leaves it out of the list.
            Assert.DoesNotContain("#1 ", Screen);
        }

        [Fact]
        public void RefusedStepShowsTheMessageAndReturnsToTheList()
        {
            Start();
            SignIn();
            Run("item 0");
            // Driver 07700900002 accepts job 1 straight on the server while the app still shows
            // it, so the app's later Accept fails the back-end's DriverID check.
            new WebClient().UploadString(ServerUrl, "{\"Head\": {\"Document\": {\"DocType\": \"JobStatus\"}}, " +
                "\"Body\": {\"JobID\": \"1\", \"JobStatus\": \"Accept\", \"UserName\": \"07700900002\", \"Password\": \"5678\"}}");
            Assert.Contains("\"Job Taken By Another Driver\"", Run("tap btnJobAccept"));
            Assert.Contains("[VelveVan - Job List]", Run("ok"));
        }

        [Fact]
        public void JobOfAnotherDriverShowsTheNoticeWithoutButtons()
        {
            Start();
            SignIn();
            string Screen = Run("item 1");
            // Carriage returns are dropped so the newline straight after the text proves the
            // notice has no gone flag.
            Assert.Contains("txtAnotherDriver TextView \"This Job Is Taken By Another Driver\"\n", Screen.Replace("\r", ""));
            Assert.Matches("btnJobAccept Button \"Accept\".* gone", Screen);
            Assert.Matches("btnJobPicked Button \"Picked\".* gone", Screen);
        }

        [Fact]
        public void UnknownCoordinateAsksNoDistance()
        {
            Start();
            SignIn();
            string Screen = Run("item 2");
            Assert.Contains("txtDestinMile TextView \"\"", Screen);
            // Job 3 has an unknown coordinate, so no distance is shown and the map button opens
            // nothing.
            Assert.DoesNotContain("device: open", Run("tap btnDestinMap"));
        }

        [Fact]
        public void MapsOpenWithTheRightAddress()
        {
            Start();
            SignIn();
            Run("item 0");
            Assert.Contains("device: open android.intent.action.VIEW google.navigation:q=51.5014,-0.1419 com.google.android.apps.maps/com.google.android.maps.MapsActivity", Run("tap btnSourceMap"));
            // The trailing space checks that the longitude ends at -0.141, ruling out a longer
            // value such as -0.1419.
            Assert.Contains("google.navigation:q=51.5154,-0.141 ", Run("tap btnDestinMap"));
            Assert.Contains("http://maps.google.com/maps?saddr=51.5014,-0.1419&daddr=51.5154,-0.141 ", Run("tap btnJobDirection"));

            // A comma-decimal locale still sends and opens the points with dots //
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            Start();
            // A distance proves the points were sent with dots: 51,5014 style values would split
            // into more than four parts on the back-end's commas and give INVALID_REQUEST.
            Assert.Matches("txtSourceMile TextView \"0\\.[0-9] mi\"", Run("item 0"));
            Assert.Contains("http://maps.google.com/maps?saddr=51.5014,-0.1419&daddr=51.5154,-0.141 ", Run("tap btnJobDirection"));
        }

        [Fact]
        public void NewFixReportsLocationBatteryAndSignal()
        {
            Start();
            SignIn();
            Run("battery 80", "geo 51.52 -0.13");
            // The expected signal 31 comes from the device, since no command in this test sets it.
            Assert.True(ServerPrinted("Location driver 1: 51.52, -0.13 battery 80 signal 31"));
        }
    }
}
