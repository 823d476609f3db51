/*
 * Describes one snippet file: its encoding, name, writability, snippets and whether it has unsaved
 * changes.
 */
using System.Text;

namespace VASnippetEditor
{
    class TPLFileInfo
    {
        public System.Text.Encoding Encoding { get; set; }
        public string FileName { get; set; }
        public bool IsWritable { get; set; }

        bool m_dirty;
        public bool IsDirty
        {
            // Once true, the flag stays true until it is set to false. While it is false, each
            // read asks SnippetFilter.AnyDirty about the snippets and stores the answer.
            get {
                if ( m_dirty )
                    return true;
                m_dirty=SnippetFilter.AnyDirty(Snippets);
                return m_dirty;
            }
            set { m_dirty=value; }
        }

        public SnippetList Snippets { get; private set; }

        public TPLFileInfo()
        {
            Snippets=new SnippetList();
        }
    }
}
