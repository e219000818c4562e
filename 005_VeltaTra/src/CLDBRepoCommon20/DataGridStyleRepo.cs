/*
 * Reads, saves and resets the data-grid style in use, which is stored as rows of the ES_WebStyle
 * table in the ESSystem database and converted to and from DataGridStyle objects. Init_ registers
 * the table's columns, _SetBO and _GetBO copy between a style object and one row of MainTable, and
 * Save, ReturnValue and ToResume filter that table inside transactions. The row whose Flag is 1 is
 * the one ReturnValue reads. Save either adds a new row or overwrites the current one, and
 * ToResume deletes non-built-in rows and sets Flag to 1 on built-in ones. ESOuterLink and
 * ESOuterLinks are a simple link item and its list.
 */
namespace CLDBRepoCommon20;

using System;
using System.Web;
using CLDBCommon;

/// <summary>
/// Repository over the ES_WebStyle table. Callers must call Connect before Save, ReturnValue or
/// ToResume, because those all go through MainTable and the connection held by BOSet.
/// </summary>
public class DataGridStyleRepo : BOSet
{
    /// <summary>
    /// The column list must be registered before any SetFldValue or GetFldValue call names a
    /// column, so Init_ runs here at construction.
    /// </summary>
    public DataGridStyleRepo()
    {
        Init_();
    }

