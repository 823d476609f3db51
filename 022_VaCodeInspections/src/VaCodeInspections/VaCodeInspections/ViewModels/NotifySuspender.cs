using System;
using System.ComponentModel;
using System.Reflection;

namespace TelvoVan.VaCodeInspections.ViewModels {

    /// <summary>
    /// Handler to suspend change notification on a <see cref="INotifyPropertyChanged"/> model,
    /// until this instance is disposed.
    /// </summary>
    public class NotifySuspender : IDisposable {

        /// <summary>The model to suspend notifications on.</summary>
        public INotifyPropertyChanged Model {
            get {
                return _model;
            }
        }
        private readonly INotifyPropertyChanged _model;

        /// <summary>Whether the notification of <see cref="Model"/> is being suspended.</summary>
        public bool IsSuspended {
            get {
                return _suspended;
            }
            private set {
                _suspended = value;
            }
        }
        private bool _suspended;

        /// <summary>Event data for the notification.</summary>
        private readonly EventInfo _ev;
        /// <summary>Storage for the notification event.</summary>
        private readonly FieldInfo _evstor;
        /// <summary>Storage for the notification event value.</summary>
        private readonly PropertyChangedEventHandler _evval;

        /// <summary>Constructor that initializes a new suspender for the given <see cref="INotifyPropertyChanged"/> model.</summary>
        /// <param name="model">The model.</param>
        public NotifySuspender(INotifyPropertyChanged model) {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            IsSuspended = false;
            _ev = typeof(INotifyPropertyChanged).GetEvent(nameof(INotifyPropertyChanged.PropertyChanged));
            for (Type t = model.GetType(); t != null && _evstor == null; t = t.BaseType) {
                _evstor = t.GetField(_ev.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (_evstor == null) {
                    //try to look at any PropertyChangedEventHandler fields
                    foreach (FieldInfo field in
                        t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        ) {
                        if (field.FieldType == typeof(PropertyChangedEventHandler)) {
                            _evstor = field;
                            break;
                        }
                    }
                }
            }
            //if we can't find a value, give up
            if (_evstor != null) {
                _evval = _evstor.GetValue(model) as PropertyChangedEventHandler;
                _evstor.SetValue(model, null);
                IsSuspended = true;
            }
        }

        /// <summary>Forces an update of all properties on <see cref="Model"/>.</summary>
        public void ForceUpdate() {
            _evval?.Invoke(Model, new PropertyChangedEventArgs(null));
        }

        /// <summary>Unsuspends the model.</summary>
        public void Unsuspend() {
            if (_evstor != null && _evval != null) {
                if (IsSuspended) {
                    _evstor.SetValue(Model, Delegate.Combine(_evval, _evstor.GetValue(Model) as PropertyChangedEventHandler));
                    IsSuspended = false;
                }
            }
        }

        public void Dispose() {
            Unsuspend();
        }
    }
}
