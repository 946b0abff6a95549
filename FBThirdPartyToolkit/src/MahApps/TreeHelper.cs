using System.Windows;
using System.Windows.Media;

namespace FBThirdPartyToolkit.MahApps
{
    public static class TreeHelper
    {
        /// <summary>
        /// The parent of an element: its visual parent (for a TabItem, the TabControl's header
        /// panel), else its logical or content parent.
        /// </summary>
        public static DependencyObject GetParentObject(this DependencyObject child)
        {
            if (child == null)
                return null;
            if (child is ContentElement contentElement)
                return ContentOperations.GetParent(contentElement) ?? (contentElement as FrameworkContentElement)?.Parent;
            return VisualTreeHelper.GetParent(child) ?? (child as FrameworkElement)?.Parent;
        }
    }
}
