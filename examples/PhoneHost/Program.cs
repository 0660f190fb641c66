// The example phone host: does a phone's part for the app, as text. It starts the app on the
// phone platform stand-in (stubs/Phone), shows the screen after each command and reads the
// person's commands and answers from standard input.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MT4Platform.Mobile;
using Phone;
using Plugin.Fingerprint;
using Plugin.LocalNotification;

// The server URL is required; without it the usage goes to standard error and the exit code is 1.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: PhoneHost <server URL> [--biometric]");
    return 1;
}

// The store file sits beside the executable (AppContext.BaseDirectory), not in the current
// directory.
var phone = new PhonePlatform(Path.Combine(AppContext.BaseDirectory, "phone-store.json"));
// Set before Start, so the URL is already in Preferences when the app is built and started.
Preferences.Default.Set("discovery_host", args[0]);
// Enrolment is on only if --biometric appears anywhere among the arguments.
CrossFingerprint.Current.Enrolled = args.Contains("--biometric");

// Alerts, prompts and the fingerprint prompt wait for the person's next line.
TaskCompletionSource<string>? answer = null;
// Ask puts a fresh task in answer, so the main loop hands the next input line to it instead of
// running it as a command. RunContinuationsAsynchronously keeps the awaiting handler from running
// inline inside SetResult on the reading thread.
Task<string> Ask(string question)
{
    var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    answer = tcs;
    Console.WriteLine(question);
    return tcs.Task;
}
// Only a line whose trimmed text begins with a lowercase y counts as yes: "y" and "yes" do, but
// "Yes", "n" and an empty line do not.
bool Yes(string line) => line.Trim().StartsWith('y');
phone.Alert = async (_, a) =>
{
    // An alert with one button only closes.
    var line = await Ask(a.Accept == null
        ? $"[alert] {a.Title}: {a.Message} (any line closes)"
        : $"[alert] {a.Title}: {a.Message} — yes ({a.Accept}) or no ({a.Cancel})?");
    // A one-button alert gives false whatever was typed; a two-button one gives true only for a
    // yes.
    return a.Accept != null && Yes(line);
};
phone.Prompt = async (_, a) =>
{
    // The initial value is only shown; the typed line replaces it and is not added to it.
    var text = await Ask($"[prompt] {a.Title}: {a.Message} [{a.InitialValue}] — type the text, an empty line cancels");
    return text.Length == 0 ? null : text;
};
CrossFingerprint.Current.Answer = async r => Yes(await Ask($"[biometric] {r.Title}: {r.Reason} — finger accepted (yes/no)?"));
LocalNotificationCenter.Current.Notified += n => Console.WriteLine($"[notification] {n.Title}: {n.Description}");
Popup.Opened += _ => Console.WriteLine("[popup]");
Microsoft.Maui.Controls.Xaml.Diagnostics.BindingDiagnostics.BindingFailed += (_, e) => Console.WriteLine($"[binding error] {e.Message}");

phone.Start(MauiProgram.CreateMauiApp());

// Each Render rebuilds controls and taps, so the numbers and names a command uses refer to the
// screen printed last. itemViews keeps one view per list item, held weakly by the item, so a
// re-render reuses the same view.
var controls = new List<Element>();
var taps = new List<(string Text, Action Tap)>();
var itemViews = new ConditionalWeakTable<object, View>();
Settle();
Show();

