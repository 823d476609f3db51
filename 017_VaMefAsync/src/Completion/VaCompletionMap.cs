using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace DradaVia.VisualAssist
{
  // Stores key->value mappings together with the order in which they were added.
  // Each key is also stored under its simplified form, so lookups can fall back to it.

  class VaCompletionMap<T>
  {
    public VaCompletionMap( int initialCapacity )
    {
      entryMap = new Dictionary<string, Entry> (initialCapacity);
      invariantEntryMap = new Dictionary<string, Entry> (50);
    }

    public int Count
    {
      get
        {
          return m_count;
        }
    }

    /// <summary>
    /// Strip leading marker and whitespace chars, then cut at the first char that is not part of a symbol
    /// </summary>
    static public string SimpleSort(string str)
    {
      // Strip all prefixing marker, space and tab chars
      str = str.TrimStart('★', ' ', '\t');

      for ( int i = 0; i < str.Length; ++i )
      {
        char ch = str[i];
        if ( ch != '_' && !char.IsLetterOrDigit (ch) )
          {
            str = str.Substring (0, i);
            break;
          }
      }

      return str;
    }

    public void Clear()
    {
      m_count = 0;
      entryMap.Clear();
      invariantEntryMap.Clear();
    }

    public bool  TryGetValue( string key, out T value, out int index )
    {
      try
        {
          Entry valueStore;
          bool found = entryMap.TryGetValue( key, out valueStore );
          if ( !found )
            {
              string simpleKey = SimpleSort (key);
              if ( simpleKey == key || !invariantEntryMap.TryGetValue (simpleKey, out valueStore) )
              {
                value = default (T);
                index = -1;
                return false;
              }
            }

          value = valueStore.value;
          index = valueStore.index;
          return true;
        }
      catch {}

      value = default (T);
      index = -1;
      return false;
    }

    public void Add( T value, string key )
    {
      Entry valueStore = new Entry (){ value = value, index = m_count++ };
        entryMap[key] = valueStore;

      string simpleKey = SimpleSort (key);

      if ( simpleKey != key )
        invariantEntryMap[simpleKey] = valueStore;
    }

    private class Entry
    {
      public T value;
      public int index;
    }

    int m_count;

    Dictionary <string, Entry> entryMap;
    Dictionary <string, Entry> invariantEntryMap;
  }
}
