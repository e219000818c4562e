/*
 * Stores and loads picture-style menu ranges, which hold a subtitle, a height, colours, a
 * background image blob and an autoplay flag. MbMenuRangePicRepo joins the base range row to a
 * one-to-one ES_MbMenuRangePic row by MRId. On save, _SetBO works out a file path for the
 * background image and stores that file as a blob. On read, _GetBO gets a file path for the blob
 * and renames the file to add a .jpg extension. Save runs the same insert-or-update flow inside a
 * transaction as the sibling repositories.
 */
using System;

    /// <summary>
    /// 菜单功能对象图片列表
    /// </summary>
    public class MbMenuRangePic : MbMenuRange
    {
        /// <summary>
        /// 图片说明
        /// </summary>
        public string SubTitle { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 背景颜色
        /// </summary>
        public string BgColor { get; set; }

        /// <summary>
        /// 字体颜色
        /// </summary>
        public string FontColor { get; set; }

        /// <summary>
        /// 背景图片
        /// </summary>
        public string BgImage { get; set; }

        /// <summary>
        /// 是否自动播放
        /// </summary>
        public bool Autoplay { get; set; }
    }

    /// <summary>
    /// 仓储：菜单功能对象图片列表
    /// </summary>
    public class MbMenuRangePicRepo : MbMenuRangeRepo
    {
        /// <summary>
        /// After the base tables are set up, the picture sub table is added; BgImage is declared as
        /// img and Autoplay as int32.
        /// </summary>
        protected override void Init_()
        {
            base.Init_();
            this.AddSubTable("ES_MbMenuRangePic", "ES_MbMenuRangePic", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_MbMenuRangePic", "MRId", ESDataTypes.int32, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "SubTitle", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "Height", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "BgColor", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "FontColor", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "BgImage", ESDataTypes.img, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            this.AddFldInSub("ES_MbMenuRangePic", "Autoplay", ESDataTypes.int32, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        }

        public MbMenuRangePicRepo() { Init_(); }

        public MbMenuRangePicRepo(CESTypeConnState st) : this()
        {
            this.Connect(st);
        }

        #region get & save

        /// <summary>
        /// Title, MenuId and MRId are copied back from the ref base object, then the picture fields
        /// are read from sub-table row i.
        /// </summary>
        private MbMenuRangePic _GetBO(int i = 0)
        {
            MbMenuRangePic res = new MbMenuRangePic();
            MbMenuRange range = res;
            this._GetBO(ref range, i);
            BOTable table = SubTable("ES_MbMenuRangePic");
            res.ExistsInDB = true;
            res.MRId = range.MRId;
            res.Title = range.Title;
            res.MenuId = range.MenuId;
            res.SubTitle = table.GetFldValue<string>("SubTitle", i);
            res.Height = table.GetFldValue<int>("Height", i);
            res.BgColor = table.GetFldValue<string>("BgColor", i);
            res.FontColor = table.GetFldValue<string>("FontColor", i);
            // GetFldSource returns a path string for the blob, not the image data itself.
            res.BgImage = table.GetFldSource("BgImage",i);
            if (!string.IsNullOrWhiteSpace(res.BgImage))
            {
                // Each read renames the file to end in .jpg and points BgImage at it; for example
                // "x" becomes "x.jpg". If the target name already exists, File.Move throws.
                System.IO.File.Move(res.BgImage, res.BgImage + ".jpg");
                res.BgImage += ".jpg";
            }
            // The integer column maps to true only when it is exactly 1; any other value gives
            // false.
            res.Autoplay = table.GetFldValue<int>("Autoplay",i)==1;
            return res;
        }

        private void _SetBO(MbMenuRangePic x, string filePath = "", int index = 0)
        {
            MbMenuRange m = x;
            _SetBO(ref m, 0);
            BOTable table = SubTable("ES_MbMenuRangePic");
            table.SetFldValue("MRId", x.MRId, x.MRId_0, index);
            table.SetFldValue("SubTitle", x.SubTitle, index);
            table.SetFldValue("Height", x.Height, index);
            table.SetFldValue("BgColor", x.BgColor, index);
            table.SetFldValue("FontColor", x.FontColor, index);
            // A path is worked out only when the caller passed none and BgImage is set; otherwise
            // filePath goes to SetFldBlob as given.
            if (string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(x.BgImage))
            {
                if (x.BgImage.StartsWith("chart/"))
                {
                    // The path keeps workDir up to the first "<sep>chart<sep>" and appends BgImage
                    // with '/' turned into the separator. For example, workDir
                    // "/srv/app/chart/tmp" and "chart/a.jpg" give "/srv/app/chart/a.jpg". If
                    // workDir has no chart segment, IndexOf returns -1, Substring throws, and Save
                    // returns false.
                    filePath = st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf($@"{System.IO.Path.DirectorySeparatorChar}chart{System.IO.Path.DirectorySeparatorChar}")) + $@"{System.IO.Path.DirectorySeparatorChar}{x.BgImage.Replace('/', System.IO.Path.DirectorySeparatorChar)}";
                }               
                else
                {
                    // Any other value is treated as a path, and only its '/' characters are
                    // converted to the separator.
                    filePath = x.BgImage.Replace('/', System.IO.Path.DirectorySeparatorChar);
                }
                
            }        
            table.SetFldBlob("BgImage", filePath, index);
            // The flag is stored as 1 or 0 to match the int32 column, the same form _GetBO reads
            // back.
            table.SetFldValue("Autoplay", x.Autoplay == true ? 1 : 0, index);
        }

        public MbMenuRangePic GetOne(int mRId)
        {
            this.ClearValuesAndFilter();
            this.SubTable("ES_MbMenuRangePic").SetFilter("MRId", mRId);
            this.MainTable.SetFilter("MRId", mRId);
            // A miss returns null without copying the table error onto this repository.
            if (!GetOne())
            {
                return null;
            }
            return this._GetBO();
        }

        /// <summary>
        /// 保存菜单功能对象图片列表
        /// </summary>
        /// <param name="menu"></param>
        /// <returns></returns>
        public bool Save(MbMenuRangePic menu)
        {
            bool OurTrans = false;
            try
            {
                ClearValuesAndFilter();
                // OurTrans is true only when this call opened the transaction, so EndTrans only
                // closes what this call opened.
                this.BeginTrans(ref OurTrans);

                if (menu.ExistsInDB == false)
                {
                    Add_(menu);
                }
                else
                {
                    Update_(menu);
                }
                return this.CommitTrans(ref OurTrans);
            }
            catch (Exception ex)
            {
                // Errors from blob path handling, Add or Update all arrive here and become false
                // with a message.
                this.SetErr("Error in MbMenuRangePicRepo.Save:" + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(OurTrans);
            }
        }

        /// <summary>
        /// 新增菜单功能对象图片列表
        /// </summary>
        /// <param name="range">菜单功能对象图片列表结构</param>
        private void Add_(MbMenuRangePic range)
        {
            // A fresh MRId is allocated first so the main row and the picture row share one key.
            range.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1);

            this._SetBO(range);
            if (!this.Add())
            {
                this.ThrowError(this.ErrInfo);
            }
            range.AfterSave_();
        }

        /// <summary>
        /// 更新菜单功能对象图片列表
        /// </summary>
        /// <param name="range">菜单功能对象图片列表结构</param>
        private void Update_(MbMenuRangePic range)
        {
            // Update uses the object's existing MRId and rebuilds the image path the same way Add
            // does.
            this._SetBO(range);
            if (!this.Update())
            {
                this.ThrowError(this.ErrInfo);
            }
        }
        #endregion
    }