// A null line (end of standard input) ends the loop and the program with exit code 0.
while (Console.ReadLine() is { } line)
{
    if (answer != null)
    {
        // answer is cleared before SetResult, so a handler that asks a new question as it resumes
        // sets a fresh answer that is not then wiped out.
        var a = answer;
        answer = null;
        a.SetResult(line);
    }
    else
    {
        // Only the command word is split off: "type 2 hello world" gives "type" and "2 hello
        // world".
        var parts = line.Trim().Split(' ', 2);
        var rest = parts.Length > 1 ? parts[1] : "";
        try
        {
            switch (parts[0])
            {
                case "quit": return 0;
                case "show": break;
                case "tap": Tap(rest); break;
                // A number that names another kind of control makes the cast throw.
                case "type": phone.Run(() => ((Entry)Control(rest, out var text)).Text = text); break;
                case "pick": phone.Run(() => Pick((Picker)Control(rest, out var item), item)); break;
                case "check": phone.Run(() => { var c = (CheckBox)Control(rest, out _); c.IsChecked = !c.IsChecked; }); break;
                case "date": phone.Run(() => ((DatePicker)Control(rest, out var d)).Date = DateTime.Parse(d)); break;
                case "tab": phone.Run(() => GoToTab(rest)); break;
                case "pull": phone.Run(Pull); break;
                // An open popup takes back first; otherwise Shell goes one level up, and that
                // navigation is not awaited here.
                case "back": phone.Run(() => { if (Popup.Current is { } p) p.Close(); else _ = Shell.Current.GoToAsync(".."); }); break;
                case "sleep": phone.Sleep(); break;
                case "resume": phone.Resume(); break;
                // Unknown commands print the help and continue, skipping Settle and Show.
                default: Console.WriteLine("commands: tap TEXT [N] | type N TEXT | pick N ITEM | check N | date N yyyy-MM-dd | tab TITLE | pull | back | sleep | resume | show | quit"); continue;
            }
        }
        catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
    }
    // While a question waits for its answer, the screen is not redrawn, so the question stays the
    // last thing on the console.
    Settle();
    if (answer == null) Show();
}
return 0;

// Lets the app finish what the command started (server calls, navigation) before showing.
void Settle() => Thread.Sleep(700);

// Indexes are 1-based, as printed: "3 abc" gives controls[2] and value "abc". A number that is out
// of range or not a number throws.
Element Control(string args, out string value)
{
    var p = args.Split(' ', 2);
    value = p.Length > 1 ? p[1] : "";
    return controls[int.Parse(p[0]) - 1];
}

void Pick(Picker picker, string item)
{
    // A picker bound through ItemsSource is searched there, otherwise in Items. The first item
    // whose text contains the word, ignoring case, is chosen, and if none does, First throws.
    var items = picker.ItemsSource?.Cast<object>().ToList() ?? picker.Items.Cast<object>().ToList();
    picker.SelectedItem = items.First(i => i.ToString()!.Contains(item, StringComparison.OrdinalIgnoreCase));
}

void Tap(string args)
{
    // A number after the text picks the Nth match.
    var p = args.Split(' ');
    // "tap Close 2" gives text "Close" and n 2. "tap Sell Stop" keeps the whole text with n 1, as
    // does a single word such as "tap 5".
    var (text, n) = p.Length > 1 && int.TryParse(p[^1], out var k) ? (string.Join(' ', p[..^1]), k) : (args, 1);
    // Whole-text matches come before partial ones.
    var found = taps.Where(t => t.Text.Equals(text, StringComparison.OrdinalIgnoreCase))
        .Concat(taps.Where(t => !t.Text.Equals(text, StringComparison.OrdinalIgnoreCase) && t.Text.Contains(text, StringComparison.OrdinalIgnoreCase)))
        .ToList();
    if (found.Count < n) throw new InvalidOperationException($"nothing to tap named '{text}'");
    phone.Run(found[n - 1].Tap);
}

void GoToTab(string title)
{
    // Picks the first tab of the current bar whose title contains the text, ignoring case, and
    // switches to it through the shell item controller; no match throws.
    var bar = Shell.Current.CurrentItem;
    ((IShellItemController)bar).ProposeSection(bar.Items.First(t => (t.Title ?? "").Contains(title, StringComparison.OrdinalIgnoreCase)));
}

// A finger's pull: the refresh view on the screen starts refreshing and runs its command.
void Pull()
{
    var refresh = Shell.Current.CurrentPage?.GetVisualTreeDescendants().OfType<RefreshView>().FirstOrDefault();
    (refresh ?? throw new InvalidOperationException("nothing to pull on this screen")).IsRefreshing = true;
}

void Show() => Console.Write(phone.Run(Render));

string Render()
{
    // Clearing both lists first keeps the control numbers equal to the order in which this render
    // prints them.
    controls.Clear();
    taps.Clear();
    var sb = new StringBuilder("\n");
    var shell = Shell.Current;
    var page = shell.CurrentPage;
    // An open popup hides the page: only the popup's content is printed and numbered.
    if (Popup.Current is { } popup)
    {
        sb.AppendLine("── popup ──");
        Walk(popup.Content, sb);
        return sb.ToString();
    }
    sb.AppendLine($"══ {page?.Title} ══");
    // The tab line appears only when the page shows its tab bar and the current item is a TabBar,
    // e.g. "Quotes | [Trades] | Account", with the current tab in brackets.
    if (page != null && Shell.GetTabBarIsVisible(page) && shell.CurrentItem is TabBar bar)
        sb.AppendLine(string.Join(" | ", bar.Items.Select(t => t == bar.CurrentItem ? $"[{t.Title}]" : t.Title)));
    Walk((page as ContentPage)?.Content, sb);
    return sb.ToString();
}

