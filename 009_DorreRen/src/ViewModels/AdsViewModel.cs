/*
 * Edits a list of ads kept as JSON, split into two views by each ad's View value (0 when
 * WinChecked is set, 1 otherwise). Init parses the JSON, and the grid shows only the current
 * view's ads, each row carrying its index into Ads. Add and Edit copy one ad into AdsModel fields
 * plus titleStyle and tmpImg; Enter writes them back and Cancel drops them. TitleStyle and
 * FontEnter edit the title style as a JSON dictionary of CSS properties. TabSelectedIndex switches
 * between the list (0), the style editor (1) and the ad editor (2).
 */
using DorreRen.Models;
using Avalonia.Logging;
using DorreRen.Public;
using DorreRen.Views;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Icon = MsBox.Avalonia.Enums.Icon;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Avalonia.Controls;

namespace DorreRen.ViewModels;

public partial class AdsViewModel : ViewModelBase
{
    [ObservableProperty] private AdsModel _AdsModel = new AdsModel();
    /// <summary>
    /// Holds the ads of both views; grid rows refer into it by index, so any reorder or removal
    /// must be followed by SetGrdData.
    /// </summary>
    List<Ad> Ads;
    /// <summary>
    /// Serializes the current list, which includes only edits accepted with Enter.
    /// </summary>
    public string Json => JsonConvert.SerializeObject(Ads);
    /// <summary>
    /// Ad being edited; set by Add or Edit and written only in Enter.
    /// </summary>
    Ad Current;
    /// <summary>
    /// Image of the edited ad as a data URI, kept apart from Current until Enter.
    /// </summary>
    string tmpImg;
    /// <summary>
    /// Title style JSON of the edited ad; an empty string means no style.
    /// </summary>
    private string titleStyle;
    public UC_DataGrid grd;

    public AdsViewModel()
    {
    }

    /// <summary>
    /// grd must be assigned before this call, since InitGrid uses it without a null check; a null
    /// or empty json starts an empty list.
    /// </summary>
    public void Init(string json)
    {
        Ads = string.IsNullOrEmpty(json) ? new List<Ad>() : JsonConvert.DeserializeObject<List<Ad>>(json);
        InitGrid();
        SetGrdData();
        InitFont();
        ChgEditMode(0);
    }

    void InitGrid()
    {
        grd.ClearCols();
        grd.AddCol(ResourceControl.LoadResString(70803, "标题"), true, 0,
            CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString, null);
        // Unlabelled column holding each row's index into Ads.
        grd.AddCol("", false, 0, CESEnum_GridColEditStyle.eStyleGeneral,
            CESEnum_GridColDataType.eColIsString, null);
    }

    void SetGrdData()
    {
        if (grd is null) return;
        grd.ClearData();
        var temp = AdsModel.WinChecked ? 0 : 1;
        var idx = 0;
        for (var i = 0; i < Ads.Count; i++)
        {
            // Only ads of the current view get rows, and each row stores its position in Ads, so
            // with views [0,1,0] and WinChecked set, the rows get indices 0 and 2.
            if (Ads[i].View == temp)
            {
                grd.SetRow(idx, new object[] { Ads[i].Title, i });
                idx++;
            }
        }

        // Selection always goes back to the first row; callers that keep a row restore it
        // afterwards.
        grd.CurrentRowIndex = 0;
        SetBtnEnable();
    }

    public void SetBtnEnable()
    {
        // At most 10 ads per view can be added.
        AdsModel.AddEnabled = grd.RowCount < 10;
        AdsModel.EditEnabled = grd.CurrentRowIndex > -1 && grd.RowCount > 0;
        AdsModel.DelEnabled = grd.CurrentRowIndex > -1 && grd.RowCount > 0;

        AdsModel.UpEnabled = grd.CurrentRowIndex > 0;
        AdsModel.DownEnabled = grd.CurrentRowIndex < grd.RowCount - 1;
    }

    void InitFont()
    {
        AdsModel.FontList.Clear();
        // The empty first entry stands for no font; FontEnter leaves empty keys out of the style.
        AdsModel.FontList.Add(new ComboBoxKeyValue("", ""));
        foreach (var s in ResourceControl.LoadResString(70826,
                     "仿宋,华文中宋,华文仿宋,华文宋体,华文彩云,华文新魏,华文楷体,华文琥珀,华文细黑,华文行楷,华文隶书,宋体,幼圆,微软雅黑,新宋体,方正姚体,方正舒体,楷体,隶书,黑体,Arial")
                     .Split(','))
        {
            AdsModel.FontList.Add(new ComboBoxKeyValue(s, s));
        }

        AdsModel.FontListSelected = AdsModel.FontList[0];
        AdsModel.SizeList.Clear();
        AdsModel.SizeList.Add(new ComboBoxKeyValue("", ""));
        foreach (var s in "10,11,12,13,14,16,18,20,22,24,28,36,54,72".Split(','))
            AdsModel.SizeList.Add(new ComboBoxKeyValue(s + "px", s + "px"));
        AdsModel.SizeListSelected = AdsModel.SizeList[0];
    }

