/*
 * Caches one value per line and position for a text view, with one version recorded per line. A
 * value is returned only while its line's stored version matches the caller's, and storing under a
 * new version first removes every value on that line. Capacity follows the buffer length, layout
 * changes clear the cache once it outgrows that capacity, and focus loss and content-type changes
 * reset it. Closing the view releases everything and unsubscribes.
 */
#define ASSERT_EXCEPTIONS
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.Classification
{
    internal class LineValueCache<TValue>
    {
        private const int MinCapacity = 128;
        private const int MaxCapacity = 4096;
        /// <summary>
        /// Capacity is the buffer length divided by this, clamped to 128..4096: 28,000 characters
        /// give 2,000 entries, 1,000 give 128 and 100,000 give 4,096.
        /// </summary>
        private const int CharsPerEntry = 14;
        /// <summary>
        /// Above this size, Reset replaces a dictionary instead of clearing it.
        /// </summary>
        private const int ReallocThreshold = 1024;

        private ITextView view;
        private ITextBuffer buffer;

        private Dictionary<long, TValue> values;
        private Dictionary<int, int> lineVersions;
        private List<long> scratchKeys;

        private int capacity;

        /// <summary>
        /// Subscriptions made here and in the public constructor are removed only by
        /// ReleaseResources, which closing the view triggers.
        /// </summary>
        private LineValueCache(ITextBuffer textBuffer)
        {
            buffer = textBuffer;
            buffer.ContentTypeChanged += OnContentTypeChanged;
            buffer.PostChanged += OnBufferPostChanged;
            values = new Dictionary<long, TValue>();
            lineVersions = new Dictionary<int, int>();
            capacity = ComputeCapacity();
        }
        
        public LineValueCache(ITextView textView) : this(textView.TextBuffer)
        {
            view = textView;
            view.Closed += OnViewClosed;
            view.LayoutChanged += OnViewLayoutChanged;
            view.LostAggregateFocus += OnViewLostAggregateFocus;
        }

        private void OnViewLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Clears only once cached values outnumber capacity; the dictionary is reallocated
            // only under Reset's size rule.
            if (values?.Count > capacity)
                Reset(false, nameof(OnViewLayoutChanged));
        }
        
        private void OnViewLostAggregateFocus(object sender, EventArgs e)
        {
            Reset(true, nameof(OnViewLostAggregateFocus));
        }
        
        private void OnBufferPostChanged(object sender, EventArgs e)
        {
            // Recomputed on each buffer change so the next layout check uses the current length.
            capacity = ComputeCapacity();
        }

        private void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs e)
        {
            Reset(false, nameof(OnContentTypeChanged));
        }
        
        private void OnViewClosed(object sender, EventArgs e)
        {
            ReleaseResources();
        }

        private int ComputeCapacity()
        {
            return Math.Max(MinCapacity, Math.Min(MaxCapacity, (buffer?.CurrentSnapshot.Length ?? 0) / CharsPerEntry));
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long PackKey(int line, int position)
        {
            return ((long) line << 32) | (uint) position;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetLine(long key)
        {
            // The arithmetic shift recovers the line, negative lines included.
            return (int) (key >> 32);
        }

        [SuppressMessage("ReSharper", "RedundantNameQualifier")]
        public void SetValue(int line, int position, int version, TValue value)
        {
            try
            {
                if (lineVersions.TryGetValue(line, out int v0) && v0 != version)
                    RemoveLine(line);

                var lc = PackKey(line, position);
                values[lc] = value;
                lineVersions[line] = version;
            }
            catch (Exception ex)
            {
                ReportException(ex, "SetValue");
            }
        }

        [SuppressMessage("ReSharper", "RedundantNameQualifier")]
        public bool TryGetValue(int line, int position, int version, out TValue value)
        {
            try
            {
                if (lineVersions.TryGetValue(line, out int v0) && v0 == version)
                {
                    var lc = PackKey(line, position);
                    if (values.TryGetValue(lc, out value))
                        return true;
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, "TryGetValue");
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Unsubscribes from every buffer and view event and drops the dictionaries; afterwards
        /// SetValue stores nothing, reporting the caught exception, and TryGetValue always misses.
        /// </summary>
        public void ReleaseResources()
        {
            try
            {
                if (buffer != null)
                {
                    buffer.ContentTypeChanged -= OnContentTypeChanged;
                    buffer.PostChanged -= OnBufferPostChanged;
                    
                    buffer = null;
                }

                if (values != null)
                {
                    values.Clear();
                    values = null;
                }

                if (lineVersions != null)
                {
                    lineVersions.Clear();
                    lineVersions = null;
                }

                if (scratchKeys != null)
                {
                    scratchKeys.Clear();
                    scratchKeys = null;
                }

                if (view != null)
                {
                    view.LostAggregateFocus -= OnViewLostAggregateFocus;
                    view.LayoutChanged -= OnViewLayoutChanged;
                    view.Closed -= OnViewClosed;

                    view = null;
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, "Cleanup");
            }
        }

        /// <summary>
        /// With reallocate, both dictionaries are replaced. Otherwise values is replaced only when
        /// it exceeds capacity and capacity exceeds 1024, and lineVersions only when it holds more
        /// than 1024 entries; each is cleared in all other cases.
        /// </summary>
        public void Reset(bool reallocate = false, [CallerMemberName] string caller = null)
        {
            if (values != null)
            {
                if (reallocate || (values.Count > capacity && capacity > ReallocThreshold))
                    values = new Dictionary<long, TValue>();
                else
                    values.Clear();
            }

            if (lineVersions != null)
            {
                if (reallocate || lineVersions.Count > ReallocThreshold)
                    lineVersions = new Dictionary<int, int>();
                else
                    lineVersions.Clear();
            }

            scratchKeys = null;
        }
        
        /// <summary>
        /// Scans every cached key, so cost grows with the whole cache, not the line. Matching keys
        /// are collected in scratchKeys and removed after the enumeration of values ends.
        /// </summary>
        private void RemoveLine(int line)
        {
            try
            {
                lineVersions?.Remove(line);
                
                if (values?.Count > 0)
                {
                    if (scratchKeys == null)
                        scratchKeys = new List<long>();
                    else
                        scratchKeys.Clear();

                    foreach (var pair in values)
                    {
                        if (GetLine(pair.Key) == line)
                            scratchKeys.Add(pair.Key);
                    }

                    foreach (var item in scratchKeys)
                        values.Remove(item);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, "RemoveLine");
            }
            finally
            {
                // Emptied on every path so the scratch list holds no keys between calls.
                scratchKeys?.Clear();
            }
        }

        #region Debug stuff

        /// <summary>
        /// Calls compile because ASSERT_EXCEPTIONS is defined at the top of this file; Debug.Assert
        /// itself fires only in DEBUG builds.
        /// </summary>
        [Conditional("ASSERT_EXCEPTIONS")]
        private static void ReportException(Exception ex, [CallerMemberName] string caller = "")
        {
            Debug.Assert(false, $"{caller}: {ex?.Message}", ex?.StackTrace);
        }

        #endregion
    }
}
