/*
 * Shows a window of pointer-sized memory slots around an address the user types, while the
 * debugger is in break mode, and labels each slot's value with the module and function it points
 * into. Debugger events and DTE mode changes are handled on the UI thread, and break-type events
 * post CreateView. CreateView evaluates the address expression in the current stack frame, sets
 * the shared currentView geometry and fills items with one Item per slot through CreateItem. Each
 * Item receives a delegate that reads and labels its slot using currentView. Reaching the list's
 * edge extends the view by 128 slots, and menu toggles, address entry and font or theme commands
 * rebuild it through RefreshView.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;

namespace DradaVia.VaDebuggerTools.SpotTheSymbol.Controls
{
  ///
  /// Results control of the Spot the Symbol tool window.
  ///
  internal partial class STSControl :
      UserControl, IVsDebuggerEvents, IDebugEventCallback2, IDisposable
  {
    /// <summary>
    /// Holds the most recently constructed control; the keyboard toggles and CreateItem's offset
    /// and ASCII checks read menu items through it.
    /// </summary>
    private static STSControl instance;
    public static STSControl Instance { get { return instance; } private set { instance = value; } }

    #region Initialization and Zombieing
    /// <summary>
    /// Gathers the DTE and shell services, derives vsver and the editor font, and subscribes to the
    /// few commands after which the font or theme may have changed.
    /// </summary>
    public STSControl( Microsoft.VisualStudio.Shell.Package package )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      Instance = this;
      this.package = package;
      items = new ObservableCollectionEx<Item>();
      themeContext = VaWPFTheming.ThemeContext.EnsureContextInitialized();
      {
        dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof( SDTE ) ) as EnvDTE.DTE;
        // Takes the part before the first dot, so a version string of "17.0" gives 17; a
        // non-numeric major part throws.
        vsver = int.Parse( dte.Version.Split( new char[] { '.' } )[ 0 ] );
        uiShell = Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof( SVsUIShell ) ) as IVsUIShell2;
        UpdateFixedSizeFont();
      }

      // others we care about don't fall into a Category which can be listened to.

      foreach( EnvDTE.Command command in dte.Commands )
      {
        string commandName = command.Name;
        // Every name tested below starts with 'T', so this check rejects most commands before the
        // string comparisons.
        if( commandName.Length <= 0 || commandName[ 0 ] != 'T' )
          continue;
        // Tools.Options, Import and Export Settings, Customize Keyboard and any Theme.* command
        // get an AfterExecute handler that rereads the editor font and rebuilds the view.
        if( commandName == "Tools.Options" || commandName == "Tools.ImportandExportSettings" || commandName == "Tools.CustomizeKeyboard" || commandName.StartsWith( "Theme." ) )
        {
          EnvDTE.CommandEvents events = dte.Events.get_CommandEvents( command.Guid, command.ID );
          if( events != null )
          {
            // Kept so Dispose can detach the handler from each events object.
            commandEvents.Add( events );
            events.AfterExecute += CommandEvents_AfterExecute;
          }
        }
      }

      InitializeComponent();
      // Lets a scroll that was requested while the list was hidden run once it becomes visible;
      // see pendingScroll.
      IsVisibleChanged += OnIsVisibleChanged;
    }

    protected override void OnInitialized( EventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Registers for debugger mode changes; Dispose needs the cookie to unregister.
      debugger = Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof( SVsShellDebugger ) ) as IVsDebugger;
      debugger.AdviseDebuggerEvents( this, out debuggerEventsCookie );
      base.OnInitialized( e );

      // Default options are to reevaluate the address at each break, hide offsets and use forward
      // direction.
      reevaluateMenuItem.IsChecked = true;
      showOffsetsMenuItem.IsChecked = false;
      reverseDirectionMenuItem.IsChecked = false;

      SessionState.b( this );
      // Each column's width is kept in SessionState.v under its header text: width changes are
      // written there, and a stored width is applied here.
      foreach( GridViewColumn column in ( itemList.View as GridView ).Columns )
      {
        ( ( INotifyPropertyChanged )column ).PropertyChanged += ( sender, args ) =>
        {
          if( args.PropertyName == "Width" )
          {
            // An unchanged width returns early; a missing key or any other failure lands in the
            // catch, and the width is then stored.
            try
            {
              if( SessionState.v[ column.Header.ToString() ] == column.Width )
                return;
            }
            catch( Exception )
            {
              // Nothing to do but update it.
            }
            SessionState.v[ column.Header.ToString() ] = column.Width;
            // Before initialization completes a width change is recorded but the session is not
            // saved.
            if( isInitialized )
              SessionState.c( this );
          }
        };
        double? savedWidth = null;
        try
        {
          double width = 0;
          if( SessionState.v.TryGetValue( column.Header.ToString(), out width ) )
            savedWidth = width;
        }
        catch( Exception )
        {
        }

        // Only a stored width that differs is applied; the change handler then finds it equal to
        // the stored value and returns.
        if( savedWidth != null && savedWidth.Value != column.Width )
          column.Width = savedWidth.Value;
      }
      // Brings the control in line with the debugger's present mode; a missing Debugger object
      // counts as design mode.
      switch( dte.Debugger == null ? EnvDTE.dbgDebugMode.dbgDesignMode : dte.Debugger.CurrentMode )
      {
        case EnvDTE.dbgDebugMode.dbgRunMode:
          this.OnModeChange( DBGMODE.DBGMODE_Run );
          break;
        case EnvDTE.dbgDebugMode.dbgDesignMode:
          this.OnModeChange( DBGMODE.DBGMODE_Design );
          break;
        case EnvDTE.dbgDebugMode.dbgBreakMode:
          this.OnModeChange( DBGMODE.DBGMODE_Break );
          break;
      }
      // Set last, so the mode change and width restoration above don't save the session, and
      // OnModeChange takes its first-time branches.
      isInitialized = true;
    }

    ///
    /// Clears all resources used by this control.
    ///
    public void Dispose()
    {
      // Detaches every command handler, unregisters debugger events when a cookie was obtained and
      // disposes the theme context. The references are nulled, so a second call skips the unadvise
      // and the dispose.
      ThreadHelper.ThrowIfNotOnUIThread();
      foreach( EnvDTE.CommandEvents events in commandEvents )
      {
        events.AfterExecute -= CommandEvents_AfterExecute;
      }
      commandEvents.Clear();
      uiShell = null;
      dte = null;

      if( debugger != null )
      {
        if( debuggerEventsCookie != 0 )
        {
          debugger.UnadviseDebuggerEvents( debuggerEventsCookie );
          debuggerEventsCookie = 0;
        }
      }
      debugger = null;

      if( themeContext != null )
      {
        themeContext.Dispose();
        themeContext = null;
      }
    }
    /// <summary>
    /// Drops the view, its items and any deferred scroll. With releaseSession, kw.a() is called and
    /// kw is cleared, after which RefreshView does nothing; CreateView passes false to keep kw
    /// while it rebuilds.
    /// </summary>
    private void ClearView( bool releaseSession = true )
    {
      currentView = null;
      pendingScroll = null;
      items.Clear();

      if( releaseSession && VaDebuggerToolsPackage.me.kw != null )
      {
        VaDebuggerToolsPackage.me.kw.a();
        VaDebuggerToolsPackage.me.kw = null;
      }
    }
    #endregion

    /// <summary>
    /// Static and shared by every instance; each constructor overwrites it.
    /// </summary>
    public static int vsver { get { return vsVersion; } private set { vsVersion = value; } }

    /// <summary>
    /// Rows bound to the list; CreateView and ExtendView add to it through the object returned by
    /// items.p().
    /// </summary>
    public ObservableCollectionEx<Item> items { get { return itemCollection; } private set { itemCollection = value; } }

    /// <summary>
    /// Returns "(base address)" when any module enumerated from kw.b has a load address equal to
    /// address, and an empty string otherwise. Modules are fetched 64 at a time, and the loop stops
    /// at an empty batch or the first match. address must have a value and is not modified.
    /// </summary>
    private string GetBaseAddressLabel( ref ulong? address )
    {
      string label = "";
      IEnumDebugModules2 modules;
      VaDebuggerToolsPackage.me.kw.b.EnumModules( out modules );
      if( modules != null )
      {
        IDebugModule2[] moduleBatch = new IDebugModule2[ 64 ];
        MODULE_INFO[] moduleInfo = new MODULE_INFO[ 1 ];
        uint fetched;
        do
        {
          fetched = 0;
          modules.Next( ( uint )moduleBatch.Length, moduleBatch, ref fetched );
          for( uint index = 0; index < fetched; ++index )
          {
            if( moduleBatch[ index ] == null )
              continue;
            moduleBatch[ index ].GetInfo( enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS, moduleInfo );
            // The comparison is exact, so an address inside a module but not at its start gets no
            // label.
            if( moduleInfo[ 0 ].m_addrLoadAddress == address.Value )
            {
              label = "(base address)";
              break;
            }
          }
        } while( fetched != 0 && label == "" );
      }
      return label;
    }

    ///
    /// Build a single display line for the user.
    ///
    public Item CreateItem( int index )
    {
      // Computes the slot's signed element offset from the evaluated slot and hands Item a
      // delegate that reads and labels that slot. Example: CurrentIndex 3 and index 5 give offset
      // 2, which becomes -2 with reverse direction. The offset is captured now, so later
      // CurrentIndex changes in ExtendView leave existing items on their slots. busyCount is
      // raised for this call and, separately, for each run of the delegate.
      try
      {
        // While busyCount is above zero, Event discards debugger events instead of starting a
        // rebuild.
        Interlocked.Increment( ref busyCount );
        if( currentView == null )
          throw new NoCurrentViewException();
        long offset = ( long )index - currentView.CurrentIndex;
        if( IsReversed() )
          offset = offset * -1;
        return new Item( ( item ) =>
            {
              try
              {
                Interlocked.Increment( ref busyCount );
                // The view may have been cleared since the item was created; such items are marked
                // bad.
                if( currentView?.MemoryContext == null || currentView?.MemoryBytes == null )
                {
                  item.bad = true;
                  return;
                }
                ulong? contents = null;
                // 4 bytes per slot on 32-bit targets and 8 on 64-bit ones.
                uint elementSize = currentView.element_size;
                try
                {
                  IDebugMemoryContext2 elementContext;
                  // Steps from the view's memory context by offset times element size, using
                  // Subtract with the magnitude for negative offsets. Example: offset -3 on a
                  // 64-bit view subtracts 24 bytes.
                  if( offset >= 0 )
                    currentView.MemoryContext.Add( ( ulong )offset * elementSize, out elementContext );
                  else
                    currentView.MemoryContext.Subtract( ( ulong )( -offset ) * elementSize, out elementContext );
                  if( elementContext == null )
                  {
                    item.bad = true;
                    return;
                  }
                  // The buffer is always 8 zeroed bytes, so a 4-byte read converts to the 32-bit
                  // value in the low half on little-endian Windows.
                  byte[] buffer = new byte[ 8 ];
                  uint bytesRead;
                  uint unreadable = 0;
                  currentView.MemoryBytes.ReadAt( elementContext, elementSize, buffer, out bytesRead, ref unreadable );
                  // A short read leaves contents null, and the item then ends up bad.
                  if( bytesRead == elementSize )
                  {
                    contents = BitConverter.ToUInt64( buffer, 0 );
                  }
                }
                catch( Exception ) { }

                string module = "";
                string symbol = "";
                bool noFunctionName = false;
                if( contents != null )
                {
                  try
                  {
                    string contextName;
                    // Moves the view's memory context by contents minus BaseAddress to get a
                    // context for the pointed-to address. Example: BaseAddress 0x1000 and contents
                    // 0xFF0 give delta -0x10, so Subtract(0x10) is used.
                    long delta = ( long )( contents.Value - currentView.BaseAddress );
                    IDebugMemoryContext2 targetContext;

                    if( delta >= 0 )
                      currentView.MemoryContext.Add( ( ulong )delta, out targetContext );
                    else
                      currentView.MemoryContext.Subtract( ( ulong )( -delta ), out targetContext );
                    targetContext.GetName( out contextName );

                    CONTEXT_INFO[] contextInfo = new CONTEXT_INFO[ 1 ];
                    targetContext.GetInfo( ( enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL | enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS | enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION | enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET | enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET | enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE ), contextInfo );

                    // Only the module's file name is kept. Names containing .dmp, .mdmp or .hdmp,
                    // in any case, are dropped so a dump file is not shown as a module.
                    module = contextInfo[ 0 ].bstrModuleUrl ?? "";
                    if( module != "" )
                    {
                      module = Path.GetFileName( module );
                      if( -1 != module.IndexOf( ".mdmp", StringComparison.InvariantCultureIgnoreCase ) ||
                          -1 != module.IndexOf( ".hdmp", StringComparison.InvariantCultureIgnoreCase ) ||
                          -1 != module.IndexOf( ".dmp", StringComparison.InvariantCultureIgnoreCase ) )
                        module = "";

                      // No function name is taken when delta is zero, that is when the slot holds
                      // BaseAddress itself.
                      if( module != "" && delta != 0 )
                      {
                        // A function name equal to the value's lowercase hex plus "()", such as
                        // "401000()", carries nothing; it is matched case-insensitively and
                        // flagged with noFunctionName.
                        string unnamedFunction = contents.Value.ToString( "x" ) + "()";
                        if( contextInfo[ 0 ].bstrFunction != null && String.Compare( unnamedFunction, contextInfo[ 0 ].bstrFunction, true ) == 0 )
                        {
                          // don't display a contentless function name.
                          symbol = "";
                          noFunctionName = true;
                        }
                        else
                          symbol = contextInfo[ 0 ].bstrFunction ?? "";
                      }
                    }
                  }
                  catch( Exception ) { }

                  // Evaluates the symbol inside its module with the {,,module} context operator to
                  // get the symbol's own address, then appends the distance from it. Example:
                  // contents 0x401010 with the symbol at 0x401000 appends " + 0x10" when hex
                  // offsets are on and " + 16" otherwise. A distance of zero, or of 64 KiB or
                  // more, appends nothing.
                  if( module != "" && symbol != "" && currentView.ExpressionContext != null )
                  {
                    string symbolValue = EvaluateExpression( "{,," + module + "}" + AddressParser.b( symbol ), 100, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, null );
                    if( symbolValue != null )
                    {
                      ulong symbolAddress = AddressParser.a( symbolValue, false ).GetValueOrDefault();
                      if( symbolAddress != 0 )
                      {
                        long distance = ( long )( contents.Value - symbolAddress );
                        bool negative = distance < 0;
                        distance = Math.Abs( distance );
                        if( distance != 0 && distance < 64 * 1024 )
                        {
                          if( STSControl.Instance.hexOffsetsMenuItem.IsChecked )
                            symbol += " " + ( negative ? "-" : "+" ) + " 0x" + distance.ToString( "x" );
                          else
                            symbol += " " + ( negative ? "-" : "+" ) + " " + distance.ToString();
                        }
                      }
                    }
                  }

                  if( module != "" && symbol != "" )
                  {
                    // Clears a symbol that is only the value zero-padded to 16 or 8 hex digits
                    // plus "()", such as "0000000000401000()". Unlike the test above, this
                    // comparison is case-sensitive.
                    if( String.Compare( contents.Value.ToString( currentView.Is64Bit ? "x16" : "x8" ) + "()", symbol ) == 0 )
                      symbol = "";
                  }

                  // When there is a module but no symbol, a value flagged noFunctionName is
                  // checked against module load addresses first. Otherwise the value is evaluated
                  // as a void pointer, and AddressParser.d is applied to the display text.
                  if( module != "" && symbol == "" && currentView.ExpressionContext != null )
                  {
                    if( noFunctionName )
                    {
                      symbol = GetBaseAddressLabel( ref contents );
                    }
                    if( symbol == "" )
                    {
                      string pointerValue = EvaluateExpression( "(void *)0x" + contents.Value.ToString( "x" ), 100, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ALL, null );
                      if( pointerValue != null )
                      {
                        symbol = AddressParser.d( pointerValue ) ?? "";
                      }
                      // When the pointer evaluates to exactly "0x" plus its lowercase hex and
                      // nothing else, the base-address check is tried as a last resort.
                      if( !noFunctionName && symbol == "" && pointerValue != "" )
                      {
                        if( pointerValue == "0x" + contents.Value.ToString( "x" ) )
                        {
                          symbol = GetBaseAddressLabel( ref contents );
                        }
                      }
                    }
                  }

                  // A value attributed to the process's own module but lying outside [ModuleStart,
                  // ModuleEnd) loses its module name. Example: with the range 0x400000–0x420000,
                  // contents 0x420000 is cleared because the end is exclusive.
                  if( module != "" && symbol == "" )
                  {
                    if( String.Compare( module, currentView.ModuleName ?? "", true ) == 0 )
                    {
                      if( currentView.ModuleStart.GetValueOrDefault() > contents.Value || contents.Value >= currentView.ModuleEnd.GetValueOrDefault() )
                      {
                        module = "";
                      }
                    }
                  }

                  // Only when every lookup left the symbol empty and ASCII display is on is the
                  // value passed to AddressParser.f with the view's bitness.
                  if( symbol == "" )
                  {
                    if( STSControl.Instance.asciiDisplayMenuItem.IsChecked )
                    {
                      symbol = AddressParser.f( contents.Value, currentView.Is64Bit );
                    }
                  }
                }

                // A missing value is stored as 0 with bad set, and module and symbol stay empty.
                item._x64 = currentView.Is64Bit;
                item.bad = !contents.HasValue;
                item._contents = ( ulong )( contents.HasValue ? ( long )contents.Value : 0L );
                item._module = module;
                item._symbol = symbol;
              }
              catch
              {
                // Any failure while filling marks the item bad instead of propagating.
                item.bad = true;
              }
              finally
              {
                Interlocked.Decrement( ref busyCount );
              }
            },
            currentView.BaseAddress,
            offset
          );
      }
      finally
      {
        // Balances this call's increment; the delegate does its own counting.
        Interlocked.Decrement( ref busyCount );
      }
    }

    private bool IsReversed( View view = null )
    {
      view = view ?? currentView;
      // False whenever there is no view, whatever the menu item says.
      return view != null && reverseDirectionMenuItem.IsChecked;
    }

    private void ReverseIndex( ref int index, View view = null )
    {
      // Mirrors an index within ItemCount: with 256 items, 0 becomes 255 and 128 becomes 127.
      if( IsReversed( view ) )
        index = view.ItemCount - 1 - index;
    }

    // returns false if there were no frames available.
    private bool CreateView( IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, bool? forceAddress = null )
    {
      // Rebuilds currentView for the given process, program and thread, and returns true only on
      // the complete path. Every failure, including the package check below, leaves currentView
      // null and returns false, and most failures set errorMessage. forceAddress true evaluates
      // the typed text, false reuses lastAddress when there is one, and null lets the reevaluate
      // menu item decide.
      ThreadHelper.ThrowIfNotOnUIThread();
      // The previous view's bitness decides the ESP/RSP swap below, because the new view's bitness
      // is known only after the modules are read.
      bool wasX64 = false;
      if( currentView != null )
      {
        wasX64 = currentView.Is64Bit;
      }
      // Keeps the session so that kw stays usable for the enumerations below.
      ClearView( false );
      VaDebuggerToolsPackage.me.a6( program, process, thread );
      if( VaDebuggerToolsPackage.me != null && VaDebuggerToolsPackage.me.a( true ) != null && VaDebuggerToolsPackage.me.a( true ).VaIsEnabled() != 0 && VaDebuggerToolsPackage.me.kw != null )
      {
        var previousCursor = this.Cursor;
        try
        {
          this.Cursor = Cursors.Wait;
          Action<int> setInternalError = ( code ) => errorMessage = "Internal error (" + code.ToString() + ")";
          View view = new View();
          // Depth is treated as one-based: the current stack frame's Depth minus one, never below
          // zero, is the number of frames skipped.
          int depth = 0;
          if( dte.Debugger != null && dte.Debugger.CurrentStackFrame != null )
          {
            EnvDTE90a.StackFrame2 stackFrame = dte.Debugger.CurrentStackFrame as EnvDTE90a.StackFrame2;
            if( stackFrame != null )
              depth = Math.Max( 0, ( int )stackFrame.Depth - 1 );
          }
          IEnumDebugFrameInfo2 frameEnum;
          VaDebuggerToolsPackage.me.kw.c.EnumFrameInfo( enum_FRAMEINFO_FLAGS.FIF_FRAME, 16, out frameEnum );
          if( frameEnum == null )
          {
            setInternalError( 20 );
          }
          else
          {
            frameEnum.Reset();
            // A failed Skip restarts from the top frame instead of giving up.
            if( depth > 0 && frameEnum.Skip( ( uint )depth ) != 0 )
            {
              frameEnum.Reset();
            }
            FRAMEINFO[] frames = new FRAMEINFO[ 1 ];
            uint fetched = 0;
            frameEnum.Next( ( uint )frames.Length, frames, ref fetched );
            if( fetched != frames.Length || frames[ 0 ].m_pFrame == null )
            {
              setInternalError.Invoke( 30 );
              // When no frame comes back and the refresh is not forced, CreateView is posted
              // again; retryCount allows four such retries and is reset only by a successful
              // fetch.
              if( !forceAddress.HasValue && fetched == 0 )
              {
                int retries = ++retryCount;
                if( retries < 5 )
                {
                  ToolUtilities.InvokeOnDispatcher( this, () => CreateView( process, program, thread ), null );
                }
              }
            }
            else
            {
              retryCount = 0;
              frames[ 0 ].m_pFrame.GetExpressionContext( out view.ExpressionContext );
              if( view.ExpressionContext == null )
              {
                setInternalError.Invoke( 40 );
              }
              else
              {
                string expression;
                // Example: with reevaluate off and lastAddress 0x7ff0, a break rebuilds at
                // "0x7ff0" instead of evaluating the typed text. An empty address box evaluates
                // "0".
                if( lastAddress != null && !( forceAddress ?? reevaluateMenuItem.IsChecked ) )
                {
                  expression = "0x" + lastAddress.Value.ToString( "x" );
                }
                else
                {
                  expression = addressCombo.Text.Trim();
                  if( expression == "" )
                    expression = "0";
                }

                // An exact, case-sensitive swap of ESP and RSP to match the previous bitness; the
                // combo text is updated so the user sees the register actually used.
                if( expression == "ESP" )
                {
                  if( wasX64 )
                  {
                    expression = "RSP";
                    addressCombo.Text = expression;
                  }
                }
                else if( expression == "RSP" )
                {
                  if( !wasX64 )
                  {
                    expression = "ESP";
                    addressCombo.Text = expression;
                  }
                }

                IDebugProperty2 property;
                // Uses a 5000 ms timeout, far longer than the 100 ms used per row.
                string value = EvaluateExpression( expression, 5000, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, view, out property );
                if( value == null )
                {
                  errorMessage = "Unable to evaluate the expression.";
                }
                else
                {
                  // A value that isn't an address gives "Unable to evaluate the expression:", then
                  // a new line with that value and a period.
                  ulong? address = AddressParser.a( value, false );
                  if( address == null )
                  {
                    errorMessage = "Unable to evaluate the expression";
                    if( value.Length > 0 )
                      errorMessage = errorMessage + ":" + Environment.NewLine + value + ".";
                    else
                      errorMessage += ".";
                  }
                  else
                  {
                    // Kept so that later breaks can show the same memory again when reevaluation
                    // is off.
                    lastAddress = view.BaseAddress = address.Value;
                    property.GetMemoryContext( out view.MemoryContext );
                    if( view.MemoryContext == null )
                    {
                      setInternalError.Invoke( 50 );
                    }
                    else
                    {
                      VaDebuggerToolsPackage.me.kw.b.GetMemoryBytes( out view.MemoryBytes );
                      if( view.MemoryBytes == null )
                      {
                        setInternalError.Invoke( 60 );
                      }
                      else
                      {
                        // Only the first module returned is read. Its 64-bit flag sets Is64Bit,
                        // and if its name matches the process base name, ignoring case, its load
                        // range becomes ModuleStart and ModuleEnd. With no module, Is64Bit stays
                        // false.
                        IEnumDebugModules2 modules;
                        VaDebuggerToolsPackage.me.kw.b.EnumModules( out modules );
                        if( modules != null )
                        {
                          IDebugModule2[] moduleBatch = new IDebugModule2[ 1 ];
                          MODULE_INFO[] moduleInfo = new MODULE_INFO[ 1 ];
                          string processName;
                          VaDebuggerToolsPackage.me.kw.lk.GetName( enum_GETNAME_TYPE.GN_BASENAME, out processName );
                          fetched = 0;
                          modules.Next( ( uint )moduleBatch.Length, moduleBatch, ref fetched );
                          if( fetched > 0 && moduleBatch[ 0 ] != null )
                          {
                            moduleBatch[ 0 ].GetInfo(
                                enum_MODULE_INFO_FIELDS.MIF_NAME
                              | enum_MODULE_INFO_FIELDS.MIF_URL
                              | enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS
                              | enum_MODULE_INFO_FIELDS.MIF_SIZE
                              | enum_MODULE_INFO_FIELDS.MIF_FLAGS
                              , moduleInfo );

                            view.Is64Bit = ( moduleInfo[ 0 ].m_dwModuleFlags & enum_MODULE_FLAGS.MODULE_FLAG_64BIT ) != 0;
                            if( processName != null && moduleInfo[ 0 ].m_bstrName != null )
                            {
                              if( String.Compare( processName, moduleInfo[ 0 ].m_bstrName, true ) == 0 )
                              {
                                view.ModuleStart = moduleInfo[ 0 ].m_addrLoadAddress;
                                view.ModuleEnd = moduleInfo[ 0 ].m_addrLoadAddress + moduleInfo[ 0 ].m_dwSize;
                                view.ModuleName = processName;
                              }
                            }
                          }
                        }

                        view.BaseAddress = AddressParser.vm( view.BaseAddress, view.Is64Bit );

                        // AddressParser.g yields StartAddress and ByteCount from the base address,
                        // given 2048 for 64-bit views and 1024 for 32-bit ones.
                        if( view.Is64Bit )
                          AddressParser.g( 0x0ul, SessionState.i, 2048ul, view.BaseAddress, out view.StartAddress, out view.ByteCount );
                        else
                          AddressParser.g( 0x0ul, SessionState.f, 1024ul, view.BaseAddress, out view.StartAddress, out view.ByteCount );

                        // Example: a 64-bit view with StartAddress 0x1000, ByteCount 0x800 and
                        // BaseAddress 0x1400 gives CurrentIndex 128, ItemCount 256 and EndAddress
                        // 0x17F8, the last slot's address.
                        uint elementSize = view.element_size;
                        view.CurrentIndex = ( int )( ( view.BaseAddress - view.StartAddress ) / elementSize );
                        view.ItemCount = ( int )( view.ByteCount / elementSize );
                        view.EndAddress = view.StartAddress + view.ByteCount - elementSize;
                        ReverseIndex( ref view.CurrentIndex, view );

                        // Set before the items are created, because CreateItem throws
                        // NoCurrentViewException without a view.
                        currentView = view;
                        items.Clear();
                        using( ObservableCollectionEx<Item> access = items.p() )
                        {
                          for( int index = 0; index < currentView.ItemCount; ++index )
                          {
                            access.Add( CreateItem( index ) );
                          }
                        }

                        CollectionViewSource.GetDefaultView( items ).Refresh();
                        return true;
                      }
                    }
                  }
                }
              }
            }
          }
        }
        catch( Exception )
        {
        }
        finally
        {
          // Runs after the successful return too. The error display is updated as for break mode,
          // the evaluated slot is selected, and scrolling to it waits for OnIsVisibleChanged if
          // the list is hidden.
          UpdateErrorMessage( true, EnvDTE.dbgDebugMode.dbgBreakMode );
          if( currentView != null && itemList.Items.Count > 0 )
          {
            // CurrentIndex is already mirrored for reverse direction, so it indexes the displayed
            // list directly.
            this.itemList.SelectedItem = this.itemList.Items[ currentView.CurrentIndex ];

            Action scrollToCurrent = () =>
            {
              // Keeps the ScrollChanged raised by this scroll from counting as reaching an edge.
              this.suppressScrollEvent = true;
              ListViewHelpers.vd( itemList, itemList.Items[ currentView.CurrentIndex ] );
            };
            if( itemList.IsVisible )
              scrollToCurrent();
            else
              pendingScroll = scrollToCurrent;
          }
          UpdateMenuState();
          this.Cursor = previousCursor;
        }
      }
      return false;
    }
    private void OnIsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
      try
      {
        // Runs a deferred scroll once when the control becomes visible; pendingScroll is cleared
        // first, so a failing scroll is not retried.
        if( ( bool )e.NewValue && pendingScroll != null )
        {
          Action scroll = pendingScroll;
          pendingScroll = null;
          scroll();
        }
      }
      catch( Exception ) { }
    }
    public int OnModeChange( DBGMODE new_mode )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      bool useMode = false;

      // Edit-and-continue bits are masked off so that only the base mode is matched. Break mode
      // only adjusts ld, because the view itself is rebuilt from debugger events. Design mode
      // forgets lastAddress and releases the session; run mode releases it too and reports the
      // run-mode message without asking DTE.
      new_mode &= ~DBGMODE.DBGMODE_EncMask;
      switch( new_mode )
      {
        case DBGMODE.DBGMODE_Break:
          if( VaDebuggerToolsPackage.me != null && VaDebuggerToolsPackage.me.a( true ) != null )
            if( VaDebuggerToolsPackage.me.a( true ).VaIsEnabled() != 0 )
              if( VaDebuggerToolsPackage.me.ld != null )
                if( !isInitialized || !VaDebuggerToolsPackage.me.ld.Enabled || !VaDebuggerToolsPackage.me.ld.Visible )
                {
                  VaDebuggerToolsPackage.me.ld.Enabled = true;
                  VaDebuggerToolsPackage.me.ld.Visible = true;
                }
          break;
        case DBGMODE.DBGMODE_Design:
          lastAddress = null;
          if( VaDebuggerToolsPackage.me != null )
            if( VaDebuggerToolsPackage.me.ld != null )
              VaDebuggerToolsPackage.me.ld.Enabled = false;
          ClearView();
          break;
        case DBGMODE.DBGMODE_Run:
          if( VaDebuggerToolsPackage.me != null )
            if( VaDebuggerToolsPackage.me.ld != null )
              if( !isInitialized || VaDebuggerToolsPackage.me.ld.Enabled || !VaDebuggerToolsPackage.me.ld.Visible )
              {
                VaDebuggerToolsPackage.me.ld.Visible = true;
                VaDebuggerToolsPackage.me.ld.Enabled = false;
              }
          ClearView();
          useMode = true;
          break;
      }
      UpdateErrorMessage( useMode, EnvDTE.dbgDebugMode.dbgRunMode );
      return VSConstants.S_OK;
    }
    public void UpdateErrorMessage( bool useMode = false, EnvDTE.dbgDebugMode mode = EnvDTE.dbgDebugMode.dbgBreakMode )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // In break mode the error shows only when there is no view, and contentGrid stays visible.
      // In design, run or any other mode the grid is hidden and a fixed message shows. Without DTE
      // or a debugger nothing is flagged, so the list is shown. useMode puts mode in place of the
      // debugger's current mode.
      bool showError = false;
      string message = "";
      bool breakMode = false;
      if( dte != null )
        if( dte.Debugger != null )
        {
          switch( useMode ? mode : dte.Debugger.CurrentMode )
          {
            case EnvDTE.dbgDebugMode.dbgBreakMode:
              breakMode = true;
              if( currentView == null )
              {
                showError = true;
                message = errorMessage ?? "";
              }
              else
              {
                showError = false;
              }
              break;
            case EnvDTE.dbgDebugMode.dbgDesignMode:
            default:
              showError = true;
              message = "Available only in debug mode.";
              break;
            case EnvDTE.dbgDebugMode.dbgRunMode:
              showError = true;
              message = "Unavailable when debuggee is running.";
              break;
          }
        }
      contentGrid.Visibility = showError && !breakMode ? Visibility.Collapsed : Visibility.Visible;
      errorTextBox.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
      itemList.Visibility = showError ? Visibility.Collapsed : Visibility.Visible;

      // The text is left unchanged when no error is shown.
      if( showError )
        errorTextBox.Text = message;
    }
    ///
    /// Release COM objects that are not passed on to the method which
    /// may cause an asynchronous update.
    ///
    public int Event(
        IDebugEngine2 pEngine,
        IDebugProcess2 pProcess,
        IDebugProgram2 pProgram,
        IDebugThread2 pThread,
        IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // While any item is being built or filled, no rebuild is started. Message events, step
      // completions, entry points, breakpoints, breaks and finished module reloads post CreateView
      // with the process, program and thread.
      if( busyCount > 0 )
      {
        if( pThread != null )
          Marshal.ReleaseComObject( pThread );
        if( pProgram != null )
          Marshal.ReleaseComObject( pProgram );
        if( pProcess != null )
          Marshal.ReleaseComObject( pProcess );
      }
      else if(
        riidEvent.CompareTo( IID_IDebugMessageEvent2 ) == 0  // message box appeared
        || pEvent is IDebugStepCompleteEvent90
        || pEvent is IDebugEntryPointEvent2
        || pEvent is IDebugBreakpointEvent2
        || pEvent is IDebugBreakEvent2
        || pEvent is IDebugModuleReloadOperationCompleteEvent100
    )
      {
        ToolUtilities.InvokeOnDispatcher( this, () => CreateView( pProcess, pProgram, pThread ), null );
      }
      else
      {
        if( pThread != null )
          Marshal.ReleaseComObject( pThread );
        if( pProgram != null )
          Marshal.ReleaseComObject( pProgram );
        if( pProcess != null )
          Marshal.ReleaseComObject( pProcess );
      }

      // The event and engine are released in every case, since neither is passed on.
      if( pEvent != null )
        Marshal.ReleaseComObject( pEvent );
      if( pEngine != null )
        Marshal.ReleaseComObject( pEngine );
      return VSConstants.S_OK;
    }

    private void list_ScrollChanged( object sender, ScrollChangedEventArgs e )
    {
      // A single event after a programmatic scroll is swallowed. Otherwise this records whether
      // the scroll ended at an edge: the extent must be at least 256, and the offset within 12 of
      // the top (Up) or the bottom (Down). Nothing is extended until mouse capture is lost.
      if( suppressScrollEvent )
      {
        suppressScrollEvent = false;
        return;
      }
      if( expandDirection != null )
      {
        expandDirection = null;
      }
      if( e.ExtentHeight >= 256 )
      {
        if( e.VerticalOffset <= 12 )
        {
          expandDirection = ExpandDirection.Up;
        }
        else
          if( e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 12 )
        {
          expandDirection = ExpandDirection.Down;
        }
      }
    }

    private void list_ScrollGotMouseCapture( object sender, MouseEventArgs e )
    {
    }

    private void list_ScrollLostMouseCapture( object sender, MouseEventArgs e )
    {
      // Extends by 128 slots when the preceding scroll left the list at an edge; ExtendView resets
      // expandDirection.
      if( expandDirection != null )
      {
        ExtendView( 128 );
      }
    }

    private void list_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
    }

    private void ExtendAtEdge( bool upward )
    {
      // Keyboard counterpart of the scroll handlers. It finds the IScrollInfo that scrolls the
      // selected row and, if the list sits at the edge in the requested direction, extends by 128
      // slots. Without a selected, realized row nothing happens.
      object selected = itemList.SelectedItem;
      if( selected == null )
        return;
      UIElement container = itemList.ItemContainerGenerator.ContainerFromItem( selected ) as UIElement;
      if( container == null )
        return;
      ScrollContentPresenter presenter = null;
      {
        Visual visual;
        // Walks up from the row container to the nearest ScrollContentPresenter, stopping at the
        // list itself.
        for( visual = container; visual != null && visual != itemList; visual = VisualTreeHelper.GetParent( visual ) as Visual )
        {
          if( ( presenter = visual as ScrollContentPresenter ) != null )
            break;
        }
        if( presenter == null )
          return;
      }
      // With content scrolling, the content itself, ListViewHelpers.g of the items presenter, or
      // the presenter is used, in that order; otherwise the presenter.
      IScrollInfo scrollInfo = presenter.CanContentScroll ? presenter.Content as IScrollInfo ?? ListViewHelpers.g( presenter.Content as ItemsPresenter ) as IScrollInfo ?? ( IScrollInfo )presenter : ( IScrollInfo )presenter;
      if( scrollInfo == null )
        return;
      if( expandDirection != null )
      {
        expandDirection = null;
      }
      // Same thresholds as list_ScrollChanged: an extent of at least 256 and an offset within 12
      // of the edge being approached.
      if( scrollInfo.ExtentHeight >= 256 )
      {
        if( upward && scrollInfo.VerticalOffset <= 12 )
        {
          expandDirection = ExpandDirection.Up;
          ExtendView( 128 );
        }
        else
        if( !upward && scrollInfo.VerticalOffset + scrollInfo.ViewportHeight >= scrollInfo.ExtentHeight - 12 )
        {
          expandDirection = ExpandDirection.Down;
          ExtendView( 128 );
        }
      }
    }
    private void ExtendView( uint count )
    {
      // Adds up to count slots in the direction of expandDirection, limited by the address range,
      // then clears the selection and expandDirection. Without a direction or a view, or when no
      // room is left, nothing changes.
      if( expandDirection == null || currentView == null )
        return;
      object selected = itemList.SelectedItem;
      // The address bound that moves is direction XOR reversal: scrolling down a reversed list
      // reveals lower addresses, so StartAddress moves; scrolling down a forward list moves
      // EndAddress.
      bool growEnd = expandDirection.Value == ExpandDirection.Down ^ IsReversed();
      ulong available;
      // Room counted in whole slots: above EndAddress up to the bound SessionState gives for this
      // bitness, or below StartAddress down to zero. Example: StartAddress 0x200 on a 64-bit view
      // leaves 64 slots, so a request for 128 adds 64.
      if( growEnd )
      {
        available = ( ( currentView.Is64Bit ? SessionState.i : SessionState.f ) - 1 - currentView.EndAddress ) / currentView.element_size;
      }
      else
      {
        available = currentView.StartAddress / currentView.element_size;
      }

      uint added = Math.Min( count, ( uint )available );
      if( added == 0 )
        return;
      if( growEnd )
      {
        currentView.EndAddress += added * currentView.element_size;
      }
      else
      {
        currentView.StartAddress -= added * currentView.element_size;
      }
      currentView.ByteCount += added * currentView.element_size;
      currentView.ItemCount += ( int )added;
      // Rows go to the end of the list for Down and to its start for Up, whatever the reversal;
      // CreateItem turns the list index into an address offset.
      if( expandDirection.Value == ExpandDirection.Down )
      {
        int nextIndex = items.Count;
        using( ObservableCollectionEx<Item> access = items.p() )
        {
          for( int index = 0; index < added; ++index )
          {
            access.Add( this.CreateItem( nextIndex++ ) );
          }
        }
      }
      else
      {
        // Hit-tests just below the column header to find the row at the top of the viewport, so
        // that row can be brought back after rows are inserted above it.
        Item topItem = null;
        try
        {
          GridViewColumnHeader header = ToolUtilities.FindChildWhere<GridViewColumnHeader>( itemList, candidate => true );
          if( header != null )
          {
            ListViewItem topContainer = AddressParser.j( VisualTreeHelper.HitTest( this.itemList, new Point( 5, 5 + header.ActualHeight ) ).VisualHit, typeof( ListViewItem ), 10 ) as ListViewItem;
            if( topContainer != null )
              topItem = itemList.ItemContainerGenerator.ItemFromContainer( topContainer ) as Item;
          }
        }
        catch( Exception )
        { }
        using( ObservableCollectionEx<Item> access = items.p() )
        {
          for( int index = 0; index < added; ++index )
          {
            // Each insert at index 0 moves the evaluated slot down one row, so CurrentIndex grows
            // first and CreateItem(0) lies one slot past the previous top. Example: CurrentIndex
            // 128 becomes 129, and the new row gets offset -129 in forward direction or +129 when
            // reversed.
            currentView.CurrentIndex++;
            access.Insert( 0, this.CreateItem( 0 ) );
          }
        }

        // Brings back the former top row, else the selection, else the last row, and swallows the
        // scroll event this raises.
        suppressScrollEvent = true;
        object target = ( object )topItem ?? selected ?? items[ items.Count - 1 ];
        itemList.ScrollIntoView( target );
        ListViewHelpers.a( itemList, target );
      }

      // With the selection cleared, ExtendAtEdge does nothing until a row is selected again.
      itemList.SelectedItem = null;
      expandDirection = null;
    }
    protected void RefreshView( bool saveState = true, bool? forceAddress = null )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Nothing happens while kw is null. saveState writes the session first, but only once the
      // control is initialized, and forceAddress is handed to CreateView.
      if( VaDebuggerToolsPackage.me.kw != null )
      {
        if( saveState && isInitialized )
        {
          SessionState.c( this );
        }
        CreateView( VaDebuggerToolsPackage.me.kw.lk, VaDebuggerToolsPackage.me.kw.b, VaDebuggerToolsPackage.me.kw.c, forceAddress );
      }
    }
    public virtual void OnGoClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Go always evaluates the typed text, because lastAddress is cleared and forceAddress is
      // true. Non-empty text is moved to the top of the history and selected there.
      lastAddress = null;
      if( addressCombo.Text.Trim().Length > 0 )
      {
        AddAddressHistory();
        addressCombo.SelectedIndex = 0;
      }
      RefreshView( true, true );
    }
    public virtual void OnAddressKeyDown( object sender, KeyEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Return in the address box acts as Go.
      if( e.Key == Key.Return )
      {
        OnGoClicked( sender, null );
      }
    }
    public virtual void OnReevaluateAutomaticallyClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Turning reevaluation on re-evaluates at once; turning it off keeps the current view.
      if( reevaluateMenuItem.IsChecked )
      {
        RefreshView( true, true );
      }
    }
    public virtual void OnShowOffsetsClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Option changes rebuild with forceAddress false, so the same memory is shown again when an
      // address was evaluated before.
      RefreshView( true, false );
    }
    public virtual void OnReverseDirectionClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Reversal changes only the row order; the rebuild keeps the same address.
      RefreshView( true, false );
    }
    public virtual void OnHexOffsetsClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      RefreshView( true, false );
    }
    public virtual void OnAsciiDisplayClicked( object sender, RoutedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      RefreshView( true, false );
    }
    public virtual void OnAddressComboSelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // The selected text is copied now and applied later on the dispatcher, after which Go runs.
      if( addressCombo.IsDropDownOpen ) //Otherwise it detects on any edit, not just combo selection change.
      {
        e.Handled = true;
        if( addressCombo.SelectedItem == null )
          return;
        var selectedText = addressCombo.SelectedItem.ToString();
        ToolUtilities.InvokeOnDispatcher( this, () =>
        {
          addressCombo.Text = selectedText;
          OnGoClicked( null, null );
        }, null );
      }
    }

    /// <summary>
    /// Opens the Disassembly window, runs Edit.GoTo 100 ms later, and after another 100 ms posts
    /// the shell command given by commandGroup and commandId with the address text as its input.
    /// Each stage runs on dispatcherObject's dispatcher and swallows its own exceptions, so a
    /// failure ends the sequence. Returns at once if the shell service is missing.
    /// </summary>
    [SuppressMessage( "Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions" )]
    internal static void GotoDisassemblyAddress( EnvDTE.DTE dte, DispatcherObject dispatcherObject, string address )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      IVsUIShell shell = ( IVsUIShell )ServiceProvider.GlobalProvider.GetService( typeof( Microsoft.VisualStudio.Shell.Interop.SVsUIShell ).GUID );
      if( shell == null )
        return;
      Guid commandGroup = new Guid( "{5289d302-2432-4761-8c45-051c64bd00c4}" );
      uint commandId = 864;

      ToolUtilities.InvokeOnDispatcher( dispatcherObject, () =>
      {
        try
        {
          ThreadHelper.ThrowIfNotOnUIThread();
          dte.ExecuteCommand( "Debug.Disassembly", "" );
          ToolUtilities.InvokeDelayed( dispatcherObject, 100, () =>
          {
            try
            {
              ThreadHelper.ThrowIfNotOnUIThread();
              dte.ExecuteCommand( "Edit.GoTo", "" );
              ToolUtilities.InvokeDelayed( dispatcherObject, 100, () =>
              {
                ThreadHelper.ThrowIfNotOnUIThread();
                try
                {
                  Guid group = commandGroup;
                  object input = address;
                  shell.PostExecCommand( ref group, commandId, 0, ref input );
                }
                catch( Exception )
                {
                }
              }, null );
            }
            catch( Exception )
            {
            }
          }, null );
        }
        catch( Exception )
        {
        }
      }, null );
    }
    private void GotoItemAddress( Item item )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Navigates to the value held in the slot, not to the slot's own address.
      string address = "0x" + item.contents_text;
      GotoDisassemblyAddress( this.dte, this, address );
    }
    private Item GetListItem( DependencyObject element )
    {
      // Walks visual parents from element to the first ListViewItem below itemList and returns its
      // Item. A bad row, an element outside any row or any exception gives null. The type test is
      // exact, so subclasses of ListViewItem are passed over.
      try
      {
        DependencyObject current;
        for( current = element; current != null && current != itemList; current = VisualTreeHelper.GetParent( current ) )
        {
          if( current.GetType() == typeof( ListViewItem ) )
          {
            Item item = ( Item )itemList.ItemContainerGenerator.ItemFromContainer( ( ListViewItem )current );
            if( item == null || item.bad )
              break;
            return item;
          }
        }
      }
      catch( Exception ) { }

      return null;
    }
    private void GotoListItem( DependencyObject element )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      Item item = GetListItem( element );
      if( item != null )
        GotoItemAddress( item );
    }
    private void CopyToClipboard( DependencyObject element )
    {
      // Copies the row under element, or every selected row when element is null, one line each.
      // Example: a row with address text A, contents C and symbol S but no module gives "A 0xC -
      // S"; with module M it gives "A 0xC M S". Null rows are skipped, and a clipboard failure
      // shows an error box.
      StringBuilder text = new StringBuilder();
      IList selection;
      if( element != null )
        selection = new Item[] { GetListItem( element ) };
      else
        selection = this.itemList.SelectedItems;
      foreach( Item item in selection )
      {
        if( item != null )
        {
          string line = item.address_text + " 0x" + item.contents_text;
          if( item.module != "" )
            line = line + " " + item.module;
          if( item.symbol != "" )
          {
            if( item.module == "" )
            {
              line += " -";
            }
            line = line + " " + item.symbol;
          }
          text.AppendLine( line );
        }
      }
      if( text.Length > 0 )
      {
        try
        {
          System.Windows.Forms.Clipboard.SetText( text.ToString() );
        }
        catch( Exception )
        {
          MessageBox.Show( Window.GetWindow( this ), "An error occurred while attempting to update the system clipboard.", "Visual Assist", MessageBoxButton.OK, MessageBoxImage.Hand );
        }
      }
    }
    private void list_MouseDoubleClick( object sender, MouseButtonEventArgs e )
    {
      // Double-clicking a row navigates to its value in disassembly.
      ThreadHelper.ThrowIfNotOnUIThread();
      if( sender != itemList )
        return;
      DependencyObject source = ( DependencyObject )e.OriginalSource;
      GotoListItem( source );
      e.Handled = true;
    }
    private void list_OnKeyDown( object sender, KeyEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      if( sender != itemList )
        return;
      // Auto-repeat is ignored. Ctrl+C copies the selection and an unmodified Return navigates. O,
      // A, D and H toggle offsets, ASCII display, direction and hex offsets, and any of these
      // rebuilds the view at the same address.
      if( e.IsRepeat )
        return;

      if( e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control )
      {
        CopyToClipboard( null );
        e.Handled = true;
      }
      else
      {
        if( Keyboard.Modifiers == ModifierKeys.None )
        {
          if( e.Key == Key.Return )
          {
            DependencyObject source = ( DependencyObject )e.OriginalSource;
            GotoListItem( source );
            e.Handled = true;
            return;
          }
          if( e.Key == Key.O )
          {
            Instance.showOffsetsMenuItem.IsChecked = !Instance.showOffsetsMenuItem.IsChecked;
            e.Handled = true;
          }
          else
            if( e.Key == Key.A )
          {
            Instance.asciiDisplayMenuItem.IsChecked = !Instance.asciiDisplayMenuItem.IsChecked;
            e.Handled = true;
          }
          else
            if( e.Key == Key.D )
          {
            Instance.reverseDirectionMenuItem.IsChecked = !Instance.reverseDirectionMenuItem.IsChecked;
            e.Handled = true;
          }
          else
            if( e.Key == Key.H )
          {
            Instance.hexOffsetsMenuItem.IsChecked = !Instance.hexOffsetsMenuItem.IsChecked;
            e.Handled = true;
          }
          if( e.Handled )
            RefreshView( true, false );
        }
      }
    }
    private void list_OnKeyUp( object sender, KeyEventArgs e )
    {
      if( sender != itemList )
        return;
      // Page Up and Home extend upward, and Page Down and End extend downward, checked when the
      // key is released.
      if( Keyboard.Modifiers == ModifierKeys.None )
      {
        if( e.Key == Key.Prior )
        {
          ExtendAtEdge( true );
          return;
        }
        if( e.Key == Key.Next )
        {
          ExtendAtEdge( false );
          return;
        }
        if( e.Key == Key.Home )
        {
          ExtendAtEdge( true );
          return;
        }
        if( e.Key == Key.End )
        {
          ExtendAtEdge( false );
          return;
        }
      }
    }
    public virtual void OnSettingsPopup( object sender, RoutedEventArgs e )
    {
      // Opens the button's context menu beneath it, then hides any Rectangle among the second to
      // fourth children of the grid holding the menu's ItemsPresenter.
      Button button = ( Button )sender;
      button.ContextMenu.IsEnabled = true;
      button.ContextMenu.PlacementTarget = button;
      button.ContextMenu.Placement = PlacementMode.Bottom;
      button.ContextMenu.IsOpen = true;

      ItemsPresenter presenter = ToolUtilities.FindChild<ItemsPresenter>( button.ContextMenu, null );
      if( presenter != null )
      {
        Grid grid = presenter.Parent as Grid;
        if( grid != null )
        {
          if( grid.Children.Count >= 2 )
          {
            for( int index = 1; index <= 3 && index < grid.Children.Count; ++index )
            {
              System.Windows.Shapes.Rectangle rectangle = grid.Children[ index ] as System.Windows.Shapes.Rectangle;
              if( rectangle != null )
                rectangle.Visibility = Visibility.Hidden;
            }
          }
        }
      }
    }
    private void OnContextMenuOpened( object sender, RoutedEventArgs e )
    {
      // While set, a left press on the list does not arm a drag.
      contextMenuOpen = true;
    }
    private void OnContextMenuClosed( object sender, RoutedEventArgs e )
    {
      contextMenuOpen = false;
    }
    /// <summary>
    /// Null when no address has been evaluated; otherwise the last evaluated address in lowercase
    /// hex, such as "0x7ff0".
    /// </summary>
    public virtual string address_tooltip { get { if( lastAddress == null ) return null; return "0x" + lastAddress.Value.ToString( "x" ); } }

    public virtual void AddAddressHistory()
    {
      // Most-recent-first history of at most 8 entries. Text already at the top changes nothing;
      // text found elsewhere is moved to the top, so [a, b, c] with c entered becomes [c, a, b].
      // The session is then saved, and exceptions are ignored.
      const int maxHistory = 8;
      try
      {
        string address = addressCombo.Text.Trim();
        if( address == "" )
          return;
        {
          int existing = address_combo_history.IndexOf( address );
          if( existing != -1 )
          {
            if( existing == 0 )
              return;
            address_combo_history.RemoveAt( existing );
          }
        }
        address_combo_history.Insert( 0, address );
        // Removing at index 8 repeatedly drops the oldest entries until 8 remain.
        while( address_combo_history.Count > maxHistory )
          address_combo_history.RemoveAt( maxHistory );
        SessionState.c( this );
      }
      catch( Exception )
      {
      }
    }
    #region Cell form change handling aggregate

    public string FixedFontFamily { get { return fixedFontFamily; } private set { fixedFontFamily = value; } }
    private void UpdateFixedSizeFont()
    {
      // Reads the text editor's font family from the FontsAndColors properties and falls back to
      // Consolas on any failure.
      try
      {
        ThreadHelper.ThrowIfNotOnUIThread();
        {
          EnvDTE.Properties properties = dte.get_Properties( "FontsAndColors", "TextEditor" );
          FixedFontFamily = properties.Item( "FontFamily" ).Value.ToString();
        }
      }
      catch( Exception )
      {
        FixedFontFamily = "Consolas";
      }
    }
    private void CommandEvents_AfterExecute( string guid, int id, object customIn, object customOut )
    {
      // Posts the rebuild to the dispatcher instead of doing it inside the command callback.
      ThreadHelper.ThrowIfNotOnUIThread();
      UpdateFixedSizeFont();
      ToolUtilities.InvokeOnDispatcher( this, RefreshAfterCommand, null );
    }
    private void RefreshAfterCommand()
    {
      // Rebuilds at the same address without saving the session.
      RefreshView( false, false );
    }
    public virtual void UpdateMenuState()
    {
      // Hex offsets can be toggled only while offsets are shown. The address box's tooltip binding
      // is then re-read, since lastAddress may have changed.
      if( hexOffsetsMenuItem.IsEnabled != showOffsetsMenuItem.IsChecked )
      {
        hexOffsetsMenuItem.IsEnabled = showOffsetsMenuItem.IsChecked;
      }
      BindingOperations.GetBindingExpression( addressCombo, System.Windows.FrameworkElement.ToolTipProperty ).UpdateTarget();
    }
    /// <summary>
    /// Returns SessionState.w itself, so AddAddressHistory edits that collection directly.
    /// </summary>
    public ObservableCollection<string> address_combo_history => SessionState.w;
    #endregion
    private void address_DragEnter( object sender, DragEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Enter, leave and over share HandleDragMessage, so the drop effect stays consistent through
      // a drag.
      HandleDragMessage( sender, e );
    }
    private void address_DragLeave( object sender, DragEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      HandleDragMessage( sender, e );
    }
    private void address_DragOver( object sender, DragEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      HandleDragMessage( sender, e );
    }
    private void address_Drop( object sender, DragEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Dropped text is trimmed and gets "0x" in front when it is only hex digits, so "7ffe1234"
      // becomes "0x7ffe1234"; a name spelled only with hex letters, such as "face", is prefixed
      // too. Go then runs on the dispatcher.
      if( HandleDragMessage( sender, e ) )
      {
        try
        {
          string text = ( string )e.Data.GetData( DataFormats.Text, true );
          text = text.Trim();
          System.Text.RegularExpressions.Regex hexPattern = new System.Text.RegularExpressions.Regex( "^[0-9a-fA-F]+$" );
          if( hexPattern.IsMatch( text ) )
          {
            text = "0x" + text;
          }
          ToolUtilities.InvokeOnDispatcher( this, () =>
          {
            addressCombo.Text = text;
            OnGoClicked( null, null );
          }, null );
        }
        catch( Exception ) { }
      }
    }
    private bool HandleDragMessage( object sender, DragEventArgs e )
    {
      ThreadHelper.ThrowIfNotOnUIThread();
      // Outside break mode the event is left unhandled and false is returned. In break mode the
      // effect defaults to none, a dragged Item over the list itself is refused, and any text
      // format gives Copy and true.
      if( dte == null || dte.Debugger == null || dte.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode )
        return false;
      e.Handled = true;
      e.Effects = DragDropEffects.None;
      if( ( sender is ListView ) && e.Data.GetDataPresent( typeof( Item ) ) )
        return false;
      if( e.Data.GetDataPresent( DataFormats.StringFormat )
        || e.Data.GetDataPresent( DataFormats.Text )
        || e.Data.GetDataPresent( DataFormats.UnicodeText )
        || e.Data.GetDataPresent( DataFormats.OemText ) )
      {
        e.Effects = DragDropEffects.Copy;
        return true;
      }
      return false;
    }
    private void list_PreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
    {
      if( contextMenuOpen )
      {
        return;
      }
      // Arms a possible drag at the press position.
      dragStartPoint = e.GetPosition( null );
    }
    private void list_PreviewMouseMove( object sender, MouseEventArgs e )
    {
      // Starts a copy drag once the mouse moves past the system drag distance with the left button
      // held. The data carries dragndrop_text as text and the Item itself, which lets
      // HandleDragMessage refuse drops back onto the list.
      if( e.LeftButton != MouseButtonState.Pressed )
        dragStartPoint = null;
      if( dragStartPoint == null )
        return;
      Vector distance = dragStartPoint.Value - e.GetPosition( null );
      if( Math.Abs( distance.X ) >= System.Windows.SystemParameters.MinimumHorizontalDragDistance || Math.Abs( distance.Y ) >= System.Windows.SystemParameters.MinimumVerticalDragDistance )
      {
        ListView listView = sender as ListView;
        if( listView == null )
          return;
        ListViewItem container = FindAncestor<ListViewItem>( ( DependencyObject )e.OriginalSource );
        if( container == null )
          return;
        Item item = ( Item )listView.ItemContainerGenerator.ItemFromContainer( container );
        if( item == null )
          return;
        DataObject data = new DataObject();
        data.SetData( DataFormats.Text, item.dragndrop_text );
        data.SetData( item.GetType(), item );
        DragDrop.DoDragDrop( container, data, DragDropEffects.Copy );
      }
    }
    private static T FindAncestor<T>( DependencyObject element ) where T : DependencyObject
    {
      // Returns element itself when it is a T, otherwise the nearest parent that is, or null.
      while( element != null )
      {
        if( element is T )
          return ( T )element;
        element = ToolUtilities.GetParent( element, true, true );
      }
      return null;
    }

    private string EvaluateExpression( string expression, uint timeout, enum_DEBUGPROP_INFO_FLAGS fields, View view = null )
    {
      IDebugProperty2 property;
      // For callers that need only the value text.
      return EvaluateExpression( expression, timeout, fields, view, out property );
    }
    private string EvaluateExpression( string expression, uint timeout, enum_DEBUGPROP_INFO_FLAGS fields, View view, out IDebugProperty2 property )
    {
      // Evaluates expression in view's expression context, or currentView's, and returns the value
      // text, with property set to the evaluated object. Whitespace and U+001E characters are
      // trimmed from both ends first. Parsing uses radix 16 with functions as addresses, and
      // evaluation runs without side effects. timeout in ms covers evaluation and property info,
      // and the value is requested in radix 10. Empty text, a missing context, any failure or
      // exception give null.
      property = null;
      try
      {
        expression = expression.Trim().Trim( new char[] { '\u001E' } );
        if( expression == "" )
          return null;
        view = view ?? currentView;
        if( view == null || view.ExpressionContext == null )
          return null;
        IDebugExpression2 parsed;
        string parseError;
        uint errorPosition;
        view.ExpressionContext.ParseText( expression, enum_PARSEFLAGS.PARSE_FUNCTION_AS_ADDRESS, 16, out parsed, out parseError, out errorPosition );
        if( parsed == null )
          return null;
        parsed.EvaluateSync( enum_EVALFLAGS.EVAL_NOSIDEEFFECTS, timeout, null, out property );
        if( property == null )
          return null;
        var propertyInfo = new DEBUG_PROPERTY_INFO[ 1 ];
        if( property.GetPropertyInfo( fields, 10, timeout, null, 0, propertyInfo ) != VSConstants.S_OK )
          return null;
        return propertyInfo[ 0 ].bstrValue;
      }
      catch( Exception )
      {
        return null;
      }
    }
    #region #instance_globals

    /// <summary>
    /// Compared with riidEvent in Event to recognize message events.
    /// </summary>
    static readonly Guid IID_IDebugMessageEvent2 = new Guid( "ce6f92d3-4222-4b1e-830d-3ecff112bf22" );

    /// <summary>
    /// False until OnInitialized finishes; it holds back session saves and forces the first-time
    /// branches of OnModeChange.
    /// </summary>
    protected bool isInitialized;
    protected readonly Microsoft.VisualStudio.Shell.Package package;

    protected IVsDebugger debugger;
    /// <summary>
    /// Zero means not registered, and Dispose unregisters only when it is nonzero.
    /// </summary>
    private uint debuggerEventsCookie;
    private EnvDTE.DTE dte;
    private static int vsVersion;
    internal IVsUIShell2 uiShell;
    private VaWPFTheming.ThemeContext.ThemeContextData themeContext;
    private ObservableCollectionEx<Item> itemCollection;

    /// <summary>
    /// Everything needed to read and label slots for one evaluation. BaseAddress is the evaluated
    /// address, StartAddress and EndAddress are the first and last slots shown, and ExtendView
    /// moves them outward.
    /// </summary>
    private class View
    {
      public IDebugExpressionContext2 ExpressionContext;
      public IDebugMemoryContext2 MemoryContext;
      public IDebugMemoryBytes2 MemoryBytes;
      public bool Is64Bit;
      public ulong BaseAddress;
      public ulong StartAddress;
      /// <summary>
      /// Address of the last element shown.
      /// </summary>
      public ulong EndAddress;
      /// <summary>
      /// Index of the evaluated address in the list.
      /// </summary>
      public int CurrentIndex;
      /// <summary>
      /// Number of bytes shown.
      /// </summary>
      public ulong ByteCount;
      /// <summary>
      /// Number of elements shown.
      /// </summary>
      public int ItemCount;
      /// <summary>
      /// Load address of the target's module.
      /// </summary>
      public ulong? ModuleStart;
      /// <summary>
      /// End address of the target's module.
      /// </summary>
      public ulong? ModuleEnd;
      /// <summary>
      /// Name of the target's module.
      /// </summary>
      public string ModuleName;
      public uint element_size { get { return Is64Bit ? 8u : 4u; } }
    }
    /// <summary>
    /// Thrown by CreateItem when no view exists.
    /// </summary>
    private class NoCurrentViewException : Exception
    {
    }
    private View currentView;
    private string errorMessage = "";
    /// <summary>
    /// Counts running CreateItem calls and item fills; it is changed with Interlocked, and Event
    /// skips rebuilding while it is above zero.
    /// </summary>
    private int busyCount;
    /// <summary>
    /// Last evaluated address; Go and design mode clear it, and it is reused when reevaluation is
    /// off or forceAddress is false.
    /// </summary>
    private ulong? lastAddress;
    /// <summary>
    /// Counts consecutive failed frame fetches.
    /// </summary>
    private int retryCount;
    /// <summary>
    /// A scroll to the current slot that is waiting for the list to become visible.
    /// </summary>
    private Action pendingScroll;
    /// <summary>
    /// Edge reached by the last scroll, consumed by ExtendView.
    /// </summary>
    private ExpandDirection? expandDirection;
    private const uint EdgeMargin = 12;
    /// <summary>
    /// Set before programmatic scrolls so list_ScrollChanged ignores the next event.
    /// </summary>
    private bool suppressScrollEvent;
    protected bool contextMenuOpen;
    private string fixedFontFamily;
    private List<EnvDTE.CommandEvents> commandEvents = new List<EnvDTE.CommandEvents>();
    /// <summary>
    /// Press position of a possible drag; null when no drag is armed.
    /// </summary>
    private Point? dragStartPoint;
    #endregion
  }
}
