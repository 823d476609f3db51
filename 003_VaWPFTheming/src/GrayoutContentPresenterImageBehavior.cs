/*
 * Shows a ContentPresenter's image in gray while the presenter is disabled and restores it when
 * enabled, once the attached GrayOutOnDisabled property is set true. Setting the property wraps a
 * bare ImageSource in an Image, subscribes to IsEnabledChanged and applies the current state once.
 * Later enabled changes go through the same ToggleGrayOut path. Graying swaps the Image's Source
 * for a grayscale wrapper, so the Image itself carries the state between calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VaWPFTheming
{
    public class GrayoutContentPresenterImageBehavior
    {
        #region dependency properties
        public static readonly DependencyProperty GrayOutOnDisabledProperty
            = DependencyProperty.RegisterAttached("GrayOutOnDisabled",
            typeof(bool), typeof(GrayoutContentPresenterImageBehavior), new PropertyMetadata(false, OnGrayOutOnDisabledChanged));

        public static void SetGrayOutOnDisabled(ContentPresenter element, bool value) { element.SetValue(GrayOutOnDisabledProperty, value); }
        public static bool GetGrayOutOnDisabled(ContentPresenter element) { return (bool)element.GetValue(GrayOutOnDisabledProperty); }
        #endregion
        private static void OnGrayOutOnDisabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Any exception is swallowed, so the property then has no visible effect. Content that
            // is not null, an Image or an ImageSource fails the cast below and ends up here.
            try
            {
                ContentPresenter contentPresenter = (ContentPresenter)obj;
                // Unsubscribing first keeps at most one handler per presenter when the property is
                // set true repeatedly; setting it false leaves none.
                contentPresenter.IsEnabledChanged -= OnContentPresenterIsEnabledChanged;
                if ((bool)args.NewValue == true)
                {
                    contentPresenter.IsEnabledChanged += OnContentPresenterIsEnabledChanged;
                }
                // A plain ImageSource becomes an Image drawn at its natural size, giving
                // ToggleGrayOut an Image whose Source it can swap.
                if (!(contentPresenter.Content is Image) && contentPresenter.Content is ImageSource src)
                {
                    Image img = new Image();
                    img.Source = src;
                    img.Stretch = Stretch.None;
                    contentPresenter.Content = img;
                }
                Image img2 = (Image)contentPresenter.Content;
                if (img2 != null)
                {
                    // The current state is applied at once, whatever the new property value, since
                    // IsEnabledChanged only reports later changes.
                    ToggleGrayOut(img2, contentPresenter.IsEnabled);
                }
            }
            catch { }
        }
        private static void OnContentPresenterIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            try
            {
                ContentPresenter contentPresenter = (ContentPresenter)sender;
                Image img = (Image)contentPresenter.Content;
                if (img != null)
                {
                    ToggleGrayOut(img, contentPresenter.IsEnabled);
                }
            }
            catch { }
        }
        /// <summary>
        /// Images flagged by MonikerImageBehavior are skipped. Enabled unwraps the source saved
        /// inside an earlier FormatConvertedBitmap; disabled wraps the bitmap in a grayscale
        /// conversion.
        /// </summary>
        private static void ToggleGrayOut(Image image, bool enabled)
        {
            if (MonikerImageBehavior.GetIsMonikerImage(image) == true)
            {
                //Monikers are rendered correctly by VS
                return;
            }
            if (enabled == true)
            {
                //revert back to previous image (unfortunately it's next to impossible to revert grayed
                //out images as they all lose their transparency after they have been converted to grayscale
                if (image.Source is FormatConvertedBitmap formatconvertedbmp)
                {
                    //get rid of the opacity mask
                    image.Source = formatconvertedbmp.Source;
                    image.OpacityMask = null;
                    image.Opacity = 1;
                }
            }
            else
            {
                //gray out the image
                BitmapImage bitmapimg = null;
                if (image.Source is BitmapImage)
                {
                    bitmapimg = (BitmapImage)image.Source;
                }
                else if (image.Source is BitmapSource bmpsrc)
                {
                    // Other bitmap sources are reloaded as a BitmapImage from the URI string their
                    // ToString returns.
                    bitmapimg = new BitmapImage(new Uri(image.Source.ToString()));
                }
                if (bitmapimg != null)
                {
                    // Gray32Float has no alpha channel, so the original bitmap becomes an opacity
                    // mask to keep its transparent pixels see-through, and 0.7 opacity dims the
                    // result further.
                    image.Source = new FormatConvertedBitmap(bitmapimg, PixelFormats.Gray32Float, null, 0);
                    image.OpacityMask = new ImageBrush(bitmapimg);
                    image.Opacity = 0.7;
                }
            }
        }
        #region constructor
        public GrayoutContentPresenterImageBehavior()
        {
        }
        #endregion
    }
}