    /// <param name="st">State</param>
    /// <param name="otherDB">Here, we can specify a different database name rather than the one the service uses
    /// for this database. For instance, the service says it uses database ESSystem , but we actually want to connect
    /// to another database now, we should use this parameter to specify it.</param>
    /// <param name="localDbKey">the key for db in the local config file</param>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // Whatever database the caller put in the state, db is set to ESSystem before the base
        // Connect runs, so the table is looked up there. otherDB and localDbKey are still passed
        // on unchanged.
        var st1 = st;
        st1.db = "ESSystem";
        base.Connect(st1, otherDB, localDbKey);
    }

    /// <summary>
    /// Registers the table and every column that _SetBO writes and _GetBO reads. A column name used
    /// there but not added here would not be part of MainTable.
    /// </summary>
    protected override void Init_()
    {
        // The last argument names ESSystem as the table's database, which matches the db that
        // Connect forces.
        SetMainTable("ES_WebStyle", "", "", "", "",
            "ESSystem");
        // sId is the only column registered with true in the sixth argument; every other column
        // passes false there.
        AddFldInMain("sId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, true, CESEnum_SysId.none, false, "", "", 0,
            false, true);

        // sName holds up to 50 characters. Save always stores "defineSelf" here.
        AddFldInMain("sName", ESDataTypes.Char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 50, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // builtIn separates rows that ToResume keeps (1) from rows it deletes (0). _SetBO always
        // writes 0, so rows written through this class are never built in.
        AddFldInMain("builtIn", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // The Tit columns hold the title styling. Colours and font names are strings of up to 20
        // characters, sizes are integers, and the bold, italic and line flags are integers written
        // as 0 or 1.
        AddFldInMain("TitBackColor", ESDataTypes.Char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitFontColor", ESDataTypes.Char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitFontName", ESDataTypes.Char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitFontSize", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitBold", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitItalic", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitOverLine", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitUnderLine", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitStrikeout", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // TitHeight is a 20-character string column, unlike the integer ClnHeight. _GetBO
        // therefore parses it back into a number.
        AddFldInMain("TitHeight", ESDataTypes.Char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("TitClrj", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // The Cln columns hold the same kinds of settings for the grid body. They are filled from
        // the CIn-prefixed properties of DataGridStyle.
        AddFldInMain("ClnBackColor", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnFontColor", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnFontName", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnFontSize", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnBold", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnItalic", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnOverline", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnUnderline", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnStrikeout", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnHeight", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnClrj", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnStyleFlag", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // GridWidthFlag and GridRowNum are read into CInWidthFlag and CInRowNum, so the column
        // name and the property name differ here.
        AddFldInMain("GridWidthFlag", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("GridRowNum", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        // Flag marks the style in use. ReturnValue and Save both look for the row where Flag = 1.
        AddFldInMain("Flag", ESDataTypes.Integer,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);

        AddFldInMain("ClnTurnOne", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnTurnTwo", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnSelect", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
        AddFldInMain("ClnOver", ESDataTypes.Char,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 20, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);

        // UpdTime is registered but never set by _SetBO nor read by _GetBO.
        AddFldInMain("UpdTime", ESDataTypes.DateTime,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
            "", 0, false, CESEnum_SysId.none, false, "", "", 0,
            false, true);
    }

    /// <summary>
    /// Left empty. Conversion is done by the private _SetBO and _GetBO, which take a style object
    /// and a row index directly.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Use data in the style object to set values 
    /// </summary>
    private void _SetBO(DataGridStyle x, int index = 0)
    {
        // Writes every column of row index from x. sId uses the overload that also receives Id_0,
        // the id the object was loaded with, beside the current Id.
        this.MainTable.SetFldValue("sId", x.Id, x.Id_0,
            index, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("sName", x.Name, index,
            false, null, Enum_FldValueState.normal, true);
        // builtIn is always written as 0, whatever the style carries. A row saved through this
        // path is therefore removed by ToResume.
        this.MainTable.SetFldValue("builtIn", 0,
            0, index, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitBackColor", x.TitBackColor, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitFontColor", x.TitFontColor, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitFontName", x.TitFontName, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitFontSize", x.TitFontSize, index,
            false, null, Enum_FldValueState.normal, true);
        // Booleans are stored as 1 or 0. _GetBO turns any non-zero value back into true.
        this.MainTable.SetFldValue("TitBold", x.TitBold ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitItalic", x.TitItalic ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitOverLine", x.TitOverLine ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitUnderLine", x.TitUnderLine ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitStrikeout", x.TitStrikeout ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitHeight", x.TitHeight, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("TitClrj", x.TitClrj, index,
            false, null, Enum_FldValueState.normal, true);
        // Column names start with Cln while the properties start with CIn. Both must be kept in
        // step when a field is renamed.
        this.MainTable.SetFldValue("ClnBackColor", x.CInBackColor, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnFontColor", x.CInFontColor, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnFontName", x.CInFontName, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnFontSize", x.CInFontSize, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnBold", x.CInBold ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnItalic", x.CInItalic ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnOverline", x.CInOverline ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnUnderline", x.CInUnderline ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnStrikeout", x.CInStrikeout ? 1 : 0, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnHeight", x.CInHeight, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnClrj", x.CInClrj, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnStyleFlag", x.CInStyleFlag, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("GridWidthFlag", x.CInWidthFlag, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("GridRowNum", x.CInRowNum, index,
            false, null, Enum_FldValueState.normal, true);
        // Flag is always written as 1, so the row just added or updated becomes the one
        // ReturnValue finds.
        this.MainTable.SetFldValue("Flag", 1, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnTurnOne", x.CInTurnOne, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnTurnTwo", x.CInTurnTwo, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnSelect", x.CInSelect, index,
            false, null, Enum_FldValueState.normal, true);
        this.MainTable.SetFldValue("ClnOver", x.CInOver, index,
            false, null, Enum_FldValueState.normal, true);
    }

    /// <summary>
    /// Builds a new DataGridStyle from row index of MainTable. It is the reverse of _SetBO, except
    /// that builtIn, Flag and UpdTime are not read.
    /// </summary>
    private DataGridStyle _GetBO(int index = 0)
    {
        var style = new DataGridStyle();
        style.Id = MainTable.GetFldValue<int>("sId", index);
        // The object came from a row, so it is marked as existing and Id_0 is set equal to Id.
        // This records which id it was loaded with.
        style.ExistsInDB = true;
        style.Id_0 = style.Id;
        style.Name = this.MainTable.GetFldValue<string>("sName", index);
        style.TitBackColor = this.MainTable.GetFldValue<string>("TitBackColor", index);
        style.TitFontColor = this.MainTable.GetFldValue<string>("TitFontColor", index);
        style.TitFontSize = MainTable.GetFldValue<int>("TitFontSize", index);
        style.TitFontName = this.MainTable.GetFldValue<string>("TitFontName", index);
        // Any non-zero value counts as set. For example, a stored TitBold of 2 gives true.
        style.TitBold = this.MainTable.GetFldValue<int>("TitBold", index) != 0;
        style.TitItalic = this.MainTable.GetFldValue<int>("TitItalic", index) != 0;
        style.TitOverLine = this.MainTable.GetFldValue<int>("TitOverLine", index) != 0;
        style.TitUnderLine = this.MainTable.GetFldValue<int>("TitUnderLine", index) != 0;
        style.TitStrikeout = this.MainTable.GetFldValue<int>("TitStrikeout", index) != 0;
        // A null or empty TitHeight gives 0. Otherwise int.Parse converts the text, so "18" gives
        // 18, while non-numeric text throws. In ReturnValue that exception is caught and ends in
        // null.
        style.TitHeight = string.IsNullOrEmpty(this.MainTable.GetFldValue<string>("TitHeight", index))
            ? 0
            : int.Parse(this.MainTable.GetFldValue<string>("TitHeight", index));
        style.TitClrj = this.MainTable.GetFldValue<int>("TitClrj", index);
        style.CInBackColor = this.MainTable.GetFldValue<string>("ClnBackColor", index);
        style.CInFontColor = this.MainTable.GetFldValue<string>("ClnFontColor", index);
        style.CInFontSize = this.MainTable.GetFldValue<int>("ClnFontSize", index);
        style.CInFontName = this.MainTable.GetFldValue<string>("ClnFontName", index);
        style.CInBold = this.MainTable.GetFldValue<int>("ClnBold", index) != 0;
        style.CInItalic = this.MainTable.GetFldValue<int>("ClnItalic", index) != 0;
        style.CInOverline = this.MainTable.GetFldValue<int>("ClnOverline", index) != 0;
        style.CInUnderline = this.MainTable.GetFldValue<int>("ClnUnderline", index) != 0;
        style.CInStrikeout = this.MainTable.GetFldValue<int>("ClnStrikeout", index) != 0;
        style.CInHeight = MainTable.GetFldValue<int>("ClnHeight", index);
        style.CInClrj = MainTable.GetFldValue<int>("ClnClrj", index);
        style.CInStyleFlag = MainTable.GetFldValue<int>("ClnStyleFlag", index);
        style.CInWidthFlag = MainTable.GetFldValue<int>("GridWidthFlag", index);
        style.CInRowNum = MainTable.GetFldValue<int>("GridRowNum", index);
        style.CInTurnOne = MainTable.GetFldValue<string>("ClnTurnOne", index);
        style.CInTurnTwo = MainTable.GetFldValue<string>("ClnTurnTwo", index);
        style.CInSelect = MainTable.GetFldValue<string>("ClnSelect", index);
        style.CInOver = MainTable.GetFldValue<string>("ClnOver", index);
        return style;
    }

    /// <summary>
    /// Stores style as the one in use and logs the operation, all inside one transaction. It
    /// returns false and records the error through SetErr on any failure.
    /// </summary>
    public bool Save(DataGridStyle style)
    {
        bool exitFlag = false;
        try
        {
            // Filters and values from an earlier call are cleared first, so the Flag filter below
            // is the only one applied.
            this.ClearFilter();
            this.ClearValues(); 
            this.BeginTrans(ref exitFlag);
            //set the former style to be none
            this.MainTable.SetFilter("Flag", 1, "=");
            // GetOne failing and GetOne finding no row are two different errors. A failure throws
            // the table's own error; an empty result throws error 33400.
            if (!this.MainTable.GetOne(""))
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            if (this.MainTable.RecordNum == 0)
            {
                ThrowError(33400, Array.Empty<string>());
            }

            // If the current style is built in, it is left untouched and the new style is added as
            // a separate row. Otherwise the current custom row is overwritten with the new values.
            if (this.MainTable.GetFldValue<int>("builtIn") == 1)
            {                
                style.Name = "defineSelf";
                if (!this.Add(style))
                {
                    ThrowError(this.ErrInfo);
                }
                
            }
            else
            {
                // The id of the current row is copied into style, together with Id_0, so that
                // Update writes to that row and not to whatever id the caller's object carried.
                style.Id = this.MainTable.GetFldValue<int>("SId");
                style.Id_0 = style.Id;
                style.Name = "defineSelf";
                if (!this.Update(style))
                {
                    ThrowError(this.ErrInfo);
                }
            }

            // The log repository uses this repository's connection and joins its transaction. The
            // log entry is therefore committed or rolled back together with the style change.
            var logRepo = new ESSysLogRepo();
            logRepo.Connect(this.m_oDba);
            logRepo.JoinTrans(this);
            var log = new ESLogItem(ResourceExternal.Name(33401), ResourceExternal.Name(33401),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            if (!logRepo.Add(log))
            {
                ThrowError(logRepo.ErrInfo);
            }
            // Only reached when every step succeeded. Any ThrowError above jumps to the catch
            // instead.
            return this.CommitTrans(ref exitFlag);
        }
        catch (Exception x)
        {
            // The exception is turned into this repository's error info. Callers read it after a
            // false result.
            this.SetErr(x);
            return false;
        }
        finally
        {
            // Runs on success and on failure alike. exitFlag, as set by BeginTrans and
            // CommitTrans, tells EndTrans how the transaction ended.
            this.EndTrans(exitFlag);
        }
    }

    /// <summary>
    /// Returns the style whose Flag is 1. Any error is stored through SetErr and null is returned.
    /// </summary>
    public DataGridStyle ReturnValue()
    {
        try
        {
            this.ClearValues();
            this.ClearFilter();
            this.MainTable.SetFilter("Flag", 1, "=");
            if (!this.MainTable.GetOne(""))
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            // _GetBO reads row 0, the single row GetOne loaded.
            return this._GetBO();
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

    /// <summary>
    /// Inserts style as a new row that becomes the one in use. It is called from Save with Save's
    /// transaction already begun and opens its own BeginTrans/EndTrans pair inside it.
    /// </summary>
    private bool Add(DataGridStyle style)
    {
        bool exitFlag = false;
        try
        {
            this.ClearFilter();
            this.ClearValues();
            this.BeginTrans(ref exitFlag);
            // Sets Flag to 0 and writes it back through Update2DB keyed on Flag. This is how the
            // previously current row stops carrying Flag 1.
            this.MainTable.SetFldValue("Flag", 0, 1);
            if (!this.MainTable.Update2DB(-1, "Flag", "Flag"))
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            // Cleared again so the Flag value just written does not carry into the new row built
            // by _SetBO.
            this.ClearFilter();
            this.ClearValues();

            // A fresh id is taken from the SysIdWebStyle sequence. It overwrites any id the
            // caller's object held.
            style.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdWebStyle, 1);
            this._SetBO(style);
            if (!MainTable.Add2DB(-1, "", true))
            {
                ThrowError(MainTable.ErrInfo);
            }

            // AfterSave_ runs before the commit, so it runs even if CommitTrans then returns
            // false.
            style.AfterSave_();
            return this.CommitTrans(ref exitFlag);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            this.EndTrans(exitFlag);
        }
    }

    /// <summary>
    /// Overwrites an existing row with the values of style. Save calls it only when the current row
    /// is not built in, with style.Id already set to that row's id.
    /// </summary>
    private bool Update(DataGridStyle style)
    {
        bool exitFlag = false;
        try
        {
            //set the built in =0 ==> change status to be not built in 
            this.ClearFilter();
            this.ClearValues();
            this.BeginTrans(ref exitFlag);
            // _SetBO writes Flag 1 and builtIn 0 along with every style field, so the updated row
            // stays the current one.
            this._SetBO(style);
            // Unlike Save, Add and ToResume, this method has no finally block, so EndTrans is not
            // called here.
            if (!this.MainTable.Update2DB(-1, "builtIn", ""))
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            return this.CommitTrans(ref exitFlag);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// Restores the built-in styles. It deletes every row with builtIn 0 and sets Flag to 1 on the
    /// built-in rows, then logs the operation, all in one transaction.
    /// </summary>
    public bool ToResume()
    {
        bool exitFlag = false;
        try
        {
            this.ClearFilter();
            this.ClearValues();
            this.BeginTrans(ref exitFlag);
            //delete all not built-in style
            this.MainTable.SetFilter("builtIn", 0, "=");
            // The filter builtIn = 0 limits the delete to rows added through Add or changed
            // through Update, since _SetBO always writes builtIn 0.
            if (!this.MainTable.Delete())
            {
                ThrowError(this.MainTable.ErrInfo);
            }
            //set default style(built-in style)=1
            this.ClearValues(); //changed on 2022/01/06, cause otherwise, the below info will be filtered out.
            this.ClearFilter();
            // builtIn 1 and Flag 1 are passed to Update2DB keyed on builtIn, so Flag becomes 1 on
            // every built-in row.
            this.MainTable.SetFldValue("builtIn", 1, 1);
            this.MainTable.SetFldValue("Flag", 1);
            if (!this.MainTable.Update2DB(-1, "builtIn", "Flag"))
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            // As in Save, the log entry joins this transaction. A failed log write throws and the
            // whole reset is reported as failed.
            var logRepo = new ESSysLogRepo();
            logRepo.Connect(this.m_oDba);
            logRepo.JoinTrans(this);
            var log = new ESLogItem(ResourceExternal.Name(33405), ResourceExternal.Name(33405),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            if (!logRepo.Add(log))
            {
                ThrowError(logRepo.ErrInfo);
            }
            return this.CommitTrans(ref exitFlag);
        }
        catch (Exception x)
        {
            this.SetErr(x);
            return false;
        }
        finally
        {
            this.EndTrans(exitFlag);
        }
    }
}

/// <summary>
/// Link item with an id, the id it was loaded with, display text, URL, visibility and opening
/// flags, parameters, class information and a path.
/// </summary>
public class ESOuterLink : BOItem
{
    public int Id { get; set; }

    /// <summary>
    /// Internal, so only code in this assembly can set the loaded-with id.
    /// </summary>
    internal int Id_0 { get; set; }

    public string Name { get; set; }

    public string Desc { get; set; }

    public string Url { get; set; }

    public bool IfShow { get; set; }

    public bool IfOpen { get; set; }

    public string Paras { get; set; }

    public int ClassId { get; set; }

    public string ClassName { get; set; }

    public string ClassFullName { get; set; }

    public string Path { get; set; }

    /// <summary>
    /// Left empty, so saving this item does not trigger any further step.
    /// </summary>
    internal override void AfterSave_()
    {
    }

    /// <summary>
    /// Each link gets its own ESOuterLinkAcl instance when it is created.
    /// </summary>
    public ESOuterLinkAcl Acl = new ESOuterLinkAcl();
}

/// <summary>
/// Typed list of ESOuterLink built on BOList. It adds no members of its own.
/// </summary>
public class ESOuterLinks : BOList<ESOuterLink>
{
    public ESOuterLinks()
    {
    }
}