    void ChgEditMode(int idx)
    {
        AdsModel.TabSelectedIndex = idx;
    }

    [RelayCommand]
    void UpRow()
    {
        grd.UpRow();
        SetBtnEnable();
        SortAds();
    }

    [RelayCommand]
    void DownRow()
    {
        grd.DownRow();
        SetBtnEnable();
        SortAds();
    }

    /// <summary>
    /// Rebuilds Ads in the grid's new order; the rows still hold indices into the old order, so
    /// they are read from a copy taken before clearing, and the other view's ads are appended after
    /// them.
    /// </summary>
    void SortAds()
    {
        var temp = new List<Ad>(Ads);
        Ads.Clear();
        for (int i = 0; i < grd.RowCount; i++)
        {
            // Reads back the Ads index that SetGrdData stored with the row.
            var idx = grd.GetValInt(i, 2);
            Ads.Add(temp[idx]);
        }

        Ads.AddRange(temp.Where(t => t.View == (AdsModel.WinChecked ? 1 : 0)));
        var row = grd.CurrentRowIndex;
        // SetGrdData renumbers the rows to the new Ads order and resets the selection, so the
        // moved row is selected again.
        SetGrdData();
        grd.CurrentRowIndex = row;
    }

    public void WinCheckedChanged(bool isChecked)
    {
        AdsModel.WinChecked = isChecked;
        SetGrdData();
    }

    public void ImgAndTextCheckedChanged(bool isChecked)
    {
        AdsModel.ImgAndTextChecked = isChecked;
        SetTypeView();
    }

    void SetTypeView()
    {
        var isSingleType = !AdsModel.ImgAndTextChecked;
        AdsModel.DescEnabled = !isSingleType;
        AdsModel.BtnTitleStyleEnabled = !isSingleType;
        SetLabelImageSize();
    }


    [RelayCommand]
    void Add()
    {
        // The new ad joins Ads before editing, so Cancel leaves it in the list with empty fields.
        var ad = new Ad()
        {
            View = AdsModel.WinChecked ? 0 : 1
        };
        Ads.Add(ad);
        SetGrdData();
        Current = Ads[Ads.Count - 1];
        Current.Img = "";
        grd.CurrentRowIndex = grd.RowCount - 1;
        Edit_();
    }

    [RelayCommand]
    void Edit()
    {
        var idx = grd.GetValInt(grd.CurrentRowIndex, 2);
        Current = Ads[idx];
        Edit_();
    }

    /// <summary>
    /// Copies the ad into the editor fields; nothing is written back until Enter.
    /// </summary>
    void Edit_()
    {
        AdsModel.Img = null;
        AdsModel.Title = Current.Title;
        titleStyle = Current.TitleStyle;
        AdsModel.Desc = Current.Desc;
        AdsModel.Link = Current.Link;
        AdsModel.ImgAndTextChecked = Current.Type == 0;
        tmpImg = Current.Img;
        if (!string.IsNullOrEmpty(Current.Img))
        {
            // Only data URIs decode to a preview; other strings leave Img null but are still kept
            // in tmpImg.
            var m = Regex.Match(Current.Img, @"data:image/(?<ext>.*?);base64,(?<b64>.*?)$");
            if (m.Success)
            {
                var extType = m.Result("${ext}");
                var imageBytes = Convert.FromBase64String(m.Result("${b64}"));
                var ms = new MemoryStream();
                ms.Write(imageBytes, 0, imageBytes.Length);
                ms.Position = 0;
                AdsModel.Img = new Bitmap(ms);
            }
        }
        SetLabelImageSize();
        ChgEditMode(2);
    }

    void SetLabelImageSize()
    {
        // Picks the size hint: image-and-text adds 0, image only adds 1, and the non-Win view adds
        // 2, so image only outside Win gives 3, i.e. 640*300.
        int idx = (AdsModel.ImgAndTextChecked ? 0 : 1) + (AdsModel.WinChecked ? 0 : 2);
        Size sz = new[]
        {
            new Size(280, 132),
            new Size(280, 350),
            new Size(240, 240),
            new Size(640, 300)
        }[idx];
        AdsModel.SizeText = string.Format("({0}*{1})", sz.Width, sz.Height);
    }

    [RelayCommand]
    void Del()
    {
        // Maps the selected row to its Ads position before removing.
        var idx = grd.GetValInt(grd.CurrentRowIndex, 2);
        Ads.RemoveAt(idx);
        var row = grd.CurrentRowIndex;
        SetGrdData();
        // Restores the old row number, moved back to the last row when the deleted row was last.
        grd.CurrentRowIndex = Math.Max(0, Math.Min(row, grd.RowCount - 1));
        SetBtnEnable();
    }

