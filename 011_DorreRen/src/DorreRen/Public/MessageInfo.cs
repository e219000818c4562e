/*
 * Carries a message box's title, text, button set and icon to the display code.
 */
namespace DorreRen.Public;

public class MessageInfo
{
    public string Title { get; set; }
    public string Text { get; set; }
    public MsBox.Avalonia.Enums.ButtonEnum ButtonType { get; set; }
    public MsBox.Avalonia.Enums.Icon IconType { get; set; }
}
