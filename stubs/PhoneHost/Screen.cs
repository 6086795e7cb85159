// Stands in for the phone's screen: shows a page as lines of text and finds what a tap or typing
// reaches. Lists (CollectionView) have no platform to create their items here, so the screen
// creates them from the list's item template, as the platform would.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;

namespace PhoneHost;

public static class Screen
{
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> itemViews = new();

    public static string Render(Phone phone)
    {
        var text = new StringBuilder();
        var page = phone.Shell?.CurrentPage;
        var menu = phone.Shell?.FlyoutItems().Select(c => c.Title).ToList() ?? new();
        if (phone.Dialog is { } dialog)
        {
            text.AppendLine($"*** {dialog.Title}" + (string.IsNullOrEmpty(dialog.Message) ? "" : $": {dialog.Message}"));
            text.AppendLine("*** " + string.Join(" ", dialog.Buttons.Select(b => $"[{b}]")));
        }
        text.AppendLine($"=== {page?.Title} ({page?.GetType().Name})");
        if (page != null && menu.Count > 0)
            text.AppendLine("menu: " + string.Join(" | ", menu));
        var n = new Dictionary<string, int>();
        foreach (var (view, depth) in Visible(page))
        {
            string line = Describe(view, n);
            if (!string.IsNullOrWhiteSpace(line))
                text.AppendLine(new string(' ', Math.Min(depth, 12)) + line);
        }
        return text.ToString();
    }

    static string Describe(Element view, Dictionary<string, int> n) => view switch
    {
        Button b => $"[{Caption(b.Text, b.FontFamily)}]",
        RadioButton r => (r.IsChecked ? "(o) " : "( ) ") + r.Content,
        Switch s => $"[switch {Next(n, "switch")}: {(s.IsToggled ? "on" : "off")}]",
        CheckBox c => $"[checkbox {Next(n, "checkbox")}: {(c.IsChecked ? "x" : " ")}]",
        Entry e => $"<{e.Placeholder}: {e.Text}>",
        Picker p => $"picker: [{p.SelectedItem}] of {string.Join(" | ", (p.ItemsSource ?? (IList)p.Items).Cast<object>())}",
        Stepper st => $"[stepper {Next(n, "stepper")}: {st.Value}]",
        DatePicker d => $"[date {Next(n, "date")}: {d.Date:dd.MM.yyyy}]",
        TimePicker t => $"[time {Next(n, "time")}: {t.Time:hh\\:mm}]",
        Label l => Caption(l.FormattedText?.ToString() ?? l.Text, l.FontFamily),
        Image { Source: UriImageSource u } => $"[image {u.Uri}]",
        ActivityIndicator { IsRunning: true } => "(busy)",
        Expander x => x.IsExpanded ? "v" : ">",
        _ => null
    };

    static int Next(Dictionary<string, int> n, string kind) => n[kind] = n.GetValueOrDefault(kind) + 1;

    /// <summary>
    /// Icon-font glyphs are shown by their code point, e.g. "icon:F0450".
    /// </summary>
    static string Caption(string text, string font) =>
        font == "MaterialDesignIcons" && !string.IsNullOrEmpty(text) ? $"icon:{char.ConvertToUtf32(text, 0):X}" : text;

    /// <summary>
    /// The visible elements of the page in reading order, with their depth.
    /// </summary>
    public static IEnumerable<(Element, int)> Visible(Element root, int depth = 0)
    {
        // Only IsVisible is checked: every element of the page is listed regardless of scroll
        // position, size or opacity, unlike a phone screen, which shows only what fits.
        if (root == null || root is VisualElement { IsVisible: false })
            yield break;
        yield return (root, depth);
        IEnumerable<Element> children = root switch
        {
            ItemsView items => Items(items),
            IVisualTreeElement tree => tree.GetVisualChildren().OfType<Element>(),
            _ => []
        };
        foreach (var child in children)
            foreach (var item in Visible(child, depth + 1))
                yield return item;
    }

