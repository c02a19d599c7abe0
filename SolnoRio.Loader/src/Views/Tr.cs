using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Threading;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Views;

/// <summary>
/// A text written in a view in English, shown through <see cref="UiText.T"/>: <c>Tr.Placeholder</c> as
/// a TextBox's watermark, <c>Tr.Text</c> as a TextBlock's or a Run's text. Both are shown again when the
/// language changes.
/// </summary>
public static class Tr
{
    /// <summary>
    /// Registered on TextBox only, since Apply sets the watermark of a TextBox.
    /// </summary>
    public static readonly AttachedProperty<string?> PlaceholderProperty =
        AvaloniaProperty.RegisterAttached<TextBox, string?>("Placeholder", typeof(Tr));

    /// <summary>
    /// Registered on any StyledElement, but Apply shows it only on a TextBlock or a Run; on other
    /// elements it is recorded and never shown.
    /// </summary>
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<StyledElement, string?>("Text", typeof(Tr));

    /// <summary>The controls that carry a text, held weakly so a closed view can go.</summary>
    static readonly List<WeakReference<StyledElement>> Shown = [];

    /// <summary>
    /// UiText.Changed may fire on any thread, while controls may be touched only on the UI thread,
    /// so off-thread calls are posted.
    /// </summary>
    static Tr()
    {
        PlaceholderProperty.Changed.AddClassHandler<TextBox>((box, _) => Show(box));
        TextProperty.Changed.AddClassHandler<StyledElement>((element, _) => Show(element));
        UiText.Changed += () =>
        {
            if (Dispatcher.UIThread.CheckAccess())
                ShowAll();
            else
                Dispatcher.UIThread.Post(ShowAll);
        };
    }

    public static string? GetPlaceholder(TextBox box) => box.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(TextBox box, string? value) => box.SetValue(PlaceholderProperty, value);

    public static string? GetText(StyledElement element) => element.GetValue(TextProperty);

    public static void SetText(StyledElement element, string? value) => element.SetValue(TextProperty, value);

    static void Show(StyledElement control)
    {
        lock (Shown)
        {
            // A control whose text is set again is not added twice. The check is a linear scan of
            // the list.
            if (!Shown.Any(shown => shown.TryGetTarget(out var known) && known == control))
                Shown.Add(new WeakReference<StyledElement>(control));
        }
        Apply(control);
    }

    static void ShowAll()
    {
        // Targets are copied under the lock and applied outside it, so Apply never runs while the
        // lock is held.
        List<StyledElement> controls = [];
        lock (Shown)
        {
            // Collected controls are pruned only here, on a language change.
            Shown.RemoveAll(shown => !shown.TryGetTarget(out _));
            foreach (var shown in Shown)
                if (shown.TryGetTarget(out var control))
                    controls.Add(control);
        }
        foreach (var control in controls)
            Apply(control);
    }

    static void Apply(StyledElement control)
    {
        if (control is TextBox box && GetPlaceholder(box) is { } placeholder)
            box.Watermark = UiText.T(placeholder);
        else if (control is TextBlock block && GetText(block) is { } text)
            block.Text = UiText.T(text);
        else if (control is Run run && GetText(run) is { } line)
            run.Text = UiText.T(line);
    }
}
