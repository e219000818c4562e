/*
 * Holds a notify id, send time, send state and text fields, and marks itself as existing in the
 * database after a save.
 */
using System;

public class FW : BOItem
{
    public int NotifyId;
    public DateTime SendTime;
    public CESEnum_FWSendState SendState;

    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
    public string DB = "";
    public string TodoWis = "";
    public string DoneWis = "";
    public string DeleteWis = "";
    public string SendResult = "";
}
