/*
 * Turns a help HTML fragment into a factory for tooltip content. Regular expressions run once, up
 * front. They take the text of the first <p> element, the image links (an <a> wrapping an <img>)
 * inside that paragraph, and every <img> anywhere whose src does not appear inside any anchor.
 * Each call of the returned delegate builds a new StackPanel from the captured results: wrapped
 * text, then the standalone images, then the icon links. This lets each tooltip get its own
 * element tree.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using VAOpsWinNet;

public static class HtmlTooltipParser
{
    public static Func<UIElement> ParseHtmlToTooltip(string html, string basePath)
    {
        string cleanText = null;
        var linksWithIcons = new List<Tuple<string, string>>();
        var standaloneImages = new List<string>();

        // 1. Extract content inside the FIRST <p> tag, ignoring attributes
        var pMatch = Regex.Match(html, @"<p\b[^>]*>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string pContent = null;
        if (pMatch.Success)
        {
            pContent = pMatch.Groups[1].Value;
            // Strip tags for the text content
            cleanText = Regex.Replace(pContent, "<.*?>", "").Trim();
            
            // Extract <a> tags with <img> icons inside this <p>
            foreach (Match m in Regex.Matches(pContent, @"<a\s+[^>]*href\s*=\s*[""'](.*?)[""'][^>]*>\s*<img\s+[^>]*src\s*=\s*[""'](.*?)[""'][^>]*>\s*</a>", RegexOptions.IgnoreCase))
            {
                linksWithIcons.Add(new Tuple<string, string>(m.Groups[1].Value, m.Groups[2].Value));
            }
        }

        // 2. Extract all <img> tags and identify standalone ones (not in <a>)
        var imgMatches = Regex.Matches(html, @"<img\s+[^>]*src\s*=\s*[""'](.*?)[""'][^>]*>", RegexOptions.IgnoreCase);
        var inAnchorSrcs = new HashSet<string>();
        // Collects src values of images inside any anchor in the whole document. Because matching
        // is by src string, a standalone image that shares a src with an anchored one is also left
        // out.
        foreach (Match m in Regex.Matches(html, @"<a\s+[^>]*>.*?<img\s+[^>]*src\s*=\s*[""'](.*?)[""'][^>]*>.*?</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            inAnchorSrcs.Add(m.Groups[1].Value);
        }

        foreach (Match m in imgMatches)
        {
            string src = m.Groups[1].Value;
            if (!inAnchorSrcs.Contains(src))
            {
                standaloneImages.Add(src);
            }
        }

        return () => {
            var sp = new StackPanel { 
                Orientation = Orientation.Vertical, 
                Margin = new Thickness(5),
                MaxWidth = 400,
                UseLayoutRounding = true
            };

            // Add text
            if (!string.IsNullOrWhiteSpace(cleanText))
            {
                sp.Children.Add(new TextBlock { Text = WebUtility.HtmlDecode(cleanText), TextWrapping = TextWrapping.Wrap });
            }

            // Add standalone images
            foreach (var src in standaloneImages)
            {
                var img = CreateImage(src, basePath);
                img.Margin = new Thickness(0, 5, 0, 0);
                sp.Children.Add(img);
            }

            // Add images found inside <a> with their links
            foreach (var item in linksWithIcons)
            {
                string linkUrl = item.Item1;
                string iconSrc = item.Item2;

                UIElement iconElement;
                // Icons whose src contains "external-link" are drawn as a vector element. Its
                // stroke is bound to the "VsToolTipText" resource by resource reference, so it
                // follows the tooltip text color.
                if (iconSrc.Contains("external-link"))
                {
                    iconElement = Utils.CreateExternalLinkElement(p => p.SetResourceReference(Shape.StrokeProperty, "VsToolTipText"), true);
                    if (iconElement is FrameworkElement fe)
                    {
                        fe.Width = 16;
                        fe.Height = 16;
                    }
                }
                else
                {
                    iconElement = CreateImage(iconSrc, basePath, 16, 16);
                }

                var hl = new Hyperlink {
                    NavigateUri = new Uri(new Uri(basePath + System.IO.Path.DirectorySeparatorChar), linkUrl),
                    TextDecorations = null // Disable the hyperlink-specific underline
                };

                hl.RequestNavigate += (s, e) => Utils.NavigateUri(e.Uri);

                hl.Inlines.Add(new InlineUIContainer(iconElement));
                sp.Children.Add(new TextBlock { Inlines = { hl } });
            }

            return sp;
        };
    }

    /// <summary>
    /// Resolves src against basePath, turning forward slashes into backslashes. Any failure, or a
    /// file that does not exist, leaves an Image with no source. A positive width or height is
    /// still applied.
    /// </summary>
    private static Image CreateImage(string src, string basePath, int width = 0, int height = 0)
    {
        var img = new Image();
        try
        {
            // Normalize path separators
            string relativePath = src.Replace("/", @"\");
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, relativePath));
            
            if (System.IO.File.Exists(fullPath))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(fullPath);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. IgnoreImageCache forces a fresh read when the same path is loaded
                // again.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();
                img.Source = bitmap;
                // Stretch.None shows the bitmap at its natural size unless the width and height
                // given by the caller constrain it.
                img.Stretch = Stretch.None;
            }
        }
        catch { }

        if (width > 0)
            img.Width = width;
        if (height > 0)
            img.Height = height;

        return img;
    }
}
