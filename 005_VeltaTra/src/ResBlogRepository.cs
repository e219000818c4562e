/*
 * Keeps blog-style resource entries in ES_ResBlog, with the Img column stored as a blob that moves
 * between the database and files on disk. ResBlogRepo maps rows to ResBlog in _GetBO and back in
 * _SetBO. GetAll returns every row sorted by OrdNum, and Save adds or updates in one transaction
 * depending on ExistsInDB. Add_ draws a new ResId from the system id generator, and AfterSave_
 * then copies it to ResId_0 so later saves update that row.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ResBlog : BOItem
{
    /// <summary>
    /// The id as loaded or last inserted; _SetBO passes it together with ResId when writing the key
    /// field.
    /// </summary>
    internal int ResId_0;

    public int ResId { get; set; }
    public string Kind { get; set; }
    public string Title { get; set; }
    public string SubTitle { get; set; }
    public string Img { get; set; }
    public int OrdNum { get; set; }
    public BlogType ResType { get; set; }
    public string Url { get; set; }
    public string Body { get; set; }

    internal override void AfterSave_()
    {
        ResId_0 = ResId;
        this.ExistsInDB = true;
    }
}

public class ResBlogRepo : BOSet
{
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_ResBlog", "", "", "", "");
        this.MainTable.AddField("ResId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMenuId);
        this.MainTable.AddField("Kind", ESDataTypes.String);
        this.MainTable.AddField("Title", ESDataTypes.String);
        this.MainTable.AddField("SubTitle", ESDataTypes.String);
        // Img is a blob: reads go through GetFldSource and writes through SetFldBlob with a file
        // path.
        this.MainTable.AddField("Img", ESDataTypes.Blob);
        this.MainTable.AddField("OrdNum", ESDataTypes.Int);
        this.MainTable.AddField("ResType", ESDataTypes.Int);
        this.MainTable.AddField("Url", ESDataTypes.String);
        this.MainTable.AddField("Body", ESDataTypes.String);
    }

    public ResBlogRepo() { Init_(); }
    public ResBlogRepo(CESTypeConnState st) : this()
    {
        this.Connect(st);
    }

    #region 属性集合工具

    /// <summary>
    /// A non-blank source path is renamed on disk with .jpg appended and Img points at the new
    /// name, so tmp/abc becomes tmp/abc.jpg; a blank source is left as it is.
    /// </summary>
    private ResBlog _GetBO(int i = 0)
    {
        ResBlog x = new ResBlog();
        x.ResId = this.MainTable.GetFldValue<int>("ResId", i);
        x.ResId_0 = x.ResId;
        x.ExistsInDB = true;

        x.Kind = this.MainTable.GetFldValue<string>("Kind", i);
        x.Title = this.MainTable.GetFldValue<string>("Title", i);
        x.SubTitle = this.MainTable.GetFldValue<string>("SubTitle", i);
        x.Img = this.MainTable.GetFldSource("Img", i);
		if (!string.IsNullOrWhiteSpace(x.Img))
		{
            File.Move(x.Img, x.Img + ".jpg");
            x.Img += ".jpg";
		}
        
        
        x.OrdNum = this.MainTable.GetFldValue<int>("OrdNum",i);
        x.ResType = (BlogType)this.MainTable.GetFldValue<int>("ResType",i);
        x.Url = this.MainTable.GetFldValue<string>("Url",i);
        x.Body = this.MainTable.GetFldValue<string>("Body",i);

        return x;
    }
    /// <summary>
    /// A given filePath wins over Img, and a blank Img leaves the path empty. Img beginning chart/
    /// is resolved against workDir cut before its first chart directory: workDir /srv/app/chart/u1
    /// and Img chart/a.png give /srv/app/chart/a.png. workDir must contain that directory, or
    /// Substring throws.
    /// </summary>
    private void _SetBO(ResBlog x, string filePath = "", int index = 0)
    {
        this.MainTable.SetFldValue("ResId", x.ResId, x.ResId_0, index);
        this.MainTable.SetFldValue("Kind", x.Kind,index);
        this.MainTable.SetFldValue("Title", x.Title, index);
        this.MainTable.SetFldValue("SubTitle", x.SubTitle, index);
		if (string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(x.Img))
		{
           if ( x.Img != null  && x.Img.StartsWith("chart/"))
			{
				filePath = st.loginInfo.workDir.Substring(0,st.loginInfo.workDir.IndexOf($"{Path.DirectorySeparatorChar}chart{Path.DirectorySeparatorChar}")) + Path.DirectorySeparatorChar + x.Img.Replace('/', Path.DirectorySeparatorChar);
			}
			else
			{
                // Other values only have forward slashes turned into the platform separator.
                filePath = x.Img.Replace('/', Path.DirectorySeparatorChar); ;
            }
            
		}
        this.MainTable.SetFldBlob("Img", filePath, index);
        this.MainTable.SetFldValue("OrdNum", x.OrdNum, index);
        this.MainTable.SetFldValue("ResType", (int)x.ResType, index);
        this.MainTable.SetFldValue("Url", x.Url, index);
        this.MainTable.SetFldValue("Body", x.Body, index);
    }
    #endregion

    /// <summary>
    /// A failed read stores the error and returns an empty list, so callers check ErrInfo to tell
    /// failure from no rows; OrderBy keeps rows with equal OrdNum in read order.
    /// </summary>
    public List<ResBlog> GetAll()
    {
        List<ResBlog> x = new List<ResBlog>();
        this.ClearValuesAndFilter();
        if (!this.MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return x;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            x.Add(_GetBO(i));
        }

        return x.OrderBy(o => o.OrdNum).ToList();
    }

    /// <summary>
    /// _GetBO reads record 0, the row loaded under the ResId filter.
    /// </summary>
    public ResBlog GetOne(int resId)
    {
        ResBlog x = new ResBlog();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ResId", resId);
        if (!this.MainTable.GetOne())
        {
            SetErr(this.MainTable.ErrInfo);
            return null;
        }

        return _GetBO();
    }

    public bool Save(ResBlog blog)
    {
        bool trans = false;
        try
        {
            // Values are cleared before the transaction so only what _SetBO writes is sent.
            this.ClearValuesAndFilter();
            this.BeginTrans(ref trans);
            if (!blog.ExistsInDB)
            {
                Add_(blog);
            }
            else
            {
                Update_(blog);
            }
            return this.CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ResBlogRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }
    private void Add_(ResBlog blog)
    {
        // The id is drawn before _SetBO so the stored row and the caller's object carry the same
        // new ResId.
        blog.ResId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdResId);
        _SetBO(blog);

        if (!this.Add())
        {
            this.ThrowError(this.ErrInfo);
        }
        blog.AfterSave_();
    }
    private void Update_(ResBlog blog)
    {
        _SetBO(blog);
        if (!this.Update())
        {
            this.ThrowError(blog.ErrInfo);
        }
    }

    /// <summary>
    /// The ResId filter is set inside the transaction; a failed delete stores the error and skips
    /// CommitTrans, and EndTrans closes the transaction either way.
    /// </summary>
    public bool Delete(int resId)
    {
        bool trans = false;
        try
        {
            this.BeginTrans(ref trans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ResId", resId);
            if (!this.MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref trans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ResBlogRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(trans);
        }
    }


    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
