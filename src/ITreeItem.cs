using System.Collections.Generic;

namespace RtmsTemplateMgr
{
    /// <summary>
    /// A node of the links tree: a TreeFolder or an RTMSLinksRow. GetTree adds children through
    /// m_Items.
    /// </summary>
    public interface ITreeItem
    {
        List<ITreeItem> m_Items { get; }
    }
}
