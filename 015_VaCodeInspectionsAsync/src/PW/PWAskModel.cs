using System;
using System.Collections.Generic;

// The data + small logic of a PW question and its optional checkbox - everything that needs
// NO UI. One question can present several alternative options (buttons), each with its own
// handler.
namespace TelvoVan.VaCodeInspections.PW {
  /// <summary>One alternative action offered by a question (a button).</summary>
  internal sealed class PWAskOption {
    public string Label;
    public Action OnChosen;
    readonly Func<bool> _run;

    /// <summary>Plain option: choosing it always answers the question.</summary>
    public PWAskOption(string label, Action onChosen) { Label = label; OnChosen = onChosen; }

    /// <summary>
    /// Option whose <paramref name="onChosen"/> returns false when the question should stay
    /// open.
    /// </summary>
    public PWAskOption(string label, Func<bool> onChosen) { Label = label; _run = onChosen; }

    /// <summary>True → close the question (answered); false → the question stays open.</summary>
    internal bool Run() {
      if (_run != null) return _run();
      OnChosen?.Invoke();
      return true;
    }
  }

  /// <summary>
  /// An optional checkbox shown with a question.
  /// </summary>
  internal sealed class PWAskCheckbox {
    public string Label;
    public bool Checked;

    public PWAskCheckbox(string label) => Label = label;
  }

  /// <summary>
  /// One question as data: title, message, the alternative options and an optional checkbox.
  /// </summary>
  internal sealed class PWAskRequest {
    public string Title;
    public string Message;
    public IReadOnlyList<PWAskOption> Options; // the question's alternative actions - one button each
    public PWAskCheckbox Checkbox; // optional checkbox (null = none)
    public bool Answered; // set when an option was chosen
  } // class PWAskRequest
} // namespace TelvoVan.VaCodeInspections.PW
