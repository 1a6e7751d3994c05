// Stand-in for the phone: its screen, as text. Walks the top page's visible elements in tree order,
// one line each; every element that takes input or a tap gets a number #n for the commands.
// CollectionView items are realised from their template here (as the platform list would), kept
// between renders and parented to the collection, so ancestor bindings resolve.
using System.Runtime.CompilerServices;
using System.Text;

namespace VELVELIA.Device;

internal sealed record Target(Element Element, int? Item);

internal sealed class ScreenText
{
    readonly ConditionalWeakTable<ItemsView, List<(object? Item, DataTemplate Template, View View)>> _realised = new();
    StringBuilder _text = new();

    /// <summary>The numbered elements of the last render: #n is Targets[n - 1].</summary>
    public List<Target> Targets { get; } = new();

    public string Render(Page? page, bool modal)
    {
        Targets.Clear();
        _text = new StringBuilder();
        if (page == null) return "== (no page) ==\n";
        var popup = page is ContentPage { Content: CommunityToolkit.Maui.Views.Popup p } ? p : null;
        var title = !string.IsNullOrWhiteSpace(page.Title) ? page.Title : (popup ?? (Element)page).GetType().Name;
        _text.Append("== ").Append(title).Append(popup != null ? " (popup)" : modal ? " (modal)" : "").Append(" ==\n");
        Walk(page, 0, null);
        return _text.ToString();
    }

    void Line(int indent, string text) => _text.Append(' ', indent * 2).Append(OneLine(text)).Append('\n');

    void Numbered(int indent, Element element, int? item, string text)
    {
        Targets.Add(new Target(element, item));
        var off = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        Line(indent, $"#{Targets.Count} {text}{off}");
    }

    static string OneLine(string text) => text.Replace("\r\n", " / ").Replace('\n', ' ').Replace('\r', ' ');
    static string Name(string? text) => string.IsNullOrEmpty(text) ? "" : $" \"{text}\"";

    void Walk(Element element, int indent, int? item)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                if (!string.IsNullOrWhiteSpace(text)) Line(indent, text);
                return;
            case Entry entry:
                Numbered(indent, entry, item, $"entry{Name(entry.Placeholder)}{(entry.IsPassword ? " (password)" : "")}{(entry.IsReadOnly ? " (read-only)" : "")}: {entry.Text}");
                return;
            case Editor editor:
                Numbered(indent, editor, item, $"editor{Name(editor.Placeholder)}{(editor.IsReadOnly ? " (read-only)" : "")}: {editor.Text}");
                return;
            case Button button:
                Numbered(indent, button, item, $"button {button.Text}");
                return;
            case ImageButton tile:
                Numbered(indent, tile, item, $"tile {tile.CommandParameter}");
                return;
            case Picker picker:
                var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-";
                Numbered(indent, picker, item, $"picker{Name(picker.Title)}: {selected}  [{string.Join(" | ", picker.Items)}]");
                return;
            case DatePicker date:
                Numbered(indent, date, item, $"date {date.Date:yyyy-MM-dd}");
                return;
            case CheckBox check:
                Numbered(indent, check, item, $"check [{(check.IsChecked ? "x" : " ")}]");
                return;
            case Switch toggle:
                Numbered(indent, toggle, item, $"switch {(toggle.IsToggled ? "on" : "off")}");
                return;
            case ActivityIndicator busy:
                if (busy.IsRunning) Line(indent, "(working...)");
                return;
            case ItemsView list:
                Items(list, indent);
                return;
            case Layout layout when BindableLayout.GetItemsSource(layout) != null:
                Line(indent, $"list of {layout.Children.Count}:");
                for (var i = 0; i < layout.Children.Count; i++)
                    if (layout.Children[i] is Element child && child is not VisualElement { IsVisible: false })
                    {
                        Line(indent, $"item {i + 1}:");
                        Walk(child, indent + 1, i + 1);
                    }
                return;
        }
        foreach (var child in Children(element)) Walk(child, indent, item);
    }

    static IEnumerable<Element> Children(Element element)
    {
        IEnumerable<object?> children = element switch
        {
            ContentPage page => [page.Content],
            ContentView view => [view.Content],
            ScrollView scroll => [scroll.Content],
            Border border => [border.Content],
            Layout layout => layout.Children,
            _ => ((IVisualTreeElement)element).GetVisualChildren(),
        };
        return children.OfType<Element>();
    }

    /// <summary>
    /// Here every item in ItemsSource gets a realised view on each render, whereas a platform
    /// CollectionView creates views only for items near the visible area. The list's Header, Footer
    /// and group headers are not shown here, though MAUI displays them.
    /// </summary>
    void Items(ItemsView list, int indent)
    {
        var items = list.ItemsSource?.Cast<object?>().ToList() ?? [];
        var realised = _realised.GetOrCreateValue(list);
        Line(indent, $"list of {items.Count}:");
        if (items.Count == 0)
        {
            // This stub never reads EmptyViewTemplate, unlike MAUI, which uses it to present an
            // EmptyView that is not itself a view. An EmptyView that is neither a string nor an
            // Element therefore shows nothing here.
            if (list.EmptyView is string empty) Line(indent, empty);
            else if (list.EmptyView is Element emptyView) Walk(emptyView, indent, null);
        }
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
            if (template == null)
            {
                Line(indent, $"item {i + 1}: {item}");
                continue;
            }
            if (i >= realised.Count || !Equals(realised[i].Item, item) || realised[i].Template != template)
            {
                var content = template.CreateContent();
                var view = content as View
                    ?? throw new InvalidOperationException($"The item template of {list.GetType().Name} made a {content?.GetType().Name}.");
                view.BindingContext = item;
                list.AddLogicalChild(view);
                if (i < realised.Count)
                {
                    list.RemoveLogicalChild(realised[i].View);
                    realised[i] = (item, template, view);
                }
                else realised.Add((item, template, view));
            }
            Line(indent, $"item {i + 1}:");
            Walk(realised[i].View, indent + 1, i + 1);
        }
        while (realised.Count > items.Count)
        {
            list.RemoveLogicalChild(realised[^1].View);
            realised.RemoveAt(realised.Count - 1);
        }
    }
}
