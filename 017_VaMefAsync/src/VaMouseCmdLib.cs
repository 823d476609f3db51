/// <summary>
/// Lists the mouse click and wheel commands and the bindings that trigger them.
/// </summary>
public enum VaMouseCmdAction
{
    None,
    Goto,
    SuperGoto,
    ContextMenu,
    ContextMenuOld,
    RefactorCtxMenu,
}

public enum VaMouseCmdBinding
{
    CtrlLeftClick,
    AltLeftClick,
    MiddleClick,
    ShiftRightClick,
    /// <summary>
    /// Being last, Count equals the number of bindings, here 4.
    /// </summary>
    Count
}


public enum VaMouseWheelCmdAction
{
    Zoom,
    None,
    Selection,
    BlockSelection
}

public enum VaMouseWheelCmdBinding
{
    CtrlMouseWheel,
    CtrlShiftMouseWheel,
    Count
}
