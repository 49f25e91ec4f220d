// The host's part: a device folder, the launcher activity, the screen as text, and typed actions.
using System.Reflection;
using Android.App;
using Android.StandIn;
using Android.Text;
using Android.Views;
using Android.Widget;

// The first argument names the device folder; without one, .evvadex-device under the user profile
// is used.
var device = new Device(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evvadex-device"));
// The first type in EvvaDex.AndroidApp marked MainLauncher is started; First throws if there is
// none.
var launcher = Assembly.Load("EvvaDex.AndroidApp").GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
// Counts the outside intents already printed, so that each Print reports only the new ones.
var outside = 0;
device.Launch(launcher);
Print();
Console.WriteLine("Actions: tap <button>, type <hint> = <text>, tick <check box>, choose <dialog button or item>, back, quit");
// The loop ends when no activity is left on top, when input ends, or when quit is typed.
while (device.Top is not null && Console.ReadLine() is { } line && line.Trim() != "quit")
{
    // A failing action prints its message, and the loop goes on.
    try { Act(line.Trim()); }
    catch (Exception e) { Console.WriteLine("! " + e.Message); }
    Print();
}

void Act(string line)
{
    // Splits at the first space, so "type Email = a b" gives the verb "type" and the rest "Email =
    // a b"; a line without a space is all verb.
    var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..].Trim()) : (line, "");
    switch (verb)
    {
        // When a guard finds nothing, the switch falls through to default; check boxes are left to
        // tick.
        case "tap" when Find<Button>(b => b is not CompoundButton && Named(b.Text, rest)) is { } button:
            if (button.Enabled) device.Run(() => button.PerformClick()); else Console.WriteLine("(that button is off)");
            break;
        case "tick" when Find<CheckBox>(box => Named(box.Text, rest)) is { } box:
            if (box.Enabled) device.Run(() => box.PerformClick()); else Console.WriteLine("(that box is off)");
            break;
        // Splitting on " = " into at most two parts keeps any later ones in the text, so "Name = a
        // = b" types "a = b" into the field whose hint starts with Name.
        case "type" when rest.Split(" = ", 2) is [var hint, var text] && Find<EditText>(e => Named(e.Hint, hint)) is { } field:
            device.Run(() => field.Text = text);
            break;
        // Only the last dialog is answered, and its buttons are matched before its items.
        case "choose" when device.Dialogs.LastOrDefault() is { } dialog:
            if (dialog.Buttons.FirstOrDefault(b => Named(b.Text, rest)) is { } choice) device.Run(() => choice.PerformClick());
            else if (dialog.Items.ToList().FindIndex(i => Named(i, rest)) is var item and >= 0) device.Run(() => dialog.ChooseItem(item));
            else Console.WriteLine("(no such dialog button or item)");
            break;
        case "back": device.Back(); break;
        default: Console.WriteLine("(nothing on screen matches that)"); break;
    }
}

// A label matches when it starts with what was typed, ignoring case.
static bool Named(string? label, string typed) => typed.Length > 0 && label?.StartsWith(typed, StringComparison.OrdinalIgnoreCase) == true;

// Dialogs are searched newest first and the activity's content last, so a view on top wins over
// one beneath it.
T? Find<T>(Func<T, bool> match) where T : View =>
    device.Dialogs.Reverse().Select(d => d.ContentView).Append(device.Top?.ContentFrame).SelectMany(Device.Shown).OfType<T>().FirstOrDefault(match);

void Print()
{
    if (device.Top is not { } top) { Console.WriteLine("(EvvaDex has closed)"); return; }
    Console.WriteLine($"==== {top.GetType().Name}");
    Show(top.ContentFrame);
    foreach (var intent in device.Outside.Skip(outside)) Console.WriteLine($"(opened outside the app: {intent.Data})");
    outside = device.Outside.Count;
    foreach (var dialog in device.Dialogs)
    {
        Console.WriteLine($"---- {dialog.Title}");
        if (dialog.Message is { } message) Console.WriteLine(message);
        Show(dialog.ContentView);
        for (var i = 0; i < dialog.Items.Count; i++) Console.WriteLine($"  {(i == dialog.CheckedItem ? "(•)" : "-")} {dialog.Items[i]}");
        Console.WriteLine(string.Join("  ", dialog.Buttons.Select(b => $"[{b.Text}]")));
    }
}

static void Show(View? root)
{
    foreach (var view in Device.Shown(root))
    {
        var off = view.Enabled ? "" : " (off)";
        // Password fields print one bullet per character instead of their text.
        if (view is CheckBox box) Console.WriteLine($"[{(box.Checked ? "x" : " ")}] {box.Text}{off}");
        else if (view is Button button) Console.WriteLine($"<{button.Text}>{off}");
        else if (view is EditText field) Console.WriteLine($"{field.Hint}: {(field.InputType.HasFlag(InputTypes.TextVariationPassword) ? new string('•', field.Text!.Length) : field.Text)}_{off}");
        else if (view is TextView { Text.Length: > 0 } text) Console.WriteLine(text.Text);
    }
}
