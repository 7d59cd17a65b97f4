/*
 * Extension methods that walk the WPF visual tree, downward to collect descendants or upward to
 * find an ancestor.
 */
using System.Collections.Generic;
using System.Windows;using System.Windows.Media;

namespace RenmeLin.Client.Lib {
  public static class DependencyObjectExtensions {
    /// <summary>
    /// Lazily yields each descendant assignable to T, depth-first with every parent before its
    /// children. A null root yields nothing.
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(
      this DependencyObject depObj) where T : DependencyObject {
      if (depObj != null) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
          DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
          if (child != null && child is T) {
            yield return (T)child;
          }
          foreach (T childOfChild in FindVisualChildren<T>(child)) {
            yield return childOfChild;
          }
        }
      }
    }
    /// <summary>
    /// Starts at depObj itself and needs an exact type match, so subclasses of T are passed over.
    /// It returns null when no match is found.
    /// </summary>
    public static T FindVisualParent<T>(this DependencyObject depObj) where T : DependencyObject {
      DependencyObject current = depObj;
      while (current != null && current.GetType() != typeof(T))
        current = VisualTreeHelper.GetParent(current);
      return current as T;
    }
  }
}
