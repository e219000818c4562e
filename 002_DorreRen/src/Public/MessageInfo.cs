/*
 * Holds the title, text, button set and icon for one message box.
 */
using MsBox.Avalonia.Enums;

namespace DorreRen.Public
{
    public class MessageInfo
    {
        public string Title { get; set; }
        public string Text { get; set; }

        public ButtonEnum ButtonType { get; set; }

        public Icon IconType { get; set; }
    }
}
