/*
 * Static helpers for registry settings under HKEY_CURRENT_USER, service lookup with a per-type
 * cache, cached attribute reflection, WPF tree searches, focus and hit-testing, and loose type
 * conversion. The static constructor fixes the process id, IDE major version and key paths once,
 * and registry methods without a subkey use the per-version path built there. UncheckedChangeType
 * is shared by registry reads and ChangeType, and it matches SetRegistryValueEx's storage choices,
 * so a uint stored as a DWORD reads back as the same uint. Registry methods catch exceptions and
 * report failure as false or a default value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel;
using System.IO;

namespace VAOpsWinNet
{
    internal static class Utils
    {
        internal static readonly string AssemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        
        internal static readonly string VARegPath;
        internal static readonly string VARegKey;
        internal static readonly string VAOpsRegKey;
        internal static readonly string WTRegKey;
        
        internal static readonly int IdeVersion;
        internal static readonly int ProcessId;

        /// <summary>
        /// IdeVersion is appended to VARegPath, so a main module of file major version 17 gives a
        /// path ending in \VANet17 and each IDE version keeps separate settings. ProcessId names
        /// the mutex checked by IsASTActive.
        /// </summary>
        static Utils()
        {
            using (var proc = Process.GetCurrentProcess())
            {
                ProcessId = proc.Id;
                IdeVersion = proc.MainModule.FileVersionInfo.FileMajorPart; // VS version == file major version

                WTRegKey = @"Software\TelvoVan";
                VARegKey = WTRegKey + @"\Visual Assist X";
                VARegPath = VARegKey + @"\VANet" + IdeVersion;
                VAOpsRegKey = VARegKey + @"\VAOpsWin";
            }
        }

        #region Visual Assist

        /// <summary>
        /// Constructing the Mutex opens it if it already exists, and then fNewMutexWasCreated is
        /// false, so the result is true only when some holder created it first. The local handle is
        /// released at once, and any exception gives false.
        /// </summary>
        public static bool IsASTActive
        {
            get { try { var mutex = new Mutex(false, string.Format("VA_AST_MUTEX_{0}", ProcessId), out bool fNewMutexWasCreated); using (mutex) { return !fNewMutexWasCreated; } } catch { } return false; }
        }

        public static T GetRegistryValue<T>(string key, T defaultValue)
        {
            return GetRegistryValueEx<T>(VARegPath, key, defaultValue);
        }
        public static T GetRegistryValue<T>(string subkey, string key, T defaultValue)
        {
            return GetRegistryValueEx<T>(subkey, key, defaultValue);
        }

        /// <summary>
        /// These overloads without a subkey all act on VARegPath.
        /// </summary>
        public static bool SetRegistryValue(string key, object value)
        {
            return SetRegistryValueEx(VARegPath, key, value);
        }

        public static bool RegistryValueExists(string valueName)
        {
            return RegistryValueExists(VARegPath, valueName);
        }

        public static bool DeleteRegistryValue(string valueName)
        {
            return DeleteRegistryValue(VARegPath, valueName);
        }
        public static bool SetRegistryValue(string subkey, string key, object value)
        {
            return SetRegistryValueEx(subkey, key, value);
        }

        /// <summary>
        /// A missing subkey opens as null and gives false, as do an absent value and any exception.
        /// </summary>
        public static bool RegistryValueExists(string subkey, string valueName)
        {
            try
            {
                using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(subkey))
                {
                    return hKey?.GetValue(valueName) != null;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deleting passes false so a missing value does not throw, and a missing subkey skips the
        /// delete, so both still return true; only an exception returns false.
        /// </summary>
        public static bool DeleteRegistryValue(string subkey, string valueName)
        {
            try
            {
                using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(subkey, true))
                {
                    hKey?.DeleteValue(valueName, false);
                    return true;
                }
            }
            catch { return false; }
        }

        static T GetRegistryValueEx<T>(string Subkey, string Key, T Default)
        {
            if (TryGetRegistryValue<T>(Subkey, Key, out var value))
                return value;

            return Default;
        }

        public static bool TryGetRegistryValue<T>(string keyName, out T Value)
        {
            return TryGetRegistryValue(VARegPath, keyName, out Value);
        }

        /// <summary>
        /// Converts value in place and reports success. Integral targets are reached by widening to
        /// long and then casting, which in an unchecked context drops high bits rather than
        /// range-checking: an int -1 from a DWORD becomes 4294967295 as UInt32, matching how a uint
        /// is stored. Null, non-IConvertible values, unlisted target codes and exceptions give
        /// false.
        /// </summary>
        private static bool UncheckedChangeType(ref object value, Type targetType)
        {
            try
            {
                if (value == null)
                    return false;

                // already convertible?
                var type = value.GetType();
                if (targetType.IsAssignableFrom(type))
                    return true;

                if (value is IConvertible)
                {
                    switch (Type.GetTypeCode(targetType))
                    {
                        case TypeCode.Byte: value = (byte)Convert.ToInt64(value); return true;
                        case TypeCode.SByte: value = (sbyte)Convert.ToInt64(value); return true;
                        case TypeCode.Int16: value = (short)Convert.ToInt64(value); return true;
                        case TypeCode.UInt16: value = (ushort)Convert.ToInt64(value); return true;
                        case TypeCode.Int32: value = (int)Convert.ToInt64(value); return true;
                        case TypeCode.UInt32: value = (uint)Convert.ToInt64(value); return true;
                        case TypeCode.Int64: value = Convert.ToInt64(value); return true;
                        case TypeCode.UInt64: value = (ulong)Convert.ToInt64(value); return true;
                        case TypeCode.Single: value = (float)Convert.ToDouble(value); return true;
                        case TypeCode.Double: value = Convert.ToDouble(value); return true;
                        case TypeCode.Decimal: value = Convert.ToDecimal(value); return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries conversion rules in order, and the first rule that applies decides the result. A
        /// missing subkey or value, a failed rule, or any exception sets default(T) and returns
        /// false.
        /// </summary>
        public static bool TryGetRegistryValue<T>(string subkey, string keyName, out T Value)
        {
            try
            {
                using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(subkey))
                {
                    if (hKey == null)
                    {
                        Value = default(T);
                        return false;
                    }

                    var val = hKey.GetValue(keyName);
                    if (val == null)
                    {
                        Value = default(T);
                        return false;
                    }

                    var targetType = typeof(T);
                    // DWORD and QWORD values arrive as int or long and are handled only here. Enum
                    // targets also work, because Type.GetTypeCode gives an enum's underlying
                    // integral code. A number with a non-numeric target, such as bool or string,
                    // returns false.
                    if (val is int || val is long)
                    {
                        if (UncheckedChangeType(ref val, targetType))
                        {
                            Value = (T)val;
                            return true;
                        }

                        Value = default(T);
                        return false;
                    }

                    // For nullable and reference types, the later checks use the underlying type,
                    // so bool? follows the bool rule.
                    if (default(T) == null)
                        targetType = Nullable.GetUnderlyingType(typeof(T)) ?? targetType;

                    if (targetType == typeof(string))
                    {
                        // A multi-string value arrives as a string array; a single-element array
                        // yields that element, and any other value is turned into text with
                        // ToString.
                        var values = val as Array;
                        if (values != null && values.Length == 1)
                        {
                            var s = values.GetValue(0)?.ToString();
                            if (s != null)
                            {
                                Value = (T)(object)s;
                                return true;
                            }

                            Value = default(T);
                            return false;
                        }

                        Value = (T)(object)val.ToString();
                        return true;
                    }

                    if (targetType == typeof(bool))
                    {
                        // A bool is stored as a one-byte binary value, so any non-zero first byte
                        // means true and an empty array means false. Values that are not binary
                        // fall through to the general conversions.
                        var bytes = val as byte[];
                        if (bytes != null)
                        {
                            Value = (T)(object)(bytes.Length > 0 && bytes[0] > 0);
                            return true;
                        }
                    }

                    // A value that the enum defines goes through Enum.ToObject; otherwise its text
                    // is parsed case-insensitively. Blank text or any exception returns false
                    // without trying the later fallbacks.
                    if (targetType.IsEnum)
                    {
                        try
                        {
                            var isDef = Enum.IsDefined(targetType, val);
                            if (!isDef)
                            {
                                var str = val.ToString();
                                if (!string.IsNullOrWhiteSpace(str))
                                {
                                    var en = Enum.Parse(targetType, str, true);
                                    Value = (T)en;
                                    return true;
                                }
                            }
                            else
                            {
                                Value = (T)Enum.ToObject(targetType, val);
                                return true;
                            }
                        }
                        catch
                        {
                        }
                        Value = default(T);
                        return false;
                    }


                    //https://social.msdn.microsoft.com/Forums/vstudio/en-US/c821ca3b-fa10-4192-ac92-9ccc39db441d/registry-getvalue-inconsistencies
                    if (val.GetType() == typeof(T))
                    {
                        Value = (T)val;
                        return true;
                    }

                    // Reached after the exact-type check fails. For example, the string "True"
                    // with a bool target converts here through Convert.ChangeType, and an
                    // exception only moves on to the TypeConverters.
                    if (val is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
                    {
                        try
                        {
                            Value = (T)Convert.ChangeType(val, targetType);
                            return true;
                        }
                        catch { }
                    }

                    // Tries the target type's converter reading the value's type, then the value's
                    // own converter writing the target type.
                    var converter = TypeDescriptor.GetConverter(targetType);
                    if (converter != null && converter.CanConvertFrom(val.GetType()))
                    {
                        Value = (T)converter.ConvertFrom(val);
                        return true;
                    }

                    converter = TypeDescriptor.GetConverter(val);
                    if (converter != null && converter.CanConvertTo(targetType))
                    {
                        Value = (T)converter.ConvertTo(val, targetType);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            Value = default(T);
            return false;
        }

        /// <summary>
        /// Creates the subkey if needed and chooses a storage kind for each type so that
        /// TryGetRegistryValue can read the value back. A null value deletes the entry and counts
        /// as success.
        /// </summary>
        static bool SetRegistryValueEx(string subKeyName, string keyName, object value)
        {
            try
            {
                using (RegistryKey hKey = Registry.CurrentUser.CreateSubKey(subKeyName))
                {
                    if (hKey == null)
                        return false;

                    if (value == null)
                    {
                        hKey.DeleteValue(keyName, false);
                        return true;
                    }

                    if (value is string)
                    {
                        hKey.SetValue(keyName, value, RegistryValueKind.String);
                    }
                    else if (value is bool)
                    {
                        hKey.SetValue(keyName, new byte[] { (byte)((bool)value ? 1 : 0) });
                    }
                    else if (value is byte)
                    {
                        hKey.SetValue(keyName, new byte[] { (byte)value });
                    }
                    else if (value is uint)
                    {
                        var v = (uint)value;
                        // Unsigned values are reinterpreted, not range-checked: uint 4294967295 is
                        // stored as DWORD -1, and a ulong is stored as a QWORD long; both cast
                        // back when read.
                        hKey.SetValue(keyName, unchecked((int)v), RegistryValueKind.DWord);
                    }
                    else if (value is int)
                    {
                        var v = (int)value;
                        hKey.SetValue(keyName, v, RegistryValueKind.DWord);
                    }
                    else if (value is ulong)
                    {
                        var v = (ulong)value;
                        hKey.SetValue(keyName, unchecked((long)v), RegistryValueKind.QWord);
                    }
                    else if (value is long)
                    {
                        var v = (long)value;
                        hKey.SetValue(keyName, v, RegistryValueKind.QWord);
                    }
                    else if (value.GetType().IsEnum)
                    {
                        // Enums are stored by underlying type: byte-based ones as one binary byte,
                        // other types up to 32 bits as DWORD, and 64-bit ones as QWORD, with
                        // unsigned values reinterpreted.
                        var t = Enum.GetUnderlyingType(value.GetType());
                        if (t == typeof(byte)) hKey.SetValue(keyName, new byte[] { (byte)value });
                        else if (t == typeof(sbyte)) hKey.SetValue(keyName, (sbyte)value, RegistryValueKind.DWord);
                        else if (t == typeof(short)) hKey.SetValue(keyName, (short)value, RegistryValueKind.DWord);
                        else if (t == typeof(ushort)) hKey.SetValue(keyName, unchecked((int)(ushort)value), RegistryValueKind.DWord);
                        else if (t == typeof(int)) hKey.SetValue(keyName, (int)value, RegistryValueKind.DWord);
                        else if (t == typeof(uint)) hKey.SetValue(keyName, unchecked((int)(uint)value), RegistryValueKind.DWord);
                        else if (t == typeof(long)) hKey.SetValue(keyName, (long)value, RegistryValueKind.QWord);
                        else if (t == typeof(ulong)) hKey.SetValue(keyName, unchecked((long)(ulong)value), RegistryValueKind.QWord);
                        else hKey.SetValue(keyName, Convert.ToInt64(value), RegistryValueKind.QWord);
                    }
                    else
                    {
                        // Other types go to SetValue without a kind, which leaves the kind to its
                        // own inference.
                        hKey.SetValue(keyName, value);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        #endregion

        #region Service 

        static Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// Scans only assemblies whose reference list names the contract's assembly, compared
        /// case-insensitively. It returns the first concrete class assignable to the contract, in
        /// AppDomain and type order. Assemblies whose types fail to load are skipped, and null
        /// means there is no match.
        /// </summary>
        public static Type FindImplementer<TContract>() where TContract : class
        {
            var contractType = typeof(TContract);
            var contractAssemblyName = contractType.Assembly.GetName().Name;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Check reference first (avoids loading irrelevant assemblies)
                if (assembly.GetReferencedAssemblies().Any(r =>
                    String.Equals(r.Name, contractAssemblyName, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var implType = assembly.GetTypes().FirstOrDefault(t =>
                            t.IsClass && !t.IsAbstract && contractType.IsAssignableFrom(t));

                        if (implType != null)
                            return implType;
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                        // Ignore assemblies that can't be fully loaded
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clearing _services makes the next ImportService call query the component model again.
        /// </summary>
        public static void DoCleanup()
        {
            VerticalFix.DoCleanup();
            Relation.Clear();
            _services.Clear();
        }

        /// <summary>
        /// Returns the cached entry if it still has the requested type, and drops it otherwise. It
        /// then asks the component model and caches a non-null result. Only the two listed
        /// contracts fall back, after a failed or null lookup, to building FindImplementer's type
        /// with its parameterless constructor. Other contracts get null, which is not cached, so
        /// the next call tries again.
        /// </summary>
        public static TContract ImportService<TContract>() where TContract : class
        {
            try
            {
                if (_services.TryGetValue(typeof(TContract), out var obj))
                {
                    if (obj is TContract tContractValue)
                        return tContractValue;

                    _services.Remove(typeof(TContract));
                }

                var componentModel = ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) as IComponentModel;
                var service = componentModel?.GetService<TContract>() as TContract;
                if (service != null)
                {
                    _services[typeof(TContract)] = service;
                    return service;
                }
            }
            catch { }

            if (typeof(TContract) == typeof(VAOpsWinNet.SourceLinks.ISourceLinksViewModelService)
                || typeof(TContract) == typeof(VAOpsWinNet.CodeInspections.ICodeInspectionsPageService))
            {
                var instanceType = FindImplementer<TContract>();
                if (instanceType != null)
                {
                    var service = Activator.CreateInstance(instanceType) as TContract;
                    _services[typeof(TContract)] = service;
                    return service;
                }
            }

            return default(TContract);
        }

        #endregion

        #region Assert

        [Conditional("DEBUG")]
        public static void AssertOnce(bool condition, string key, string message = null)
            { }

        #endregion

        #region Custom Attributes

        static Dictionary<Tuple<Type, Type>, object[]> _typedAttributeCache = new Dictionary<Tuple<Type, Type>, object[]>();

        /// <summary>
        /// Reflection runs once for each pair of inspected type and attribute type, including
        /// inherited attributes. Each call returns a fresh array, and a type without the attribute
        /// gives an empty one.
        /// </summary>
        public static T[] GetCachedAttributes<T>(Type type) where T : Attribute
        {
            var key = Tuple.Create(type, typeof(T));
            if (!_typedAttributeCache.TryGetValue(key, out var attrs))
            {
                attrs = type.GetCustomAttributes(typeof(T), true);
                _typedAttributeCache[key] = attrs;
            }
            return attrs.Cast<T>().ToArray();
        }

        #endregion

        /// <summary>
        /// When an item is selected without keyboard focus while its items control has focus
        /// within, the item takes keyboard focus, so focus follows selection inside the list.
        /// </summary>
        public static void SetAutoFocusListBoxSelectedItem(this ListBox listBox, bool enable)
        {
            RoutedEventHandler OnItemSelectedKeyBoard = (s, e) => {
                if (e.OriginalSource is ListBoxItem li && !li.IsKeyboardFocusWithin)
                {
                    var items = ItemsControl.ItemsControlFromItemContainer(li);
                    if (items?.IsKeyboardFocusWithin == true)
                        Keyboard.Focus(li);
                }
            };

            // The handler is detached before it is optionally attached, so false removes it.
            // handledEventsToo lets the handler run even when Selected is already marked handled.
            listBox.RemoveHandler(ListBoxItem.SelectedEvent, OnItemSelectedKeyBoard);

            if(enable)
                listBox.AddHandler(ListBoxItem.SelectedEvent, OnItemSelectedKeyBoard, handledEventsToo: true);
        }

        public static void NavigateUri(Uri uri)
        {
            // Shell execution hands the URI to the system's default handler for its scheme.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Starts above item, so item itself never matches; returns null when no TreeViewItem
        /// encloses it.
        /// </summary>
        public static TreeViewItem GetParentTreeViewItem(DependencyObject item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);
            while (parent != null && !(parent is TreeViewItem))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as TreeViewItem;
        }

        public static bool IsParentOf(DependencyObject parent, DependencyObject child)
        {
            return VaWPFTheming.WindowHelp.IsParentOf(parent, child);
        }

        /// <summary>
        /// Searches depth-first in child order. A focusable, enabled, Visible UIElement is returned
        /// without searching inside it; otherwise its subtree is searched before its next sibling.
        /// parent itself is never returned.
        /// </summary>
        public static IInputElement FindFirstFocusableElement(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is UIElement element
                    && element.Focusable
                    && element.IsEnabled
                    && element.Visibility == Visibility.Visible)
                {
                    return element;
                }

                if (FindFirstFocusableElement(child) is IInputElement recursive)
                {
                    return recursive;
                }
            }

            return null;
        }

        /// <summary>
        /// Climbs logical parents until it reaches a Visual, which the visual tree calls need. For
        /// example, a Run inside a TextBlock yields the TextBlock, and null means no such ancestor
        /// exists.
        /// </summary>
        public static DependencyObject FindFirstVisual(DependencyObject element)
        {
            DependencyObject result = element;
            while (result != null && !(result is System.Windows.Media.Visual))
                result = LogicalTreeHelper.GetParent(result);
            return result;
        }

        /// <summary>
        /// Returns the nearest strict ancestor of type T. When an element has no visual parent, the
        /// search falls back to a FrameworkElement's logical Parent, so it can continue past a
        /// visual root.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            if (element == null)
                return null;
            element = FindFirstVisual(element);
            if (element == null)
                return null;
            var result = VisualTreeHelper.GetParent(element);
            if (result == null && element is FrameworkElement fe)
                result = fe.Parent;
            if (result == null)
                return null;
            if (result is T)
                return result as T;
            return FindAncestor<T>(result);
        }

        /// <summary>
        /// Uses the same climb, but returns null on reaching a TStop. That check runs first, so an
        /// ancestor of both types gives null.
        /// </summary>
        public static T FindAncestor<T, TStop>(DependencyObject element) where T : DependencyObject where TStop : DependencyObject
        {
            if (element == null)
                return null;
            element = FindFirstVisual(element);
            if (element == null)
                return null;
            var result = VisualTreeHelper.GetParent(element);
            if (result == null && element is FrameworkElement fe)
                result = fe.Parent;
            if (result == null || result is TStop)
                return null;
            if (result is T)
                return result as T;
            return FindAncestor<T, TStop>(result);
        }

        /// <summary>
        /// Each child is tested before its descendants, and the first match in that order wins;
        /// parent itself is not tested.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T children)
                    return children;

                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// Calls predicate on root and every descendant of type T reachable through visual or
        /// logical children, and a false result ends the whole walk. The visited set stops nodes
        /// found in both trees from being processed twice. Because a stack is used, logical
        /// children are visited before visual ones, and siblings run in reverse order.
        /// </summary>
        public static void ForeachChildOfType<T>(this DependencyObject root, Func<T, bool> predicate) where T : DependencyObject
        {
            if (root == null || predicate == null) return;
            var visited = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current == null || !visited.Add(current)) continue;

                if (current is T match && !predicate(match))
                    return; // early out

                // Traverse Visual tree
                if (current is Visual)
                {
                    // Only Visuals are asked for visual children; other nodes, such as content
                    // elements, expand through the logical tree alone.
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int i = 0; i < count; i++)
                    {
                        var child = VisualTreeHelper.GetChild(current, i);
                        stack.Push(child);
                    }
                }

                // Traverse Logical tree (might not be covered by Visual tree)
                foreach (var logicalChild in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                {
                    stack.Push(logicalChild);
                }
            }
        }

        /// <summary>
        /// FromElement returns only peers that already exist, so elements without a peer are
        /// skipped. Only visual children are visited.
        /// </summary>
        public static void ClearAllAutomationPeers(DependencyObject root)
        {
            if (root == null) return;

            // 1. Clear automation peer for this element
            if (root is UIElement element)
            {
                var peer = UIElementAutomationPeer.FromElement(element);
                peer?.InvalidatePeer();
            }

            // 2. Recurse into visual children
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                ClearAllAutomationPeers(child);
            }
        }

        /// <summary>
        /// Yellow at alpha 80 of 255, frozen so that one instance can be shared across threads.
        /// </summary>
        static System.Lazy<SolidColorBrush> _hlBrush = new Lazy<SolidColorBrush>(() => {
            var c = Colors.Yellow;
            var br = new SolidColorBrush(Color.FromArgb(80, c.R, c.G, c.B));
            br.Freeze();
            return br;
        });
                                
        static Lazy<Geometry> ExternalLinkGeometry = new Lazy<Geometry>(() => { 
            var geom = Geometry.Parse("M10 5 H8.2 C7.1 5 6.55 5 6.15 5.2 C5.75 5.4 5.4 5.75 5.2 6.15 C5 6.55 5 7.1 5 8.2 V15.8 C5 16.9 5 17.45 5.2 17.85 C5.4 18.25 5.75 18.6 6.15 18.8 C6.55 19 7.1 19 8.2 19 H15.8 C16.9 19 17.45 19 17.85 18.8 C18.25 18.6 18.6 18.25 18.8 17.85 C19 17.45 19 16.9 19 15.8 V14 M20 9 V4 C20 4 20 4 19.5 4 H15 M20 4 L13 11"); 
            if (geom.CanFreeze) geom.Freeze(); return geom; 
        });

        /// <summary>
        /// The path gets round caps, round joins and a transparent fill but no Stroke, so
        /// pathAction supplies the styling. With wrapInViewbox, the path sits in a 24 by 24 Canvas
        /// inside a 24 by 24 Viewbox, so resizing the Viewbox scales the icon.
        /// </summary>
        internal static FrameworkElement CreateExternalLinkElement(Action<System.Windows.Shapes.Path> pathAction, bool wrapInViewbox = true)
        {
            var path = new System.Windows.Shapes.Path
            {
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = ExternalLinkGeometry.Value
            };
            pathAction?.Invoke(path);

            if(!wrapInViewbox)
                return path;

            return new Viewbox
            {
                Width = 24, Height = 24,
                Child = new Canvas { Width = 24, Height = 24, Children = { path } }
            };
        }

        /// <summary>
        /// Modifies fd in place and returns a borderless viewer, at most 400 wide and at least 60
        /// high, that scrolls vertically only when needed.
        /// </summary>
        internal static FlowDocumentScrollViewer GetFlowDocViewer(System.Windows.Documents.FlowDocument fd, bool themed, bool quickInfo)
        {                
            fd.PagePadding = new Thickness(0);
            fd.FontFamily = new FontFamily("Segoe UI");
            fd.FontSize = 12;
            fd.Foreground = new SolidColorBrush(Colors.Black);

            var fdv = new FlowDocumentScrollViewer();
            fdv.Document = fd;
            fdv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            fdv.BorderThickness = new Thickness(0);
            fdv.MaxWidth = 400;
            fdv.MinHeight = 60;
            fdv.BorderBrush = Brushes.Transparent;
            // The document's background must be copied to the viewer before the next line clears
            // it.
            fdv.Background = fd.Background;
            fd.Background = Brushes.Transparent;
            return fdv;
        }

        /// <summary>
        /// Returns default(T) on failure, so a failed conversion to int looks the same as a real 0.
        /// </summary>
        internal static T ChangeType<T>(this object value)
        {
            if (ChangeType(typeof(T), ref value))
                return (T)value;
            return default(T);
        }

        /// <summary>
        /// value is replaced only when a step succeeds. Convert.ChangeType runs first, and an
        /// object target keeps value unchanged. A null value succeeds only for reference targets.
        /// Next, UncheckedChangeType accepts what Convert rejects for range: an int -1 with a uint
        /// target throws OverflowException in Convert but becomes 4294967295 there. After that come
        /// the source type's converter and then the target type's converter.
        /// </summary>
        internal static bool ChangeType(Type targetType, ref object value)
        {
            try
            {
                if(targetType != typeof(object))
                    value = Convert.ChangeType(value, targetType);
                return true;
            }
            catch { }

            if (value == null)
                return false;

            if(UncheckedChangeType(ref value, targetType))
                return true;

            var type = value.GetType();

            try
            {
                var converter = TypeDescriptor.GetConverter(type);
                if (converter != null && converter.CanConvertTo(targetType))
                {
                    value = converter.ConvertTo(value, targetType);
                    return true;
                }
            }
            catch { }

            try
            {
                var converter = TypeDescriptor.GetConverter(targetType);
                if (converter != null && converter.CanConvertFrom(type))
                {
                    value = converter.ConvertFrom(value);
                    return true;
                }
            }
            catch { }

            return false;
        }

        // https://stackoverflow.com/a/4951140
        internal static bool IsMouseOverPopup(System.Windows.Controls.Primitives.Popup popup)
        {
            // Requires the popup's child to be hosted in an HwndSource, so a closed popup gives
            // false. NativeMethods.HitTest must then accept the cursor position for that window
            // handle. Finally, WPF hit testing must find a visual at that point in child
            // coordinates.
            if (PresentationSource.FromVisual(popup.Child) is HwndSource hwndSource && NativeMethods.GetCursorPos(out var pos))
                if(NativeMethods.HitTest(hwndSource.Handle, pos.X, pos.Y))
                {
                    var mousePos = popup.Child.PointFromScreen(new Point(pos.X, pos.Y));
                    return VisualTreeHelper.HitTest(popup.Child, mousePos)?.VisualHit != null;
                }
            return false;
        }

        internal static bool IsMouseOverElement(FrameworkElement elem)
        {
            var p = Mouse.GetPosition(elem);
            // Only rendered, hit-testable content counts, so an area of elem with nothing drawn
            // returns false.
            return VisualTreeHelper.HitTest(elem, p)?.VisualHit != null;
        }
    }
}
