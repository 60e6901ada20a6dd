// A stand-in replacing the VelveVan back-end and Google's Distance Matrix API.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelveVan.Stubs;

public class BackEnd
{
    public TextWriter Out = Console.Out;

    private HttpListener Listener = new HttpListener();
    private JObject Seed = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));

    public BackEnd(int Port)
    {
        Listener.Prefixes.Add("http://localhost:" + Port + "/");
        // SEED: each table is a row of column names, then its rows //
        foreach (JProperty Table in Seed.Properties())
            Table.Value = new JArray(Table.Value.Skip(1).Select(Row => new JObject(Table.Value[0].Zip(Row, (Name, Value) => new JProperty((string)Name, Value)))));
    }

    public void Start()
    {
        Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        Listener.Close();
    }

    static void Main(string[] args)
    {
        string Port = args.Length > 0 ? args[0] : "5080";
        new BackEnd(int.Parse(Port)).Start();
        Console.WriteLine("VelveVan back-end on http://localhost:" + Port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    private void Print(string Line)
    {
        lock (this)
            Out.WriteLine(Line);
    }

    // SERVE //

    private void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext Context = Listener.GetContext();
                string Reply;
                try
                {
                    if (Context.Request.Url.AbsolutePath.EndsWith("distancematrix/json"))
                        Reply = Distance(Context.Request.QueryString["origins"], Context.Request.QueryString["destinations"]);
                    else
                        Reply = Handle(new StreamReader(Context.Request.InputStream).ReadToEnd());
                }
                catch (Exception Ex)
                {
                    Reply = "JSON Error - " + Ex.Message;
                    Print(Reply);
                }
                Context.Response.ContentType = "application/json";
                using (StreamWriter Writer = new StreamWriter(Context.Response.OutputStream))
                    Writer.Write(Reply);
            }
        }
        catch
        {
        }
    }

    // DOCUMENTS //

    private string Handle(string Text)
    {
        JObject Request = JObject.Parse(Text);
        string DocType = (string)Request["Head"]["Document"]["DocType"];
        JToken Body = Request["Body"];
        string UserName = (string)Body["UserName"], Status = (string)Body["JobStatus"], Error = null;
        string Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        JToken Driver = Seed["Drivers"].FirstOrDefault(D => (string)D["UserName"] == UserName);
        JToken Job = Seed["Jobs"].FirstOrDefault(J => (string)J["JobID"] == (string)Body["JobID"]);
        JObject Reply = new JObject();

        if (DocType != "Register" && DocType != "Resend" && (string)Driver?["Password"] != (string)Body["Password"])
            Error = "Invalid Mobile Number Or PIN";
        else if (DocType == "Login")
            Reply = new JObject { ["DriverID"] = Driver["DriverID"], ["DriverName"] = Driver["DriverName"] };
        else if (DocType == "GetJobs")
            Reply = new JObject { ["Shops"] = Seed["Shops"], ["JobsCustomer"] = Seed["JobsCustomer"],
                ["Jobs"] = new JArray(Seed["Jobs"].Where(J => (string)J["CompleteDate"] == "0000-00-00 00:00:00")) };
        else if (DocType == "JobStatus" && Job == null)
            Error = "Job Not Found";
        else if (DocType == "JobStatus" && (int)Job["DriverID"] != (int)Driver["DriverID"] && (Status != "Accept" || (int)Job["DriverID"] != 0))
            Error = "Job Taken By Another Driver";
        else if (DocType == "JobStatus")
        {
            if (Status == "Accept")
                Job["DriverID"] = Driver["DriverID"];
            Job[Status == "Accept" ? "AcceptDate" : Status == "Picked" ? "PickDate" : "CompleteDate"] = Now;
            Reply = new JObject { ["JobID"] = Job["JobID"], ["JobStatus"] = Status };
        }
        else if (DocType == "Location")
        {
            foreach (string Name in new[] { "Latitude", "Longitude", "Battery", "Network" })
                Driver[Name] = Body[Name];
            Print("Location driver " + Driver["DriverID"] + ": " + Body["Latitude"] + ", " + Body["Longitude"]
                + " battery " + Body["Battery"] + " signal " + Body["Network"]);
        }
        else if (DocType == "Register" && Driver != null)
            Error = "Mobile Number Already Registered";
        else if (DocType == "Register")
        {
            ((JArray)Seed["Drivers"]).Add(new JObject { ["DriverID"] = Seed["Drivers"].Max(D => (int)D["DriverID"]) + 1,
                ["DriverName"] = Body["DriverName"], ["UserName"] = UserName, ["Password"] = Body["Password"] });
            Reply["Message"] = "Registration Done - Please Login";
        }
        else if (DocType == "Resend" && Driver == null)
            Error = "Mobile Number Not Registered";
        else if (DocType == "Resend")
        {
            Print("SMS to " + UserName + ": Your VelveVan PIN is " + Driver["Password"]);
            Reply["Message"] = "Your PIN Has Been Sent By SMS";
        }
        else
            Error = "Unknown DocType";

        Print(DocType + " " + UserName + ": " + (Error ?? "OK"));
        return JsonConvert.SerializeObject(new { Head = new { Document = new { DocType = Error == null ? DocType : "Error", DocDate = Now } },
            Body = Error == null ? Reply : new JObject { ["Message"] = Error } });
    }

    // DISTANCE MATRIX //

    private string Distance(string Origins, string Destinations)
    {
        // Accepts exactly one origin and one destination, each a plain latitude,longitude pair,
        // unlike the Distance Matrix API, which also takes addresses and several places separated
        // by |; anything else here gives INVALID_REQUEST.
        string[] Parts = (Origins + "," + Destinations).Split(',');
        double[] P = new double[4];
        string Line = "Distance " + Origins + " -> " + Destinations + ": ";
        if (Parts.Length != 4 || !Enumerable.Range(0, 4).All(I => double.TryParse(Parts[I], NumberStyles.Float, CultureInfo.InvariantCulture, out P[I])))
        {
            Print(Line + "INVALID_REQUEST");
            return "{\"rows\":[],\"status\":\"INVALID_REQUEST\"}";
        }
        double R = Math.PI / 180, SinLat = Math.Sin((P[2] - P[0]) * R / 2), SinLon = Math.Sin((P[3] - P[1]) * R / 2);
        double A = SinLat * SinLat + Math.Cos(P[0] * R) * Math.Cos(P[2] * R) * SinLon * SinLon;
        // Great-circle (haversine) distance on a sphere of radius 6,371 km, not the road route the
        // Distance Matrix API measures, so every valid pair here gets an OK element.
        int Metres = (int)Math.Round(2 * 6371000 * Math.Asin(Math.Sqrt(A)));
        string Miles = (Metres / 1609.344).ToString("0.0", CultureInfo.InvariantCulture) + " mi";
        Print(Line + Miles);
        return "{\"rows\":[{\"elements\":[{\"distance\":{\"text\":\"" + Miles + "\",\"value\":" + Metres + "},\"status\":\"OK\"}]}],\"status\":\"OK\"}";
    }
}
