/*
 * Presents a PageControl's properties to WPF binding as a dynamic property set through
 * ICustomTypeDescriptor. GetProperties builds descriptors once, caches them, and returns the
 * cached collection afterwards. It draws on properties declared on PageControl and on the concrete
 * page type, plus the page context's default constants known to the page's ODC. Changes reported
 * by ODC are re-raised as PropertyChanged. A dependency map, filled from
 * PropertyAffectedBy/PropertyAffects attributes or by AddPropertyDependencies, makes one change
 * raise events for related names as well. The ODC subscription is deferred through OnPageSetup
 * until ODC exists. OnPageCleanup unhooks both events, clears the caches and drops all listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;

namespace VAOpsWinNet
{
#pragma warning disable CS0067
    public class PageObjectModel : ICustomTypeDescriptor, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public PageObjectModel(PageControl page)
        {
            _cleared = false;
            _page = page;
            _propertiesComputed = false;
            _dependencies = new Dictionary<string, HashSet<string>>();
            // When ODC is not ready, hookup waits for the page's OnPageSetup event; otherwise it
            // happens now. _page is assigned first so OnPageSetup uses it.
            if (_page.ODC == null)
            {
                _page.OnPageSetup += OnPageSetup;
            }
            else
            {
                OnPageSetup(page, EventArgs.Empty);
            }
        }

        public bool AllowNonBindableProperties { get; set; }

        public PageControl Page => _page;

        /// <summary>
        /// Unsubscribes itself, so it runs once per model. The sender is used only when _page is
        /// null.
        /// </summary>
        private void OnPageSetup(object sender, EventArgs e)
        {
            if (_page == null)
                _page = sender as PageControl;

            if (_page != null)
            {
                _page.OnPageSetup -= OnPageSetup;
                _page.ODC.PropertyChanged += OnPropertyChanged;
                _page.OnPageCleanup += OnPageCleanup;
            }
        }

        /// <summary>
        /// After this _page is null: the indexer returns null, its setter does nothing, and all
        /// PropertyChanged subscribers are dropped. _propertiesComputed is left as is, so
        /// GetProperties keeps returning the same, now emptied, collection.
        /// </summary>
        private void OnPageCleanup(object sender, EventArgs e)
        {
            if (_page == null)
                _page = sender as PageControl;

            if (_page != null)
            {
                _page.OnPageCleanup -= OnPageCleanup;
                _page.ODC.PropertyChanged -= OnPropertyChanged;
                _page = null;
            }

            _properties?.Clear();
            _dependencies?.Clear();

            _cleared = true;
            PropertyChanged = null;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e, 0);
        }

        /// <summary>
        /// Raises the event for the name, then recursively for each dependent. The depth limit ends
        /// cycles. With A affecting B and B affecting A, a change to A raises 11 events, at depths
        /// 0 through 10, and then stops.
        /// </summary>
        private void RaisePropertyChanged(PropertyChangedEventArgs e, int depth)
        {
            PropertyChanged?.Invoke(this, e);

            if (depth < 10 && _dependencies.TryGetValue(e.PropertyName, out var related))
            {
                foreach (var relatedName in related)
                {
                    RaisePropertyChanged(new PropertyChangedEventArgs(relatedName), depth + 1);
                }
            }
        }

        internal void NotifyPropertyChanged(string name)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(name), 0);
        }

        /// <summary>
        /// Passes int.MaxValue as depth so no dependents cascade, since every property is raised
        /// directly. "Item[]" is the name WPF uses to refresh bindings through the indexer. This
        /// call also builds the descriptor cache if it does not exist yet.
        /// </summary>
        internal void NotifyAllPropertiesChanged()
        {
            foreach (var item in GetProperties())
            {
                if (item is PropertyDescriptor pd)
                {
                    RaisePropertyChanged(new PropertyChangedEventArgs(pd.Name), int.MaxValue);
                }
            }

            RaisePropertyChanged(new PropertyChangedEventArgs("Item[]"), int.MaxValue);
        }

        #region ICustomTypeDescriptor implementation

        /// <summary>
        /// Apart from properties, descriptor queries defer to TypeDescriptor, mostly by runtime
        /// type, and attributes are always empty.
        /// </summary>
        public AttributeCollection GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        public string GetClassName()
        {
            return this.GetType().Name;
        }

        public string GetComponentName()
        {
            return null;
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this.GetType());
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this.GetType());
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this.GetType());
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this.GetType());
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this.GetType(), attributes);
        }

        /// <summary>
        /// [PropertyAffectedBy] on X registers X as a dependent of each listed name, so a change to
        /// a listed property also raises X. [PropertyAffects] on X registers the listed names as
        /// dependents of X. A null PropertyInfo adds nothing.
        /// </summary>
        private void ResolveDependencyAttributes(PropertyInfo propInfo)
        {
            if (propInfo != null)
            {
                foreach (var attr in propInfo.GetCustomAttributes(true))
                {
                    if (attr is PropertyAffectedByAttribute affected)
                    {
                        foreach (var affectedBy in affected.PropertyNames)
                        {
                            AddPropertyDependencies(affectedBy, propInfo.Name);
                        }
                    }
                    else if (attr is PropertyAffectsAttribute affects)
                    {
                        AddPropertyDependencies(propInfo.Name, affects.PropertyNames);
                    }
                }
            }
        }

        private void ResolveDependencyAttributes(PropertyDescriptor pd)
        {
            ResolveDependencyAttributes(pd.ComponentType.GetProperty(pd.Name, System.Reflection.BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        }

        /// <summary>
        /// Only the first call computes, so AllowNonBindableProperties must be set before it. _page
        /// must be non-null at that point. If no descriptor has been added at all, null is
        /// returned.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            if (_propertiesComputed)
                return _properties;

            var infos = new List<PropertyInfo>();
            // DeclaredOnly keeps only properties declared on PageControl itself and on the
            // concrete type, so classes between them contribute none.
            infos.AddRange(typeof(PageControl).GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
            infos.AddRange(_page.GetType().GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

            foreach (var info in infos)
            {
                if (!AllowNonBindableProperties)
                {
                    var bindable = Attribute.GetCustomAttribute(info, typeof(BindableAttribute)) as BindableAttribute;
                    // Properties with no BindableAttribute are kept; only an explicit
                    // Bindable(false) excludes them.
                    if (bindable?.Bindable == false)
                        continue;
                }

                if (_page.AllowProperty(info.Name, info.DeclaringType))
                {
                    // Reads and writes go straight to the page through reflection, and the
                    // attribute scan registers any dependencies.
                    AddPropertyDescriptor(new PropertyInfoDescriptor(info, _page));
                    ResolveDependencyAttributes(info);
                }
            }

            if (_page.ODC != null)
            {
                // A constant becomes a property only if ODC reports a value type for it and the
                // page allows it; values go through the model's indexer.
                foreach (var property in _page.Context.DefaultConstants)
                {
                    if (_page.ODC.TryGetType(property, out var valueType) && _page.AllowProperty(property, typeof(OptionsDataContext)))
                    {
                        AddPropertyDescriptor(new PageModelPropertyDescriptor(property, valueType, this));
                    }
                }
            }

            _propertiesComputed = true;

            return _properties;
        }

        /// <summary>
        /// Maps a source name to names raised after it. The set is created on first use, duplicates
        /// collapse, and a null array adds nothing.
        /// </summary>
        public void AddPropertyDependencies(string propertyName, params string[] properties)
        {
            if (properties != null)
            {
                if (!_dependencies.TryGetValue(propertyName, out var dependents))
                {
                    dependents = new HashSet<string>();
                    _dependencies[propertyName] = dependents;
                }

                foreach (var property in properties)
                {
                    dependents.Add(property);
                }
            }
        }

        /// <summary>
        /// Descriptors added before the first GetProperties call end up ahead of the page's own.
        /// Names are not checked for duplicates.
        /// </summary>
        public void AddPropertyDescriptor(PropertyDescriptor pd)
        {
            if (_properties == null)
            {
                _properties = new PropertyDescriptorCollection(new PropertyDescriptor[] { pd });
            }
            else
            {
                _properties.Add(pd);
            }
        }

        /// <summary>
        /// A null getter reads as null and a null setter ignores writes, although the descriptor
        /// still reports itself as writable.
        /// </summary>
        public void AddCustomProperty<T>(string name, Func<T> getter, Action<T> setter)
        {
            AddPropertyDescriptor(new GenericPropertyDescriptor<T>(name, getter, setter));
        }

        /// <summary>
        /// Removes only descriptors created by AddCustomProperty, for any T. Page-backed or
        /// constant-backed names return false. The name match is case-sensitive.
        /// </summary>
        public bool RemoveCustomProperty(string name)
        {
            if (_properties != null)
            {
                var descriptor = _properties.Find(name, false);
                if (descriptor != null)
                {
                    var genericProperty = descriptor.GetType();

                    if (genericProperty.IsGenericType)
                    {
                        var genericParent = genericProperty.GetGenericTypeDefinition();

                        if (genericParent == typeof(GenericPropertyDescriptor<>))
                        {
                            _properties.Remove(descriptor);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Forwards to the page's TryGetProperty/SetProperty; a missing property reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (_page != null && _page.TryGetProperty<object>(propertyName, out var value))
                {
                    return value;
                }

                return null;
            }
            set
            {
                if (_page != null)
                {
                    _page.SetProperty<object>(propertyName, value);
                }
            }
        }

        /// <summary>
        /// The attribute filter is ignored, and the full cached collection is returned.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        /// <summary>
        /// Descriptors therefore receive the model as their component. PageModelPropertyDescriptor
        /// depends on this, while PropertyInfoDescriptor uses its own page reference instead.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        #endregion

        #region Private properties and methods

        private static void DebugPrintValue(string message)
        {
        }

        /// <summary>
        /// Holds the page through a WeakReference, so the descriptor does not keep it alive. Once
        /// the page is collected, reads return null and writes do nothing. Any exception from the
        /// property getter or setter is swallowed, giving null or an ignored write.
        /// </summary>
        private class PropertyInfoDescriptor : PropertyDescriptorBase
        {
            private PropertyInfo _info;
            private WeakReference _source;

            public PropertyInfoDescriptor(PropertyInfo info, object source) : base(info.Name, info.PropertyType)
            {
                _source = new WeakReference(source);
                _info = info;
            }

            public override bool IsReadOnly => !_info.CanWrite;
            public override object GetValue(object component)
            {
                var source = _source.Target;
                if (source != null)
                {
                    try
                    {
                        return _info.GetValue(source, null);
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }

            public override void SetValue(object component, object value)
            {
                var source = _source.Target;
                if (source != null)
                {
                    try
                    {
                        PageObjectModel.DebugPrintValue($"#OPTS: PAGE property SET {Name}: {value}");
                        _info.SetValue(source, value, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Redirects each call to the model's page. A component that is not a PageObjectModel, or a
        /// model after cleanup, passes null to the wrapped descriptor.
        /// </summary>
        private class PropertyDescriptorWrapper : PropertyDescriptor
        {
            private PropertyDescriptor _source;

            public PropertyDescriptorWrapper(PropertyDescriptor source) : base(source)
            {
                _source = source;
            }

            public override Type ComponentType => typeof(PageObjectModel);
            public override bool IsReadOnly => _source.IsReadOnly;
            public override Type PropertyType => _source.PropertyType;

            public override bool CanResetValue(object component)
            {
                return _source.CanResetValue((component as PageObjectModel)?._page);
            }

            public override object GetValue(object component)
            {
                return _source.GetValue((component as PageObjectModel)?._page);
            }

            public override void ResetValue(object component)
            {
                _source.ResetValue((component as PageObjectModel)?._page);
            }

            public override void SetValue(object component, object value)
            {
                _source.SetValue((component as PageObjectModel)?._page, value);
            }

            public override bool ShouldSerializeValue(object component)
            {
                return _source.ShouldSerializeValue((component as PageObjectModel)?._page);
            }
        }

        private class GenericPropertyDescriptor<T> : PropertyDescriptorBase
        {
            private Func<T> _getter;
            private Action<T> _setter;

            public GenericPropertyDescriptor(string name, Func<T> getter, Action<T> setter) : base(name, typeof(T))
            {
                _getter = getter;
                _setter = setter;
            }

            public override object GetValue(object component)
            {
                return _getter != null ? _getter() : null;
            }

            public override void SetValue(object component, object value)
            {
                PageObjectModel.DebugPrintValue($"#OPTS: GENERIC property SET {Name}: {value}");
                _setter?.Invoke(value.ChangeType<T>());
            }
        }

        /// <summary>
        /// Goes through the model's indexer, so reads and writes reach the page's
        /// TryGetProperty/SetProperty. Components of any other type read as null and ignore writes.
        /// </summary>
        private class PageModelPropertyDescriptor : PropertyDescriptorBase
        {
            private readonly PageObjectModel _model;

            public PageModelPropertyDescriptor(string name, Type propertyType, PageObjectModel model) : base(name, propertyType)
            {
                _model = model;
            }

            public override object GetValue(object component)
            {
                if (component is PageObjectModel model)
                {
                    return model[Name];
                }

                return null;
            }

            public override void SetValue(object component, object value)
            {
                if (component is PageObjectModel model)
                {
                    model[Name] = value;
                }
            }
        }


        /// <summary>
        /// Defaults are writable, never resettable and never serialized, with no attributes.
        /// GetValue throws unless overridden.
        /// </summary>
        private abstract class PropertyDescriptorBase : PropertyDescriptor
        {
            private readonly Type _propertyType;

            public PropertyDescriptorBase(string name, Type propertyType) : base(name, null)
            {
                _propertyType = propertyType;
            }

            public override Type ComponentType => typeof(PageObjectModel);
            public override bool IsReadOnly => false;
            public override Type PropertyType => _propertyType;

            public override bool CanResetValue(object component)
            {
                return false;
            }

            public override object GetValue(object component)
            {
                throw new NotImplementedException("Not implemented 'GetValue' method!");
            }

            public override void ResetValue(object component)
            {
            }

            public override void SetValue(object component, object value)
            {
                // Because IsReadOnly is false here, a subclass that does not override SetValue
                // throws; one that reports read-only gets a silent no-op.
                if (!IsReadOnly)
                {
                    throw new NotImplementedException("Not implemented 'SetValue' method!");
                }
            }

            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Null until the first descriptor is added; also returned as the cached result.
        /// </summary>
        private PropertyDescriptorCollection _properties;
        /// <summary>
        /// Source property name to the names raised after it by RaisePropertyChanged.
        /// </summary>
        private Dictionary<string, HashSet<string>> _dependencies;
        private bool _propertiesComputed;
        private PageControl _page;
        private bool _cleared;

        #endregion
    }
#pragma warning restore CS0067
}
