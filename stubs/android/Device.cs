// Stand-in for an Android device (not in the real bindings): runs the app on one UI thread and shows its screens as text.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.Support.V7.App;
using Android.Telephony;
namespace StandIn;

class Resolution : Dialog
{
	readonly int Code;
	public Resolution(Activity a, int code) : base(a) => Code = code;
	internal override string Line => "device dialog \"Turn on location?\" [OK]";
	internal override bool Ok() { Dismiss(); Device.Current.Gps = true; ((Activity)Owner).OnActivityResult(Code, Result.Ok, null); return true; }
}

public class Device
{
	public static Device Current;
	public bool Network = true, Gps = true;
	public int Battery = 100, Signal = 31;
	public Android.Locations.Location Fix;
	internal List<Activity> Stack = new();
	internal List<Android.Gms.Location.ILocationListener> Fused = new();
	internal HashSet<PhoneStateListener> Phones = new();
	readonly List<Dialog> Dialogs = new();
	readonly List<string> Out = new();
	readonly Queue<Action> Q = new();
	readonly Assembly App;
	readonly Type Res;
	readonly Thread Ui;
	bool Busy, Ended;
	int Ops;
	DateTime Last;

	public Device(Assembly App)
	{
		Current = this;
		this.App = App;
		Res = App.GetType(App.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>().FullName);
		(Ui = new(Loop) { IsBackground = true }).Start();
		var types = App.GetTypes();
		Post(() =>
		{
			foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Application)))) ((Application)Activator.CreateInstance(t, IntPtr.Zero, default(Android.Runtime.JniHandleOwnership))).OnCreate();
			Start(new(null, types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
		});
		Settle();
	}

	class Context : SynchronizationContext
	{
		readonly Device D;
		public Context(Device d) => D = d;
		public override void Post(SendOrPostCallback d, object state) => D.Post(() => d(state));
		public override void OperationStarted() => Interlocked.Increment(ref D.Ops);
		public override void OperationCompleted() => Interlocked.Decrement(ref D.Ops);
	}

	void Loop()
	{
		SynchronizationContext.SetSynchronizationContext(new Context(this));
		for (Action a; ; )
		{
			lock (Q)
			{
				while (Q.Count == 0 && !Ended) Monitor.Wait(Q);
				if (Ended) return;
				a = Q.Dequeue();
				Busy = true;
			}
			try { a(); }
			catch (Exception e) { Print("device: app crashed: " + e); lock (Q) { Ended = true; Stack.Clear(); Dialogs.Clear(); } }
			lock (Q) { Busy = false; Last = DateTime.Now; }
		}
	}

	internal bool Post(Action a) { lock (Q) { if (!Ended) { Q.Enqueue(a); Last = DateTime.Now; Monitor.Pulse(Q); } return !Ended; } }

	internal void Run(Action a) { if (Thread.CurrentThread == Ui) a(); else Post(a); }
	internal void Print(string s) { lock (Out) Out.Add(s); }

	void Settle()
	{
		for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(20))
			lock (Q)
				if (Ended || Q.Count == 0 && !Busy && Ops <= 0 && !Dialogs.Any(d => d is ProgressDialog) && (DateTime.Now - Last).TotalMilliseconds >= 300) return;
	}

	string Call(Func<string> f)
	{
		string r = null;
		var e = new ManualResetEventSlim();
		if (Thread.CurrentThread != Ui && Post(() => { try { r = f(); } finally { e.Set(); } })) e.Wait(30000);
		return r ?? f();
	}

	internal Activity Top => Stack.LastOrDefault();

	/// <summary>
	/// Only OnCreate, with a null bundle, and then OnResume run on the new activity. Android also
	/// calls OnStart between them and pauses the activity being covered, which this does not do.
	/// </summary>
	internal void Start(Intent i)
	{
		var t = i.Component ?? (i.Class == null ? null : App.GetType(i.Class));
		if (t == null) Print("device: open " + string.Join(" ", new[] { i.Action, i.Data?.ToString(), i.Package + "/" + i.Class }.Where(s => s?.Length > 1)));
		else Post(() => { var a = (Activity)Activator.CreateInstance(t); a.Intent = i; Stack.Add(a); a.OnCreate(null); if (Stack.Contains(a)) a.OnResume(); });
	}

	/// <summary>
	/// The finished activity gets no OnPause, OnStop or OnDestroy, unlike on Android. Only the
	/// activity uncovered on top is resumed, and only if it is still on top when the posted call
	/// runs.
	/// </summary>
	internal void Finish(Activity a)
	{
		var top = Top;
		lock (Q) { Stack.Remove(a); Dialogs.RemoveAll(d => d.Owner == a); }
		var n = Top;
		if (n != null && n != top) Post(() => { if (Top == n) n.OnResume(); });
	}

	internal void Open(Dialog d) { lock (Q) if (!Dialogs.Contains(d) && (d.Owner is not Activity a || Stack.Contains(a))) Dialogs.Add(d); }
	internal void Close(Dialog d) { lock (Q) Dialogs.Remove(d); }

	internal string Name(string kind, int id) => Res.GetNestedType(kind)?.GetFields().FirstOrDefault(f => Equals(f.GetValue(null), id))?.Name;

	internal View Inflate(int id) => Make(XDocument.Load(App.GetManifestResourceStream($"layout/{Name("Layout", id)}.axml")).Root);

	View Make(XElement e)
	{
		var t = typeof(View).Assembly.GetType("Android.Widget." + e.Name.LocalName);
		var v = (View)Activator.CreateInstance(t?.IsSubclassOf(typeof(View)) == true ? t : e.HasElements ? typeof(ViewGroup) : typeof(View));
		foreach (var a in e.Attributes().Where(a => a.Name.NamespaceName.EndsWith("/android")))
		{
			var s = a.Value;
			var n = s.Substring(s.IndexOf('/') + 1);
			switch (a.Name.LocalName)
			{
				case "id": v.Name = n; v.Id = Res.GetNestedType("Id")?.GetField(n)?.GetValue(null) as int? ?? 0; break;
				case "text": if (v is TextView x) x.Text = s; break;
				case "visibility": v.Visibility = s == "gone" ? ViewStates.Gone : s == "invisible" ? ViewStates.Invisible : 0; break;
				case "background": v.Bg = n; break;
			}
		}
		if (v is ViewGroup g) foreach (var c in e.Elements()) g.AddView(Make(c));
		return v;
	}

	internal static IEnumerable<View> All(View v) => v == null ? new View[0] : new[] { v }.Concat((v as ViewGroup)?.Kids.SelectMany(All) ?? new View[0]);

	public string Screen() => Call(() =>
	{
		var b = new StringBuilder();
		lock (Out) { foreach (var l in Out) b.AppendLine(l); Out.Clear(); }
		var a = Top;
		b.AppendLine(a == null ? "[no activity]" : $"[{a.GetType().GetCustomAttribute<ActivityAttribute>()?.Label}]");
		foreach (var v in All(a?.Root))
		{
			if (v.Name != null)
				b.AppendLine($"  {v.Name} {v.GetType().Name}" + (v is TextView t ? $" \"{t.Text}\"" : "") + (v.Enabled ? "" : " disabled")
					+ (v.Visibility == ViewStates.Invisible ? " invisible" : v.Visibility == ViewStates.Gone ? " gone" : "") + (v.Bg == null ? "" : " bg=" + v.Bg));
			if (v is ListView { Adapter: { } ad } l)
				for (int n = 0; n < ad.Count; n++)
					b.AppendLine($"    [{n}] #{ad.GetItemId(n)}" + string.Concat(All(ad.GetView(n, null, l)).OfType<TextView>().Select(x => $" \"{x.Text}\"")));
		}
		lock (Q) foreach (var d in Dialogs) b.AppendLine("  " + d.Line);
		return b.ToString();
	});

	public string Command(string Line)
	{
		var p = (Line ?? "").Trim().Split(new[] { ' ' }, 2);
		var r = p.Length > 1 ? p[1] : "";
		if (p[0] == "quit") { Quit(); return ""; }
		if (Ended) Print("device: the app has ended");
		else if (Post(() => Do(p[0], r))) Settle();
		return Screen();
	}

	void Do(string c, string r)
	{
		var a = Top;
		var w = r.Split(' ');
		var d = Dialogs.LastOrDefault();
		var v = All(a?.Root).FirstOrDefault(x => x.Name == w[0]);
		var l = All(a?.Root).OfType<ListView>().FirstOrDefault();
		var inv = CultureInfo.InvariantCulture;
		// Commands that set gps, net, battery or signal only change these fields and fire no
		// system callbacks. On Android, such changes reach registered listeners.
		bool on = r == "on";
		if (c is "type" or "tap" or "item" && d != null) Print("device: a dialog is open");
		else if (c == "item" && l?.Adapter != null && int.TryParse(r, out var n) && n >= 0 && n < l.Adapter.Count) l.Item(n, l.Adapter.GetItemId(n));
		else if (c is "type" or "tap" && v != null && (c == "tap" || v is TextView))
		{
			if (!v.Enabled) Print($"device: {w[0]} is disabled");
			else if (!v.Shown) Print($"device: {w[0]} is not shown");
			else if (c == "tap") v.Tap();
			else { ((TextView)v).Text = r.Length > w[0].Length ? r.Substring(w[0].Length + 1) : ""; a.Focus = v; }
		}
		else if (c == "ok" && d != null && d.Ok()) { }
		else if (c == "back" && d != null) d.Back();
		else if (c == "back" && a != null) a.Finish();
		else if (c == "up" && a is AppCompatActivity { SupportActionBar.Up: true } u) u.OnSupportNavigateUp();
		else if (c == "geo" && w.Length == 2 && double.TryParse(w[0], NumberStyles.Float, inv, out var la) && double.TryParse(w[1], NumberStyles.Float, inv, out var lo))
		{
			var f = Fix = new("fused") { Latitude = la, Longitude = lo, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
			if (Gps) foreach (var x in Fused.ToList()) Post(() => x.OnLocationChanged(f));
		}
		else if (c == "gps" && (on || r == "off")) Gps = on;
		else if (c == "net" && (on || r == "off")) Network = on;
		else if (c == "battery" && int.TryParse(r, out n)) Battery = n;
		else if (c == "signal" && int.TryParse(r, out n)) Signal = n;
		else Print("device: ?");
	}

	public void Quit() { lock (Q) { Ended = true; Monitor.Pulse(Q); } }

	static void Main(string[] args)
	{
		var d = new Device(Assembly.LoadFrom(args[0]));
		Console.Write(d.Screen());
		for (string l; (l = Console.ReadLine()) != null && l.Trim() != "quit";) Console.Write(d.Command(l));
		d.Quit();
		Environment.Exit(0);
	}
}
