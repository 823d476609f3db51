/*
 * Holds any object in a bindable Data property; being a Freezable, it can be declared as a
 * resource and referenced where a binding cannot reach the source directly.
 */
using System.Windows;

namespace VaWPFTheming
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Runs ThemeContext.EnsureAssemblyLoaded once, before the first BindingProxy is used.
        /// </summary>
        static BindingProxy()
        {
            ThemeContext.EnsureAssemblyLoaded();
        }
        #region Overrides of Freezable
        /// <summary>
        /// Freezable needs this factory to create copies when cloning or freezing.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
        #endregion
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object),
              typeof(BindingProxy), new UIPropertyMetadata(null));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
