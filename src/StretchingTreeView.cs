/*
 * Tree view whose generated item containers are StretchingTreeViewItem, so every top-level row
 * gets the header-stretching layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
namespace RtmsTemplateMgr
{
    public class StretchingTreeView : TreeView
    {
 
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
