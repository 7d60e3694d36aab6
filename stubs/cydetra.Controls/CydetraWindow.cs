// Stand-in for the maker's control library cydetra.Controls (not served anywhere): the window base
// classes with the members this repository calls, a header band above the content and a tree walk.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace cydetra.Controls.CydetraWindowNS;

public class CydetraWindow : Window
{
    public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
        nameof(HeaderText), typeof(string), typeof(CydetraWindow), new PropertyMetadata(string.Empty));

    public CydetraWindow()
    {
        Template = CreateTemplate();
    }

    public string HeaderText
    {
        get => (string)GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    /// <summary>
    /// Walks up the visual tree, and the logical tree where an element (a Run, a content element)
    /// has no visual parent, until an element of type T is found.
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private static ControlTemplate CreateTemplate()
    {
        var header = new FrameworkElementFactory(typeof(TextBlock), "PART_Header");
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        header.SetValue(TextBlock.FontSizeProperty, 18.0);
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        header.SetValue(TextBlock.PaddingProperty, new Thickness(12, 8, 12, 8));
        header.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(HeaderTextProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        var decorator = new FrameworkElementFactory(typeof(AdornerDecorator));
        decorator.AppendChild(content);

        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.AppendChild(header);
        panel.AppendChild(decorator);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.AppendChild(panel);

        var template = new ControlTemplate(typeof(CydetraWindow)) { VisualTree = border };
        foreach (var empty in new object?[] { null, string.Empty })
        {
            var trigger = new Trigger { Property = HeaderTextProperty, Value = empty };
            trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "PART_Header"));
            template.Triggers.Add(trigger);
        }

        return template;
    }
}

/// <summary>
/// The dialog base: a CydetraWindow that the dialogs use as their XAML root.
/// </summary>
public class CydetraDlgWindow : CydetraWindow
{
}
