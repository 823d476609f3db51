/*
 * Maps editor classification type names to IndexedMode kinds for one text view. The constructor
 * picks one of two static maps, C++ or everything else, and builds it on first use. The non-C++
 * map comes from fixed name lists; the C++ map adds classification types from the "code" format
 * map. Later instances share the built map. GetKindFromName gives each name a kind by ordered,
 * case-insensitive substring tests. FindKind matches an incoming classification against the active
 * map's names by substring and remembers hits in a per-instance hashed cache whose buckets are
 * short chains reordered by hit count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using SyntaxMap = System.Collections.Generic.Dictionary<DradaVia.VisualAssist.Classification.IndexedMode, System.Collections.Generic.List<string>>;

namespace DradaVia.VisualAssist.Classification
{
    internal class ClassificationMap
    {
        /// <summary>
        /// Static and built only while still null, so every non-C++ instance after the first reuses
        /// the same map; the C++ map below works the same way.
        /// </summary>
        private static SyntaxMap otherLanguageMap; // Non-C++
        private static SyntaxMap cppMap; // C++
        /// <summary>
        /// Points at one of the two static maps; stays null if the constructor threw before
        /// choosing, and then FindKind returns None2.
        /// </summary>
        private SyntaxMap activeMap;
        /// <summary>
        /// Per-instance hash buckets of length cacheSize; each slot is null or the head of a
        /// CacheNode chain.
        /// </summary>
        private readonly CacheNode[] cache;

        /// <summary>
        /// These names only go through GetKindFromName, so entries that match none of its word
        /// groups, such as the two string entries, are dropped; "type parameter name" becomes Type2
        /// because "type" is tested before "parameter".
        /// </summary>
        private static readonly string[] LanguageClassifications =
        {
            "string - verbatim",
            "string - escape character",

            "class name",
            "record class name",
            "delegate name",
            "enum name",
            "interface name",
            "module name",
            "struct name",
            "record struct name",
            "type parameter name",
            "field name",
            "enum member name",
            "constant name",
            "local name",
            "parameter name",
            "method name",
            "extension method name",
            "property name",
            "event name",
            "namespace name",
            "label name",
        };

      /// <summary>
      /// Added to both maps. "preprocessor keyword" lands under Keyword, since "keyword" is tested
      /// before "preprocessor". Entries such as "number", "operator", "text" and "punctuation"
      /// match no group and are left out.
      /// </summary>
      private static readonly string[] CommonClassifications =
        {
            PredefinedClassificationTypeNames.Comment,
            PredefinedClassificationTypeNames.ExcludedCode,

            PredefinedClassificationTypeNames.Identifier,
            PredefinedClassificationTypeNames.Keyword,
            "keyword - control",
            PredefinedClassificationTypeNames.Number,
            PredefinedClassificationTypeNames.Operator,
            "operator - overloaded",
            PredefinedClassificationTypeNames.PreprocessorKeyword,
            PredefinedClassificationTypeNames.String,
            PredefinedClassificationTypeNames.WhiteSpace,

            // Custom additions
            "text",
            
            // These are C++ specific but will be added to both since Non-C++ will always
            // mostly skip them anyway if it doesn't have a special classifier for those things.

            "reassigned variable",
            "static symbol",
            "preprocessor text",
            "punctuation",
        };

        /// <summary>
        /// cacheSize must be positive for FindKind to work. Zero makes the modulo there throw,
        /// which is caught and gives None2. A negative size makes the array allocation throw here,
        /// which leaves cache null.
        /// </summary>
        public ClassificationMap(IContentType contentType, ClassificationProviderBase provider, int cacheSize = 128)
        {
            try
            {
                // Throws when not on the UI thread; the catch below swallows it, leaving the
                // instance with no map and no cache.
                ThreadHelper.ThrowIfNotOnUIThread("ClassificationToVsSymbolTypeMap");

                // The match is exact after lowercasing, so "C/C++" matches, but a content type
                // with any other name uses the non-C++ map.
                if (contentType.TypeName.ToLower().Equals("c/c++"))
                {
                    if (cppMap == null)
                    {
                        cppMap = new SyntaxMap();

                        PopulateMap(CommonClassifications, cppMap);
                        // The C++ map adds only format-map classifications whose names start with
                        // "cpp" or "c/c++", ignoring case; the exclusion list in
                        // CollectClassifications is not applied when prefixes are given.
                        CollectClassifications(provider, cppMap, StringComparison.OrdinalIgnoreCase, "cpp", "c/c++");
                    }

                    activeMap = cppMap;
                }
                else
                {
                    if (otherLanguageMap == null)
                    {
                        otherLanguageMap = new SyntaxMap();

                        PopulateMap(CommonClassifications, otherLanguageMap);
                        PopulateMap(LanguageClassifications, otherLanguageMap);
                    }

                    activeMap = otherLanguageMap;
                }

                cache = new CacheNode[cacheSize];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends each name to the list for its kind, creating the list on first use; names
        /// classified as None2 are skipped, and a repeated name is appended again.
        /// </summary>
        public void PopulateMap(string[] names, SyntaxMap map)
        {
            foreach (var item in names)
            {
                var itemVas = GetKindFromName(item);

                if (itemVas != IndexedMode.None2)
                {
                    if (!map.TryGetValue(itemVas, out var list))
                    {
                        list = new List<string>();
                        map[itemVas] = list;
                    }

                    list.Add(item);
                }
            }
        }
        
        /// <summary>
        /// Reads the "code" format map's priority order and adds each qualifying classification
        /// type to map under the kind its name gives, doing nothing if that format map is null.
        /// </summary>
        public void CollectClassifications(ClassificationProviderBase provider, SyntaxMap map, StringComparison comparison, params string[] prefixes)
        {
            var formatMap = provider.ClassificationFormatMap.GetClassificationFormatMap("code");

            if (formatMap == null)
                return;

            var myStringComparison = StringComparison.OrdinalIgnoreCase;
            string classification = null;

            foreach (var item in formatMap.CurrentPriorityOrder)
            {
                if (item == null)
                    continue;

                // Layered types on any layer other than the default are skipped.
                if (item is ILayeredClassificationType { Layer: var layer } && layer != default(ClassificationLayer))
                    continue;

                classification = item.Classification;

                // Prefix filtering and the exclusion list below are alternatives; the exclusion
                // list runs only when prefixes is null or empty. In it, the "vax_" and "VA " tests
                // use the default culture-sensitive, case-sensitive StartsWith. The Contains tests
                // are case-sensitive, and the remaining tests ignore case.
                if (prefixes != null && prefixes.Length > 0)
                {
                    var found = false;

                    foreach (var str in prefixes)
                    {
                        if (classification.StartsWith(str, comparison))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        continue;
                }
                else if (classification.StartsWith("vax_") ||
                         classification.StartsWith("VA ") ||
                         classification.StartsWith("ReSharp", myStringComparison) ||
                         classification.StartsWith("ShaderLab.", myStringComparison) ||
                         classification.StartsWith("FSharp", myStringComparison) ||
                         classification.StartsWith("regex", myStringComparison) ||
                         classification.StartsWith("razor", myStringComparison) ||
                         classification.StartsWith("markup", myStringComparison) ||
                         classification.StartsWith("brace pair", myStringComparison) ||
                         classification.StartsWith("xml", myStringComparison) ||
                         classification.StartsWith("VBScript", myStringComparison) ||
                         classification.StartsWith("HTML", myStringComparison) ||
                         classification.StartsWith("CSS", myStringComparison) ||
                         classification.StartsWith("json", myStringComparison) ||
                         classification.StartsWith("Hlsl", myStringComparison) ||
                         classification.Contains("_") ||
                         classification.Contains("(") ||
                         classification.Contains("::") ||
                         classification.IndexOf("Test", myStringComparison) >= 0 ||
                         classification.IndexOf("classific", myStringComparison) >= 0)
                        continue;

                var vx = GetKindFromType(item);

                if (vx != IndexedMode.None2)
                {
                    if (!map.TryGetValue(vx, out var list))
                    {
                        list = new List<string>();
                        map[vx] = list;
                    }

                    // Entries containing " name" go to the front of their kind's list. Within one
                    // list, order only decides which entry FindKind matches and caches first, not
                    // the kind it returns.
                    if (item.Classification.Contains(" name"))
                        list.Insert(0, item.Classification);
                    else
                        list.Add(item.Classification);
                }
            }
        }
        
        /// <summary>
        /// A null type gives None2 through the empty check in GetKindFromName.
        /// </summary>
        private static IndexedMode GetKindFromType(IClassificationType classificationType)
        {
            return GetKindFromName(classificationType?.Classification);
        }
        
        /// <summary>
        /// The first group whose word occurs anywhere in the name, ignoring case, wins. So "enum
        /// member name" is EnumMember rather than Type2, "extension method name" is Method2, and
        /// "class name" is Type2 rather than Variable. A name containing none of the words is
        /// None2.
        /// </summary>
        private static IndexedMode GetKindFromName(string classString)
        {
            ClassStringHolder holder;

            holder.Text = classString;

            if (string.IsNullOrEmpty(holder.Text))
                return IndexedMode.None2;

            if (ContainsAny(new[] { "comment" }, ref holder))
                return IndexedMode.Comment;

            if (ContainsAny(new[] { "keyword" }, ref holder))
                return IndexedMode.Keyword;

            if (ContainsAny(new[] { "preprocessor", "macro" }, ref holder))
                return IndexedMode.Preprocessor;

            if (ContainsAny(new[] { "namespace" }, ref holder))
                return IndexedMode.Namespace;

            if (ContainsAny(new[] { "enum member" }, ref holder))
                return IndexedMode.EnumMember;

            if (ContainsAny(new[] { "method", "function", "constructor" }, ref holder))
                return IndexedMode.Method2;

            if (ContainsAny(new[] { "class", "delegate", "enum", "interface", "module", "struct", "type", "event" }, ref holder))
                return IndexedMode.Type2;

            if (ContainsAny(new[] { "name", "variable", "parameter", "property", "label" }, ref holder))
                return IndexedMode.Variable;

            return IndexedMode.None2;
        }

        /// <summary>
        /// True when any word occurs in holder.Text under ordinal case-insensitive comparison; Text
        /// must be non-null, which GetKindFromName checks first.
        /// </summary>
        private static bool ContainsAny(string[] words, ref ClassStringHolder holder)
        {
            foreach (var word in words)
            {
                if (holder.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Empties every bucket, discarding cached kinds and their hit counts; the static map is
        /// untouched.
        /// </summary>
        internal void ClearCache()
        {
            Array.Clear(cache, 0, cache.Length);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int ComputeHash(string str)
        {
            // string.GetHashCode can be negative, which FindKind masks before choosing a bucket.
            return str.GetHashCode();
        }

        /// <summary>
        /// Returns the kind of the first map entry that occurs as a substring of the type's
        /// classification, trying the cached bucket first. Only matches are cached, so an unmatched
        /// classification walks the whole map on every call. Any exception gives None2.
        /// </summary>
        internal IndexedMode FindKind(IClassificationType classificationType)
        {
            try
            {
                if (cache != null &&
                    classificationType != null &&
                    activeMap != null && activeMap.Count > 0)
                {
                    var hash = ComputeHash(classificationType.Classification);
                    // Clearing the sign bit keeps the index non-negative; a hash of -5 becomes
                    // 2147483643, which with 128 buckets gives index 123.
                    var index = (hash & int.MaxValue) % cache.Length;
                    
                    // Check to see if we have already successfully dealt with the result
                    // for this string.
                    if (CacheNode.TryFind(cache[index], classificationType, hash, out var kind))
                        return kind;

                    // No luck, we'll have to go through it all the long way.
                    foreach (var pair in activeMap)
                    {
                        // Kinds are tried in the dictionary's enumeration order and entries in
                        // list order, so when entries of two kinds both occur in a classification,
                        // the kind enumerated first wins.
                        foreach (var strBase in pair.Value)
                        {
                            if (CacheNode.Matches(classificationType, strBase))
                            {
                                // Save this result to a bucket so we don't have
                                // to do this lookup next time.
                                CacheNode.Add(ref cache[index], strBase, pair.Key, hash);

                                return pair.Key;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return IndexedMode.None2;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ClassStringHolder
        {
            public string Text;
        }
        
        /// <summary>
        /// One node of a bucket's doubly linked chain. Nodes stay where they are linked; promotion
        /// swaps their CacheEntry payloads, so a frequently hit entry moves toward the head without
        /// relinking.
        /// </summary>
        private class CacheNode
        {
            private class CacheEntry
            {
                public int Hash;
                public int Hits;
                public string Text;
                public IndexedMode Kind;
            }
            
            /// <summary>
            /// A chain holds at most 17 nodes: Add advances at most 15 links from the head before
            /// appending, so once 17 exist each new entry replaces the 17th.
            /// </summary>
            private const int MaxChainLength = 16;
            /// <summary>
            /// An entry moves up only when its hits exceed its predecessor's by more than this; 7
            /// hits against 1 swaps (difference 6), while 6 against 1 does not.
            /// </summary>
            private const int PromoteThreshold = 5;

            public int GetHash() => entry.Hash;
            public string GetText() => entry.Text;
            public IndexedMode GetKind() => entry.Kind;
            
            private CacheEntry entry;
            private CacheNode next;
            private CacheNode previous;

            private CacheNode(string text, IndexedMode kind, int hash)
            {
                entry = new CacheEntry
                {
                    Text = text,
                    Kind = kind,
                    Hash = hash,
                };
            }
            
            private void Detach()
            {
                entry = null;
                next = null;
                previous = null;
            }

            private void RegisterHit()
            {
                entry.Hits++;
                Promote();
            }

            /// <summary>
            /// Swaps this node's entry with its predecessor's and returns the predecessor so
            /// Promote continues from there; returns null at the head or when the gap is too small.
            /// </summary>
            private CacheNode PromoteOnce()
            {
                if (previous != null && entry.Hits - previous.entry.Hits > PromoteThreshold)
                {
                    var safety = previous.entry;
                    previous.entry = entry;
                    entry = safety;
                    
                    return previous;
                }

                return null;
            }

            private void Promote()
            {
                for (var node = PromoteOnce(); node != null; node = node.PromoteOnce())
                {
                    
                }
            }

            /// <summary>
            /// head is passed by reference so an empty bucket can receive its first node.
            /// </summary>
            public static void Add(ref CacheNode head, string text, IndexedMode kind, int hash)
            {
                if (head == null)
                {
                    head = new CacheNode(text, kind, hash);
                    return;
                }

                var remaining = MaxChainLength;
                var last = head;
                
                while (last.next != null && --remaining > 0)
                {
                    last = last.next;
                }

                // Non-null only when the chain is already at its limit; that last node is cleared
                // and dropped.
                last.next?.Detach();
                last.next = new CacheNode(text, kind, hash);
                last.next.previous = last;
            }

            /// <summary>
            /// The stored text only has to occur inside the classification, ignoring case; equality
            /// is not required.
            /// </summary>
            public static bool Matches(IClassificationType classificationType, string text)
            {
                return classificationType.Classification.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            
            /// <summary>
            /// Walks from node to the tail. A hit needs an equal hash and the stored text occurring
            /// in the classification, and it registers the hit, which may reorder entries.
            /// </summary>
            public static bool TryFind(CacheNode node, IClassificationType classificationType, int hash, out IndexedMode kind)
            {
                while (node != null)
                {
                    if (node.GetHash() == hash && Matches(classificationType, node.GetText()))
                    {
                        kind = node.GetKind();
                        node.RegisterHit();
                        return true;
                    }

                    node = node.next;
                }

                // FindKind ignores this value, since it reads kind only when the result is true.
                kind = IndexedMode.Variable;
                
                return false;
            }
        }
    }
}