    [RelayCommand]
    internal void Enter()
    {
        try
        {
            Current.Title = AdsModel.Title;
            Current.TitleStyle = titleStyle;
            Current.Type = AdsModel.ImgAndTextChecked ? 0 : 1;
            Current.Img = tmpImg;
            Current.Desc = AdsModel.Desc;
            Current.Link = AdsModel.Link;
            // SetGrdData moves the selection to the first row, so the current row is saved and
            // restored.
            var row = grd.CurrentRowIndex;
            SetGrdData();
            grd.CurrentRowIndex = row;
            ChgEditMode(0);
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, Icon.Error);
        }
    }

    [RelayCommand]
    void Cancel()
    {
        ChgEditMode(0);
    }

    [RelayCommand]
    void Save()
    {
        SendWinMessageOk("");
    }

    [RelayCommand]
    async void SelPic()
    { 
        var filePath = await PubHelper.OpenOneFile(
            Global.MainWnd,
            "*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF");
        if (string.IsNullOrEmpty(filePath)) return;
        AdsModel.Img =  new Bitmap(filePath);
        // The lower-case extension becomes the data URI's image type, e.g. photo.JPG gives
        // data:image/jpg;base64,...
        var ext = Path.GetExtension(filePath).ToLower().TrimStart('.');
        FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        byte[] bs = new byte[fs.Length];
        fs.Read(bs, 0, (int)fs.Length);
        fs.Close();
        var str = Convert.ToBase64String(bs);
        tmpImg = $"data:image/{ext};base64,{str}";
    }

    [RelayCommand]
    void View()
    {
        var viewType = AdsModel.WinChecked ? 0 : 1;
        // Previews only the ads of the current view as HTML in a web view window.
        var html = Ad.ToViewHtml(Ads.Where(t => t.View == viewType).ToList());
        SendWinMessageOpenFrom(typeof(frm_WebView),html );
    }

    [RelayCommand]
    void TitleStyle()
    {
        // An empty style is read as an empty JSON object, so all controls fall back to their
        // defaults.
        if (string.IsNullOrEmpty(titleStyle)) titleStyle = "{}";
        var dic = JsonConvert.DeserializeObject<Dictionary<string, string>>(titleStyle);

        // Each control is reset first so that keys absent from the style do not keep values from
        // the previous edit.
        AdsModel.FontListSelected = AdsModel.FontList[0];
        if (dic.ContainsKey("font-family"))
            AdsModel.FontListSelected = AdsModel.FontList.FirstOrDefault(o => o.key.ToString() == dic["font-family"]);

        AdsModel.SizeListSelected = AdsModel.SizeList[0];
        if (dic.ContainsKey("font-size"))
            AdsModel.SizeListSelected = AdsModel.SizeList.FirstOrDefault(o => o.key.ToString() == dic["font-size"]);

        AdsModel.ColorChecked = false;

        if (dic.ContainsKey("color"))
        {
            AdsModel.ColorChecked = true;
            AdsModel.FontColor = Avalonia.Media.Color.Parse(dic["color"]);
        }

        AdsModel.BlodChecked = false;
        if (dic.ContainsKey("font-weight")) AdsModel.BlodChecked = dic["font-weight"] == "bold";
        AdsModel.ItalicChecked = false;
        if (dic.ContainsKey("font-style")) AdsModel.ItalicChecked = dic["font-style"] == "italic";

        ChgEditMode(1);
    }

    [RelayCommand]
    void FontEnter()
    {
        var dic = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(AdsModel.FontListSelected.key.ToString()))
            dic.Add("font-family", AdsModel.FontListSelected.key.ToString());
        if (!string.IsNullOrEmpty(AdsModel.SizeListSelected.key.ToString()))
            dic.Add("font-size", AdsModel.SizeListSelected.key.ToString());
        if (AdsModel.ColorChecked)
        {
            var c = AdsModel.FontColor;
            // Color becomes #RRGGBB, e.g. R=255, G=0, B=16 gives #FF0010; alpha is dropped.
            dic.Add("color", "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"));
        }

        if (AdsModel.BlodChecked) dic.Add("font-weight", "bold");
        if (AdsModel.ItalicChecked) dic.Add("font-style", "italic");
        // With no settings an empty string is stored rather than {}.
        if (dic.Count == 0) titleStyle = "";
        else titleStyle = JsonConvert.SerializeObject(dic);
        // Returns to the ad editor; the style reaches Current only when Enter runs.
        ChgEditMode(2);
    }

    [RelayCommand]
    void FontCancel()
    {
        // Discards style changes, since titleStyle is set only in FontEnter.
        ChgEditMode(2);
    }
}
