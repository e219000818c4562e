// One picture or link file to store for a field of a case. Structs,
// as the callers fill them in arrays and from default(...).

/// <summary>
/// 图片或链接文件信息
/// </summary>
public struct CESType_PicOrLinkInfo
{
    /// <summary>Table of the case row and the field (column) that holds the file number.</summary>
    public string tbName;
    public string name;
    public ESRtFields rtfs;
    public string rtId;
    public string rcId;
    public int rtfId;
    public string rtfName;
    /// <summary>Sheet, row and column of the cell.</summary>
    public int sh;
    public int r;
    public int c;
    /// <summary>1: picture, 2: link.</summary>
    public int iType;
    public int isNew;
    public bool isMulti;
    /// <summary>Picture/link number; empty takes a new one.</summary>
    public string no;
    public string fileType;
    public string fileName;
    public string sourcePath;
    public string display;
    public CESEnum_CasePicUseFor useFor;
}

/// <summary>
/// 以Base64传入的图片或链接文件
/// </summary>
public struct CESType_PicOrLinkInfoByBase64
{
    public string no;
    public string fileName;
    public string base64;
    public int rtfId;
    public string rtfName;
    public int sh;
    /// <summary>1: picture, 2: link.</summary>
    public int iType;
    public bool isMulti;
}
