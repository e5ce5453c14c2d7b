using System;
using System.Windows;
using System.Windows.Media;

namespace fenriFen {
    public class UIHelper {
        /// <summary>
        /// Depth-first search of the visual tree for the first element of type T with the given
        /// name. Returns null when nothing matches or parent is null.
        /// </summary>
        static public T FindOneChild<T>(DependencyObject parent, String name) where T : FrameworkElement { // 查找子控件
            for (int i = 0; parent != null && i <= VisualTreeHelper.GetChildrenCount(parent) - 1; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child != null && child is T && (child as FrameworkElement)?.Name == name) {
                    return child as T;
                }
                if (child != null) {
                    // The recursive result is already checked for type and name, so a match found
                    // deeper is returned at once.
                    child = FindOneChild<T>(child, name);
                    if (child != null && child is T && (child as FrameworkElement)?.Name == name) {
                        return child as T;
                    }
                }
            }
            return null;
        }
    }
}
