/*
 * Shows the bundled third-party notices text in a scroll view, split into 12000-character pages
 * with Previous and Next buttons and a back button that closes the activity. The asset is read
 * once in OnCreate. The local Show function and both click handlers share the captured page index,
 * and Show refreshes the text, page label and button states.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace EvvaDex.AndroidApp;

[Activity(Label = "Third-party notices", Exported = false)]
public sealed class ThirdPartyNoticesActivity : Activity
{
    protected override void OnCreate(Bundle? state)
    {
        base.OnCreate(state);
        var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        root.SetPadding(20,16,20,16); root.SetBackgroundColor(global::Android.Graphics.Color.Rgb(12,15,24));
        var back = new Button(this) { Text = "Back to EvvaDex" }; back.Click += (_,__) => Finish(); root.AddView(back);
        var scroll = new ScrollView(this);
        var text = new TextView(this) { TextSize = 14 }; text.SetTextColor(global::Android.Graphics.Color.White);
        using var reader = new System.IO.StreamReader(Assets!.Open("ThirdPartyNotices.txt")!);
        var contents = reader.ReadToEnd();
        var page = 0;
        // Ceiling division with a floor of one: 30000 characters give (30000+11999)/12000 = 3
        // pages, and an empty file still gives 1.
        var pageCount = System.Math.Max(1, (contents.Length + 12000 - 1) / 12000);
        var pager = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        var previous = new Button(this) { Text = "Previous" };
        var next = new Button(this) { Text = "Next" };
        var position = new TextView(this) { };
        position.SetTextColor(global::Android.Graphics.Color.White);
        void Show()
        {
            var start = page * 12000;
            // The last page takes what remains; for example, page 3 of 30000 characters starts at
            // 24000 and shows 6000.
            text.Text = contents.Substring(start, System.Math.Min(12000, contents.Length - start));
            position.Text = $"Page {page + 1} of {pageCount}"; previous.Enabled = page > 0; next.Enabled = page + 1 < pageCount; scroll.ScrollTo(0,0);
        }
        previous.Click += (_, __) => { if (page > 0) { page--; Show(); } };
        next.Click += (_, __) => { if (page + 1 < pageCount) { page++; Show(); } };
        pager.AddView(previous); pager.AddView(position); pager.AddView(next); root.AddView(pager);
        Show();
        text.SetTextIsSelectable(true);
        // Zero height with weight 1 lets the scroll view fill the space below the back button and
        // pager.
        scroll.AddView(text); root.AddView(scroll, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1));
        SetContentView(root);
    }
}
