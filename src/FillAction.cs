/// <summary>
/// Kinds of fill step: insert a field or text, press a key, or pause.
/// </summary>
public enum FillAction
{
    Field = 0,
    Text = 1,
    Space = 2,
    Tab = 3,
    BackTab = 4,
    Enter = 5,
    Left = 6,
    Right = 7,
    Up = 8,
    Down = 9,
    Slash = 10,
    Hyphen = 11,
    Delay = 12,
}
