using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace VAOpsWinNet;

internal class LoadingPopup : IDisposable
{
    private Thread _popupThread;
    private Window _popup;
    private ILoadingPopupAnimation _animation;
    private Timer _animationTimer; // Таймер для анимации
    private bool _shouldShow = true;
    private bool _isDisposed = false;
    private Dispatcher _popupDispatcher;
    private FrameworkElement _targetControl;
    private double _targetX, _targetY, _targetWidth, _targetHeight;
    private Timer _showDelayTimer; // Таймер для задержки показа

    /// <summary>
    /// Показать попап над указанной контролой с задержкой перед показом
    /// </summary>
    public void ShowOverControl(FrameworkElement targetControl, int showDelayMs,
        ILoadingPopupAnimation animation = null)
    {
        if (_isDisposed) return;

        _targetControl = targetControl;
        _shouldShow = true;
        _animation = animation ?? new CircleSpinnerAnimation();

        // Получаем позицию контролы на экране - обязательно на UI потоке
        Application.Current.Dispatcher.Invoke(() =>
        {
            var screenPoint = _targetControl.PointToScreen(new Point(0, 0));
            _targetX = screenPoint.X;
            _targetY = screenPoint.Y;
            _targetWidth = _targetControl.ActualWidth;
            _targetHeight = _targetControl.ActualHeight;
        });

        if (showDelayMs <= 0)
        {
            // Сразу показываем если задержка 0 или меньше
            ShowAfterDelay(null);
        }
        else
        {
            // Устанавливаем таймер задержки перед показом
            _showDelayTimer = new Timer(ShowAfterDelay, null, showDelayMs, Timeout.Infinite);
        }
    }

    private void ShowAfterDelay(object state)
    {
        if (_isDisposed || !_shouldShow) return;

        _popupThread = new Thread(PopupThreadMethod)
        {
            IsBackground = true,
            Name = "LoadingPopupThread"
        };

        _popupThread.SetApartmentState(ApartmentState.STA);
        _popupThread.Start();
    }

    private void PopupThreadMethod()
    {
        try
        {
            _popupDispatcher = Dispatcher.CurrentDispatcher;

            InitializeWindow();

            // Запускаем диспетчер для этого потока
            Dispatcher.Run();
        }
        catch (Exception)
        {
            // Ignore errors during popup thread execution
        }
    }

    private void InitializeWindow()
    {
        // Создаем контейнер с полупрозрачным фоном для всей области контролы
        var container = new Grid()
        {
            Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)) // Полупрозрачный чёрный фон для всей контролы
        };

        // Добавляем анимацию внутрь контейнера
        var content = _animation.CreateContent();
        container.Children.Add(content);

        // Создаем окно
        _popup = new Window()
        {
            Content = container,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = _targetWidth,
            Height = _targetHeight,
            ShowActivated = false // Не крадем фокус
        };

        // Устанавливаем стили окна как дочернего
        _popup.SourceInitialized += OnSourceInitialized;

        if (!_shouldShow) return;

        _popup.Show();

        // Запускаем анимацию
        StartAnimation();
    }


    private void OnSourceInitialized(object s, EventArgs e)
    {
        _popup.SourceInitialized -= OnSourceInitialized;

        var hwnd = new WindowInteropHelper(_popup).Handle;
        if (hwnd != IntPtr.Zero)
        {
            // Делаем окно инструментальным, неактивируемым и поверх остальных
            var extStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            extStyle |= 0x80u | 0x08000000u | 0x8u; // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, extStyle);

            // Устанавливаем позицию поверх контролы
            NativeMethods.SetWindowPos(hwnd, new IntPtr(-1), // HWND_TOPMOST
                (int)_targetX, (int)_targetY, 0, 0,
                0x1u | 0x4u); // SWP_NOSIZE | SWP_NOZORDER
        }
    }

    private void StartAnimation()
    {
        if (_animation == null) return;

        int updateInterval = _animation.GetUpdatePeriod();

        _animationTimer = new Timer(UpdateAnimation, null, 0, updateInterval);
    }

    private void UpdateAnimation(object state)
    {
        if (_isDisposed || _popupDispatcher == null) return;

        try
        {
            _popupDispatcher.BeginInvoke(() =>
            {
                if (_animation != null && !_isDisposed)
                {
                    _animation.UpdateContent();
                }
            });
        }
        catch (TaskCanceledException)
        {
        }
    }

    public void Hide()
    {
        if (_isDisposed) return;

        _shouldShow = false;

        // Cancel the delay timer to prevent showing after hiding
        _showDelayTimer?.Dispose();

        // Закрываем попап
        _popupDispatcher?.BeginInvoke(() =>
        {
            _popup?.Close();
        });
    }

    public void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;
        _shouldShow = false;

        // Cancel the delay timer to prevent showing after disposal
        _showDelayTimer?.Dispose();
        _showDelayTimer = null;

        _animationTimer?.Dispose();
        _animationTimer = null;

        _animation?.Close();
        _animation = null;

        // Закрываем попап в его собственном потоке
        if (_popupDispatcher != null)
        {
            _popupDispatcher.BeginInvoke(() =>
            {
                if (_popup != null)
                {
                    _popup.Close();
                    _popup = null;
                }
                // Shutdown the dispatcher to exit the thread
                _popupDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            });
        }

        // Ждем завершения потока
        if (_popupThread != null && _popupThread.IsAlive)
        {
            if (!_popupThread.Join(2000)) // Ждем максимум 2 секунды
            {
                try
                {
                    _popupThread.Abort();
                }
                catch (PlatformNotSupportedException)
                {
                    // Фоновый поток; завершаем его диспетчер, если он уже назначен
                    _popupDispatcher?.BeginInvokeShutdown(DispatcherPriority.Background);
                }
            }
        }
    }

}
