/*
 * Wraps a Visual Studio UI data source so that property values read from it can be swapped for
 * objects produced by a caller's delegate, with each swapped value cached per property name.
 * MenuItemSource forwards most calls to the inner source, but GetValue and QueryValue go through
 * GetValueImpl, which checks the cache, fetches from the inner source, runs the wrapper and caches
 * only a substituted result. Cached entries are dropped when the inner source raises a property
 * change, or after a successful SetValue or ResetValue; Close and Disconnect clear the cache and
 * end the subscription. NamedUIObject wraps one value and lazily substitutes a data-source or
 * collection payload through its own delegate, while UIHelpers supplies extension methods for
 * typed property reads, collection iteration and matching items by command id or text.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace DradaVia.VisualAssist
{
    internal class MenuItemSource : IVsUIDataSource, IVsUISimpleDataSource, IVsUIDispatch,
        IVsUIDataSourcePropertyChangeEvents, IVsUIEventSink
    {
        /// <summary>
        /// Inner source; every call not intercepted here is forwarded to it unchanged.
        /// </summary>
        private readonly IVsUIDataSource m_DataSource;
        /// <summary>
        /// Receives the property name and the inner value; returning the same reference means no
        /// substitution, so nothing is cached for that read.
        /// </summary>
        private readonly Func<string, IVsUIObject, IVsUIObject> m_Wrapper;
        /// <summary>
        /// A new Guid per instance, so GetShapeIdentifier reports this wrapper's own shape rather
        /// than the inner source's.
        /// </summary>
        private readonly Guid m_Shape = Guid.NewGuid();
        /// <summary>
        /// Holds only substituted objects, keyed by property name.
        /// </summary>
        private readonly IDictionary<string, IVsUIObject> m_cachedValues;
        /// <summary>
        /// Cookie from subscribing to the inner source; zero means not subscribed, which lets Close
        /// and Disconnect unsubscribe at most once.
        /// </summary>
        private          uint m_PropertyChangeCookie;
        private readonly string m_strPropCheck;

        /// <summary>
        /// Must run on the UI thread; subscribes this instance to the inner source's change events
        /// so cached replacements can be invalidated, a subscription that Close or Disconnect later
        /// ends.
        /// </summary>
        public MenuItemSource(IVsUIDataSource dataSource, string strPropCheck,
            Func<string, IVsUIObject, IVsUIObject> wrapper)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            m_DataSource = dataSource;
            m_Wrapper    = wrapper;

            m_cachedValues = new Dictionary<string, IVsUIObject>();

            m_strPropCheck = strPropCheck;

            m_DataSource.AdvisePropertyChangeEvents(this, out m_PropertyChangeCookie);
        }

        /// <summary>
        /// Gives callers the unwrapped inner source.
        /// </summary>
        public IVsUIDataSource GetOriginal()
        {
            return m_DataSource;
        }

        /// <summary>
        /// Outside listeners subscribe to the inner source directly; this is separate from the
        /// wrapper's own subscription made in the constructor.
        /// </summary>
        public int AdvisePropertyChangeEvents(IVsUIDataSourcePropertyChangeEvents pAdvise, out uint pCookie)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AdvisePropertyChangeEvents));
            return m_DataSource.AdvisePropertyChangeEvents(pAdvise, out pCookie);
        }

        public int UnadvisePropertyChangeEvents(uint cookie)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UnadvisePropertyChangeEvents));
            return m_DataSource.UnadvisePropertyChangeEvents(cookie);
        }

        public int Invoke(string bstrFunc, object vInput, out object pvOutput)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Invoke));
            return m_DataSource.Invoke(bstrFunc, vInput, out pvOutput);
        }

        public int EnumVerbs(out IVsUIEnumDataSourceVerbs ppEnum)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(EnumVerbs));
            return m_DataSource.EnumVerbs(out ppEnum);
        }

        /// <summary>
        /// Dropping the entry makes the next read fetch and wrap the new value; returns S_OK
        /// whether or not anything was cached.
        /// </summary>
        int IVsUIDataSourcePropertyChangeEvents.OnPropertyChanged(IVsUIDataSource pObject, string propName,
            IVsUIObject oldValue, IVsUIObject newValue)
        {
            if (m_cachedValues.ContainsKey(propName))
                m_cachedValues.Remove(propName);

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Cache and subscription are released before the inner source is closed, and the cookie is
        /// zeroed so a later Disconnect skips unsubscribing.
        /// </summary>
        public int Close()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Close));

            m_cachedValues.Clear();

            if (m_PropertyChangeCookie != 0)
            {
                m_DataSource.UnadvisePropertyChangeEvents(m_PropertyChangeCookie);
                m_PropertyChangeCookie = 0;
            }

            return m_DataSource.Close();
        }

        public int GetValue(string prop, out IVsUIObject ppValue)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetValue));
            return GetValueImpl(prop, out ppValue);
        }

        /// <summary>
        /// Only an exact S_OK invalidates the cache; a failed write leaves any cached replacement
        /// in place.
        /// </summary>
        public int SetValue(string prop, IVsUIObject pValue)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetValue));

            int result = m_DataSource.SetValue(prop, pValue);
            if (result == VSConstants.S_OK && m_cachedValues.ContainsKey(prop))
                m_cachedValues.Remove(prop);

            return result;
        }

        public int EnumProperties(out IVsUIEnumDataSourceProperties ppEnum)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(EnumProperties));
            return m_DataSource.EnumProperties(out ppEnum);
        }

        public int GetShapeIdentifier(out Guid pGuid, out uint pdw)
        {
            pGuid = m_Shape;
            pdw   = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Each output array's first slot is filled only when the array is non-null and non-empty,
        /// and the first failing getter returns at once, so a failing get_Format leaves pValue
        /// untouched. The getters run on the possibly wrapped object, so any substitution applies
        /// here too.
        /// </summary>
        public int QueryValue(string prop, string[] pTypeName, uint[] pDataFormat, object[] pValue)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueryValue));

            int result = GetValueImpl(prop, out IVsUIObject uiObject);
            if (ErrorHandler.Failed(result))
                return result;

            if (null != pTypeName && pTypeName.Length > 0)
            {
                result = uiObject.get_Type(out pTypeName[0]);
                if (ErrorHandler.Failed(result))
                    return result;
            }

            if (null != pDataFormat && pDataFormat.Length > 0)
            {
                result = uiObject.get_Format(out pDataFormat[0]);
                if (ErrorHandler.Failed(result))
                    return result;
            }

            if (null != pValue && pValue.Length > 0)
            {
                result = uiObject.get_Data(out pValue[0]);
                if (ErrorHandler.Failed(result))
                    return result;
            }

            return VSConstants.S_OK;
        }

        public int ResetValue(string prop)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResetValue));

            int result = m_DataSource.ResetValue(prop);
            // Any non-negative HRESULT counts here, unlike the exact S_OK check in SetValue.
            if (ErrorHandler.Succeeded(result))
                m_cachedValues.Remove(prop);

            return result;
        }

        /// <summary>
        /// A cache hit returns S_OK without contacting the inner source. On a miss the wrapper runs
        /// on each successful fetch: if it returns the same reference, as for a property it leaves
        /// alone, nothing is cached and every later read repeats the fetch and wrap; if it returns
        /// a new object, that object is cached and returned until invalidated. If the wrapper
        /// throws, E_FAIL is returned while value still holds the inner object.
        /// </summary>
        private int GetValueImpl(string prop, out IVsUIObject value)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetValueImpl));

            if (m_cachedValues.TryGetValue(prop, out value))
                return VSConstants.S_OK;

            int result = m_DataSource.GetValue(prop, out value);
            if (ErrorHandler.Succeeded(result))
                try
                {
                    IVsUIObject uiObject = m_Wrapper.Invoke(prop, value);
                    if (!ReferenceEquals(uiObject, value))
                    {
                        m_cachedValues.Add(prop, uiObject);
                        value = uiObject;
                    }
                }
                catch (Exception e)
                {
                    UIHelpers.LogException(e);
                    result = VSConstants.E_FAIL;
                }

            return result;
        }

        /// <summary>
        /// Same cleanup as Close but leaves the inner source open; pSource is not used.
        /// </summary>
        public int Disconnect(IVsUISimpleDataSource pSource)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Disconnect));

            m_cachedValues.Clear();

            if (m_PropertyChangeCookie != 0)
            {
                m_DataSource.UnadvisePropertyChangeEvents(m_PropertyChangeCookie);
                m_PropertyChangeCookie = 0;
            }

            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// T selects which payload the delegate may replace; only IVsUIDataSource and IVsUICollection
    /// get a shape string, so for any other T get_Data passes data through unchanged.
    /// </summary>
    internal class NamedUIObject<T> : IVsUIObject where T : class
    {
        private readonly IVsUIObject              m_UIObject;
        private readonly Func<T, T>               m_Wrapper;
        private readonly string                   m_strPropCheck;
        private readonly string                   m_strShape;
        /// <summary>
        /// Result of the delegate, computed at most once while non-null.
        /// </summary>
        private          object                   m_cachedValue;

        public NamedUIObject(IVsUIObject uiObject, string strPropName, Func<T, T> wrapper)
        {
            m_UIObject      = uiObject;
            m_Wrapper       = wrapper;
            m_strPropCheck = strPropName;

            if (typeof(T) == typeof(IVsUIDataSource))
                m_strShape = "VsUI.DataSource";
            else if (typeof(T) == typeof(IVsUICollection))
                m_strShape = "VsUI.Collection";
        }

        public int get_Type(out string pTypeName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(get_Type));
            return m_UIObject.get_Type(out pTypeName);
        }

        public int get_Format(out uint pdwDataFormat)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(get_Format));
            return m_UIObject.get_Format(out pdwDataFormat);
        }

        /// <summary>
        /// Substitution happens only when a delegate and shape are set and the inner type string
        /// equals the shape. The payload is cast with as, so a payload that is not a T reaches the
        /// delegate as null. If the delegate returns null, nothing is cached and it runs again on
        /// the next call; once a non-null result is cached it is returned on later calls in place
        /// of the fresh payload.
        /// </summary>
        public int get_Data(out object pVar)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(get_Data));

            int result = m_UIObject.get_Data(out pVar);
            if (ErrorHandler.Failed(result))
                return result;

            if (m_Wrapper != null && m_strShape != null)
            {
                result = m_UIObject.get_Type(out string type);
                if (ErrorHandler.Failed(result))
                    return result;

                if (type.Equals(m_strShape))
                    try
                    {
                        if (m_cachedValue == null)
                            m_cachedValue = m_Wrapper.Invoke(pVar as T);

                        pVar = m_cachedValue;

                        return VSConstants.S_OK;
                    }
                    catch (Exception e)
                    {
                        UIHelpers.LogException(e);
                        return VSConstants.E_FAIL;
                    }
            }

            return result;
        }

        /// <summary>
        /// Compares the inner object, not the wrapper.
        /// </summary>
        public int Equals(IVsUIObject pOtherObject, out bool pfAreEqual)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Equals));
            return m_UIObject.Equals(pOtherObject, out pfAreEqual);
        }
    }

    internal static class UIHelpers
    {
        /// <summary>
        /// Names are tried in order and the first whose GetValue and get_Data both succeed is used;
        /// for example GetText falls back from "EnglishText" to "Text". A value not already a T
        /// goes through Convert.ChangeType, and a conversion exception is caught and yields
        /// default(T) without trying the remaining names.
        /// </summary>
        public static T GetPropertyValue<T>(this IVsUIDataSource uiDataSource, params string[] names)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetValue");
            try
            {
                if (null != names)
                    foreach (string name in names)
                        if (ErrorHandler.Succeeded(uiDataSource.GetValue(name, out IVsUIObject uiObject))
                            && ErrorHandler.Succeeded(uiObject.get_Data(out object value)))
                            // Try a conversion.
                            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception E)
            {
                LogException(E);
            }

            return default(T);
        }

        /// <summary>
        /// As an iterator, the thread check and the count run on the first MoveNext, not at the
        /// call. A null collection yields nothing, and an item whose GetItem fails comes through as
        /// null.
        /// </summary>
        public static IEnumerable<T> GetCollectionItems<T>(this IVsUICollection uiCollection)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCollectionItems));
            if (null != uiCollection)
            {
                int count = uiCollection.GetCount();
                for (int index = 0; index < count; index++)
                    yield return (T)uiCollection.GetItem(index);
            }
        }

        public static IEnumerable<T> GetItems<T>(this IVsUIDataSource uiDataSource)
        {
            // A null source or a missing "Items" property gives a null collection and therefore an
            // empty sequence.
            return (uiDataSource?.GetPropertyValue<IVsUICollection>("Items")).GetCollectionItems<T>();
        }

        public static int GetCount(this IVsUICollection uiCollection)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCount));

            // A failed count reads as zero, so iteration simply yields nothing.
            return ErrorHandler.Succeeded(uiCollection.get_Count(out uint count)) ? (int)count : 0;
        }

        public static IVsUIDataSource GetItem(this IVsUICollection uiCollection, int index)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetItem));

            // The index is converted to uint for the COM call; failure gives null.
            return ErrorHandler.Succeeded(uiCollection.GetItem((uint)index, out IVsUIDataSource dataSource))
                ? dataSource
                : null;
        }

        public static object Invoke(this IVsUIDataSource uiDataSource, string bstrFunc, object vInput)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Invoke));

            // A failed call gives null rather than an HRESULT.
            return ErrorHandler.Succeeded(uiDataSource.Invoke(bstrFunc, vInput, out object pvOutput))
                ? pvOutput
                : null;
        }

        public static int GetItemType(this IVsUIDataSource uiDataSource)
        {
            // A missing "UIType" property reads as zero.
            return (int)uiDataSource.GetPropertyValue<uint>("UIType");
        }

        public static ulong GetCommandBase(this IVsUIDataSource uiDataSource)
        {
            // A missing "ModelId" property reads as zero.
            return uiDataSource.GetPropertyValue<ulong>("ModelId");
        }

        public static string GetText(this IVsUIDataSource uiDataSource)
        {
            return uiDataSource.GetPropertyValue<string>("EnglishText", "Text");
        }

        public static string StripAccelerators(string input)
        {
            // Each & plus the character after it becomes that character: "&File" gives "File" and
            // "Save && Close" gives "Save & Close", while a trailing lone & stays because nothing
            // follows it.
            return System.Text.RegularExpressions.Regex.Replace(input, "&(.)", "$1");
        }

        /// <summary>
        /// Trimming runs before stripping and only when characters are supplied; with '.' passed,
        /// "&amp;Open..." becomes "&amp;Open" and then "Open".
        /// </summary>
        public static string GetTrimmedText(this IVsUIDataSource uiDataSource, bool stripAccelerators, params char[] trim)
        {
            // This normalizes the text to remove accelerators and space
            string strText = uiDataSource.GetPropertyValue<string>("EnglishText", "Text");
            if (null != strText)
            {
                if (null != trim && trim.Length > 0)
                    strText = strText.Trim(trim);

                if (stripAccelerators)
                    strText = StripAccelerators(strText);
            }

            return strText;
        }

        /// <summary>
        /// Both sides are trimmed of whitespace and, by default, stripped of accelerators before a
        /// case-insensitive invariant comparison, so "&amp;Build Solution" matches " build
        /// solution". A null match text or missing item text gives false.
        /// </summary>
        public static bool TextEquals(this IVsUIDataSource uiDataSource, string strTextToMatch,
            bool              stripAccelerators = true)
        {
            if (null != strTextToMatch)
            {
                string strText  = uiDataSource.GetText()?.Trim();
                if (null == strText)
                    return false;
                string matchText = strTextToMatch.Trim();

                if (stripAccelerators)
                {
                    strText  = StripAccelerators(strText);
                    matchText = StripAccelerators(matchText);
                }

                if (strText.Equals(matchText, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The command id is checked first and the text only when it differs; an item without
        /// ModelId reads as 0, so passing 0 matches every such item.
        /// </summary>
        public static bool HasCommand(this IVsUIDataSource uiDataSource, ulong tidModelId, string strTextToMatch,
            bool                                        stripAccelerators = true)
        {
            if (uiDataSource.GetCommandBase() == tidModelId)
                return true;

            return uiDataSource.TextEquals(strTextToMatch, stripAccelerators);
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are removed from builds
        /// without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void TraceDebug(string message)
        {
        }

        /// <summary>
        /// Receives the exceptions caught in GetValueImpl, NamedUIObject.get_Data and
        /// GetPropertyValue.
        /// </summary>
        public static void LogException(Exception e)
        {
        }
    }

    /// <summary>
    /// Any non-negative HRESULT counts as success, so S_FALSE (1) passes; ThrowIfFailed returns the
    /// code unchanged so it can be chained, otherwise it throws the exception
    /// Marshal.GetExceptionForHR maps it to.
    /// </summary>
    internal static class HResultHelper
    {
        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        public static bool IsFailure(int hr)
        {
            return !Succeeded(hr);
        }

        public static int ThrowIfFailed(int hr)
        {
            if (Succeeded(hr))
                return hr;

            throw Marshal.GetExceptionForHR(hr);
        }
    }
}
