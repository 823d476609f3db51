using System;
using System.Collections.Generic;
using System.Linq;
using WinForms = System.Windows.Forms;

namespace VAOpsWinNet
{
    /// <summary>
    /// Base of the option pages other parts put into the options dialog (VAOpsWPF.VaOpsPage and
    /// VAOpsWinForms.VaOpsPage). The host creates the page window with CreateWindow, sizes it with
    /// SetSize and ends it with OnPageApply / OnPageCleanup; the page creates its content window in CreateContent.
    /// </summary>
    public abstract class VaOpsPageBase : IMessageHandler
    {
        public enum WM_VAOPTSPAGE
        {
            APPLY_SIZE = NativeMethods.WM_USER + 0x101,
        }

        private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_EX_CONTROLPARENT = 0x00010000;

        private static readonly List<WeakRef<VaOpsPageBase>> _pages = new List<WeakRef<VaOpsPageBase>>();

        protected readonly bool m_forWpfDialog;
        private readonly List<HtmlHelpItem> _helpItems = new List<HtmlHelpItem>();
        private WinForms.NativeWindow _window, _htmlFrame;
        private INativeWindowHook _hook;
        private nint _content;

        protected VaOpsPageBase() : this(false)
        {
        }

        protected VaOpsPageBase(bool forWpfDialog)
        {
            m_forWpfDialog = forWpfDialog;
            Identity = new WeakRef<VaOpsPageBase>(this);
            lock (_pages)
            {
                _pages.RemoveAll(p => p.Target == null);
                _pages.Add(Identity);
            }
        }

        /// <summary>The pages alive now.</summary>
        public static IEnumerable<VaOpsPageBase> Pages
        {
            get
            {
                lock (_pages)
                {
                    return _pages.Select(p => p.Target).Where(p => p != null).ToArray();
                }
            }
        }

        public WeakRef<VaOpsPageBase> Identity { get; }

        /// <summary>Handlers that see the messages of the content window.</summary>
        public List<IMessageHandler> Handlers { get; } = new List<IMessageHandler>();

        public IReadOnlyList<HtmlHelpItem> HelpItems => _helpItems;

        /// <summary>The page window the content lives in.</summary>
        public nint Handle => _window != null ? _window.Handle : 0;

        public event EventHandler PageInitialized;
        public event EventHandler PageDeactivated;
        public event EventHandler PageCleanup;

        protected abstract nint CreateContent(nint parent);

        protected abstract INativeWindowHook HookContent(nint content);

        /// <summary>"HtmlParent": the window of the help pane below the page.</summary>
        public nint GetPageValue(string name)
        {
            return name == "HtmlParent" && _htmlFrame != null ? _htmlFrame.Handle : 0;
        }

        public void AddHelpItem(HtmlHelpItem item)
        {
            if (item != null && !_helpItems.Contains(item))
                _helpItems.Add(item);
        }

        /// <summary>Host side: creates the page window as a child of parent, then the page's content in it.</summary>
        public nint CreateWindow(nint parent, int width, int height)
        {
            _window = CreateChild(parent, 0, 0, width, height);
            _htmlFrame = CreateChild(Handle, 0, height, width, 0);
            _content = CreateContent(Handle);
            if (_content != 0)
            {
                _hook = HookContent(_content);
                _hook?.BeginHook();
            }
            OnPageInitialized(this, EventArgs.Empty);
            return Handle;
        }

        private static WinForms.NativeWindow CreateChild(nint parent, int x, int y, int width, int height)
        {
            var window = new WinForms.NativeWindow();
            window.CreateHandle(new WinForms.CreateParams
            {
                Caption = string.Empty, Parent = parent, X = x, Y = y, Width = width, Height = height,
                Style = WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, ExStyle = WS_EX_CONTROLPARENT,
            });
            return window;
        }

        /// <summary>Host side: gives the page window and its content a new size.</summary>
        public void SetSize(int width, int height)
        {
            if (Handle == 0)
                return;
            NativeMethods.MoveWindow(Handle, 0, 0, width, height, true);
            if (_htmlFrame != null)
                NativeMethods.MoveWindow(_htmlFrame.Handle, 0, height, width, 0, false);
            if (_content != 0)
            {
                NativeMethods.MoveWindow(_content, 0, 0, width, height, true);
                NativeMethods.SendMessage(_content, (uint)WM_VAOPTSPAGE.APPLY_SIZE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        protected virtual void OnPageInitialized(object sender, EventArgs args)
        {
            PageInitialized?.Invoke(this, args);
        }

        public virtual void OnPageActivated(object sender, EventArgs args)
        {
        }

        public virtual void OnPageDeactivated(object sender, EventArgs args)
        {
            PageDeactivated?.Invoke(this, args);
        }

        public virtual void OnPageApply(object sender, EventArgs args)
        {
        }

        public virtual void OnPageCleanup(object sender, EventArgs args)
        {
            PageCleanup?.Invoke(this, args);
            foreach (var item in _helpItems)
                item.Cleanup();
            _helpItems.Clear();
            _hook?.EndHook();
            _hook = null;
            _content = 0;
            Handlers.Clear();
            _htmlFrame?.DestroyHandle();
            _window?.DestroyHandle();
            _htmlFrame = _window = null;
            lock (_pages)
                _pages.Remove(Identity);
        }

        public virtual void OnBeforeKeyboardFocus(object sender, EventArgs args)
        {
        }

        /// <summary>Non-zero when the page owns the access key.</summary>
        public virtual nint OnPendingAccessKey(object sender, char accessKey)
        {
            return 0;
        }

        public virtual bool IsMouseCaptured()
        {
            return NativeMethods.GetCapture() != IntPtr.Zero;
        }

        /// <summary>The content window's messages, passed to the Handlers until one handles it.</summary>
        public virtual IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            foreach (var handler in Handlers.ToArray())
            {
                var result = handler.OnMessage(hWnd, msg, wParam, lParam, ref handled);
                if (handled)
                    return result;
            }
            return IntPtr.Zero;
        }
    }
}
