/*
 * Detaches every PropertyChanged handler from a model through reflection, so property changes made
 * meanwhile notify no one. Unsuspend or Dispose reattaches the saved handlers, which lets a using
 * block bound the suspension. ForceUpdate tells the saved handlers that everything changed.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    /// <summary>
    /// Used to suppress notify-computed properties
    /// </summary>
    public class NotifySuspender : IDisposable
    {
        private readonly EventInfo _eventInfo;
        private readonly FieldInfo _fieldInfo;
        private readonly PropertyChangedEventHandler _originalDelegate;

        public INotifyPropertyChanged Model { get; }

        public bool IsSuspended { get; private set; }

        public NotifySuspender(INotifyPropertyChanged model)
        {
            Model = model ?? throw new ArgumentNullException("model");

            IsSuspended = false;

            _eventInfo = typeof(INotifyPropertyChanged).GetEvent("PropertyChanged");
            // Walks from the runtime type up through its base types and stops at the first match.
            // A field-like event is backed by a field that has the event's name. Otherwise it
            // takes the first non-public instance field of handler type.
            for (var type = model.GetType(); type != null && _fieldInfo == null; type = type.BaseType)
            {
                _fieldInfo = type.GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance);

                if (_fieldInfo == null)
                {
                    foreach (var pi in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (pi.FieldType == typeof(PropertyChangedEventHandler))
                        {
                            _fieldInfo = pi;
                            break;
                        }
                    }
                }
            }

            // If no backing field is found, nothing is suspended and IsSuspended stays false.
            if (_fieldInfo != null)
            {
                _originalDelegate = _fieldInfo.GetValue(model) as PropertyChangedEventHandler;
                _fieldInfo.SetValue(model, null);
                IsSuspended = true;
            }
        }

        public void ForceUpdate()
        {
            if (_originalDelegate != null)
            {
                // A null property name signals that all properties changed, so bound views refresh
                // everything.
                _originalDelegate(Model, new PropertyChangedEventArgs(null));
            }
        }

        public void Unsuspend()
        {
            // If the model had no handlers at construction, nothing is restored and IsSuspended
            // stays true.
            if (_fieldInfo != null && _originalDelegate != null && IsSuspended)
            {
                // Puts the saved handlers first and keeps any handlers subscribed during the
                // suspension after them.
                _fieldInfo.SetValue(Model, Delegate.Combine(_originalDelegate, _fieldInfo.GetValue(Model) as PropertyChangedEventHandler));
                IsSuspended = false;
            }
        }

        public void Dispose()
        {
            Unsuspend();
        }
    }
}
