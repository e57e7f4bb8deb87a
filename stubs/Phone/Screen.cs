// The phone stand-in (plays the Android device and MAUI's missing platform layer): what the screen
// shows, read from the visual tree as lines, and what on it can be tapped.
using System.Collections;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MelviNex.Phone;

/// <summary>One line of the screen; Tap is set when a finger on it does something.</summary>
sealed record Node(string Line, string Text, Action? Tap = null, Element? Element = null);

static class Screen
{
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static string TextOf(Label l) => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text ?? "";

    public static List<Node> Walk(object? root)
    {
        var nodes = new List<Node>();
        Add(root as Element, nodes);
        return nodes;
    }

    static string Joined(IEnumerable<Node> nodes) => string.Join(" ", nodes.Select(n => n.Text).Where(t => t != ""));

    static string Source(ImageSource? s) => s switch
    {
        FileImageSource f => f.File,
        UriImageSource u => u.Uri?.ToString() ?? "",
        null => "",
        _ => s.GetType().Name,
    };

    static string Hex(Color? c) => c is null ? "" : c.Alpha < 1 ? c.ToArgbHex(true) : c.ToArgbHex();

    static void Add(Element? e, List<Node> o)
    {
        if (e is null || e is VisualElement { IsVisible: false }) return;
        var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
        if (taps is { Count: > 0 })
        {
            var text = e is Label label ? TextOf(label) : Joined(Children(e).SelectMany(Walk));
            if (text == "") text = Hex((e as BoxView)?.Color ?? (e as VisualElement)?.BackgroundColor);
            o.Add(new($"[{text}]", text, () => taps.ForEach(t => SendTapped.Invoke(t, [e, null])), e));
            return;
        }
        switch (e)
        {
            case Label l when TextOf(l) is { Length: > 0 } t: o.Add(new(t, t, null, e)); break;
            case Button b: o.Add(new($"[{b.Text}]", b.Text ?? "", () => { if (b.IsEnabled) b.SendClicked(); }, e)); break;
            case ImageButton ib: o.Add(new($"{{{Source(ib.Source)}}}", $"{{{Source(ib.Source)}}}", () => { if (ib.IsEnabled) ib.SendClicked(); }, e)); break;
            case Image i: o.Add(new($"{{{Source(i.Source)}}}", Source(i.Source), null, e)); break;
            // A password entry shows one bullet per character, so only the length of its text
            // appears on the printed screen.
            case InputView iv: o.Add(new($"<{iv.Placeholder}: {(iv is Entry { IsPassword: true } ? new string('•', iv.Text?.Length ?? 0) : iv.Text)}>", iv.Placeholder ?? "", null, e)); break;
            case ActivityIndicator { IsRunning: true }: o.Add(new("(...)", "", null, e)); break;
            case Picker p: o.Add(new($"<{p.Title}: {p.SelectedItem}>", p.Title ?? "", null, e)); break;
            case DatePicker d: o.Add(new($"<{d.StyleId}: {d.Date?.ToString(d.Format)}>", d.StyleId ?? "", null, e)); break;
            case TimePicker t: o.Add(new($"<{t.StyleId}: {(t.Time is { } ts ? DateTime.Today.Add(ts).ToString(t.Format) : "")}>", t.StyleId ?? "", null, e)); break;
            case CarouselView c:
                var slides = Items(c.ItemsSource);
                if ((c.CurrentItem ?? (c.Position < slides.Count ? slides[c.Position] : null)) is { } current)
                    Add(Build(c.ItemTemplate, current, c), o);
                break;
            case ItemsView iv: AddItems(iv, o); break;
            default:
                foreach (var child in Children(e)) Add(child, o);
                break;
        }
    }

    /// <summary>Children in reading order: a grid's by row, then column.</summary>
    static IEnumerable<Element> Children(Element e)
    {
        var children = ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>();
        return e is Grid ? children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c)) : children;
    }

    public static List<object> Items(IEnumerable? source) => source?.Cast<object>().ToList() ?? [];

    /// <summary>What the platform would build for an item: its template's view with the item as binding context.</summary>
    static Element Build(DataTemplate? template, object item, BindableObject container)
    {
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, container);
        var view = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
        view.BindingContext = item;
        return view;
    }

    static void AddItems(ItemsView view, List<Node> o)
    {
        var structured = view as StructuredItemsView;
        Add(structured?.Header is View h ? h : Label(structured?.Header), o);
        var items = Items(view.ItemsSource);
        if (items.Count == 0)
            Add(view.EmptyView is View ev ? ev : view.EmptyViewTemplate is { } et ? Build(et, view.EmptyView ?? "", view) : Label(view.EmptyView), o);
        var grouped = view is GroupableItemsView { IsGrouped: true } g ? g : null;
        // Every item is built and listed, however long the list, where the platform realizes only
        // the rows in view. More items are requested only through the "swipe" command, never by
        // scrolling.
        foreach (var item in items)
        {
            if (grouped is null) { AddItem(view, item, o); continue; }
            if (grouped.GroupHeaderTemplate is { } header) Add(Build(header, item, view), o);
            foreach (var child in Items(item as IEnumerable)) AddItem(view, child, o);
        }
        Add(structured?.Footer is View f ? f : Label(structured?.Footer), o);
    }

    static Label? Label(object? text) => text is null ? null : new Label { Text = text.ToString() };

    /// <summary>A selectable item is one tappable line; otherwise its view's lines are listed.</summary>
    static void AddItem(ItemsView view, object item, List<Node> o)
    {
        var built = Build(view.ItemTemplate, item, view);
        if (view is SelectableItemsView { SelectionMode: not SelectionMode.None } s)
        {
            var text = Joined(Walk(built));
            o.Add(new($"[{text}]", text, () =>
            {
                if (s.SelectionMode == SelectionMode.Single) s.SelectedItem = item;
                else s.SelectedItems.Add(item);
            }, built));
        }
        else Add(built, o);
    }
}
