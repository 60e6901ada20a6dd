// Stand-in for Android views and widgets, not the real Xamarin bindings.
namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public class View
	{
		internal int Id;
		internal string Name, Bg;
		internal ViewGroup Parent;
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		/// <summary>
		/// Always null in this stub; on Android a view attached to a window returns that window's
		/// token.
		/// </summary>
		public IBinder WindowToken => null;
		public event EventHandler Click;
		internal void Tap() => Click?.Invoke(this, EventArgs.Empty);
		internal bool Shown => Visibility == 0 && Parent?.Shown != false;
		public void SetBackgroundResource(int resid) => Bg = Device.Current.Name("Drawable", resid);
		public T FindViewById<T>(int id) where T : View => (T)Device.All(this).FirstOrDefault(v => v.Id == id && id != 0);
	}
	public class ViewGroup : View { internal List<View> Kids = new(); public void AddView(View child) { Kids.Add(child); child.Parent = this; } }
	public class LayoutInflater
	{
		public View Inflate(int resource, ViewGroup root)
		{
			var v = Device.Current.Inflate(resource);
			root?.AddView(v);
			return root ?? v;
		}
	}
}

namespace Android.Widget
{
	public enum ToastLength { Short, Long }
	public class TextView : View { public string Text { get; set; } = ""; }
	public class EditText : TextView { }
	public class Button : TextView { }
	public class ImageView : View { public void SetImageResource(int resId) => SetBackgroundResource(resId); }
	public class LinearLayout : ViewGroup { }
	public class AdapterView : ViewGroup
	{
		public event EventHandler<ItemClickEventArgs> ItemClick;
		internal void Item(int position, long id) => ItemClick?.Invoke(this, new() { Position = position, Id = id });
		public class ItemClickEventArgs : EventArgs { public int Position { get; set; } public long Id { get; set; } }
	}
	public class ListView : AdapterView { public BaseAdapter Adapter { get; set; } }
	public abstract class BaseAdapter
	{
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		/// <summary>
		/// Does nothing in this stub, unlike Android, which makes attached list views redraw their
		/// rows.
		/// </summary>
		public void NotifyDataSetChanged() { }
	}
	public abstract class BaseAdapter<T> : BaseAdapter { public abstract T this[int position] { get; } }
	public class Toast
	{
		string T;
		public static Toast MakeText(Context context, string text, ToastLength duration) => new() { T = text };
		public void Show() => Device.Current.Print($"toast \"{T}\"");
	}
}
