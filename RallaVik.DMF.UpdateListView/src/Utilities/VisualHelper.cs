/*
 * Walks up WPF element trees and places a child window over the window that hosts a given element.
 */
using System.Windows;
using System.Windows.Media;
namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class VisualHelper
    {
        /// <summary>
        /// Content elements use ContentOperations and then their logical parent. Other objects that
        /// are not Visuals get no parent here, and Visuals use their logical parent before the
        /// visual tree.
        /// </summary>
        private static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child is ContentElement contentElement)
            {
                // Handle content elements separately
                var contentParent = ContentOperations.GetParent(contentElement);
                if (contentParent != null) return contentParent;

                return contentElement is FrameworkContentElement fce ? fce.Parent : null;
            }

            if (!(child is Visual)) return null;

            // Use the logical parent first
            if (child is FrameworkElement fe && fe.Parent != null) return fe.Parent;

            // Fallback to the visual tree
            return VisualTreeHelper.GetParent(child);
        }
        /// <summary>
        /// The child itself is never tested. The search climbs one parent at a time until it finds
        /// a T, and returns false with parent null when it reaches the top.
        /// </summary>
        internal static bool TryGetParent<T>(DependencyObject child, out T parent) where T : DependencyObject
        {
            parent = null;

            var parentObject = GetParentObject(child);

            if (parentObject is T t) parent = t;
            else if (parentObject != null) return TryGetParent(parentObject, out parent);
            else return false;
            return true;
        }
        public static void SetChildWindowStartupLocation(DependencyObject dependencyObject, Window childWindow)
        {
            // Nothing changes when the element is not in a window or when that window is the child
            // itself; otherwise the child is centered on that window and owned by it.
            var parentWindow = Window.GetWindow(dependencyObject);

            if (parentWindow == null) return;
            if (childWindow == parentWindow) return;

            childWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            childWindow.Owner = parentWindow;
        }
    }
}
