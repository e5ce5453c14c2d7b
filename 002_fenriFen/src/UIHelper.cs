/*
 * Extension and helper methods that walk the WPF visual tree with VisualTreeHelper. They find one
 * named descendant, every descendant of a type, or the nearest ancestor of a type. A null start
 * returns null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace fenriFen {
    public static class UIHelper {
        static public T FindOneChild<T>(this DependencyObject parent, String name) where T : FrameworkElement { // 查找子控件
            // Searches depth first and returns the first element of type T whose Name matches. A
            // child's whole subtree is searched before its next sibling.
            for (int i = 0; parent != null && i <= VisualTreeHelper.GetChildrenCount(parent) - 1; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child != null && child is T && (child as FrameworkElement)?.Name == name) {
                    return child as T;
                }
                if (child != null) {
                    // The recursive result is checked again, so a match deep in the tree is passed
                    // up at once, and a miss moves on to the next sibling.
                    child = FindOneChild<T>(child, name);
                    if (child != null && child is T && (child as FrameworkElement)?.Name == name) {
                        return child as T;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Every element of type T in the visual tree under parent, depth first.
        /// </summary>
        static public List<T> FindAllChild<T>(DependencyObject parent) where T : DependencyObject { // 查找所有子控件
            List<T> list = new List<T>();
            for (int i = 0; parent != null && i < VisualTreeHelper.GetChildrenCount(parent); i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T) {
                    list.Add((T)child);
                }
                list.AddRange(FindAllChild<T>(child));
            }
            return list;
        }

        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        static public T FindParent<T>(DependencyObject child) where T : DependencyObject { // 查找父控件
            // The search starts at the element's parent, so the child itself is never returned
            // even if it is of type T.
            DependencyObject parent = child != null ? VisualTreeHelper.GetParent(child) : null;
            while (parent != null && !(parent is T)) {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }
}
