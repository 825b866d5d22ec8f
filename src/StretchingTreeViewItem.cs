/*
 * Tree item container that, once loaded, reshapes its template grid so the header fills the
 * remaining width, and generates its children as the same type so nested levels stretch too.
 */
using System.Windows;
using System.Windows.Controls;

namespace RtmsTemplateMgr
{
    public class StretchingTreeViewItem : TreeViewItem
    {
        public StretchingTreeViewItem()
        {
            this.Loaded += StretchingTreeViewItem_Loaded;
        }

        private void StretchingTreeViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.VisualChildrenCount > 0)
            {
                var grid = this.GetVisualChild(0) as Grid;

                // Only a Grid with exactly three columns is changed; dropping the last column and
                // making the middle one star-sized lets the header stretch.
                if (grid != null && grid.ColumnDefinitions.Count == 3)
                {
                    grid.ColumnDefinitions.RemoveAt(2);
                    grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                }
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new StretchingTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is StretchingTreeViewItem);
        }
    }
}
