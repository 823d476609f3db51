/*
 * Factory contract for building text adornment content: thematic breaks, containers, classified
 * text and its runs, hyperlinks, plain text, images and views. Each builder returns object, so
 * callers must cast to whatever the implementation produces; every bool parameter is marshaled as
 * one byte.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.MEF
{
    public interface IVaTextAdornmentElementFactory
    {
        object CreateThematicBreakElement();
        /// <summary>
        /// The stacked and verticalPadding flags are independent; elements is taken as any sequence
        /// of previously built objects.
        /// </summary>
        object CreateContainerElement(
                    [MarshalAs(UnmanagedType.U1)] bool stacked,
                    [MarshalAs(UnmanagedType.U1)] bool verticalPadding,
                    IEnumerable<object> elements);
        object CreateClassifiedTextElement(
                    IEnumerable<object> runs);
        /// <summary>
        /// Each run carries its own navigation action and tooltip; the bold, italic and underline
        /// flags and the two classification flags are set separately.
        /// </summary>
        object CreateClassifiedTextRun(
                    string classificationTypeName,
                    string text,
                    Action navigationAction,
                    string tooltip,
                    [MarshalAs(UnmanagedType.U1)] bool bold,
                    [MarshalAs(UnmanagedType.U1)] bool italic,
                    [MarshalAs(UnmanagedType.U1)] bool underline,
                    [MarshalAs(UnmanagedType.U1)] bool useClassificationFont,
                    [MarshalAs(UnmanagedType.U1)] bool useClassificationStyle);
        object CreateHyperlinkElement(
                    string text,
                    string tooltip,
                    Action navigationAction);
        object CreatePlainTextElement(
                    string text);
        object CreateImageElement(Guid guid, int id);
        /// <summary>
        /// TView must be a reference type; the model passes through untyped, tied to the given text
        /// view.
        /// </summary>
        TView CreateViewElement<TView>(
                    Microsoft.VisualStudio.Text.Editor.ITextView textView,
                    object model) where TView : class;
    }
}
