/*
 * Builds the editor's right-click menu for a flagged spelling error. Suggestions fetched from the
 * managed service come first, then a separator, then two fixed actions. The menu itself is the
 * command for every item, so each item's CommandParameter decides in Execute whether the word is
 * ignored, added to the dictionary, or replaced in the buffer with the chosen suggestion. When the
 * service reports the test log as enabled, each header is written there as it is added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    internal class SpellingContextMenu : ContextMenu, ICommand
    {
        /// <summary>
        /// Negative codes keep the two fixed actions apart from suggestion indexes, which start at
        /// zero.
        /// </summary>
        private const int MenuAddToDictionary = -1;
        private const int MenuIgnoreAll = -2;

        private readonly string _wordItem;
        private readonly Microsoft.VisualStudio.Text.Tagging.IMappingTagSpan<VaErrorTag> _errorSpan;
        private readonly string[] _menuResult;

        public SpellingContextMenu(string wordItem, Microsoft.VisualStudio.Text.Tagging.IMappingTagSpan<VaErrorTag> errorSpan)
        {
            Style = TryFindResource("EditorContextMenu") as Style;
            Style itemStyle = TryFindResource("EditorContextMenuItem") as Style;

            bool enableLog = VaManagedService.Get().IsAstEnabled();

            _wordItem = wordItem;
            _errorSpan = errorSpan;
            _menuResult = VaManagedService.Get().GetSpellingSuggestions(wordItem);

            if (_menuResult != null)
            {
                for (int i = 0; i < _menuResult.Length; i++)
                {
                    string v = _menuResult[i];
                    // Each item carries its own position in _menuResult, which Execute later uses
                    // to pick the replacement text.
                    int index = i;
                    string inputGestureText = "";

                    MenuItem menuItem = new MenuItem
                    {
                        Style = itemStyle,
                        Header = v,
                        Command = this,
                        CommandParameter = index,
                        InputGestureText = inputGestureText
                    };

                    Items.Add(menuItem);
                    if (enableLog)
                        VaManagedService.Get().WriteToTestLog("Menuitem: " + v);
                }

                // The separator appears only when at least one suggestion was listed. A null or
                // empty list leaves only the two fixed actions.
                if (_menuResult.Length != 0)
                {
                    Items.Add(new Separator());
                    if (enableLog)
                        VaManagedService.Get().WriteToTestLog("Menuitem: ");
                }
            }

            Items.Add(new MenuItem
            {
                Style = itemStyle,
                Header = "_Add word to dictionary",
                Command = this,
                CommandParameter = MenuAddToDictionary
            });

            Items.Add(new MenuItem
            {
                Style = itemStyle,
                Header = "_Ignore all occurrences",
                Command = this,
                CommandParameter = MenuIgnoreAll
            });

            // Both fixed items go into one log entry joined by CRLF, keeping the per-item
            // "Menuitem: " format used above.
            if (enableLog)
                VaManagedService.Get().WriteToTestLog("Menuitem: _Add word to dictionary\r\nMenuitem: _Ignore all occurrences");
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        ///Occurs when changes occur that affect whether the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {

            // Any parameter that is not a boxed int does nothing.
            if (!(parameter is int))
            {
                return;
            }

            int fCode = (int)parameter;

            if (fCode == MenuIgnoreAll)
            {
                VaManagedService.Get().IgnoreMisspelledWord(_wordItem);
            }
            else if (fCode == MenuAddToDictionary)
            {
                VaManagedService.Get().AddWordToDictionary(_wordItem);
            }
            else
            {
                // Any other code is a suggestion index. The tagged span is mapped onto its anchor
                // buffer, and each resulting span is replaced with that suggestion. For example,
                // code 2 writes the third suggestion.
                var textBuffer = _errorSpan.Span.AnchorBuffer;

                foreach (var i in _errorSpan.Span.GetSpans(textBuffer))
                {
                    textBuffer.Replace(i.Span, _menuResult[(int)parameter]);
                }
            }
        }
    }
}