void Walk(Element? e, StringBuilder sb)
{
    // An invisible element is skipped with its whole subtree, so hidden controls get no number.
    if (e == null || e is VisualElement { IsVisible: false }) return;
    switch (e)
    {
        case Label l when !string.IsNullOrWhiteSpace(l.Text):
            sb.AppendLine("  " + l.Text);
            break;
        case Entry en:
            controls.Add(en);
            // A password entry shows dots only when it holds text.
            sb.AppendLine($"  {controls.Count}) entry \"{en.Placeholder}\": {(en.IsPassword && !string.IsNullOrEmpty(en.Text) ? "••••" : en.Text)}");
            break;
        case Picker pk:
            controls.Add(pk);
            var items = pk.ItemsSource?.Cast<object>() ?? pk.Items;
            sb.AppendLine($"  {controls.Count}) picker \"{pk.Title}\": {pk.SelectedItem} of [{string.Join(", ", items)}]");
            break;
        case CheckBox cb:
            controls.Add(cb);
            sb.AppendLine($"  {controls.Count}) checkbox {(cb.IsChecked ? "[x]" : "[ ]")}");
            break;
        case DatePicker dp:
            controls.Add(dp);
            sb.AppendLine($"  {controls.Count}) date {dp.Date:yyyy-MM-dd}");
            break;
        case Button b:
            // Buttons become tap targets whether they are enabled or not; disabled ones are only
            // marked on screen.
            taps.Add((b.Text ?? "", b.SendClicked));
            sb.AppendLine($"  [{b.Text}]{(b.IsEnabled ? "" : " (disabled)")}");
            break;
        case WebView w:
            var html = (w.Source as HtmlWebViewSource)?.Html ?? "";
            // The HTML goes to one fixed temp file that every render overwrites. A source that is
            // not an HtmlWebViewSource writes an empty file.
            var file = Path.Combine(Path.GetTempPath(), "phonehost-webview.html");
            File.WriteAllText(file, html);
            sb.AppendLine($"  web view: {html.Length} characters of HTML in {file}");
            break;
        case SwipeView sv:
            foreach (var si in sv.LeftItems.Concat(sv.RightItems).OfType<SwipeItem>())
            {
                taps.Add((si.Text ?? "", ((Microsoft.Maui.ISwipeItem)si).OnInvoked));
                sb.AppendLine($"  <swipe: {si.Text}>");
            }
            break;
        case ItemsView list:
            var any = false;
            foreach (var item in list.ItemsSource?.Cast<object>() ?? [])
            {
                any = true;
                // The view is created once per item and cached. A DataTemplateSelector chooses the
                // template per item, and the Parent link places the view under the list in the
                // element tree.
                var view = itemViews.GetValue(item, i =>
                {
                    var template = list.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(i, list) : list.ItemTemplate;
                    var v = (View)template.CreateContent();
                    v.BindingContext = i;
                    v.Parent = list;
                    return v;
                });
                sb.AppendLine("  •");
                Walk(view, sb);
            }
            // With no items, an EmptyView that is an element is walked, and a string one is
            // printed as it is.
            if (!any && list.EmptyView is Element empty) Walk(empty, sb);
            else if (!any && list.EmptyView is string s) sb.AppendLine("  " + s);
            break;
    }
    // Any view with a tap gesture becomes a target named by the first text inside it; tapping runs
    // the recognizer's Command with its parameter.
    if (e is View tappable && tappable.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
        taps.Add((FirstText(tappable), () => tap.Command?.Execute(tap.CommandParameter)));
    foreach (var child in ((IVisualTreeElement)e).GetVisualChildren())
        Walk(child as Element, sb);
}

// A label with text gives that text. Anything else gives the first non-empty text found
// depth-first among its children, or "" if there is none.
string FirstText(Element e) => e is Label { Text: { } t } ? t
    : ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().Select(FirstText).FirstOrDefault(t => t != "") ?? "";
