namespace DorreRen.Public
{
    /// <summary>
    /// How a dialog window was closed (frm_Base.DialogResult): OK or Cancel; None while it is open.
    /// </summary>
    public enum DialogResult
    {
        None,
        OK,
        Cancel
    }
}
