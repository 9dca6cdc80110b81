using System.Windows;
using System.Windows.Media;

namespace ZalveLix.Controls
{
    public static class Helpers
    {
        /// <summary>
        /// Returns the element itself or its nearest visual ancestor of type T, or null when there
        /// is none.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
