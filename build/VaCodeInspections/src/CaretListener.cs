using System;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections.ViewModels
{
    /// <summary>Follows a view's caret; PositionChangedFiltered fires once the caret has rested for a moment.</summary>
    internal sealed class CaretListener : IDisposable
    {
        private ITextView _view;
        private readonly DispatcherTimer _timer;
        private CaretPositionChangedEventArgs _last;

        public event EventHandler<CaretPositionChangedEventArgs> PositionChangedFiltered;

        public bool Enabled { get; set; } = true;

        public CaretListener(ITextView view)
        {
            _view = view;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += OnTick;
            _view.Caret.PositionChanged += OnPositionChanged;
        }

        private void OnPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (!Enabled)
                return;
            _last = e;
            _timer.Stop();
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _timer.Stop();
            if (Enabled && _last != null)
                PositionChangedFiltered?.Invoke(this, _last);
        }

        public void Dispose()
        {
            _timer.Stop();
            if (_view != null)
                _view.Caret.PositionChanged -= OnPositionChanged;
            _view = null;
        }
    }
}
