/*
 * A templated header control whose dependency properties feed a style and template found through
 * ThemeInfo and DefaultStyleKey. Setting Crumb recomputes the read-only CrumbDisplay text that the
 * template can bind to, and refreshes the accessible name of the template's PART_Crumb button.
 * OnApplyTemplate finds that button, hooks its Click and names it, so a Crumb set before the
 * template exists is still covered. Clicking the crumb navigates to CrumbNav through
 * MainWindow.Instance; the shown text (Crumb) and the destination (CrumbNav) are set
 * independently.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;

// PageHeader's default style and template are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace TelneVia.Controls;

/// <summary>Page title block: title, subtitle, an optional tag and actions, and a
/// breadcrumb chip that leads back to a section.</summary>
[TemplatePart(Name = "PART_Crumb", Type = typeof(ButtonBase))]
public sealed class PageHeader : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(PageHeader), new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleContentProperty = DependencyProperty.Register(
        nameof(SubtitleContent), typeof(object), typeof(PageHeader), new PropertyMetadata(null));

    /// <summary>The section this page belongs to. Empty/null = top-level (no chip).</summary>
    public static readonly DependencyProperty CrumbProperty = DependencyProperty.Register(
        nameof(Crumb), typeof(string), typeof(PageHeader),
        new PropertyMetadata(null, OnCrumbChanged));

    /// <summary>The section the breadcrumb navigates to when clicked.</summary>
    public static readonly DependencyProperty CrumbNavProperty = DependencyProperty.Register(
        nameof(CrumbNav), typeof(string), typeof(PageHeader), new PropertyMetadata(null));

    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions), typeof(object), typeof(PageHeader), new PropertyMetadata(null));

    /// <summary>Optional tag content shown with the title.</summary>
    public static readonly DependencyProperty TitleTagProperty = DependencyProperty.Register(
        nameof(TitleTag), typeof(object), typeof(PageHeader), new PropertyMetadata(null));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? SubtitleContent
    {
        get => GetValue(SubtitleContentProperty);
        set => SetValue(SubtitleContentProperty, value);
    }

    public string? Crumb
    {
        get => (string?)GetValue(CrumbProperty);
        set => SetValue(CrumbProperty, value);
    }

    public string? CrumbNav
    {
        get => (string?)GetValue(CrumbNavProperty);
        set => SetValue(CrumbNavProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public object? TitleTag
    {
        get => GetValue(TitleTagProperty);
        set => SetValue(TitleTagProperty, value);
    }

    /// <summary>
    /// The key stays private so only OnCrumbChanged can write CrumbDisplay; the public
    /// CrumbDisplayProperty below lets the template read and bind it.
    /// </summary>
    private static readonly DependencyPropertyKey CrumbDisplayKey =
        DependencyProperty.RegisterReadOnly(nameof(CrumbDisplay), typeof(string), typeof(PageHeader),
            new PropertyMetadata(""));

    public static readonly DependencyProperty CrumbDisplayProperty = CrumbDisplayKey.DependencyProperty;

    public string CrumbDisplay => (string)GetValue(CrumbDisplayProperty);

    static PageHeader()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PageHeader),
            new FrameworkPropertyMetadata(typeof(PageHeader)));
        // The header itself takes no keyboard focus; only focusable elements inside its template,
        // such as the crumb button, can.
        FocusableProperty.OverrideMetadata(typeof(PageHeader),
            new FrameworkPropertyMetadata(false));
    }

    private static void OnCrumbChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The breadcrumb shows the section in upper case followed by a chevron.
        var header = (PageHeader)d;
        var s = e.NewValue as string;
        // Example: Crumb "Network" gives "NETWORK ›"; null, empty or whitespace gives "" so the
        // template has no text to show.
        header.SetValue(CrumbDisplayKey,
            string.IsNullOrWhiteSpace(s) ? "" : s.ToUpperInvariant() + " ›");
        // Before the template is applied _crumb is null and this step is skipped; OnApplyTemplate
        // sets the name once the part exists.
        if (header._crumb is not null)
            AutomationProperties.SetName(header._crumb, CrumbAccessibleName(s));
    }

    /// <summary>Accessible name of the breadcrumb button.</summary>
    internal static string CrumbAccessibleName(string? crumb) => "Up to " + crumb;

    private ButtonBase? _crumb;

    public override void OnApplyTemplate()
    {
        // Detach from the previous part first, so a re-applied template does not leave the old
        // button wired to this header.
        if (_crumb is not null) _crumb.Click -= Crumb_Click;
        base.OnApplyTemplate();
        // The part is optional: a template without PART_Crumb, or with a non-ButtonBase element
        // under that name, leaves _crumb null and clicks are never handled.
        _crumb = GetTemplateChild("PART_Crumb") as ButtonBase;
        if (_crumb is not null)
        {
            _crumb.Click += Crumb_Click;
            // Catches up a Crumb value that was set while no template part existed.
            AutomationProperties.SetName(_crumb, CrumbAccessibleName(Crumb));
        }
    }

    private void Crumb_Click(object sender, RoutedEventArgs e)
    {
        // Ignore clicks before the header is loaded or when there is nowhere to go.
        if (!IsLoaded || string.IsNullOrWhiteSpace(CrumbNav)) return;
        // If MainWindow.Instance is null, the click does nothing.
        MainWindow.Instance?.NavigateTo(CrumbNav);
    }
}
