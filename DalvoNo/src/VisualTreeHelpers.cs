/*
 * Searches the WPF visual tree depth-first for the first descendant of a given type whose Name
 * matches, returning null when none is found; the non-generic overload runs the same search with
 * FrameworkElement as the type.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

public static class VisualTreeHelpers
{
    public static T? FindVisualChildByName<T>(DependencyObject parent, string name)
        where T : FrameworkElement
    {
        if (parent is null || string.IsNullOrEmpty(name))
        {
            return default;
        }

        T? result = default(T);

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childrenCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            // A child matching by name but not by type is not returned, yet its subtree is still
            // searched below.
            if (child is T control && control.Name == name)
            {
                result = control;
                break;
            }

            result = FindVisualChildByName<T>(child, name);

            if (result is not null)
            {
                break;
            }

        }

        return result;
    }

    public static FrameworkElement? FindVisualChildByName(DependencyObject parent, string name)
    {
        return FindVisualChildByName<FrameworkElement>(parent, name);
    }

}
