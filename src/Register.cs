/*
 * Collects a name, mobile number and PIN, checks that none is empty and posts a "Register"
 * document to the server on a worker thread. The mobile number and PIN fill the document's
 * UserName and Password, and the name goes into the ExtraJson slot. The reply is shown by
 * App.ShowReply, which closes this screen when the server did not answer with an Error document.
 */
using System;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Newtonsoft.Json;

namespace VelveVan
{
    /// <summary>
    /// Create account: registers a new driver with a name, mobile number and PIN, who can then
    /// sign in on Login.
    /// </summary>
    [Activity(Label = "VelveVan - Create Account", Theme = "@style/Theme.Activity", Icon = "@drawable/Icon")]
    public class Register : AppCompatActivity
    {
        private Android.Support.V7.App.AlertDialog.Builder MsgBox;
        private ProgressDialog ProgBar;

        private EditText TxtName;
        private EditText TxtNumber;
        private EditText TxtPIN;
        private Button BtnRegister;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            MsgBox = new Android.Support.V7.App.AlertDialog.Builder(this);
            MsgBox.SetTitle("Message");
            MsgBox.SetPositiveButton("OK", (senderAlert, args) => { });

            SetContentView(Resource.Layout.Register);

            TxtName = FindViewById<EditText>(Resource.Id.TxtName);
            TxtNumber = FindViewById<EditText>(Resource.Id.TxtNumber);
            TxtPIN = FindViewById<EditText>(Resource.Id.TxtPIN);
            BtnRegister = FindViewById<Button>(Resource.Id.BtnRegister);
            BtnRegister.Click += BtnRegister_Click;
        }

        private void BtnRegister_Click(object sender, EventArgs e)
        {
            // Only emptiness is checked here. Number and PIN format are left to the server.
            if (TxtName.Text.Length <= 0)
            {
                MsgBox.SetMessage("Please Enter Your Name !");
                MsgBox.Create().Show();
                return;
            }

            if (TxtNumber.Text.Length <= 0)
            {
                MsgBox.SetMessage("Please Enter Your Mobile Number !");
                MsgBox.Create().Show();
                return;
            }

            if (TxtPIN.Text.Length <= 0)
            {
                MsgBox.SetMessage("Please Enter Pin Code !");
                MsgBox.Create().Show();
                return;
            }

            App.CloseKeyboard(this);

            ProgBar = ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);

            // Passing the typed number and PIN, not "~", keeps GetJson from putting in the saved
            // driver's login.
            string JsonData = App.GetJson("Register", TxtNumber.Text, TxtPIN.Text);
            // JsonConvert.ToString quotes and escapes the name. The trailing comma and space are
            // needed because DriverID follows the slot directly in the body.
            JsonData = JsonData.Replace("[ExtraJson]", "\"DriverName\": " + JsonConvert.ToString(TxtName.Text) + ", ");

            new Thread(new ThreadStart(delegate
            {
                // The reply overwrites the request in the same captured variable. "" means the
                // server couldn't be reached.
                JsonData = App.SendJson(JsonData);

                RunOnUiThread(() =>
                {
                    ProgBar.Dismiss();
                    // This screen is passed in so ShowReply can finish it after a success.
                    App.ShowReply(this, MsgBox, JsonData, "Unable To Create Account");
                });
            })).Start();
        }
    }
}
