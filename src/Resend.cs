/*
 * Asks the server to send the PIN for a typed mobile number. The button checks that the number
 * isn't empty, builds a "Resend" document with the number as UserName and an empty password, and
 * posts it on a worker thread behind a blocking spinner. The reply, or the failure, is then shown
 * on the UI thread by App.ShowReply.
 */
using System;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;

namespace VelveVan
{
    /// <summary>
    /// Forgot PIN: the server sends the driver's PIN by SMS to a registered mobile number.
    /// </summary>
    [Activity(Label = "VelveVan - Forgot PIN", Theme = "@style/Theme.Activity", Icon = "@drawable/Icon")]
    public class Resend : AppCompatActivity
    {
        private Android.Support.V7.App.AlertDialog.Builder MsgBox;
        private ProgressDialog ProgBar;

        private EditText TxtNumber;
        private Button BtnResend;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            MsgBox = new Android.Support.V7.App.AlertDialog.Builder(this);
            MsgBox.SetTitle("Message");
            MsgBox.SetPositiveButton("OK", (senderAlert, args) => { });

            SetContentView(Resource.Layout.Resend);

            TxtNumber = FindViewById<EditText>(Resource.Id.TxtNumber);
            BtnResend = FindViewById<Button>(Resource.Id.BtnResend);
            BtnResend.Click += BtnResend_Click;
        }

        private void BtnResend_Click(object sender, EventArgs e)
        {
            if (TxtNumber.Text.Length <= 0)
            {
                MsgBox.SetMessage("Please Enter Your Mobile Number !");
                MsgBox.Create().Show();
                return;
            }

            App.CloseKeyboard(this);

            ProgBar = ProgressDialog.Show(this, "", "Processing Request Please Wait", true, false);
            ProgBar.SetProgressStyle(ProgressDialogStyle.Spinner);

            // The password is "" rather than "~", so the saved driver's PIN is never sent.
            // Replacing the ExtraJson slot with "" adds no extra fields.
            string JsonData = App.GetJson("Resend", TxtNumber.Text, "").Replace("[ExtraJson]", "");

            new Thread(new ThreadStart(delegate
            {
                // SendJson blocks, so it runs off the UI thread. It returns "" when the server
                // can't be reached.
                JsonData = App.SendJson(JsonData);

                RunOnUiThread(() =>
                {
                    ProgBar.Dismiss();
                    // ShowReply turns "" into "Unable To Send PIN - Can't Connect".
                    App.ShowReply(this, MsgBox, JsonData, "Unable To Send PIN");
                });
            })).Start();
        }
    }
}
