using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Core.Imaging;
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist {
    // Helpers used to fix and improve the VS 2017 version of quick info
    internal class VsQIContentHelper {

        public interface IReflected {
            object ReflectedObject { get; }
        }

        [Flags]
        internal enum ElementTypes : int {
            None = 0,
            String = 1,
            TextBuffer = 2,
            Container = 4,
            ImageElement = 8,
            TextElement = 16,
            TextRun = 32,
            ThematicBreakElement = 64,
            AllMask = 255,
            NonAdornmentsMask = 3,
            AdornmentsMask = 252,
        }

        internal static object Unwrap<T>( T ns ) {
            var ihv = ns as IReflected;
            if( ihv != null ) {
                return ihv.ReflectedObject;
            }
            return ns;
        }

        internal static object CreateThematicBreakElement2() {
            return Unwrap( new ThematicBreakElement() );
        }

        internal static object CreateContainerElement2( ContainerElementStyle style, IEnumerable<object> elements ) {
            return Unwrap( new ContainerElement( style, elements ) );
        }

        internal static object CreateContainerElementFromFlags( bool stacked, bool verticalPadding, IEnumerable<object> elements ) {
            ContainerElementStyle cs = ContainerElementStyle.Wrapped;
            if( stacked ) cs |= ContainerElementStyle.Stacked;
            if( verticalPadding ) cs |= ContainerElementStyle.VerticalPadding;
            return Unwrap( new ContainerElement( cs, elements ) );
        }

        internal static object CreateContainerElementWithParams( ContainerElementStyle style, params object[] elements ) {
            return Unwrap( new ContainerElement( style, elements ) );
        }

        // VS doesn't accept extended formatting tags
        internal static object CreateClassifiedTextElement2( IEnumerable<ClassifiedTextRun> runs ) {
            return Unwrap( new ClassifiedTextElement( runs ) );
        }

        internal static object CreateClassifiedTextElementFromObjects( IEnumerable<object> runs ) {
            List<ClassifiedTextRun> ctr = new List<ClassifiedTextRun>();
            foreach( var a in runs ) {
                ctr.Add( a as ClassifiedTextRun );
            }
            return Unwrap( new ClassifiedTextElement( (IEnumerable<ClassifiedTextRun>)ctr ) );
        }

        // VS doesn't accept extended formatting tags
        internal static object CreateClassifiedTextElementFromRuns( params ClassifiedTextRun[] runs ) {
            return Unwrap( new ClassifiedTextElement( runs ) );
        }
        
        /// <summary>
        /// Create classified run even though VS might not want to support the formatting options directly in the quickinfo section.
        /// </summary>
        internal static object CreateClassifiedTextRunWithFlags( string classificationTypeName, string text, System.Action navigationAction, string tooltip, 
                                  bool bold, bool italic, bool underline, bool useClassificationFont, bool useClassificationStyle ) {
            var style = ClassifiedTextRunStyle.Plain;
            if( bold ) style |= ClassifiedTextRunStyle.Bold;
            if( italic ) style |= ClassifiedTextRunStyle.Italic;
            if( underline ) style |= ClassifiedTextRunStyle.Underline;
            if( useClassificationFont ) style |= ClassifiedTextRunStyle.UseClassificationFont;
            if( useClassificationStyle ) style |= ClassifiedTextRunStyle.UseClassificationStyle;
            return CreateClassifiedTextRun2(classificationTypeName, text, navigationAction, tooltip, style);
        }

        internal static object CreateClassifiedTextRun2( string ct, string text, System.Action na, string tt = null, ClassifiedTextRunStyle s = default(ClassifiedTextRunStyle) ) {
            return Unwrap( new ClassifiedTextRun( ct, text, na, tt, s ) );
        }
        
        internal static object CreateStyledClassifiedTextRun( string classificationName, string text, ClassifiedTextRunStyle style ) {
            return Unwrap( new ClassifiedTextRun( classificationName, text, style ) );
        }

        internal static object CreateHyperlinkElement2( string text, string tooltip, System.Action navigationAction ) {
            return Unwrap( ClassifiedTextElement.CreateHyperlink( text, tooltip, navigationAction ) );
        }

        internal static object CreatePlainTextElement2( string text ) {
            return Unwrap( ClassifiedTextElement.CreatePlainText( text ) );
        }

        internal static object CreateImageElement2( ImageId imageId ) {
            return Unwrap( new ImageElement( imageId ) );
        }

        #region Classes and Types
        [Export(typeof(IVaTextAdornmentElementFactory))]
        internal sealed class VaTextAdornmentElementFactory : IVaTextAdornmentElementFactory {
            /// <inheritdoc />
            public object CreateThematicBreakElement( ) {
                return VsQIContentHelper.CreateThematicBreakElement2();
            }

            /// <inheritdoc />
            public object CreateContainerElement( bool stacked, bool verticalPadding, IEnumerable<object> elements ) {
                return CreateContainerElementFromFlags( stacked, verticalPadding, elements );
            }

            /// <inheritdoc />
            public object CreateClassifiedTextElement( IEnumerable<object> runs ) {
                return CreateClassifiedTextElementFromObjects(runs);
            }


            /// <inheritdoc />
            public object CreateClassifiedTextRun( string classificationTypeName, string text, Action navigationAction, string tooltip, bool bold, bool italic, bool underline, bool useClassificationFont, bool useClassificationStyle ) {
                return CreateClassifiedTextRunWithFlags( classificationTypeName, text, navigationAction, tooltip, bold, italic, underline, useClassificationFont, useClassificationStyle );
            }

            /// <inheritdoc />
            public object CreateHyperlinkElement( string text, string tooltip, Action navigationAction ) {
                return CreateHyperlinkElement2( text, tooltip, navigationAction );
            }
            
            /// <inheritdoc />
            public object CreatePlainTextElement( string text ) {
                return CreatePlainTextElement2( text );
            }

            /// <inheritdoc />
            public TView CreateViewElement<TView>( ITextView textView, object model ) where TView : class {
                return CreateViewElementFor<TView>( textView, model );
            }
            
            /// <inheritdoc />
            public object CreateImageElement( Guid guid, int id ) {
                return CreateImageElement2( new ImageId( guid, id ) );
            }
        }


        internal static bool TryCreateViewElement<TView>(ITextView textView, object model, out TView viewElement)
            where TView : class
        {
            viewElement = CreateViewElementFor<TView>( textView, model );
            return viewElement != null;
        }
        
        internal static TView CreateViewElementFor<TView>( ITextView textView, object model ) where TView : class{
            ThreadHelper.ThrowIfNotOnUIThread( "CreateViewElement" );
            
            try {
                if (VaExportProvider.TryGetService<IViewElementFactoryService>(out IViewElementFactoryService factoryService)) {
                    return factoryService.CreateViewElement<TView>( textView, model );
                }
            } catch {
                // ignore
            }
            return default(TView);
        }

        /// <summary>
        /// Determine the corresponding .NET type that represents <paramref name="elementType" />
        /// </summary>
        /// <param name="elementType">An item in the <see cref="ElementTypes" /> enumeration to map to a .NET type</param>
        /// <returns>The .NET type corresponding with <paramref name="elementType" /> or null if it can't be determined</returns>
        public static Type GetElementClrType(ElementTypes elementType) {
            switch (elementType) {
                case ElementTypes.String:
                    return typeof(string);
                case ElementTypes.TextBuffer:
                    return typeof(ITextBuffer);
                case ElementTypes.Container:
                    return typeof(ContainerElement);
                case ElementTypes.ImageElement:
                    return typeof(ImageElement);
                case ElementTypes.TextElement:
                    return typeof(ClassifiedTextElement);
                case ElementTypes.TextRun:
                    return typeof(ClassifiedTextRun);
                case ElementTypes.ThematicBreakElement:
                    return typeof(ThematicBreakElement);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Is the specified <paramref name="toCheck"/> assignable from the corresponding type for <paramref name="elementType"/>?
        /// </summary>
        /// <param name="elementType">An item in the <see cref="ElementTypes"/> enumeration to map to a .NET type</param>
        /// <param name="toCheck">The type to check</param>
        /// <returns>Returns true if the type corresponding with <paramref name="elementType"/> is assignable from <paramref name="toCheck"/>,
        /// otherwise it returns false</returns>
        internal static bool IsElementTypeAssignable(ElementTypes elementType, Type toCheck) {
            var elemType = GetElementClrType(elementType);
            return elemType?.IsAssignableFrom(toCheck) ?? false;
        }

        /// <summary>
        /// Determines if the supplied type is one of the VS 2017 or greater QI adornment types. If 
        /// <paramref name="type"/> is null, the method return false. 
        /// </summary>
        /// <param name="type">The type to check against the VS adornment types</param>
        /// <returns>Returns true if the <paramref name="type"/> is a VS 2017 or greater adornment, otherwise
        /// it returns false</returns>
        internal static bool IsAdornmentType(Type type = null) {
            if (type is null)
                return false;

            return type.FullName.StartsWith("Microsoft.VisualStudio.Text.Adornments.");
        }

        /// <summary>
        /// If the supplied <paramref name="obj"/> is a <see cref="ContainerElement"/> sets <paramref name="control"/> to <paramref name="obj"/> 
        /// and returns true, otherwise it sets <paramref name="control"/> to null and returns false.
        /// </summary>
        /// <param name="obj">The object to check</param>
        /// <param name="control">The object cast to a <see cref="ContainerElement"/> if the result of the
        /// cast was successful, otherwise it is set to null.</param>
        /// <returns>Returns true if <paramref name="obj"/> is a <see cref="ContainerElement"/>, otherwise it returns false</returns>
        internal static bool TryGetContainerElement(object obj, out ContainerElement control) {
            return (control = obj as ContainerElement) != null;
        }

        /// <summary>
        /// If the supplied <paramref name="obj"/> is a <see cref="ClassifiedTextElement"/> sets <paramref name="control"/> to <paramref name="obj"/> 
        /// and returns true, otherwise it sets <paramref name="control"/> to null and returns false.
        /// </summary>
        /// <param name="obj">The object to check</param>
        /// <param name="control">The object cast to a <see cref="ClassifiedTextElement"/> if the result of the
        /// cast was successful, otherwise it is set to null.</param>
        /// <returns>Returns true if <paramref name="obj"/> is a <see cref="ClassifiedTextElement"/>, otherwise it returns false</returns>
        internal static bool TryGetClassifiedTextElement(object obj, out ClassifiedTextElement control) {
            return (control = obj as ClassifiedTextElement) != null;
        }

        /// <summary>
        /// If the supplied <paramref name="obj"/> is a <see cref="ClassifiedTextRun"/> sets <paramref name="control"/> to <paramref name="obj"/> 
        /// and returns true, otherwise it sets <paramref name="control"/> to null and returns false.
        /// </summary>
        /// <param name="obj">The object to check</param>
        /// <param name="control">The object cast to a <see cref="ClassifiedTextRun"/> if the result of the
        /// cast was successful, otherwise it is set to null.</param>
        /// <returns>Returns true if <paramref name="obj"/> is a <see cref="ClassifiedTextRun"/>, otherwise it returns false</returns>
        internal static bool TryGetClassifiedTextRun(object obj, out ClassifiedTextRun control) {
            return (control = obj as ClassifiedTextRun) != null;
        }

        /// <summary>
        /// Determines whether the supplied <paramref name="obj"/> is a <see cref="ThematicBreakElement"/>.
        /// </summary>
        /// <param name="obj">The object to check</param>
        /// <returns>Returns true if <paramref name="obj"/> is a <see cref="ThematicBreakElement"/>, otherwise it returns false</returns>
        internal static bool IsThematicBreakElement2(object obj) {
            return obj is ThematicBreakElement;
        }

        /// <summary>
        /// If the supplied <paramref name="obj"/> is a <see cref="ImageElement"/> sets <paramref name="control"/> to <paramref name="obj"/> 
        /// and returns true, otherwise it sets <paramref name="control"/> to null and returns false.
        /// </summary>
        /// <param name="obj">The object to check</param>
        /// <param name="control">The object cast to a <see cref="ImageElement"/> if the result of the
        /// cast was successful, otherwise it is set to null.</param>
        /// <returns>Returns true if <paramref name="obj"/> is a <see cref="ImageElement"/>, otherwise it returns false</returns>
        internal static bool TryGetImageElement(object obj, out ImageElement control) {
            return (control = obj as ImageElement) != null;
        }


        internal static bool IsQIUsingAdornments {
            get {
                try {
                    const int AdornmentsSupportMinMajorVer = 15; // VS 2017, 16 = VS 2019

                    return VaQuickInfoUtils.IdeVersion.Major >= AdornmentsSupportMinMajorVer;
                } catch {
                    // ignore
                }
                return false;
            }
        }

        #endregion
        #region Element Helpers

        /// <summary>
        /// Enumerate the text found in a VS 15 <see cref="Microsoft.VisualStudio.Text.Adornments.ClassifiedTextRun"/> or <see cref="Microsoft.VisualStudio.Text.Adornments.ClassifiedTextElement"/> or 
        /// <see cref="Microsoft.VisualStudio.Text.Adornments.ContainerElement"/> or string/<see cref="IEnumerable"/> of objects (where the object's <see cref="object.ToString"/> 
        /// is used). 
        /// </summary>
        /// <param name="source">The optional object to use as the root of the tree.</param>
        /// <param name="includeStacking">True to break down the VS adornment elements, False otherwise. The default
        /// is True.</param>
        /// <param name="includeReflection">True to search the "Text" property or "GetText" method of unknown objects, False otherwise. 
        /// The default is True.</param>
        /// <returns>Returns a sequences of strings corresponding to each string component in the tree rooted from <paramref name="source"/></returns>
        internal static IEnumerable<string> EnumerateTextLines(object source, bool includeStacking = true, bool includeReflection = true)
        {
            if (source is null)
                yield break;

            if (source is string text) {
                yield return text;
            } else if (source is ITextBuffer buffer) {
                yield return buffer.CurrentSnapshot.GetText();
            } else if (source is IEnumerable enumerable) {
                foreach (var element in enumerable) {
                    foreach (var line in EnumerateTextLines(element, includeStacking, includeReflection)) {
                        yield return line;
                    }
                }
            } else if (source is ITextSnapshot textSnapshot) {
                yield return textSnapshot.GetText();
            } else if (source is ITextSnapshotLine textSnapshotLine) {
                yield return textSnapshotLine.GetText();
            } else {
                var type = source.GetType();
                if (includeStacking && IsQIUsingAdornments && IsAdornmentType(type)) {
                    // Handle the VS 2017/2019/2022 objects we are interested in rather than relying on reflection
                    if (IsThematicBreakElement2(source)) {
                        // do nothing
                    } else if (TryGetClassifiedTextRun(source, out var run)) {
                        yield return run.Text;
                    } else if (TryGetClassifiedTextElement(source, out var classTextElement)) {
                        foreach (var run1 in classTextElement.Runs) {
                            yield return run1.Text;
                        }
                    } else if (TryGetContainerElement(source, out var containerElement)) {
                        bool LineBreak = containerElement.Style.HasFlag(ContainerElementStyle.Stacked);
                        var isFirst = true;
                        foreach (var element in containerElement.Elements) {
                            // Stacked elements are separated by new lines, but no new line precedes the first one
                            if (LineBreak) {
                                if (isFirst) {
                                    isFirst = false;
                                } else {
                                    yield return Environment.NewLine;
                                }
                            }
                            foreach (var line in EnumerateTextLines(element, includeStacking, includeReflection))
                                yield return line;
                        }
                    }
                } else {
                    var str = source.ToString();
                    if (!string.Equals(str, type.ToString())) {
                        // Type.ToString returns the name of the type, which is probably useless here; obj.ToString
                        // may return something useful.
                        yield return str;
                    } else if (includeReflection) {
                        PropertyInfo pi = type.GetProperty("Text");
                        if (pi != null) {
                            yield return pi.GetValue(source, null) as string;
                        } else {
                            MethodInfo mi = type.GetMethod("GetText", System.Type.EmptyTypes);
                            if (mi != null) {
                                yield return mi.Invoke(source, null) as string;
                            }
                        }
                    }
                }
            }
        }

        internal static int CountCommentLines(object x) {
            object _val = x;
            int result = 0;
            try {
                // Identify common lines in the QI header from the VC++ Strings resource class
                // that we want to filter out.
                string macroExpandsTo = YieldStrings("QuickInfo_MacroExpandsTo").First();
                var ignoredTexts = new List<string>(YieldStrings("QuickInfo_DocumentationSearch", "QuickInfo_OnlineSearch"));
                var searchTexts = new List<string>(YieldStrings("AdditionalOverloadPlural", "AdditionalOverloadSingular"));

                bool IsCountableLine(string line) {
                    if (string.IsNullOrWhiteSpace(line))
                        return false;
                    if (line.StartsWith(macroExpandsTo))
                        return false;
                    foreach (string ignored in ignoredTexts) {
                        if (line.Equals(ignored) || line.Trim().Equals(ignored))
                            return false;
                    }
                    return true;
                }

                int CountLines(string text) {
                    int count = 0;
                    foreach (string line in EnumerateLines(text)) {
                        if (IsCountableLine(line))
                            count++;
                    }
                    return count;
                }

                void CountElement() {
                    // Flatten the QI text elements and count how many lines of content there is.
                    foreach ( var elem in EnumerateElementInfos( new ElementInfo(null, _val), true, true ) ) {
                        // only count the string components of this QuickInfo
                        if ( !(elem.IsDeclaration || elem.IsHyperlink || elem.IsImageElement || elem.IsThematicBreakElement) ) {
                            if (!elem.HasLabel(macroExpandsTo) && !elem.MatchesTexts( searchTexts ) ) {
                                if ( elem.IsString || elem.IsTextBuffer ) {
                                    result += CountLines( elem.Text );
                                } else {
                                    result += 1; // for new sections/objects other content 
                                }
                            }
                        }
                    }
                }

                var enumerable = _val as IEnumerable;
                if (enumerable != null) {
                    foreach( object obj in enumerable ) {
                        _val = obj;
                        CountElement();
                    }
                } else {
                    CountElement();
                }
            } catch ( Exception ex ) {
                string message = "ERROR: VaMef Exception Caught (CountCommentLines):\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n";
                VaManagedService vaManagedService = VaManagedService.Get();
                vaManagedService.WriteToLog(message);
            }

            return result;
        }

        /// <summary>
        /// Returns a string built from the text components of the <paramref name="obj"/> tree.
        /// </summary>
        /// <param name="obj">An object to use as the root object to find string components within.</param>
        /// <param name="includeStacking">
        /// Set to false to not break down the VS adornment elements.
        /// </param>
        /// <param name="includeReflection">
        /// Set to false to not search unknown objects for their text
        /// </param>
        /// <returns>A string corresponding to the contents of the tree rooted from <paramref name="obj"/></returns>
        internal static string ToPlainText(object obj, bool includeStacking = true, bool includeReflection = true) {
            var text = new StringBuilder();
            foreach (var s in EnumerateTextLines(obj, includeStacking, includeReflection)) {
                text.Append(s);
            }
            return text.ToString();
        }

        private static IEnumerable<ElementInfo> EnumerateElementInfos(ElementInfo parentInfo, bool includeStacking = true, bool includeReflection = true) {
            object obj = parentInfo.Object;
            if (obj == null)
                yield break;

            if (obj is string str) {
                foreach (var line in EnumerateLines(str)) {
                    yield return new ElementInfo(parentInfo, line, obj);
                }
            } else if (obj is ITextBuffer buffer) {
                foreach (ITextSnapshotLine snapshotLine in buffer.CurrentSnapshot.Lines) {
                    yield return new ElementInfo(parentInfo, snapshotLine.GetText(), (object)snapshotLine);
                }
            } else {
                var type = obj.GetType();
                if (includeStacking && IsQIUsingAdornments && IsAdornmentType(type)) {
                    if (IsThematicBreakElement2(obj)) {
                        yield return new ElementInfo(parentInfo, obj);
                    } else if (TryGetClassifiedTextRun(obj, out ClassifiedTextRun run)) {
                        yield return new ElementInfo(parentInfo, obj, run.Style.ToString(), run.Text, run.ClassificationTypeName, run.NavigationAction != null);
                    } else if (TryGetClassifiedTextElement(obj, out ClassifiedTextElement textElement)) {
                        yield return new ElementInfo(parentInfo, () => ToPlainText(textElement, includeStacking, includeReflection), obj);
                    } else if (TryGetContainerElement(obj, out ContainerElement container)) {
                        if (!container.Style.HasFlag(ContainerElementStyle.Stacked)) {
                            yield return new ElementInfo(parentInfo, () => ToPlainText(container, includeStacking, includeReflection), obj);
                        } else {
                            foreach (object child in container.Elements) {
                                if (TryGetClassifiedTextRun(child, out ClassifiedTextRun childRun)) {
                                    yield return new ElementInfo(parentInfo, child, childRun.Style.ToString(), childRun.Text, childRun.ClassificationTypeName, childRun.NavigationAction != null);
                                } else {
                                    yield return new ElementInfo(parentInfo, () => ToPlainText(child, includeStacking, includeReflection), child);
                                }
                            }
                        }
                    }
                } else if (includeReflection) {
                    string value = obj.ToString();
                    if (string.Equals(value, type.ToString())) {
                        value = null;
                        PropertyInfo pi = type.GetProperty("Text");
                        if (pi != null) {
                            value = pi.GetValue(obj, null) as string;
                        } else {
                            MethodInfo mi = type.GetMethod("GetText", System.Type.EmptyTypes);
                            if (mi != null) {
                                value = mi.Invoke(obj, null) as string;
                            }
                        }
                    }
                    if (value != null) {
                        foreach (var line in EnumerateLines(value)) {
                            yield return new ElementInfo(parentInfo, () => line, obj);
                        }
                    }
                }
            }
        }

        internal static bool ContainsElementType(object obj, ElementTypes typeFlags) {
            return EnumerateElements(obj, typeFlags).Any();
        }

        internal static IEnumerable<ElementInfo> EnumerateElements(object obj, ElementTypes typeFlags = ElementTypes.AllMask) {
            return EnumerateElementsCore(obj, typeFlags, null);
        }

        private static IEnumerable<ElementInfo> EnumerateElementsCore(object source, ElementTypes filterTypes, ElementInfo parentInfo) {
            if (source == null)
                yield break;

            if (source is string || source is ITextBuffer) {
                var info = new ElementInfo(parentInfo, source);
                if (info.HasTypeFlag(filterTypes))
                    yield return info;
                yield break;
            }

            bool usingAdornments = IsQIUsingAdornments;
            ElementInfo sourceInfo = null;
            IEnumerable children = null;
            if (source is IEnumerable enumerable) {
                children = enumerable;
            } else {
                sourceInfo = new ElementInfo(parentInfo, source);
                if (sourceInfo.HasTypeFlag(filterTypes))
                    yield return sourceInfo;
                if (usingAdornments && TryGetContainerElement(source, out ContainerElement container))
                    children = container.Elements;
            }

            if (children != null) {
                foreach (object child in children) {
                    if (child == null)
                        continue;
                    if (!IsAdornmentType(child.GetType())) {
                        var childInfo = new ElementInfo(parentInfo, child);
                        if (childInfo.HasTypeFlag(filterTypes))
                            yield return childInfo;
                    } else {
                        foreach (var info in EnumerateElementsCore(child, filterTypes, sourceInfo))
                            yield return info;
                    }
                }
            } else if (TryGetClassifiedTextElement(source, out ClassifiedTextElement textElement)) {
                foreach (ClassifiedTextRun run in textElement.Runs) {
                    if (run == null)
                        continue;
                    var runInfo = new ElementInfo(sourceInfo, (object)run, run.Style.ToString(), run.Text, run.ClassificationTypeName, run.NavigationAction != null);
                    if (runInfo.HasTypeFlag(filterTypes))
                        yield return runInfo;
                }
            }
        }

        internal class ElementInfo
        {
            #region Constants

            public const string EmptyString = "";

            #endregion

            #region Fields and Properties

            private readonly Lazy<string> lazyText;

            private readonly Lazy<ElementTypes> lazyTypeFlags;

            public object Object { get; private set; }

            public ElementInfo Parent { get; private set; }

            public int Depth {
                get {
                    return Parent != null ? Parent.Depth + 1 : 0;
                }
            }

            private ElementTypes GetTypeFlags()
            {
                if (TryGetContainer(out _))
                    return ElementTypes.Container;

                if (TryGetTextRun(out _))
                    return ElementTypes.TextRun;

                if (TryGetTextElement(out _))
                    return ElementTypes.TextElement;

                if (IsString)
                    return ElementTypes.String;

                if (IsTextBuffer)
                    return ElementTypes.TextBuffer;

                if (IsImageElement)
                    return ElementTypes.ImageElement;

                if (IsThematicBreakElement)
                    return ElementTypes.ThematicBreakElement;

                return ElementTypes.None;
            }

            public bool HasTypeFlag(ElementTypes typeFlags)
            {
                if (typeFlags == ElementTypes.AllMask)
                    return true;
                return (TypeFlags & typeFlags) != 0;
            }

            // If this element is a bold text run with the specified label,
            // returns true. Otherwise, if the element is a container without
            // style, returns whether its first child element matches.
            internal bool HasLabel(string label = null)
            {
                bool MatchesLabel(ElementInfo element) {
                    if (element.TryGetTextElement(out ClassifiedTextElement textElement)) {
                        foreach (var labelRun in textElement.Runs)
                            return labelRun.Style == ClassifiedTextRunStyle.Bold && (label == null || labelRun.Text.Equals(label));
                    }
                    return false;
                }

                if (MatchesLabel(this))
                    return true;
                if (TryGetContainer(out ContainerElement container) &&
                    container.Style == ContainerElementStyle.Wrapped)
                {
                    foreach (var firstElement in container.Elements)
                        return MatchesLabel(new ElementInfo(this, firstElement));
                }
                return false;
            }

            internal bool TryGetContainer(out ContainerElement node) {
                return (node = Object as ContainerElement) != null;
            }

            internal bool TryGetTextElement( out ClassifiedTextElement node ) {
                return ( node = Object as ClassifiedTextElement ) != null;
            }

            internal bool TryGetTextRun( out ClassifiedTextRun node ) {
                return ( node = Object as ClassifiedTextRun ) != null;
            }

            private static bool TryGetSingleItem<T>(IEnumerable<T> sequence, out T item) where T : class
            {
                item = null;
                if (sequence == null)
                    return false;
                int count = 0;
                foreach (var child in sequence) {
                    if (++count > 1)
                        return false;
                    item = child;
                }
                return count == 1;
            }

            // Returns true if this element represents a single italic classified
            // text run of the "other" classification whose text matches one of the
            // patterns ("{0}" standing for a number) or, for a container element with
            // no style, whose single element matches.
            //
            // Returns false otherwise.
            public bool MatchesTexts( IEnumerable<string> patterns ) {

                bool MatchesPattern( ClassifiedTextRun candidate ) {
                    if ( candidate.Style.HasFlag( ClassifiedTextRunStyle.Italic ) && "other".Equals( candidate.ClassificationTypeName ) ) {
                        foreach ( string pattern in patterns ) {
                            if ( pattern.Contains( "{0}" ) ) {
                                string regex = Regex.Escape( pattern );
                                regex = regex.Replace( Regex.Escape( "{0}" ), "\\d+" );
                                if ( !Regex.IsMatch( candidate.Text, regex ) )
                                    continue;
                                return true;
                            }
                            return pattern.Equals( candidate.Text );
                        }
                    }
                    return false;
                }

                if ( TryGetTextRun( out ClassifiedTextRun run ) ) {
                    return MatchesPattern( run );
                } else if ( TryGetTextElement( out ClassifiedTextElement node ) ) {
                    return TryGetSingleItem( node.Runs, out ClassifiedTextRun run1 ) && MatchesPattern( run1 );
                } else if ( TryGetContainer( out ContainerElement node1 ) && node1.Style == ContainerElementStyle.Wrapped ) {
                    if ( TryGetSingleItem( node1.Elements, out object run2 ) ) {
                        var element = new ElementInfo( this, run2 );
                        return element.MatchesTexts( patterns );
                    }
                    return false;
                }
                return false;
            }

            public bool IsDeclaration {
                get {
                    if (TryGetTextRun(out ClassifiedTextRun run)) {
                        return run.Style.HasFlag(ClassifiedTextRunStyle.UseClassificationStyle);
                    }
                    if (TryGetTextElement(out ClassifiedTextElement node)) {
                        foreach (var run1 in node.Runs) {
                            if (run1.Style.HasFlag(ClassifiedTextRunStyle.UseClassificationStyle))
                                return true;
                        }
                    } else if (TryGetContainer(out ContainerElement node1) && (node1.Style == ContainerElementStyle.Wrapped)) {
                        foreach (object child in node1.Elements) {
                            var element = new ElementInfo(this, child);
                            if (element.IsDeclaration)
                                return true;
                        }
                    }
                    return false;
                }
            }

            public bool IsHyperlink
            {
                get
                {
                    if (TryGetTextRun(out ClassifiedTextRun run)) {
                        return IsHyperlinkRun(run);
                    }
                    if (TryGetTextElement(out ClassifiedTextElement node1)) {
                        return TryGetSingleItem(node1.Runs, out ClassifiedTextRun run1) && IsHyperlinkRun(run1);
                    } else if (TryGetContainer(out ContainerElement node) && (node.Style == ContainerElementStyle.Wrapped)) {
                        if (TryGetSingleItem(node.Elements, out object run2)) {
                            var element = new ElementInfo(this, run2);
                            return element.IsHyperlink;
                        }
                        return false;
                    } else {
                        return false;
                    }
                }
            }

            internal static bool IsHyperlinkRun(ClassifiedTextRun run) {
                return run.NavigationAction != null && "text".Equals(run.ClassificationTypeName);
            }

            public bool HasStyle(string style) {
                return ReferenceEquals(Style, null) ? false : Style.Equals(style);
            }

            public bool HasClassificationType( string className ) {
                return ReferenceEquals( ClassificationTypeName, null ) ? false : ClassificationTypeName.Equals( className );
            }
            public bool IsThematicBreakElement {
                get {
                    return IsElementTypeAssignable( ElementTypes.ThematicBreakElement, ObjectType );
                }
            }

            public bool IsImageElement {
                get {
                    return IsElementTypeAssignable( ElementTypes.ImageElement, ObjectType );
                }
            }

            public bool IsRoot {
                get {
                    return Parent == null;
                }
            }

            public bool IsString {
                get {
                    return Object is string;
                }
            }

            public bool IsTextBuffer {
                get {
                    return Object is ITextBuffer;
                }
            }

            public bool HasAction {
                get;
                private set;
            }

            public string Style {
                get;
                private set;
            }

            public string Text {
                get {
                    return lazyText.Value;
                }
            }

            public ElementTypes TypeFlags {
                get {
                    return lazyTypeFlags.Value;
                }
            }

            public string ClassificationTypeName {
                get;
                private set;
            }

            public Type ObjectType {
                get;
                private set;
            }

            public string TypeName {
                get {
                    return ObjectType.Name;
                }
            }

            #endregion

            public ElementInfo( ElementInfo parent, object t ) {
                Parent = parent;
                Style = EmptyString;
                ClassificationTypeName = EmptyString;
                ObjectType = t.GetType();
                HasAction = false;
                Object = t;
                lazyText = new Lazy<string>( () => ToPlainText( t, true, true ) );
                lazyTypeFlags = new Lazy<ElementTypes>( () => GetTypeFlags() );
            }

            public ElementInfo( ElementInfo parent, Func<string> textProvider, object t ) {
                Parent = parent;
                Style = EmptyString;
                ClassificationTypeName = EmptyString;
                ObjectType = t.GetType();
                HasAction = false;
                Object = t;
                lazyText = new Lazy<string>( textProvider );
                lazyTypeFlags = new Lazy<ElementTypes>( () => GetTypeFlags() );
            }

            public ElementInfo( ElementInfo parent, string text, object t ) {
                Parent = parent;
                Style = EmptyString;
                ClassificationTypeName = EmptyString;
                ObjectType = t.GetType();
                HasAction = false;
                Object = t;
                lazyText = new Lazy<string>( () => text );
                lazyTypeFlags = new Lazy<ElementTypes>( () => GetTypeFlags() );
            }

            public ElementInfo( ElementInfo parent, object t, string style, string text, string classificationTypeName, bool hasAction ) {
                Parent = parent;
                Style = style;
                ClassificationTypeName = classificationTypeName;
                ObjectType = t.GetType();
                HasAction = hasAction;
                Object = t;
                lazyText = new Lazy<string>( () => text );
                lazyTypeFlags = new Lazy<ElementTypes>( () => GetTypeFlags() );
            }

            // Does the current element contain an element of type <see cref="ElementTypes"/>?
            public bool ContainsType(ElementTypes typeFlags)
            {
                return ContainsElementType(Object, typeFlags);
            }
        }
        #endregion

        #region Element Helpers

        /// <summary>
        /// Enumerate the lines of text comprising <paramref name="text"/>.
        /// </summary>
        /// <param name="text">The string to enumerate the lines comprising.</param>
        /// <returns>Sequence of strings comprising all of the lines of text that comprise <paramref name="text"/>.</returns>
        private static IEnumerable<string> EnumerateLines(string text)
        {
            using (var reader = new StringReader(text)) {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
                    yield return line;
                }
            }
        }
        #endregion

        #region Cached Strings

        /// <summary>
        /// A cache for VS UI related strings loaded from the VC++ Strings class
        /// </summary>
        /// <remarks>The keys in this dictionary are the names of properties in the VC++ Strings class. The
        /// values are the corresponding VS UI string values</remarks>
        private static readonly Dictionary<string, string> qIStringCache = new Dictionary<string, string>();

        /// <summary>
        /// The VC++ Strings class
        /// </summary>
        /// <remarks>This is the class containing the VC++ UI string. This is initialized once using reflection
        /// and then this value is used for all subsequent request for properties</remarks>
        private static Type qIStrings = null;

        /// <summary>
        /// Get the VC++ UI related strings corresponding to the specified objects
        /// </summary>
        /// <remarks>Uses reflection to find and load strings from the VC++ Strings
        /// class. This is done the first time this is called and then these
        /// strings are held in the qIStringCache dictionary. Future calls will use this 
        /// cached values rather than use reflection each time.
        /// </remarks>
        /// <param name="stringIds">Zero or more identifiers for the required UI strings</param>
        /// <returns>Attempts to returns the VC++ UI related strings corresponding with the specified
        /// identifiers <paramref name="stringIds"/></returns>
        internal static IEnumerable<string> YieldStrings(params string[] stringIds) {
            if (stringIds == null || stringIds.Length == 0)
                yield break;

            var dict = VsQIContentHelper.qIStringCache;
            lock (dict)
            {
                if (VsQIContentHelper.qIStrings == null)
                {
                    try {
                        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                        foreach (var a in assemblies) {
                            if (a.FullName.StartsWith("Microsoft.VisualStudio.VC,")) {
                                foreach (var t in a.GetTypes()) {
                                    if (t.Name.Equals("Strings")) {
                                        VsQIContentHelper.qIStrings = t;
                                        break;
                                    }
                                }
                            }
                        }
                    } catch {
                        // ignore an exception
                    }
                }
                if (qIStrings != null)
                {
                    foreach (var id in stringIds)
                    {
                        string result = null;
                        try
                        {
                            if (!VsQIContentHelper.qIStringCache.TryGetValue(id, out result))
                            {
                                PropertyInfo property = VsQIContentHelper.qIStrings.GetProperty(id, BindingFlags.Public | BindingFlags.Static);
                                if (property != null
                                    && property.CanRead)
                                {
                                    result = property.GetValue(null, null)?.ToString();
                                }
                                VsQIContentHelper.qIStringCache[id] = result;
                            }
                        }
                        catch
                        {
                            // ignore
                        }

                        if (!string.IsNullOrEmpty(result))
                        {
                            yield return result;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
