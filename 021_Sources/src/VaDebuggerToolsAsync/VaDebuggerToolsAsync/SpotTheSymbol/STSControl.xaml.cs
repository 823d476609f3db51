/*
 * Shows a range of pointer-sized values read from the debuggee's memory around an evaluated
 * address, each with the module and symbol it resolves to. Debugger mode changes arrive in
 * OnModeChange and debug events in Event; on break-type events CreateView is queued on the
 * dispatcher. CreateView evaluates the address text, builds a View describing the memory range and
 * fills items with one Item per element through CreateItem. Scrolling or paging to either edge
 * calls ExpandView, which widens the View and adds rows on that side. Go, option toggles, key
 * presses and dropped text all lead back into CreateView through RefreshContent, with a flag
 * choosing between re-evaluating the combo text and reusing lastAddress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE90a;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VaWPFTheming;
using Debugger = EnvDTE.Debugger;
using DradaVia.VaDebuggerTools.SpotTheSymbol;
using System.Windows.Markup;

namespace DradaVia.VaDebuggerTools.SpotTheSymbol.Controls
{
   internal partial class STSControl: UserControl, IVsDebuggerEvents, IDebugEventCallback2, IDisposable
   {
      /// <summary>
      /// Backing field for Current; the option code in CreateItem and list_OnKeyDown reads menu
      /// state through Current rather than this.
      /// </summary>
      private static STSControl current;

      public static STSControl Current
      {
         get { return current; }
         private set
         {
            current = value;
         }
      }

      /// <summary>
      /// Becomes true only at the end of OnInitialized. Until then, column width changes do not
      /// call i.c, and OnModeChange rewrites the memory view command's Enabled and Visible flags
      /// without checking their current values.
      /// </summary>
      protected bool isInitialized;
      protected readonly Package package;
      protected IVsDebugger debugger;
      /// <summary>
      /// Cookie returned by AdviseDebuggerEvents for this control's subscription.
      /// </summary>
      private uint debuggerEventsCookie;
      private DTE dte;
      private static int vsVersion;

      internal IVsUIShell2 uiShell;
      private ThemeContext.ThemeContextData themeContextData;


      protected override void OnInitialized(EventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnInitialized");

         // Subscribes this control to debugger mode notifications, which arrive in OnModeChange.
         debugger = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;
         debugger.AdviseDebuggerEvents(this, out debuggerEventsCookie);

         base.OnInitialized(e);

         // Default option states, set before i.b(this) runs and before column widths are restored.
         reevaluateMenuItem.IsChecked = true;
         showOffsetsMenuItem.IsChecked = false;
         reverseDirectionMenuItem.IsChecked = false;

         i.b(this);

         // For each list column, a width listener is attached and any width stored under the
         // column's header text is applied.
         foreach (GridViewColumn column in ((GridView) listView.View).Columns)
         {
            ((INotifyPropertyChanged) column).PropertyChanged += (sender, args) =>
            {
               // Only Width changes are handled. When the stored width already equals the column
               // width, the listener returns early; any exception from that lookup is ignored and
               // the new width is stored anyway.
               if (args.PropertyName == "Width")
               {
                  try
                  {
                     if (i.v[column.Header.ToString()] == column.Width) { return; }
                  }
                  catch (Exception) { }

                  i.v[column.Header.ToString()] = column.Width;

                  // isInitialized is still false while OnInitialized restores saved widths below,
                  // so those restores do not call i.c.
                  if (isInitialized) { i.c(this); }
               }
            };

            double? savedWidth = null;

            try
            {
               double width = 0.0;

               if (i.v.TryGetValue(column.Header.ToString(), out width))
               {
                  savedWidth = width;
               }
            }
            catch (Exception) { }

            // The saved width is assigned only when it differs. The listener above then finds the
            // stored value equal to the new width and returns without storing it again.
            if (savedWidth != null && savedWidth.Value != column.Width)
            {
               column.Width = savedWidth.Value;
            }
         }

         // Brings the window in line with the debugger's state at creation time. With no Debugger
         // object the design-mode branch runs; any other mode leaves the window unchanged.
         switch (dte.Debugger != null ? dte.Debugger.CurrentMode : dbgDebugMode.dbgDesignMode)
         {
         case dbgDebugMode.dbgDesignMode:
            OnModeChange(DBGMODE.DBGMODE_Design);

            break;
         case dbgDebugMode.dbgRunMode:
            OnModeChange(DBGMODE.DBGMODE_Run);

            break;
         case dbgDebugMode.dbgBreakMode:
            OnModeChange(DBGMODE.DBGMODE_Break);

            break;
         }

         isInitialized = true;
      }


      /// <summary>
      /// Memory range shown in the list, or null when nothing is displayed. While it is null,
      /// CreateItem throws, and in break mode UpdateMessageVisibility shows the error text instead
      /// of the list.
      /// </summary>
      private View currentView;
      /// <summary>
      /// Failure text set by CreateView and shown by UpdateMessageVisibility when break mode has no
      /// view.
      /// </summary>
      private string errorMessage;
      /// <summary>
      /// Number of CreateItem calls and item-filling callbacks in progress, adjusted with
      /// Interlocked. While it is above zero, Event releases incoming debug objects instead of
      /// rebuilding the view.
      /// </summary>
      private int busyCount;
      /// <summary>
      /// Address last evaluated successfully. Option toggles redisplay it instead of re-evaluating
      /// the combo text; it is reset to null in design mode and on Go.
      /// </summary>
      private ulong? lastAddress;
      /// <summary>
      /// Counts consecutive CreateView attempts that fetched no stack frame; reset to zero once a
      /// frame is found.
      /// </summary>
      private int retryCount;
      /// <summary>
      /// Scroll to the base row, stored when the list is hidden and run once by OnIsVisibleChanged.
      /// </summary>
      private Action pendingScrollAction;


      /// <summary>
      /// Drops the view, any deferred scroll and all rows. With releaseHandles, the package's
      /// comHandles are released through a() and set to null; after that, RefreshContent does
      /// nothing and CreateView returns false. CreateView itself passes false, so the handles it is
      /// about to use are kept.
      /// </summary>
      private void ClearView(bool releaseHandles = true)
      {
         currentView = null;
         pendingScrollAction = null;
         items.Clear();

         if (releaseHandles && VaDebuggerToolsPackage.Instance.comHandles != null)
         {
            VaDebuggerToolsPackage.Instance.comHandles.a();
            VaDebuggerToolsPackage.Instance.comHandles = null;
         }
      }

      public static int vsver
      {
         get { return vsVersion; }
         private set { vsVersion = value; }
      }

      private ObservableCollectionEx<Item> itemCollection;

      public ObservableCollectionEx<Item> items
      {
         get { return itemCollection; }
         private set { itemCollection = value; }
      }

      /// <summary>
      /// Returns "(base address)" when address equals the load address of any module, otherwise an
      /// empty string. Modules are fetched in batches of 64. The break leaves only the inner loop;
      /// the do-while condition on label then stops the outer loop, which also ends when Next
      /// fetches nothing.
      /// </summary>
      private string GetBaseAddressLabel(ref ulong? address)
      {
         string label = "";
         IEnumDebugModules2 modules = null;
         VaDebuggerToolsPackage.Instance.comHandles.b.EnumModules(out modules);
         if (modules != null)
         {
            IDebugModule2[] moduleBatch = new IDebugModule2[64];
            MODULE_INFO[] moduleInfo = new MODULE_INFO[1];

            uint fetched = 0, index = 0;
            do
            {
               fetched = 0;
               modules.Next((uint) moduleBatch.Length, moduleBatch, ref fetched);
               for (index = 0; index < fetched; index++)
               {
                  if (moduleBatch[index] != null)
                  {
                     moduleBatch[index].GetInfo((uint) enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS, moduleInfo);
                     if (moduleInfo[0].m_addrLoadAddress == address.Value)
                     {
                        label = "(base address)";

                        break;
                     }
                  }
               }
            } while (fetched != 0 && label == "");
         }

         return label;
      }

      /// <summary>
      /// Creates the row for list position index. The element offset from the base address is index
      /// minus FirstIndex, negated when the list is reversed; for example, FirstIndex 16 and index
      /// 18 give offset 2, or -2 when reversed. The Item receives a callback that reads and
      /// resolves that element, together with the base address and the offset. Throws
      /// NoCurrentViewException when there is no view.
      /// </summary>
      public Item CreateItem(int index)
      {
         try
         {
            Interlocked.Increment(ref busyCount);

            if (currentView == null) { throw new NoCurrentViewException(); }

            long offset = index - currentView.FirstIndex;
            if (IsReversed()) { offset = offset * -1; }

            return new Item(item =>
            {
               try
               {
                  Interlocked.Increment(ref busyCount);
                  // Without both a memory context and memory bytes nothing can be read, so the row
                  // is marked bad.
                  if (currentView?.MemoryContext == null || currentView?.MemoryBytes == null)
                  {
                     item.bad = true;

                     return;
                  }

                  ulong? contents = null;
                  uint elementSize = currentView.element_size;

                  try
                  {
                     IDebugMemoryContext2 context = null;
                     // Moves from the base address by offset whole elements. Negative offsets use
                     // Subtract with the magnitude because Add takes an unsigned count; with
                     // 4-byte elements, offset -3 subtracts 12 bytes.
                     if (offset >= 0) { currentView.MemoryContext.Add((ulong) offset * elementSize, out context); }
                     else{ currentView.MemoryContext.Subtract((ulong) -offset * elementSize, out context); }

                     if (context == null)
                     {
                        item.bad = true;

                        return;
                     }

                     // The buffer is 8 bytes and freshly zeroed, so a 4-byte read leaves the upper
                     // half zero and ToUInt64 yields the 32-bit value. A short read leaves
                     // contents null, and the row ends up bad.
                     Byte[] buffer = new Byte[8];
                     uint bytesRead = 0, unreadableBytes = 0;

                     currentView.MemoryBytes.ReadAt(context, elementSize, buffer, out bytesRead, ref unreadableBytes);
                     if (bytesRead == elementSize) { contents = BitConverter.ToUInt64(buffer, 0); }
                  }
                  catch (Exception) { }

                  string module = "";
                  string symbol = "";
                  bool isRawAddress = false;
                  if (contents.HasValue)
                  {
                     try
                     {
                        // The memory context sits at BaseAddress, so moving it by contents minus
                        // BaseAddress gives a context at the address the element holds. The
                        // unsigned subtraction wraps, and the cast to long recovers the signed
                        // distance; for example, contents 0x1000 and base 0x1010 give -0x10.
                        long distance = (long) (contents.Value - currentView.BaseAddress);
                        IDebugMemoryContext2 targetContext = null;
                        if (distance >= 0) { currentView.MemoryContext.Add((ulong) distance, out targetContext); }
                        else { currentView.MemoryContext.Subtract((ulong) -distance, out targetContext); }

                        string contextName = null;
                        targetContext.GetName(out contextName);

                        CONTEXT_INFO[] contextInfo = new CONTEXT_INFO[1];
                        targetContext.GetInfo((uint) enum_CONTEXT_INFO_FIELDS.CIF_ALLFIELDS, contextInfo);

                        // Only the file name of the module path is kept. Names containing .mdmp,
                        // .hdmp or .dmp are treated as no module.
                        module = contextInfo[0].bstrModuleUrl ?? "";
                        if (module != "")
                        {
                           module = System.IO.Path.GetFileName(module);

                           if (-1 != module.IndexOf(".mdmp", StringComparison.InvariantCultureIgnoreCase)
                               || -1 != module.IndexOf(".hdmp", StringComparison.InvariantCultureIgnoreCase)
                               || -1 != module.IndexOf(".dmp", StringComparison.InvariantCultureIgnoreCase)
                              )
                           {
                              module = "";
                           }

                           // A function name is taken only when the value is not the base address
                           // itself. When the reported function name is just the value in hex
                           // followed by "()" (compared case-insensitively), there is no symbol,
                           // and isRawAddress records this so the base-address check runs later.
                           if (module != "" && distance != 0)
                           {
                              string rawName = contents.Value.ToString("x") + "()";

                              if (contextInfo[0].bstrFunction != null && String.Compare(rawName, contextInfo[0].bstrFunction, true) == 0)
                              {
                                 symbol = "";
                                 isRawAddress = true;
                              }
                              else
                              {
                                 symbol = contextInfo[0].bstrFunction ?? "";
                              }
                           }
                        }
                     }
                     catch (Exception) { }

                     // With a symbol found, its own address is evaluated through the {,,module}
                     // context operator applied to m.b(symbol). A nonzero difference below 0x10000
                     // is then appended in one of two forms: contents 0x401020 and symbol address
                     // 0x401000 give "+ 0x20" with hex offsets checked, otherwise "+ 32".
                     if (module != "" && symbol != "" && currentView.ExpressionContext != null)
                     {
                        string symbolAddressText = EvaluateExpression("{,,"+ module +"}" + m.b(symbol), 100, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE);

                        if (symbolAddressText != null)
                        {
                           // A value that m.a cannot turn into an address becomes 0, which skips
                           // the offset.
                           ulong symbolAddress = m.a(symbolAddressText, false).GetValueOrDefault();

                           if (symbolAddress != 0)
                           {
                              long symbolOffset = (long) (contents.Value - symbolAddress);
                              bool isNegative = symbolOffset < 0;
                              symbolOffset = Math.Abs(symbolOffset);

                              if (symbolOffset != 0 && symbolOffset < 0x00010000)
                              {
                                 if (Current.hexOffsetsMenuItem.IsChecked) { symbol = symbol +" " + (isNegative ? "-" : "+") +" 0x" + symbolOffset.ToString("x"); }
                                 else { symbol = symbol + " " + (isNegative ? "-" : "+") + " " +symbolOffset; }
                              }
                           }
                        }
                     }

                     // A symbol equal to the zero-padded hex value plus "()" is treated as no
                     // symbol. The padding is x16 for 64-bit and x8 otherwise, and the comparison
                     // is case-sensitive.
                     if (module != "" && symbol != "")
                     {
                        string rawName = contents.Value.ToString(currentView.is64Bit ? "x16" : "x8") + "()";
                        if (String.Compare(rawName, symbol) == 0) { symbol = ""; }
                     }

                     // Fallbacks for a module without a symbol. A raw address is first checked
                     // against module load addresses. Next, the value is evaluated as a void
                     // pointer with full info, and m.d extracts text from the result. If that
                     // evaluation printed only the plain hex value, the base-address check is
                     // tried at this point instead.
                     if (module != "" && symbol == "" && currentView.ExpressionContext != null)
                     {
                        if (isRawAddress) { symbol = GetBaseAddressLabel(ref contents); }

                        if (symbol == "")
                        {
                           string pointerText = EvaluateExpression("(void *)0x" + contents.Value.ToString("x"), 100, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ALL);

                           if (pointerText != null)
                           {
                              symbol = m.d(pointerText);
                              if (symbol == null) { symbol = ""; }
                           }
                           if (!isRawAddress && symbol == "" && pointerText != "" && pointerText == "0x" + contents.Value.ToString("x"))
                           {
                              symbol = GetBaseAddressLabel(ref contents);
                           }
                        }
                     }

                     // A value whose module matches the main module by name, but which lies
                     // outside the range recorded by CreateView, loses its module name.
                     if (module != "" && symbol == "")
                     {
                        if (String.Compare(module, currentView.ModuleName ?? "", true) == 0)
                        {
                           if (currentView.ModuleStart.GetValueOrDefault() > contents.Value || contents.Value >= currentView.ModuleEnd.GetValueOrDefault())
                           {
                              module = "";
                           }
                        }
                     }

                     // Only when nothing else resolved and the ASCII option is checked does the
                     // text from m.f replace the empty symbol.
                     if (symbol == "" && Current.asciiMenuItem.IsChecked) { symbol = m.f(contents.Value, currentView.is64Bit); }
                  }

                  item._x64 = currentView.is64Bit;
                  // A row is bad exactly when its element could not be read; an exception anywhere
                  // else in the callback also marks it bad.
                  item.bad = !contents.HasValue;
                  item._contents = (ulong) (contents.HasValue ? (long) contents.Value : 0);
                  item._module = module;
                  item._symbol = symbol;
               }
               catch { item.bad = true; }
               finally { Interlocked.Decrement(ref busyCount); }
            }, currentView.BaseAddress, offset);
         }
         finally
         {
            Interlocked.Decrement(ref busyCount);
         }
      }

      /// <summary>
      /// True when a view exists and the reverse-direction option is checked; the view parameter
      /// defaults to currentView.
      /// </summary>
      private bool IsReversed(View view = null)
      {
         view = view ?? currentView;
         return view != null && reverseDirectionMenuItem.IsChecked;
      }

      /// <summary>
      /// Mirrors an index within the view when reversed; with 64 items, index 16 becomes 63 - 16 =
      /// 47.
      /// </summary>
      private void ApplyDirection(ref int index, View view = null)
      {
         if (IsReversed(view))
         {
            index = view.ItemCount - 1 - index;
         }
      }

      /// <summary>
      /// Distance in scroll units from the top or bottom within which the list counts as being at
      /// an edge.
      /// </summary>
      private const uint ScrollEdgeMargin = 12;

      /// <summary>
      /// Rebuilds the view for the given debug context and returns true when rows were produced.
      /// Steps: find the IDE's selected stack frame, get its expression context, evaluate the
      /// address, get memory access and the main module's range, size the range, then create every
      /// row. Failures inside the try set errorMessage or are swallowed. The finally block updates
      /// the message, selects and scrolls to the base row, and restores the cursor. useLastAddress
      /// true forces the combo text, false reuses lastAddress, and null follows the re-evaluate
      /// option.
      /// </summary>
      private bool CreateView(IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, bool? useLastAddress = null)
      {
         ThreadHelper.ThrowIfNotOnUIThread("CreateView");

         // Bitness of the previous view, used below to swap ESP and RSP.
         bool was64Bit = false;
         if (currentView != null) { was64Bit = currentView.is64Bit; }
         ClearView(false);
         // The old view is cleared without releasing handles, and the new context goes to the
         // package before the handle check below.
         VaDebuggerToolsPackage.Instance.TrackDebugContext(program, process, thread);

         if (VaDebuggerToolsPackage.Instance == null || VaDebuggerToolsPackage.Instance.GetToolService(true)==null || VaDebuggerToolsPackage.Instance.GetToolService(true).VaIsEnabled() == 0 || VaDebuggerToolsPackage.Instance.comHandles == null)
         {
            return false;
         }

         Cursor savedCursor = Cursor;
         try
         {
            Cursor = Cursors.Wait;
            Action<int> reportInternalError = code => 
            {
               errorMessage = "Internal error (" + code.ToString() + ")";
            };

            View view = new View();
            int frameDepth = 0;
            if (dte.Debugger != null && dte.Debugger.CurrentStackFrame != null)
            {
               StackFrame2 stackFrame = dte.Debugger.CurrentStackFrame as StackFrame2;
               if (stackFrame != null)
               {
                  // The frame depth minus one, clamped at zero, is the number of frames to skip;
                  // depth 3 skips 2 frames.
                  frameDepth = Math.Max(0, (int) stackFrame.Depth - 1);
               }
            }

            IEnumDebugFrameInfo2 frames = null;
            VaDebuggerToolsPackage.Instance.comHandles.c.EnumFrameInfo((uint) enum_FRAMEINFO_FLAGS.FIF_FRAME, 16, out frames);
            if (frames == null)
            {
               reportInternalError.Invoke(20);
            }
            else
            {
               frames.Reset();
               // If skipping fails, the enumerator is reset so the top frame is used instead.
               if (frameDepth > 0 && frames.Skip((uint) frameDepth) != 0) { frames.Reset(); }

               FRAMEINFO[] frameInfo = new FRAMEINFO[1];
               uint fetched = 0;
               frames.Next((uint) frameInfo.Length, frameInfo, ref fetched);

               if (fetched != frameInfo.Length || frameInfo[0].m_pFrame == null)
               {
                  reportInternalError.Invoke(30);
                  // Only an automatic refresh that fetched no frame at all is retried, through the
                  // dispatcher. ++retryCount < 5 allows four retries, after which no retry is
                  // queued until a frame is found again.
                  if (useLastAddress == null && fetched == 0)
                  {
                     if (++retryCount < 5)
                     {
                        DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(this, () =>
                        {
                           CreateView(process, program, thread);
                        }, null);
                     }
                  }
               }
               else
               {
                  retryCount = 0;

                  frameInfo[0].m_pFrame.GetExpressionContext(out view.ExpressionContext);
                  if (view.ExpressionContext == null)
                  {
                     reportInternalError.Invoke(40);
                  }
                  else
                  {
                     string address_text;
                     // The combo text is used when nothing was evaluated before or when
                     // re-evaluation is requested. Otherwise the last address is reused as hex
                     // text, such as 0x7ffe0010. Empty text evaluates as 0.
                     if (lastAddress == null || (useLastAddress ?? reevaluateMenuItem.IsChecked))
                     {
                        address_text = addressCombo.Text.Trim();

                        if (address_text == "") { address_text = "0"; }
                     }
                     else { address_text = "0x" + lastAddress.Value.ToString("x"); }

                     // A stack-pointer register name of the other bitness is rewritten in both the
                     // text and the combo, based on the previous view's bitness.
                     if (address_text == "ESP")
                     {
                        if (was64Bit) { address_text = "RSP"; addressCombo.Text = address_text; }
                     }
                     else if (address_text == "RSP")
                     {
                        if (!was64Bit) { address_text = "ESP"; addressCombo.Text = address_text; }
                     }

                     IDebugProperty2 property = null;
                     // Evaluation gets a 5000 ms timeout; property keeps the result so its memory
                     // context can be taken below.
                     string value = EvaluateExpression(address_text, 5000, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, view, out property);
                     if (value == null) { errorMessage = "Unable to evaluate the expression."; }
                     else
                     {
                        // When m.a cannot turn the displayed value into an address, the
                        // evaluator's text is appended to the message.
                        ulong? address = m.a(value, false);
                        if (address == null)
                        {
                           errorMessage = "Unable to evaluate the expression";
                           if (value.Length > 0) { errorMessage = errorMessage + ":\r\n" + value + "."; }
                           else { errorMessage = errorMessage + "."; }
                        }
                        else
                        {
                           // lastAddress is set before the memory context checks, so a later
                           // failure still leaves it for the next refresh.
                           lastAddress = view.BaseAddress = address.Value;
                           property.GetMemoryContext(out view.MemoryContext);
                           if (view.MemoryContext == null) { reportInternalError.Invoke(50); }
                           else
                           {
                              VaDebuggerToolsPackage.Instance.comHandles.b.GetMemoryBytes(out view.MemoryBytes);
                              if (view.MemoryBytes == null) { reportInternalError.Invoke(60); }
                              else
                              {
                                 // Only the first enumerated module is examined, and its flags set
                                 // the view's bitness. When its name equals the process base name
                                 // (case-insensitive), its load address and size become the main
                                 // module range; load 0x400000 with size 0x20000 gives 0x400000 up
                                 // to, but not including, 0x420000.
                                 IEnumDebugModules2 modules = null;
                                 VaDebuggerToolsPackage.Instance.comHandles.b.EnumModules(out modules);
                                 if (modules != null)
                                 {
                                    IDebugModule2[] firstModule = new IDebugModule2[1];
                                    MODULE_INFO[] moduleInfo = new MODULE_INFO[1];
                                    string processName = null;
                                    VaDebuggerToolsPackage.Instance.comHandles.lh.GetName((uint) enum_GETNAME_TYPE.GN_BASENAME, out processName);

                                    uint moduleCount = 0;
                                    modules.Next((uint) firstModule.Length, firstModule, ref moduleCount);
                                    if (moduleCount > 0 && firstModule[0] != null)
                                    {
                                       firstModule[0].GetInfo((uint) (enum_MODULE_INFO_FIELDS.MIF_NAME | enum_MODULE_INFO_FIELDS.MIF_URL | enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS | enum_MODULE_INFO_FIELDS.MIF_SIZE | enum_MODULE_INFO_FIELDS.MIF_FLAGS), moduleInfo);
                                       view.is64Bit = (moduleInfo[0].m_dwModuleFlags & (uint) enum_MODULE_FLAGS.MODULE_FLAG_64BIT) != 0;

                                       if (processName != null && moduleInfo[0].m_bstrName != null && String.Compare(processName, moduleInfo[0].m_bstrName, true) == 0)
                                       {
                                          view.ModuleStart = moduleInfo[0].m_addrLoadAddress;
                                          view.ModuleEnd = moduleInfo[0].m_addrLoadAddress + moduleInfo[0].m_dwSize;
                                          view.ModuleName = processName;
                                       }
                                    }
                                 }

                                 // BaseAddress is passed through m.e, and the low bound and span
                                 // come from m.g, with different arguments for 64-bit and 32-bit
                                 // views.
                                 view.BaseAddress = m.e(view.BaseAddress, view.is64Bit);

                                 if (view.is64Bit)
                                 {
                                    m.g(0, i.ux, 2048, view.BaseAddress, out view.LowBound, out view.Span);
                                 }
                                 else
                                 {
                                    m.g(0, i.f, 1024, view.BaseAddress, out view.LowBound, out view.Span);
                                 }

                                 uint elementSize = view.element_size;

                                 // Derives the row layout. With LowBound 0x1000, Span 0x100,
                                 // BaseAddress 0x1040 and 4-byte elements, FirstIndex is 16,
                                 // ItemCount is 64 and Cursor is 0x10FC, the address of the last
                                 // element.
                                 view.FirstIndex = (int) ((view.BaseAddress - view.LowBound) / elementSize);
                                 view.ItemCount = (int) (view.Span / elementSize);

                                 view.Cursor = view.LowBound + view.Span - elementSize;

                                 // FirstIndex is mirrored for reversed order before the view is
                                 // published, because CreateItem measures offsets from it.
                                 ApplyDirection(ref view.FirstIndex, view);
                                 currentView = view;

                                 // Every row of the range is created in index order through the
                                 // batch object from items.p().
                                 items.Clear();
                                 using (ObservableCollectionEx<Item> batch = items.p())
                                 {
                                    for (int itemIndex = 0; itemIndex < currentView.ItemCount; itemIndex++) { batch.Add(CreateItem(itemIndex)); }
                                 }

                                 CollectionViewSource.GetDefaultView(items).Refresh();

                                 return true;
                              }
                           }
                        }
                     }
                  }
               }
            }
         }
         catch (Exception) { }
          finally
         {
            // Passing break mode makes the message depend only on whether currentView exists,
            // whatever mode the IDE reports.
            UpdateMessageVisibility(true, dbgDebugMode.dbgBreakMode);
            // Selects the base row; when the list is hidden, the scroll is kept in
            // pendingScrollAction. ignoreScrollChange makes list_ScrollChanged skip the next
            // scroll notification, so this scroll is not taken as the user reaching an edge.
            if (currentView != null && listView.Items.Count > 0)
            {
               listView.SelectedItem = listView.Items[currentView.FirstIndex];

               Action scrollToCurrent = (() =>
                              {
                                 ignoreScrollChange = true;
                                 k.c(listView, listView.Items[currentView.FirstIndex]);
                              });

               if (listView.IsVisible) { scrollToCurrent.Invoke(); }
               else { pendingScrollAction = scrollToCurrent; }

            }
            // Refreshes the hex-offset enablement and the tooltip showing lastAddress.
            UpdateMenuState();
            Cursor = savedCursor;
         }

         return false;
      }


      /// <summary>
      /// Runs the deferred scroll once when the control becomes visible. The field is cleared
      /// before the call, so the scroll cannot run twice.
      /// </summary>
      private void OnIsVisibleChanged(Object sender, DependencyPropertyChangedEventArgs e)
      {
         try
         {
            if ((bool)e.NewValue && pendingScrollAction != null)
            {
               Action action = pendingScrollAction;
               pendingScrollAction = null;
               action.Invoke();
            }
         }
         catch (Exception) { }
      }

      /// <summary>
      /// Applies a debugger mode change after masking off the edit-and-continue bits. In break
      /// mode, when the tool service reports enabled, the memory view command is enabled and shown.
      /// Design mode forgets lastAddress, disables the command and releases the handles. Run mode
      /// shows the command disabled and releases the handles. The message is then updated, with run
      /// mode passed explicitly on the run path and the IDE's current mode read otherwise.
      /// </summary>
      public int OnModeChange(DBGMODE new_mode)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnModeChange");

         bool useRunMode = false;

         new_mode &= ~DBGMODE.DBGMODE_EncMask;
         switch (new_mode)
         {
         case DBGMODE.DBGMODE_Break:
            if (VaDebuggerToolsPackage.Instance != null && VaDebuggerToolsPackage.Instance.GetToolService(true)!=null && VaDebuggerToolsPackage.Instance.GetToolService(true).VaIsEnabled() != 0 && VaDebuggerToolsPackage.Instance.memoryViewCommand != null)
            {
               if (!isInitialized || !VaDebuggerToolsPackage.Instance.memoryViewCommand.Enabled || !VaDebuggerToolsPackage.Instance.memoryViewCommand.Visible)
               {
                  VaDebuggerToolsPackage.Instance.memoryViewCommand.Enabled = true;
                  VaDebuggerToolsPackage.Instance.memoryViewCommand.Visible = true;
               }
            }

            break;
         case DBGMODE.DBGMODE_Design:
            lastAddress = null;
            if (VaDebuggerToolsPackage.Instance != null && VaDebuggerToolsPackage.Instance.memoryViewCommand != null) { VaDebuggerToolsPackage.Instance.memoryViewCommand.Enabled = false; }
            ClearView(true);

            break;
         case DBGMODE.DBGMODE_Run:
            if (VaDebuggerToolsPackage.Instance != null && VaDebuggerToolsPackage.Instance.memoryViewCommand != null)
            {
               if (!isInitialized || VaDebuggerToolsPackage.Instance.memoryViewCommand.Enabled || !VaDebuggerToolsPackage.Instance.memoryViewCommand.Visible)
               {
                  VaDebuggerToolsPackage.Instance.memoryViewCommand.Visible = true;
                  VaDebuggerToolsPackage.Instance.memoryViewCommand.Enabled = false;
               }
            }

            ClearView(true);
            useRunMode = true;

            break;
         }

         UpdateMessageVisibility(useRunMode, dbgDebugMode.dbgRunMode);

         return VSConstants.S_OK;
      }

      /// <summary>
      /// Chooses between the list and a message. In break mode a message appears only when there is
      /// no view, and it shows errorMessage; design, run and any other mode show a fixed text. The
      /// layout grid is collapsed only for a message outside break mode, so it stays visible
      /// alongside a break-mode error. Without a DTE debugger, no message is shown and the list
      /// stays visible.
      /// </summary>
      public void UpdateMessageVisibility(bool useMode = false, dbgDebugMode mode = dbgDebugMode.dbgBreakMode)
      {
         ThreadHelper.ThrowIfNotOnUIThread("UpdateErrorMessage");

         bool showMessage = false;
         string message = "";
         bool isBreakMode = false;

         if (dte != null && dte.Debugger != null)
         {
            switch (useMode ? mode : dte.Debugger.CurrentMode)
            {
            case dbgDebugMode.dbgBreakMode:
               isBreakMode = true;

               if (currentView == null)
               {
                  showMessage = true;
                  message = errorMessage ?? "";
               }
               else { showMessage = false; }

               break;
            case dbgDebugMode.dbgDesignMode:
            default:
               showMessage = true;
               message = "Available only in debug mode.";

               break;
            case dbgDebugMode.dbgRunMode:
               showMessage = true;
               message = "Unavailable when debuggee is running.";

               break;
            }
         }

         layoutGrid.Visibility = showMessage && !isBreakMode ? Visibility.Collapsed : Visibility.Visible;

         messageTextBox.Visibility = showMessage ? Visibility.Visible : Visibility.Collapsed;
         listView.Visibility = showMessage ? Visibility.Collapsed : Visibility.Visible;
         if (showMessage) { messageTextBox.Text = message; }
      }

      /// <summary>
      /// Event GUID matched in Event alongside the step-complete interface check.
      /// </summary>
      private static readonly Guid StepCompleteEventGuid = new Guid("{ce6f92d3-4222-4b1e-830d-3ecff112bf22}");

      /// <summary>
      /// Debug event callback. While busyCount is above zero, events only release their objects.
      /// Break-like events (step complete, entry point, breakpoint, break, module reload complete)
      /// queue CreateView with the process, program and thread, which are not released so the
      /// queued call can use them. For every other event, those three are released at once. The
      /// event and engine are released in every case.
      /// </summary>
      public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
      {
         ThreadHelper.ThrowIfNotOnUIThread("Event");

         if (busyCount > 0)
         {
            if (pThread != null) { Marshal.ReleaseComObject(pThread); }
            if (pProgram != null) { Marshal.ReleaseComObject(pProgram); }
            if (pProcess != null) { Marshal.ReleaseComObject(pProcess); }
         }
         else if (riidEvent.CompareTo(StepCompleteEventGuid) == 0 ||
                  pEvent is IDebugStepCompleteEvent90 ||
                  pEvent is IDebugEntryPointEvent2 ||
                  pEvent is IDebugBreakpointEvent2 ||
                  pEvent is IDebugBreakEvent2 ||
                  pEvent is IDebugModuleReloadOperationCompleteEvent100
                 )
         {
            DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(this, () => 
            {
               CreateView(pProcess, pProgram, pThread);
            }, null);
         }
         else
         {
            if (pThread != null) { Marshal.ReleaseComObject(pThread); }
            if (pProgram != null) { Marshal.ReleaseComObject(pProgram); }
            if (pProcess != null) { Marshal.ReleaseComObject(pProcess); }
         }

         if (pEvent != null) { Marshal.ReleaseComObject(pEvent); }
         if (pEngine != null) { Marshal.ReleaseComObject(pEngine); }

         return VSConstants.S_OK;
      }



      /// <summary>
      /// Edge the user scrolled to; set by list_ScrollChanged or ExpandAtEdge, then consumed and
      /// cleared by ExpandView.
      /// </summary>
      private ExpandDirection? expandDirection;
      /// <summary>
      /// Set before a scroll made by this code, so that the next ScrollChanged is ignored once.
      /// </summary>
      private bool ignoreScrollChange;
      /// <summary>
      /// While true, mouse presses in the list do not record a drag start.
      /// </summary>
      protected bool contextMenuOpen;

      /// <summary>
      /// Records whether the scroll position is at an edge. For extents of at least 256, an offset
      /// within 12 of the top means Up, and a viewport bottom within 12 of the extent means Down;
      /// otherwise the direction is cleared. The view grows only later, when the scrollbar releases
      /// the mouse.
      /// </summary>
      private void list_ScrollChanged(object sender, ScrollChangedEventArgs e)
      {
         if (ignoreScrollChange)
         {
            ignoreScrollChange = false;
            return;
         }

         if (expandDirection != null) { expandDirection = null; }

         if (e.ExtentHeight >= 256)
         {
            if (e.VerticalOffset <= ScrollEdgeMargin)
            {
               expandDirection = ExpandDirection.Up;
            }
            else if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - ScrollEdgeMargin)
            {
               expandDirection = ExpandDirection.Down;
            }
         }
      }

      private void list_ScrollGotMouseCapture(object sender, MouseEventArgs e)
      {
      }

      /// <summary>
      /// Adds 128 rows when a scrollbar drag ends at an edge.
      /// </summary>
      private void list_ScrollLostMouseCapture(object sender, MouseEventArgs e)
      {
         if (expandDirection.HasValue) { ExpandView(128); }
      }

      private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
      }



      /// <summary>
      /// Runs after Page Up, Page Down, Home and End. It finds the scroll container of the selected
      /// row; when the list's scroll position is within the edge margin in the requested direction,
      /// it sets the direction and expands by 128 rows. With no selection, container or scroll
      /// info, nothing happens.
      /// </summary>
      private void ExpandAtEdge(bool towardsTop)
      {
         object selected = listView.SelectedItem;
         if (selected == null) { return; }

         UIElement container =  listView.ItemContainerGenerator.ContainerFromItem(selected) as UIElement;
         if (container == null) { return; }

         ScrollContentPresenter presenter = null;
         for (Visual visual = container; visual != null && visual != listView; visual = VisualTreeHelper.GetParent(visual) as Visual)
         {
            if ((presenter = visual as ScrollContentPresenter) != null) { break; }
         }

         if (presenter == null) { return; }
         // When content scrolling is enabled, the IScrollInfo comes from the content or from k.g
         // on the items presenter, and falls back to the presenter itself.
         IScrollInfo scrollInfo = presenter.CanContentScroll ? (presenter.Content as IScrollInfo ?? k.g(presenter.Content as ItemsPresenter) as IScrollInfo ?? presenter) : presenter;

         if (scrollInfo == null) { return; }
         if (expandDirection != null) { expandDirection = null; }

         if (scrollInfo.ExtentHeight >= 256)
         {
            if (towardsTop && scrollInfo.VerticalOffset <= ScrollEdgeMargin)
            {
               expandDirection = ExpandDirection.Up;
               ExpandView(128);
            }
            else if (!towardsTop && scrollInfo.VerticalOffset + scrollInfo.ViewportHeight >= scrollInfo.ExtentHeight - ScrollEdgeMargin)
            {
               expandDirection = ExpandDirection.Down;
               ExpandView(128);
            }
         }
      }


      /// <summary>
      /// Adds up to count rows on the side given by expandDirection, limited by the address space.
      /// growsUpward means the new rows lie at higher addresses: Down in normal order, or Up in
      /// reversed order. Rows at the bottom are appended, and rows at the top are inserted at index
      /// 0. The selection and the direction are cleared afterwards.
      /// </summary>
      private void ExpandView(uint count)
      {
         if (expandDirection == null || currentView == null) { return; }
         object selected = listView.SelectedItem;

         bool growsUpward = expandDirection.Value == ExpandDirection.Down ^ IsReversed();
         ulong available;
         // Elements available toward higher addresses run from the last element to the limit value
         // minus one; toward lower addresses they run from LowBound down to zero. For LowBound
         // 0x100 with 4-byte elements, 64 are available, so a request for 128 adds 64 and LowBound
         // becomes 0.
         if (growsUpward) { available = ((currentView.is64Bit ? i.ux : i.f) - 1 - currentView.Cursor) / currentView.element_size; }
         else { available = currentView.LowBound / currentView.element_size; }

         uint added = Math.Min(count, (uint) available);
         if (added == 0) { return; }

         // Exactly one bound moves, while Span and ItemCount grow by the same number of elements,
         // keeping ItemCount equal to Span divided by the element size.
         if (growsUpward) { currentView.Cursor += added * currentView.element_size; }
         else { currentView.LowBound -= added * currentView.element_size; }

         currentView.Span += added * currentView.element_size;
         currentView.ItemCount += (int) added;

         if (expandDirection.Value == ExpandDirection.Down)
         {
            // Appended rows continue the index sequence, so CreateItem places them after the
            // current last row.
            int nextIndex = items.Count;
            using (ObservableCollectionEx<Item> batch = items.p())
            {
               for (int counter = 0; counter < added; counter++) { batch.Add(CreateItem(nextIndex++)); }
            }
         }
         else
         {
            // Before inserting at the top, the row under a point just below the column header is
            // captured, so the list can scroll back to it afterwards. The selection, then the last
            // row, serve when no row is found.
            Item topItem = null;

            try
            {
               var columnHeader = DradaVia.VaDebuggerTools.ToolUtilities.FindDescendantWhere<GridViewColumnHeader>(listView, header => {return true;});
               if (columnHeader != null)
               {
                  ListViewItem topContainer = m.j(VisualTreeHelper.HitTest(listView, new Point(5, 5 + columnHeader.ActualHeight)).VisualHit, typeof(ListViewItem), 10) as ListViewItem;
                  if (topContainer != null) { topItem = listView.ItemContainerGenerator.ItemFromContainer(topContainer) as Item; }
               }
            }
            catch (Exception) { }

            using (ObservableCollectionEx<Item> batch = items.p())
            {
               for (int counter = 0; counter < added; counter++)
               {
                  // Incrementing FirstIndex together with each insert keeps the offsets of
                  // existing rows unchanged. The inserted row at 0 then gets offset -FirstIndex,
                  // or +FirstIndex when reversed, one element past the previous top.
                  currentView.FirstIndex++;
                  batch.Insert(0, CreateItem(0));
               }
            }

            ignoreScrollChange = true;
            object scrollTarget = topItem ?? selected ?? items[items.Count - 1];
            listView.ScrollIntoView(scrollTarget);

            k.a(listView, scrollTarget);
         }

         listView.SelectedItem = null;
         expandDirection = null;
      }

      /// <summary>
      /// Rebuilds the view from the package's stored debug handles and does nothing when there are
      /// none. With saveSettings, and only after initialization, i.c(this) runs first;
      /// useLastAddress is passed on to CreateView.
      /// </summary>
      protected void RefreshContent(bool saveSettings = true, bool? useLastAddress = null)
      {
         ThreadHelper.ThrowIfNotOnUIThread("RefreshView");

         if (VaDebuggerToolsPackage.Instance.comHandles != null)
         {
            if (saveSettings && isInitialized) { i.c(this); }

            CreateView(VaDebuggerToolsPackage.Instance.comHandles.lh, VaDebuggerToolsPackage.Instance.comHandles.b, VaDebuggerToolsPackage.Instance.comHandles.c, useLastAddress);
         }
      }



      /// <summary>
      /// Forces evaluation of the combo text. lastAddress is cleared, nonblank text goes into the
      /// history, the combo selects its first entry, and useLastAddress true makes CreateView read
      /// the text.
      /// </summary>
      public virtual void OnGoClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnGoClicked");

         lastAddress = null;
         if (addressCombo.Text.Trim().Length > 0)
         {
            SaveAddressHistory();
            addressCombo.SelectedIndex = 0;
         }

         RefreshContent(true, true);
      }

      public virtual void OnAddressKeyDown(object sender, KeyEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnAddressKeyDown");

         if (e.Key == Key.Return) { OnGoClicked(sender, null); }
      }

      /// <summary>
      /// Checking the option re-evaluates the text at once; unchecking it only affects later
      /// refreshes.
      /// </summary>
      public virtual void OnReevaluateAutomaticallyClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnReevaluateAutomaticallyClicked");

         if (reevaluateMenuItem.IsChecked) { RefreshContent(true, true); }
      }

      /// <summary>
      /// Option toggles redisplay the same address, since useLastAddress false reuses lastAddress
      /// when one exists.
      /// </summary>
      public virtual void OnShowOffsetsClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnShowOffsetsClicked");

         RefreshContent(true, false);
      }

      public virtual void OnReverseDirectionClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnReverseDirectionClicked");

         RefreshContent(true, false);
      }

      public virtual void OnHexOffsetsClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnHexOffsetsClicked");

         RefreshContent(true, false);
      }

      public virtual void OnAsciiDisplayClicked(object sender, RoutedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnAsciiDisplayClicked");

         RefreshContent(true, false);
      }

      /// <summary>
      /// Only selections made in the open drop-down act as Go: the text is applied through the
      /// dispatcher and OnGoClicked runs. Selections made while it is closed, such as SelectedIndex
      /// set by OnGoClicked, are ignored.
      /// </summary>
      public virtual void OnAddressComboSelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("OnAddressComboSelectionChanged");

         if (addressCombo.IsDropDownOpen)
         {
            e.Handled = true;
            if (addressCombo.SelectedItem == null) { return; }
            string text = addressCombo.SelectedItem.ToString();

            DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(this, () =>
            {
               addressCombo.Text = text;
               OnGoClicked(null, null);
            }, null);
         }
      }

      /// <summary>
      /// Shows an address in the disassembly window in three dispatcher steps. First the
      /// Disassembly window is opened, then after a 100 ms delay Edit.GoTo runs, and after another
      /// 100 ms the command is posted with the address as its argument. Each step swallows its own
      /// exceptions, so a throwing step stops the steps after it. Returns at once when no UI shell
      /// is available.
      /// </summary>
      [SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions")]
      internal static void GotoDisassembly(EnvDTE.DTE dte, DispatcherObject dispatcher, string address)
      {
         ThreadHelper.ThrowIfNotOnUIThread("GotoDisassemblyAddress");

         IVsUIShell shell = (IVsUIShell) Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell).GUID);
         if (shell == null) { return; }

         Guid commandSet = new Guid("5289D302-2432-4761-8C45-051C64BD00C4");
         uint commandId = 0x00000360;

         DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(dispatcher, () =>
         {
            try
            {
               ThreadHelper.ThrowIfNotOnUIThread("GotoDisassemblyAddress");
               dte.ExecuteCommand("Debug.Disassembly");

               DradaVia.VaDebuggerTools.ToolUtilities.InvokeAfterDelay(dispatcher, 100, () =>
               {
                  try
                  {
                     ThreadHelper.ThrowIfNotOnUIThread("GotoDisassemblyAddress");
                     dte.ExecuteCommand("Edit.GoTo");

                     DradaVia.VaDebuggerTools.ToolUtilities.InvokeAfterDelay(dispatcher, 100, () => 
                     {
                        ThreadHelper.ThrowIfNotOnUIThread("GotoDisassemblyAddress");

                        try
                        {
                           Guid commandGroup = commandSet;
                           object commandArgument = address;
                           shell.PostExecCommand(ref commandGroup, commandId, 0, ref commandArgument);
                        }
                        catch (Exception) { }
                     }, null);
                  }
                  catch (Exception) { }
               }, null);
            }
            catch (Exception) { }
         }, null);
      }

      private void GotoItemAddress(Item item)
      {
         ThreadHelper.ThrowIfNotOnUIThread("GotoItemAddress");

         // The item's contents text, with a 0x prefix, is the target address.
         string address = "0x" + item.contents_text;
         GotoDisassembly(dte, this, address);
      }

      /// <summary>
      /// Walks up the visual tree from element to the first ListViewItem below the list and returns
      /// its Item. Bad rows, elements outside a row and any exception give null.
      /// </summary>
      private Item GetListItem(DependencyObject element)
      {
         try
         {
            for (; element != null && element != listView; element = VisualTreeHelper.GetParent(element))
            {
               if (element.GetType() == typeof(ListViewItem))
               {
                  Item item = (Item) listView.ItemContainerGenerator.ItemFromContainer((ListViewItem) element);
                  // Stops the search and gives null when the row is bad or has no Item.
                  if (item == null || item.bad) { break; }

                  return item;
               }
            }
         }
         catch (Exception) { }

         return null;
      }


      private void GotoListItem(DependencyObject element)
      {
         ThreadHelper.ThrowIfNotOnUIThread("GotoListItem");

         Item item = GetListItem(element);
         if (item != null) { GotoItemAddress(item); }
      }

      /// <summary>
      /// Copies the row containing element, or all selected rows when element is null, one line per
      /// row. Each line holds the address and 0x plus the contents, then the module and the symbol
      /// when present. When a symbol has no module, " -" takes the module's place, so a row with
      /// symbol S gives "&lt;address&gt; 0x&lt;contents&gt; - S".
      /// </summary>
      private void CopyToClipboard(DependencyObject element)
      {
         System.Text.StringBuilder text = new System.Text.StringBuilder();
         IList selection = element != null ? new[] { GetListItem(element) } : listView.SelectedItems;

         foreach (Item item in selection)
         {
            if (item != null)
            {
               string line = item.address_text + " 0x" + item.contents_text;
               if (item.module != "") { line = line + " " + item.module; }

               if (item.symbol != "")
               {
                  if (item.module == "") { line += " -"; }
                  line = line + " " + item.symbol;
               }

               text.AppendLine(line);
            }
         }

         if (text.Length > 0)
         {
            // A clipboard failure shows a message box instead of throwing.
            try { System.Windows.Forms.Clipboard.SetText(text.ToString()); }
            catch (Exception) { MessageBox.Show(System.Windows.Window.GetWindow(this), "An error occurred while attempting to update the system clipboard.", "Visual Assist", MessageBoxButton.OK, MessageBoxImage.Hand); }
         }
      }
      private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("list_MouseDoubleClick");

         // Double-clicking a row opens its value in the disassembly window.
         if (sender != listView) { return; }

         DependencyObject source = ((DependencyObject) e.OriginalSource);
         GotoListItem(source);
         e.Handled = true;
      }

      /// <summary>
      /// Ctrl+C copies the selection, and Enter opens the focused row in disassembly. O, A, D and H
      /// toggle show offsets, ASCII, reverse direction and hex offsets, then the view is rebuilt at
      /// the same address. Repeated key events are ignored, so holding a key toggles only once.
      /// </summary>
      private void list_OnKeyDown(object sender, KeyEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("list_OnKeyDown");

         if (sender != listView) { return; }
         if (e.IsRepeat) { return; }

         if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
         {
            CopyToClipboard(null);
            e.Handled = true;
         }
         else if (Keyboard.Modifiers == ModifierKeys.None)
         {
            if (e.Key == Key.Return)
            {
               DependencyObject source = ((DependencyObject) e.OriginalSource);
               GotoListItem(source);
               e.Handled = true;
               return;
            }
            else if (e.Key == Key.O)
            {
               Current.showOffsetsMenuItem.IsChecked = !Current.showOffsetsMenuItem.IsChecked;
               e.Handled = true;
            }
            else if (e.Key == Key.A)
            {
               Current.asciiMenuItem.IsChecked = !Current.asciiMenuItem.IsChecked;
               e.Handled = true;
            }
            else if (e.Key == Key.D)
            {
               Current.reverseDirectionMenuItem.IsChecked = !Current.reverseDirectionMenuItem.IsChecked;
               e.Handled = true;
            }
            else if (e.Key == Key.H)
            {
               Current.hexOffsetsMenuItem.IsChecked = !Current.hexOffsetsMenuItem.IsChecked;
               e.Handled = true;
            }

            if (e.Handled) { RefreshContent(true, false); }
         }
      }

      /// <summary>
      /// Paging keys expand the list when the key leaves it at an edge: Page Up and Home at the
      /// top, Page Down and End at the bottom. This runs on key up, after the list has moved.
      /// </summary>
      private void list_OnKeyUp(object sender, KeyEventArgs e)
      {
         if (sender != listView) { return; }

         if (Keyboard.Modifiers == ModifierKeys.None)
         {
            if (e.Key == Key.Prior) { ExpandAtEdge(true); }
            else if (e.Key == Key.Next) { ExpandAtEdge(false); }
            else if (e.Key == Key.Home) { ExpandAtEdge(true); }
            else if (e.Key == Key.End) { ExpandAtEdge(false); }
         }
      }

      /// <summary>
      /// Opens the button's context menu below the button, then hides any Rectangle children at
      /// positions 1 to 3 of the grid that holds the menu's items.
      /// </summary>
      public virtual void OnSettingsPopup(object sender, RoutedEventArgs e)
      {
         Button button = (Button) sender;

         button.ContextMenu.IsEnabled = true;
         button.ContextMenu.PlacementTarget = button;
         button.ContextMenu.Placement = PlacementMode.Bottom;
         button.ContextMenu.IsOpen = true;

         ItemsPresenter presenter = DradaVia.VaDebuggerTools.ToolUtilities.FindDescendant<ItemsPresenter>(button.ContextMenu, null);
         if (presenter != null)
         {
            Grid grid = presenter.Parent as Grid;
            if (grid != null && grid.Children.Count >= 2)
            {
               for (int childIndex = 1; childIndex <= 3; childIndex++)
               {
                  System.Windows.Shapes.Rectangle rectangle = grid.Children[childIndex] as System.Windows.Shapes.Rectangle;
                  if (rectangle != null) { rectangle.Visibility = Visibility.Hidden; }
               }
            }
         }
      }

      private void OnContextMenuOpened(object sender, RoutedEventArgs e) { contextMenuOpen = true; }
      private void OnContextMenuClosed(object sender, RoutedEventArgs e) { contextMenuOpen = false; }



      /// <summary>
      /// Tooltip text for the address box: the last evaluated address in hex, or null when there is
      /// none. UpdateMenuState pushes it to the binding.
      /// </summary>
      public virtual string address_tooltip
      {
         get
         {
            if (lastAddress == null) { return null; }
            return "0x" + lastAddress.Value.ToString("x");
         }
      }

      /// <summary>
      /// Keeps the history most recent first, without duplicates and with at most 8 entries. Text
      /// that is already first leaves the history unchanged and skips i.c; text found elsewhere
      /// moves to the front. For example, entering B with history A, B, C gives B, A, C, and then
      /// i.c(this) runs.
      /// </summary>
      public virtual void SaveAddressHistory()
      {
         try
         {
            string text = addressCombo.Text.Trim();
            if (text == "") { return; }

            int position = address_combo_history.IndexOf(text);
            if (position == 0) { return; }
            else if (position != -1) { address_combo_history.RemoveAt(position); }

            address_combo_history.Insert(0, text);
            while (address_combo_history.Count > 8) { address_combo_history.RemoveAt(8); }

            i.c(this);
         }
         catch (Exception) { }
      }


      private string fixedFontFamily;

      public string FixedFontFamily
      {
         get { return fixedFontFamily; }
         private set { fixedFontFamily = value; }
      }

      /// <summary>
      /// Reads the text editor font family from the IDE's Fonts and Colors settings and falls back
      /// to Consolas when it cannot be read.
      /// </summary>
      private void UpdateFixedSizeFont()
      {
         try
         {
            ThreadHelper.ThrowIfNotOnUIThread("UpdateFixedSizeFont");
            Properties properties = dte.get_Properties("FontsAndColors", "TextEditor");
            FixedFontFamily = properties.Item("FontFamily").Value.ToString();
         }
         catch (Exception)
         {
            FixedFontFamily = "Consolas";
         }
      }

      private List<CommandEvents> commandEvents;

      /// <summary>
      /// After a command runs, the font is read again and the view is rebuilt through the
      /// dispatcher at the same address, with saveSettings false.
      /// </summary>
      private void CommandEvents_AfterExecute(string guid, int id, object customIn, object customOut)
      {
         ThreadHelper.ThrowIfNotOnUIThread("CommandEvents_AfterExecute");
         UpdateFixedSizeFont();
         DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(this, () =>
         {
            RefreshContent(false, false);
         }, null);
      }

      /// <summary>
      /// Hex offsets can be toggled only while offsets are shown, and the address tooltip binding
      /// is refreshed from address_tooltip.
      /// </summary>
      public virtual void UpdateMenuState()
      {
         if (hexOffsetsMenuItem.IsEnabled != showOffsetsMenuItem.IsChecked) { hexOffsetsMenuItem.IsEnabled = showOffsetsMenuItem.IsChecked; }
         BindingOperations.GetBindingExpression(addressCombo, ToolTipProperty).UpdateTarget();
      }

      public ObservableCollection<string> address_combo_history
      {
         // Returns i.w, the list that SaveAddressHistory reorders and trims.
         get { return i.w; }
      }

      private void address_DragEnter(object sender, DragEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("address_DragEnter");
         // Every drag event on the address box goes through HandleDragMessage, which sets the
         // allowed effect.
         HandleDragMessage(sender, e);
      }

      private void address_DragLeave(object sender, DragEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("address_DragLeave");
         HandleDragMessage(sender, e);
      }

      private void address_DragOver(object sender, DragEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("address_DragOver");
         HandleDragMessage(sender, e);
      }

      /// <summary>
      /// Dropped text made only of hex digits gets a 0x prefix, so 7ffe1000 becomes 0x7ffe1000. The
      /// text is then put in the combo, and Go runs through the dispatcher.
      /// </summary>
      private void address_Drop(object sender, DragEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("address_Drop");
         if (HandleDragMessage(sender, e))
         {
            try
            {
               string text = (string) e.Data.GetData(DataFormats.Text, true);
               text = text.Trim();

               System.Text.RegularExpressions.Regex hexPattern = new System.Text.RegularExpressions.Regex("^[0-9a-fA-F]+$");
               if (hexPattern.IsMatch(text)) { text = "0x" + text; }

               DradaVia.VaDebuggerTools.ToolUtilities.InvokeOnDispatcher(this, () =>
               {
                  addressCombo.Text = text;
                  OnGoClicked(null, null);
               }, null);
            }
            catch (Exception) { }
         }
      }

      /// <summary>
      /// Only in break mode is the event handled; outside it the event is left alone. A ListView
      /// target refuses data that carries an Item. Any other drop with a text format allows Copy
      /// and returns true.
      /// </summary>
      private bool HandleDragMessage(object sender, DragEventArgs e)
      {
         ThreadHelper.ThrowIfNotOnUIThread("HandleDragMessage");

         if (dte == null || dte.Debugger == null || dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
         {
            return false;
         }

         e.Handled = true;
         e.Effects = DragDropEffects.None;
         if (sender is ListView && e.Data.GetDataPresent(typeof(Item))) { return false; }

         if (e.Data.GetDataPresent(DataFormats.StringFormat) || e.Data.GetDataPresent(DataFormats.Text) ||
            e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.OemText))
         {
            e.Effects = DragDropEffects.Copy;

            return true;
         }

         return false;
      }


      /// <summary>
      /// Position where the left button went down in the list; cleared once the button is no longer
      /// pressed.
      /// </summary>
      private Point? dragStartPoint;

      private void list_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         if (contextMenuOpen) { return; }
         dragStartPoint = e.GetPosition(null);
      }


      /// <summary>
      /// Starts a drag once the pointer moves past the system drag thresholds with the button held.
      /// The data carries the row's drag text and the Item itself, which lets HandleDragMessage
      /// refuse drops onto a ListView.
      /// </summary>
      private void list_PreviewMouseMove(object sender, MouseEventArgs e)
      {
         if (e.LeftButton != MouseButtonState.Pressed) { dragStartPoint = null; }
         if (dragStartPoint == null) { return; }

         Vector distance = dragStartPoint.Value - e.GetPosition(null);
         if (Math.Abs(distance.X) >= SystemParameters.MinimumHorizontalDragDistance || Math.Abs(distance.Y) >= SystemParameters.MinimumVerticalDragDistance)
         {
            ListView list = sender as ListView;
            if (list == null) { return; }

            ListViewItem container = FindAncestor<ListViewItem>((DependencyObject) e.OriginalSource);
            if (container == null) { return; }

            Item item = (Item) list.ItemContainerGenerator.ItemFromContainer(container);
            if (item == null) { return; }

            DataObject data = new DataObject();
            data.SetData(DataFormats.Text, item.dragndrop_text);
            data.SetData(item.GetType(), item);

            DragDrop.DoDragDrop(container, data, DragDropEffects.Copy);
         }
      }

      /// <summary>
      /// Checks element itself first, then climbs visual or logical parents until a T is found or
      /// no parent remains.
      /// </summary>
      private static T FindAncestor<T>(DependencyObject element) where T: DependencyObject
      {
         do
         {
            if (element is T) { return (T) element; }
            element = DradaVia.VaDebuggerTools.ToolUtilities.GetVisualOrLogicalParent(element, true, true);
         } while (element != null);

         return null;
      }

      private string EvaluateExpression(string expression, uint timeout, enum_DEBUGPROP_INFO_FLAGS flags, View view = null)
      {
         // Overload that discards the evaluated property.
         IDebugProperty2 property = null;
         return EvaluateExpression(expression, timeout, flags, view, out property);
      }

      /// <summary>
      /// Evaluates expression in the given view's expression context, or the current view's, and
      /// returns the value text for the requested flags. Whitespace and the '\x1e' character are
      /// trimmed, and parsing uses radix 16, so a bare 10 means sixteen. Evaluation asks for no
      /// side effects, and timeout applies to both evaluation and property retrieval. Empty input,
      /// a missing context, a parse or evaluation failure, a result other than S_OK or any
      /// exception gives null.
      /// </summary>
      private string EvaluateExpression(string expression, uint timeout, enum_DEBUGPROP_INFO_FLAGS flags, View view, out IDebugProperty2 property)
      {
         property = null;

         try
         {
            expression = expression.Trim().Trim('\x1e');
            if (expression == "") { return null; }

            view = view ?? currentView;
            if (view == null || view.ExpressionContext == null) { return null; }
            IDebugExpression2 parsedExpression = null;

            string parseError;
            uint errorPosition;
            view.ExpressionContext.ParseText(expression, (uint) enum_PARSEFLAGS.PARSE_FUNCTION_AS_ADDRESS, 16u, out parsedExpression, out parseError, out errorPosition);
            if (parsedExpression == null) { return null; }

            parsedExpression.EvaluateSync((uint) enum_EVALFLAGS.EVAL_NOSIDEEFFECTS, timeout, null, out property);
            if (property == null) { return null; }

            DEBUG_PROPERTY_INFO[] propertyInfo = new DEBUG_PROPERTY_INFO[1];
            if (property.GetPropertyInfo((uint) flags, 10, timeout, null, 0, propertyInfo) != VSConstants.S_OK) { return null; }

            return propertyInfo[0].bstrValue;
         }
         catch (Exception) { return null; }
      }

      /// <summary>
      /// Snapshot of one displayed memory range. BaseAddress is the evaluated address, LowBound the
      /// lowest displayed address, Span the length in bytes and Cursor the address of the highest
      /// element. FirstIndex is the row of BaseAddress and ItemCount the number of rows. The module
      /// fields hold the main module's name and range when known.
      /// </summary>
      private class View
      {
         public IDebugExpressionContext2 ExpressionContext;
         public IDebugMemoryContext2 MemoryContext;
         public IDebugMemoryBytes2 MemoryBytes;
         public bool is64Bit;
         public ulong BaseAddress;
         public ulong LowBound;
         public ulong Cursor;
         public int FirstIndex;
         public ulong Span;
         public int ItemCount;
         public ulong? ModuleStart;
         public ulong? ModuleEnd;
         public string ModuleName;

         /// <summary>
         /// Size of one row's value: 8 bytes for a 64-bit debuggee, 4 otherwise.
         /// </summary>
         public uint element_size
         {
            get
            {
               if (!is64Bit) { return 4u; }
               return 8u;
            }
         }
      }

      /// <summary>
      /// Thrown by CreateItem when no view is set.
      /// </summary>
      private class NoCurrentViewException : Exception
      {
      }
   }
}
