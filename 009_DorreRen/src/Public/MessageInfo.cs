/*
 * Message box request data: title, text, buttons and icon to show.
 */
using MsBox.Avalonia.Enums;

namespace DorreRen.Public;
public class MessageInfo
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public ButtonEnum ButtonType { get; set; }
    public MsBox.Avalonia.Enums.Icon IconType { get; set; }
}
