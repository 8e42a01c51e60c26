// The phone's screen as text: walks the shown pages (menu, current page of a navigation page,
// modal on top), the popups and the device's own dialogs, loading overlay and notices. Each
// line is a piece of the screen; the touchable pieces carry what a touch on them does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DeviceScreen;
using Rg.Plugins.Popup.Services;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    /// <summary>One piece of the screen: its line (null when shown within another line), its text, and its touch.</summary>
    internal class Node
    {
        public string Line, Text;
        public Action Tap;
        public Element Element;
        public bool Row;
    }

    internal static class ScreenText
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The topmost layer that takes touches: the last popup, else the shown pages.</summary>
        public static List<Node> TopLayer()
        {
            var popup = PopupNavigation.PopupStack.LastOrDefault();
            var nodes = new List<Node>();
            if (popup != null) Walk(popup, nodes); else Pages(nodes);
            return nodes;
        }

        public static string Render()
        {
            var nodes = new List<Node>();
            Pages(nodes);
            foreach (var popup in PopupNavigation.PopupStack)
            {
                nodes.Add(new Node { Line = "== Popup" + (string.IsNullOrEmpty(popup.Title) ? "" : ": " + popup.Title) + " ==" });
                Walk(popup, nodes);
            }
            var lines = nodes.Where(n => n.Line != null).Select(n => n.Line).ToList();
            foreach (var d in Screen.Dialogs)
            {
                lines.Add($"== {d.Kind}{(string.IsNullOrEmpty(d.Title) ? "" : ": " + d.Title)} ==");
                if (!string.IsNullOrEmpty(d.Message)) lines.Add(d.Message);
                lines.Add(string.Join(" ", d.Choices.Select(c => "[" + c + "]")));
            }
            if (Screen.Loading != null) lines.Add("== Loading" + (Screen.Loading.Length > 0 ? ": " + Screen.Loading : "") + " ==");
            lines.AddRange(Screen.Notices.Select(n => "» " + n));
            return string.Join("\n", lines);
        }

        private static void Pages(List<Node> nodes)
        {
            var shown = HeadlessPlatform.ShownPages();
            if (shown.Count == 0) { nodes.Add(new Node { Line = "(no app)" }); return; }
            var leaf = shown.LastOrDefault(p => !(p is NavigationPage) && !(p is FlyoutPage) && !(shown.OfType<FlyoutPage>().Any(f => f.IsPresented && f.Flyout == p)));
            var flyout = shown.OfType<FlyoutPage>().FirstOrDefault();
            var nav = shown.OfType<NavigationPage>().LastOrDefault();
            var title = leaf?.Title ?? shown.Last().Title;
            var canBack = nav != null && nav.StackDepth > 1 || shown[0].Navigation.ModalStack.Count > 0;
            nodes.Add(new Node { Line = "== " + (canBack ? "< " : "") + title + (leaf?.IsBusy == true ? " (busy)" : "") + " ==" });
            var bar = new List<Node>();
            if (flyout != null && !flyout.IsPresented) bar.Add(new Node { Text = "Menu", Tap = () => flyout.IsPresented = true });
            // The navigation bar's back arrow ("tap <") pops the page without asking it, as Android's does.
            if (nav != null && nav.StackDepth > 1 && NavigationPage.GetHasBackButton(nav.CurrentPage) && NavigationPage.GetHasNavigationBar(nav.CurrentPage)) nodes.Add(new Node { Text = "<", Tap = () => nav.PopAsync() });
            foreach (var item in shown.SelectMany(p => p.ToolbarItems).Distinct())
                bar.Add(new Node { Text = Glyphs(item.Text ?? item.IconImageSource?.ToString()), Tap = () => ((IMenuItemController)item).Activate(), Element = item });
            if (bar.Count > 0) nodes.Add(new Node { Line = "Toolbar: " + string.Join(" ", bar.Select(b => "[" + b.Text + "]")) });
            nodes.AddRange(bar);
            if (flyout != null && flyout.IsPresented)
            {
                nodes.Add(new Node { Line = "== Menu ==" });
                Walk(flyout.Flyout, nodes);
                nodes.Add(new Node { Line = "== " + title + " ==" });
            }
            if (leaf != null) Walk(leaf, nodes);
        }

        /// <summary>Font icons (private use characters) shown as #hex.</summary>
        private static string Glyphs(string text) => text == null ? null : string.Concat(text.Select(c => c >= '\uE000' && c <= '\uF8FF' ? "#" + ((int)c).ToString("x") : c.ToString()));

        private static string LabelText(Label l) => Glyphs(l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text);

        private static Action Gesture(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().Select(g => (Action)(() => g.SendTapped(v))).FirstOrDefault();

        public static void Walk(Element e, List<Node> nodes)
        {
            // A view with Opacity 0 is left out here and cannot be tapped, whereas Xamarin.Forms
            // still delivers touches to a fully transparent view unless it is InputTransparent.
            if (e == null || e is VisualElement ve && (!ve.IsVisible || ve.Opacity <= 0)) return;
            var start = nodes.Count;
            switch (e)
            {
                case Label l:
                    var text = LabelText(l);
                    var tap = Gesture(l);
                    if (l.FormattedText != null)
                        foreach (var span in l.FormattedText.Spans)
                            foreach (var g in span.GestureRecognizers.OfType<TapGestureRecognizer>())
                                nodes.Add(new Node { Text = Glyphs(span.Text), Tap = () => g.SendTapped(l), Element = l });
                    if (!string.IsNullOrWhiteSpace(text) || tap != null) nodes.Add(new Node { Line = tap != null ? "<" + text + ">" : text, Text = text, Tap = tap, Element = l });
                    return;
                case Button b:
                    var bt = string.IsNullOrEmpty(b.Text) && b.ImageSource != null ? Describe(b.ImageSource) : Glyphs(b.Text);
                    nodes.Add(new Node { Line = "[" + bt + "]" + (b.IsEnabled ? "" : " (disabled)"), Text = bt, Tap = b.IsEnabled ? b.SendClicked : (Action)null, Element = b });
                    return;
                case Entry en:
                    nodes.Add(new Node { Line = $"Entry[{en.Placeholder}]: {(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text)}", Text = en.Placeholder, Element = en });
                    return;
                case Switch sw:
                    nodes.Add(new Node { Line = "Switch: " + (sw.IsToggled ? "on" : "off"), Element = sw });
                    return;
                case CheckBox cb:
                    nodes.Add(new Node { Line = "CheckBox: " + (cb.IsChecked ? "[x]" : "[ ]"), Element = cb });
                    return;
                case Picker pk:
                    nodes.Add(new Node { Line = $"Picker[{pk.Title}]: {(pk.SelectedIndex >= 0 && pk.SelectedIndex < pk.Items.Count ? pk.Items[pk.SelectedIndex] : "-")}", Text = pk.Title, Element = pk });
                    return;
                case Slider sl:
                    nodes.Add(new Node { Line = string.Format(Inv, "Slider: {0:0.##} ({1:0.##}..{2:0.##})", sl.Value, sl.Minimum, sl.Maximum), Element = sl });
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning) nodes.Add(new Node { Line = "(busy)", Element = ai });
                    return;
                case Image im:
                    if (im.Source != null && !im.Source.IsEmpty) nodes.Add(new Node { Line = "(image " + Describe(im.Source) + ")", Text = Describe(im.Source), Tap = Gesture(im), Element = im });
                    return;
                case FFImageLoading.Forms.CachedImage ci:
                    if (ci.Source != null && !ci.Source.IsEmpty) nodes.Add(new Node { Line = "(image " + Describe(ci.Source) + (ci.LoadedImage == null && ci.Source is UriImageSource ? ", not loaded" : "") + ")", Text = Describe(ci.Source), Tap = Gesture(ci), Element = ci });
                    return;
                case WebView wv:
                    nodes.Add(new Node { Line = "WebView: " + (HeadlessWebView.UrlOf(wv) ?? (wv.Source is UrlWebViewSource u ? u.Url : "(html)")), Element = wv });
                    nodes.AddRange((HeadlessWebView.TextOf(wv) ?? "(loading)").Split('\n').Select(t => new Node { Line = "  " + t, Text = t }));
                    return;
                case SKCanvasView cv:
                    var moved = cv.Scale != 1 || cv.TranslationX != 0 || cv.TranslationY != 0 ? string.Format(Inv, " zoom {0:0.##} at {1:0},{2:0}", cv.Scale, cv.TranslationX, cv.TranslationY) : "";
                    nodes.Add(new Node { Line = $"(canvas {cv.Width:0}x{cv.Height:0}{moved})", Tap = Gesture(cv), Element = cv });
                    return;
                case ListView lv:
                    Walk(lv.HeaderElement, nodes);
                    var cells = lv.TemplatedItems;
                    // Every templated row is listed, while a phone screen shows only the rows that
                    // fit, so rows far down the list can be read and tapped here without scrolling
                    // to them.
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var index = i;
                        if (!lv.IsGroupingEnabled) { var cell = cells[i]; Row(nodes, cell, () => lv.NotifyRowTapped(index, cell), lv); continue; }
                        var group = ((ITemplatedItemsList<Cell>)cells).GetGroup(i);
                        if (group.HeaderContent is TextCell header && !string.IsNullOrEmpty(header.Text)) nodes.Add(new Node { Line = "# " + header.Text, Text = header.Text });
                        else if (group.HeaderContent is ViewCell hv) Walk(hv.View, nodes);
                        for (var j = 0; j < group.Count; j++) { var k = j; var cell = group[j]; Row(nodes, cell, () => lv.NotifyRowTapped(index, k, cell), lv); }
                    }
                    Walk(lv.FooterElement, nodes);
                    return;
            }
            if (e is Page p && !(e is ContentPage)) return;
            foreach (var child in e.LogicalChildren.ToList()) Walk(child, nodes);
            if (e is View view2 && Gesture(view2) is Action whole)
                nodes.Add(new Node { Text = string.Join(" ", nodes.Skip(start).Where(n => n.Line != null).Select(n => n.Text ?? n.Line)), Tap = whole, Element = e });
            if (e is StackLayout sl2 && sl2.Orientation == StackOrientation.Horizontal) Join(nodes, start, e);
            else if (e is Grid grid && grid.ColumnDefinitions.Count > 1)
            {
                var rows = nodes.Skip(start).Where(n => n.Line != null && n.Element is View).GroupBy(n => Grid.GetRow(RowChild(grid, n.Element))).OrderBy(g => g.Key).ToList();
                var others = nodes.Skip(start).Where(n => n.Line == null || !(n.Element is View)).ToList();
                nodes.RemoveRange(start, nodes.Count - start);
                foreach (var r in rows)
                {
                    var s = nodes.Count;
                    nodes.AddRange(r.OrderBy(n => Grid.GetColumn(RowChild(grid, n.Element))));
                    Join(nodes, s, r.First().Element);
                }
                nodes.AddRange(others);
            }
        }

        /// <summary>The grid's own child that holds the element.</summary>
        private static BindableObject RowChild(Grid grid, Element e) { while (e.Parent != null && e.Parent != grid) e = e.Parent; return e; }

        private static void Join(List<Node> nodes, int start, Element element)
        {
            var shown = nodes.Skip(start).Where(n => n.Line != null).ToList();
            if (shown.Count < 2) return;
            nodes.Insert(start, new Node { Line = string.Join(" | ", shown.Select(n => n.Line)), Text = string.Join(" ", shown.Select(n => n.Text ?? n.Line)), Element = element });
            foreach (var n in shown) n.Line = null;
        }

        private static void Row(List<Node> nodes, object cellOrView, Action tap, Element list)
        {
            var inner = new List<Node>();
            switch (cellOrView)
            {
                case TextCell tc: inner.Add(new Node { Line = tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : " — " + tc.Detail), Text = tc.Text + " " + tc.Detail }); break;
                case ViewCell vc: Walk(vc.View, inner); break;
            }
            var shown = inner.Where(n => n.Line != null).ToList();
            var actions = (cellOrView as Cell)?.ContextActions ?? new List<MenuItem>();
            if (actions.Count > 0) shown.Add(new Node { Line = "(menu: " + string.Join(", ", actions.Select(a => a.Text)) + ")" });
            inner.AddRange(actions.Select(a => new Node { Text = a.Text, Tap = () => ((IMenuItemController)a).Activate(), Element = a }));
            var row = new Node { Line = "- " + string.Join(" | ", shown.Select(n => n.Line)), Text = string.Join(" ", shown.Select(n => n.Text ?? n.Line)), Tap = tap, Element = list, Row = true };
            foreach (var n in inner) n.Line = null;
            nodes.AddRange(inner.Where(n => n.Tap != null));
            nodes.Add(row);
        }

        private static string Describe(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource f: return f.File;
                case UriImageSource u: return u.Uri?.ToString();
                case StreamImageSource _: return "stream";
                case FontImageSource fi: return Glyphs(fi.Glyph);
                default: return source.GetType().Name;
            }
        }
    }
}
