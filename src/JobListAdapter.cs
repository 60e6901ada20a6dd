/*
 * Feeds a list of JobListItem values to an Android list view, one ListRow layout per item showing
 * its heading, subheading and image. The adapter keeps the caller's list by reference, so Count,
 * the indexer and GetView read its current contents. GetItemId returns each item's ID, so list
 * events carry the job key.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace VelveVan
{
    public class JobListAdapter : BaseAdapter<JobListItem>
    {
        List<JobListItem> JobList;
        Activity JobContext;
        public JobListAdapter(Activity JobContext, List<JobListItem> JobList)
        {
            this.JobContext = JobContext;
            this.JobList = JobList;
        }
        public override long GetItemId(int position)
        {
            return JobList[position].ID;
        }
        public override JobListItem this[int position]
        {
            get { return JobList[position]; }
        }
        public override int Count
        {
            get { return JobList.Count; }
        }
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            JobListItem item = JobList[position];
            // Android passes in a recycled row when one is free, and a new row is inflated only
            // when none is. Every field is rewritten either way, so no text from an earlier job
            // remains.
            if (convertView == null)
            {
                convertView = JobContext.LayoutInflater.Inflate(Resource.Layout.ListRow, null);
            }

            convertView.FindViewById<TextView>(Resource.Id.ListHeading).Text = item.Heading;
            convertView.FindViewById<TextView>(Resource.Id.ListSubHeading).Text = item.SubHeading;
            convertView.FindViewById<ImageView>(Resource.Id.ListImage).SetImageResource(item.Image);
            return convertView;
        }
    }

    public class JobListItem
    {
        public int ID { get; set; }
        public string Heading { get; set; }
        public string SubHeading { get; set; }
        /// <summary>
        /// Drawable resource id, passed straight to SetImageResource.
        /// </summary>
        public int Image { get; set; }
    }
}
