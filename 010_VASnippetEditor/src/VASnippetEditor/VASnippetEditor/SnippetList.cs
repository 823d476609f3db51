/*
 * Holds a list of snippets and works out one language id for the whole list.
 */
using System.Collections.Generic;
using VaWPFTheming;

namespace VASnippetEditor
{
    class Constants
    {
        public static string NoWritePerimissionText { get { return "(locked)"; } }
    }

    class SnippetList : List<Snippet>
    {
        public SnippetList() : base() { }
        public SnippetList(int size) : base(size) { }

        /// <summary>
        /// Gives Invalid when empty, the shared language when all items agree, and Variable as soon
        /// as any item differs from the first; items with languages A, A, B give Variable.
        /// </summary>
        public Snippet.Language LanguageId
        {
            get
            {
                if (Count == 0)
                    return Snippet.Language.Invalid;
                if (Count == 1)
                    return this[0].LanguageId;

                var l = this[0].LanguageId;
                for (var j = 1; j < Count; j++)
                    if (this[j].LanguageId != l)
                        return Snippet.Language.Variable;

                return l;
            }
        }
    }
}
