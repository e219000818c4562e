/*
 * Message passed through the messenger, carrying a weakly held sender, a command and an optional
 * payload.
 */
namespace DorreRen.Messenger
{
    public class WinMessage
    {
        public WeakReference? Sender { get; set; }

        public CESEnum_WinMessageCommand Command { get; set; }

        public object? Data { get; set; }
    }
}