    static IEnumerable<Element> Items(ItemsView list)
    {
        // Item views are made for every item at once and kept per list item, where a platform list
        // creates them only as rows come into view.
        var views = itemViews.GetOrCreateValue(list);
        var source = list.ItemsSource?.Cast<object>().ToList() ?? new();
        foreach (var item in source)
        {
            if (!views.TryGetValue(item, out var view))
            {
                view = (View)list.ItemTemplate.CreateContent();
                view.BindingContext = item;
                view.Parent = list;
                views[item] = view;
            }
            yield return view;
        }
        // Only a string EmptyView is shown; an EmptyView that is a view or another object shows
        // nothing here, unlike on the platform.
        if (source.Count == 0 && list.EmptyView is string empty)
            yield return new Label { Text = empty };
    }

    static List<Element> All(Page page) => Visible(page).Select(v => v.Item1).ToList();

    static bool Matches(string shown, string text) => !string.IsNullOrEmpty(text) && shown != null && (shown == text || shown.Contains(text, StringComparison.CurrentCultureIgnoreCase));

    public static bool Tap(Page page, string text)
    {
        var all = All(page);
        foreach (var element in all)
        {
            switch (element)
            {
                case Button b when Matches(Caption(b.Text, b.FontFamily), text) && b.IsEnabled:
                    ((IButtonController)b).SendClicked();
                    return true;
                case RadioButton r when Matches(r.Content?.ToString(), text) && r.IsEnabled:
                    r.IsChecked = true;
                    return true;
            }
        }
        var n = new Dictionary<string, int>();
        foreach (var element in all)
        {
            string shown = Describe(element, n);
            if (element is Switch { IsEnabled: true } s && shown.StartsWith($"[switch {text.Replace("switch", "").Trim()}:"))
            {
                s.IsToggled = !s.IsToggled;
                return true;
            }
            if (element is Label l && Matches(shown, text) && Tappable(l) is var (target, tap) && target is { IsEnabled: true })
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, [target, null]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Taps a button of an open dialog.
    /// </summary>
    public static bool Answer(Dialog dialog, string text)
    {
        string button = dialog.Buttons.FirstOrDefault(b => b == text) ?? dialog.Buttons.FirstOrDefault(b => Matches(b, text));
        if (button == null)
            return false;
        dialog.Answer(button);
        return true;
    }

    static (View, TapGestureRecognizer) Tappable(Element element)
    {
        for (var e = element; e != null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                return (v, tap);
        return (null, null);
    }

    /// <summary>
    /// Types into an entry (by its placeholder or text), or sets a stepper, date or time ("stepper 2",
    /// "date 3", "time 4").
    /// </summary>
    public static bool Type(Page page, string field, string value)
    {
        var n = new Dictionary<string, int>();
        foreach (var element in All(page))
        {
            string shown = Describe(element, n);
            switch (element)
            {
                case Entry e when (Matches(e.Placeholder, field) || Matches(e.Text, field)) && e.IsEnabled:
                    // The whole text is set at once, so one TextChanged is raised and Completed
                    // never is, where a keyboard changes the text key by key.
                    e.Text = value;
                    return true;
                case Stepper st when shown.StartsWith($"[{field}:") && st.IsEnabled:
                    st.Value = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                case DatePicker d when shown.StartsWith($"[{field}:") && d.IsEnabled:
                    d.Date = DateTime.ParseExact(value, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                case TimePicker t when shown.StartsWith($"[{field}:") && t.IsEnabled:
                    t.Time = TimeSpan.ParseExact(value, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);
                    return true;
            }
        }
        return false;
    }

    public static bool Pick(Page page, string item)
    {
        foreach (var picker in All(page).OfType<Picker>().Where(p => p.IsEnabled))
        {
            var items = (picker.ItemsSource ?? (IList)picker.Items).Cast<object>().ToList();
            int index = items.FindIndex(i => Matches(i?.ToString(), item));
            if (index >= 0)
            {
                // Selects the item directly, without opening the picker's list.
                picker.SelectedIndex = index;
                return true;
            }
        }
        return false;
    }
}
