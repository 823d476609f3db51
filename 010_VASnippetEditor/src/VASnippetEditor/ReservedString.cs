/*
 * Loads the reserved-string table from a native array of VA_RS_Struct records at VA_RS_Ptr and
 * exposes it in three ways. It keeps a cached map of ReservedString groups keyed by type name, a
 * cached set of every keyword string for membership tests, and builds WPF menu trees fresh on each
 * call. Process_VA_RS is the one reader of the native table. It calls a type callback whenever the
 * type pointer changes, and once with null after the last record if there was at least one. It
 * calls a keyword callback for each record. Callers therefore store or flush their pending group
 * or menu on every type callback. Both caches are guarded by m_lock and persist until Cleanup,
 * even if they were built empty before VA_RS_Ptr was set.
 */
using System;
using System.Linq;
using System.Windows;
using EnvDTE;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace VASnippetEditor
{
  internal class ReservedString
  {
    /// <summary>
    /// Each set bit yields one keyword variant. Default gives the bare $name$. The other twelve
    /// flags form three rows (UPPER..PASCAL, Upper..Pascal, upper..pascal) that differ only in
    /// suffix spelling, because the suffix is the flag's own enum name. The *Mask values select one
    /// transform across all rows, the *_CASE_NAME values select one row, and Process_VA_RS
    /// intersects the two.
    /// </summary>
    [Flags]
    internal enum Casing
    {
      None                      = 0x00000000,
      Unused1                   = 0x00000001,
      Unused2                   = 0x00000002,
      Unused3                   = 0x00000004,
      Default                   = 0x00000008,

      UPPER                     = 0x00000010,
      LOWER                     = 0x00000020,
      CAMEL                     = 0x00000040,
      PASCAL                    = 0x00000080,

      Upper                     = 0x00000100,
      Lower                     = 0x00000200,
      Camel                     = 0x00000400,
      Pascal                    = 0x00000800,

      upper                     = 0x00001000,
      lower                     = 0x00002000,
      camel                     = 0x00004000,
      pascal                    = 0x00008000,
      
      KEYWORD_FIRST             = Default,
      KEYWORD_LAST              = pascal,

      UPPER_CASE_NAME           = UPPER | LOWER | CAMEL | PASCAL,
      Pascal_Case_Name          = Upper | Lower | Camel | Pascal,
      lower_case_name           = upper | lower | camel | pascal,

      UpperCaseMask             = UPPER | Upper | upper,
      LowerCaseMask             = LOWER | Lower | lower,
      CamelCaseMask             = CAMEL | Camel | camel,
      PascalCaseMask            = PASCAL | Pascal | pascal
    }
    /// <summary>
    /// Orders by the full BaseName, including its $ delimiters, using culture-sensitive
    /// string.CompareTo.
    /// </summary>
    internal class NameComparer : IComparer<ReservedString>
    {
      public int Compare(ReservedString x, ReservedString y)
      {
        return x.BaseName.CompareTo(y.BaseName);
      }
    } // NameComparer
    private ReservedStringGroup m_category;
    private Casing m_casing;
    private string m_description;
    private string m_name;
    /// <summary>
    /// Both lists are built from m_casing on first access and then cached; nothing resets them, and
    /// m_name and m_casing are only set in the constructor.
    /// </summary>
    private List<string> m_keywords;
    private List<string> m_kw_descrs;

    /// <summary>
    /// name is expected to carry one delimiter character at each end (callers pass "$kw$"), because
    /// TrimmedBaseName strips exactly one from each side.
    /// </summary>
    internal ReservedString(string name, Casing casing, string description, ReservedStringGroup category)
    {
      m_name = name;
      m_description = description;
      m_category = category;
      m_casing = casing;
    }

    internal ReservedStringGroup Category 
    {
      get { return m_category; }
    }
    internal Casing CasingModifiers
    {
      get { return m_casing; }
    }
    internal string DefaultDescription
    {
      get { return m_description; }
    }
    /// <summary>
    /// Walks the bits of m_casing from lowest to highest. Default keeps the plain description and
    /// each recognised casing flag appends its transform, so Default|Upper on "Date" gives "Date"
    /// and "Date in UPPERCASE".
    /// </summary>
    internal IList<string> Descriptions
    {
      get
      {
        if (m_kw_descrs == null)
        {
          m_kw_descrs = new List<string>();
          // The binary text is reversed so that index i is bit i. For example, 0x18 is "11000",
          // reversed to "00011", which sets index 3 (Default) and index 4 (UPPER).
          char[] modifiers = Convert.ToString((int)m_casing, 2).ToCharArray();
          Array.Reverse(modifiers);
          for (int i = 0; i < modifiers.Length; i++)
          {
            if (modifiers[i] == '1')
            {
              Casing mod = (Casing)(0x00000001 << i);
              if ((mod == Casing.Default))
                m_kw_descrs.Add(m_description);
              else if ((mod & Casing.UpperCaseMask) != 0)
                m_kw_descrs.Add(m_description + " in UPPERCASE");
              else if ((mod & Casing.LowerCaseMask) != 0)
                m_kw_descrs.Add(m_description + " in lowercase");
              else if ((mod & Casing.CamelCaseMask) != 0)
                m_kw_descrs.Add(m_description + " in camelCase");
              else if ((mod & Casing.PascalCaseMask) != 0)
                m_kw_descrs.Add(m_description + " in PascalCase");
            }
          }
        }
        return m_kw_descrs;
      }
    }
    /// <summary>
    /// Produces one keyword per set bit, lowest bit first. For example, "$date$" with
    /// Default|UPPER|lower gives "$date$", "$date_UPPER$" and "$date_lower$".
    /// </summary>
    internal IList<string> Keywords
    {
      get
      {
        if (m_keywords == null)
        {
          m_keywords = new List<string>();
          string trimmed = TrimmedBaseName;
          Type modifiers = typeof(Casing);
          char[] flags = Convert.ToString((int)m_casing, 2).ToCharArray();
          Array.Reverse(flags);
          for (int i = 0; i < flags.Length; i++)
          {
            if (flags[i] == '1')
            {
              // pascal is spelled out literally because KEYWORD_LAST shares its value, and
              // Enum.GetName does not define which of two same-valued names it returns.
              Casing mod = (Casing)(0x00000001 << i);
              if ((mod == Casing.Default))
                m_keywords.Add("$" + trimmed + "$");
              else
                m_keywords.Add("$" + trimmed + "_" + (mod == Casing.pascal ? "pascal" : Enum.GetName(modifiers, mod)) + "$");
            }
          }
        }
        return m_keywords;
      }
    }
    /// <summary>
    /// Exact, case-sensitive match against Keywords; returns -1 when keyword is not one of this
    /// entry's variants.
    /// </summary>
    internal int KeywordIndex( string keyword )
    {
      return Keywords.IndexOf(keyword);
    }

    internal string BaseName 
    {
      get { return m_name; }
    }
    /// <summary>
    /// Drops the first and last character, so "$date$" becomes "date"; a name shorter than two
    /// characters throws.
    /// </summary>
    internal string TrimmedBaseName
    {
      get { return m_name.Substring(1, m_name.Length - 2); }
    }

    /// <summary>
    /// Builds the set of every keyword in every group on first call and keeps it until Cleanup.
    /// Groups takes m_lock again inside this lock, which works because a thread can re-enter a lock
    /// it already holds.
    /// </summary>
    internal static bool IsReservedString(string str)
    {
      lock (m_lock)
      {
        if (m_kw_set == null)
        {
          m_kw_set = new SortedSet<string>();
          foreach (var LS in Groups)
          {
            foreach(var kw in LS.Value)
            {
              foreach (string keyword in kw.Keywords)
              { 
                m_kw_set.Add(keyword);
              }
            }
          }
        }
        return m_kw_set.Contains(str);
      }
    }
    /// <summary>
    /// Linear search through the groups in dictionary order; returns the first entry whose Keywords
    /// contain str exactly, or null if none does.
    /// </summary>
    internal static ReservedString Find(string str)
    {
      lock (m_lock)
      {
        foreach (var LS in Groups)
        {
          foreach (var kw in LS.Value)
          {
            int index = kw.KeywordIndex(str);
            if (index >= 0)
              return kw;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Builds one submenu per type whose category mask is contained in types. Each type callback
    /// pushes the previous submenu into items, so the last submenu is added by the final null
    /// callback. Keywords are filtered again by the combined type and subtype mask.
    /// </summary>
    internal static void FillMenuItems(ItemCollection items, RoutedEventHandler item_click, ReservedStringGroup.TypeMask types = ReservedStringGroup.TypeMask.Any)
    {
      MenuItem root = null;
      ReservedStringGroup.TypeMask t_mask = ReservedStringGroup.TypeMask.None;
      Action<string> on_t_name = (tName) =>
      {
        if (root != null)
          items.Add(root);
        if (tName != null)
        {
          string subName = tName.Replace("&", "");
          t_mask = ReservedStringGroup.TypeFromCategoryName(subName);
          if (types.HasFlag(t_mask))
          {
            // In WPF headers an underscore marks the access key. Literal underscores are therefore
            // doubled first, then & becomes the marker, so "&Date_Time" becomes "_Date__Time".
            tName = tName.Replace("_", "__").Replace('&', '_');
            root = new MenuItem() { Header = tName };
          }
          else
            root = null;
        }
      };
      Action<string, string, Casing, string> on_kw = (subType, kw, casing, dscr) =>
      {
        if (root != null)
        {
          var st_mask = ReservedStringGroup.TypeFromSubType(subType);
          var tst_mask = t_mask | st_mask;
          if (types.HasFlag(tst_mask))
          {
            // A throwaway entry with no group, used only to expand the casing flags into keyword
            // strings.
            var rs = new ReservedString("$" + kw.Replace("&", "") + "$", casing, dscr, null);
            if (rs.Keywords.Count == 1)
            {
              var mi = new MenuItem() { Header = rs.Keywords[0].Replace("_", "__"), FontWeight = FontWeights.SemiBold };
              mi.Click += item_click;
              root.Items.Add(mi);
            }
            else
            {
              // A keyword with several variants gets its own submenu only when its name carries an
              // & marker; otherwise its variants go straight into the type submenu.
              if (kw.Contains("&"))
              {
                MenuItem mic = new MenuItem() { Header = kw.Replace("_", "__").Replace('&', '_') };
                foreach (string skw in rs.Keywords)
                {
                  var mi = new MenuItem() { Header = skw.Replace("_", "__"), FontWeight = FontWeights.SemiBold };
                  mi.Click += item_click;
                  mic.Items.Add(mi);
                }
                root.Items.Add(mic);
              }
              else
                foreach (string skw in rs.Keywords)
                {
                  var mi = new MenuItem() { Header = skw.Replace("_", "__"), FontWeight = FontWeights.SemiBold };
                  mi.Click += item_click;
                  root.Items.Add(mi);
                }
            }
          }
        }
      };
      Process_VA_RS(on_t_name, on_kw);
    }
    internal static ContextMenu GetContextMenu(RoutedEventHandler item_click, ReservedStringGroup.TypeMask types = ReservedStringGroup.TypeMask.Any)
    {
      ContextMenu menu = new ContextMenu() { FontSize = 12 };
      FillMenuItems(menu.Items, item_click, types);
      return menu;
    }

    /// <summary>
    /// Guards m_items and m_kw_set; Groups, IsReservedString, Find and Cleanup all take it.
    /// </summary>
    internal static object m_lock = new object();

    /// <summary>
    /// Start of the native record array; while it is zero, Process_VA_RS returns without calling
    /// either callback.
    /// </summary>
    internal static IntPtr VA_RS_Ptr = IntPtr.Zero;

    /// <summary>
    /// Reads consecutive records until one has a null lpStrType. A new type is detected by
    /// comparing type pointers rather than text, so records form one group only if they are
    /// adjacent and share the same pointer.
    /// </summary>
    internal static void Process_VA_RS(Action<string> on_type, Action<string, string, Casing, string> on_rs)
    {
      if (VA_RS_Ptr == IntPtr.Zero)
        return; // Not loaded
      var va_rs = new VA_RS_Struct();
      int va_rs_size = Marshal.SizeOf(va_rs);
      IntPtr ptr = VA_RS_Ptr;
      IntPtr type = IntPtr.Zero;
      string t_name = null;
      do
      {
        va_rs = (VA_RS_Struct)Marshal.PtrToStructure(ptr, typeof(VA_RS_Struct));
        if (va_rs.lpStrType == IntPtr.Zero)
        {
          if (type != IntPtr.Zero)
          {
            on_type(null);
            break;
          }
          break;
        }
        else
        {
          if (type != va_rs.lpStrType)
          {
            type = va_rs.lpStrType;
            t_name = Marshal.PtrToStringAnsi(va_rs.lpStrType);
            on_type(t_name);
          }
          string subType = Marshal.PtrToStringAnsi(va_rs.lpStrSubType);
          string kw = Marshal.PtrToStringAnsi(va_rs.lpStrKeyWord);
          string descr = Marshal.PtrToStringAnsi(va_rs.lpStrDescription);
          Casing flags = Casing.None;
          Casing case_name = Casing.None;
          // ModifiersCase selects which spelling row the modifier letters map into. Any other
          // character leaves case_name as None, so only 'D' can add a flag. For example, 'P' with
          // modifiers "DUL" gives Default|Upper|Lower.
          switch ((char)va_rs.ModifiersCase)
          {
            case 'U': case_name = Casing.UPPER_CASE_NAME; break;
            case 'L': case_name = Casing.lower_case_name; break;
            case 'P': case_name = Casing.Pascal_Case_Name; break;
          }
          string modifiers = Marshal.PtrToStringAnsi(va_rs.lpStrModifiers);
          for (int i = 0; i < modifiers.Length; i++)
          {
            switch (modifiers[i])
            {
              case 'U': flags |= (case_name & Casing.UpperCaseMask); break;
              case 'L': flags |= (case_name & Casing.LowerCaseMask); break;
              case 'C': flags |= (case_name & Casing.CamelCaseMask); break;
              case 'P': flags |= (case_name & Casing.PascalCaseMask); break;
              case 'D': flags |= Casing.Default; break;
            }
          }
          on_rs(subType, kw, flags, descr);
        }
        // Advances by the marshalled size of the struct, which has to equal the stride of the
        // native records.
        ptr += va_rs_size;
      }
      while (va_rs.lpStrType != IntPtr.Zero);
    }

    /// <summary>
    /// Builds the name-to-group map once under m_lock; if VA_RS_Ptr is still zero, the empty map is
    /// cached and returned until Cleanup clears it.
    /// </summary>
    internal static Dictionary<string, ReservedStringGroup> Groups
    {
      get
      {
        lock (m_lock)
        {
          if (m_items == null)
          {
            m_items = new Dictionary<string, ReservedStringGroup>();
            var rs_list = (ReservedStringGroup)null;
            Action<string> on_t_name = (tName) =>
            {
              // Each group is stored when the next type or the final null arrives; a later type
              // with the same name replaces the earlier group.
              if (rs_list != null)
                m_items[rs_list.Name] = rs_list;
              if (tName != null)
              {
                string subName = tName.Replace("&", "");
                rs_list = new ReservedStringGroup(subName);
              }
            };
            Action<string, string, Casing, string> on_kw = (subType, kw, casing, dscr) =>
            {
              if (rs_list != null)
                rs_list.Add(new ReservedString("$" + kw.Replace("&", "") + "$", casing, dscr, rs_list));
            };
            Process_VA_RS(on_t_name, on_kw);
          }
          return m_items;
        }
      }
    }
    private static Dictionary<string, ReservedStringGroup> m_items;
    private static SortedSet<string> m_kw_set;
    /// <summary>
    /// Drops both caches so that the next Groups or IsReservedString call reads the native table
    /// again.
    /// </summary>
    internal static void Cleanup()
    {
      lock (m_lock)
      {
        if (m_items != null)
        {
          m_items.Clear();
          m_items = null;
        }
        if (m_kw_set != null)
        {
          m_kw_set.Clear();
          m_kw_set = null;
        }
      }
    }
  }
}
