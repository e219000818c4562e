using CLDBCommon;
using System;
using System.Linq;

namespace ESCore
{
    /// <summary>
    /// 用來描述資料域
    /// </summary>
    public class ESDataDomain : BOItem
    {
        /// <summary>
        /// 已經被用過要設定為true.
        /// </summary>
        public Boolean Used { get; internal set; }
        /// <summary>
        /// DOMAIN_ID, 對應到 ES_CDOMAIN.DOMAIN_ID
        /// </summary>
        public Int32 Id { get; internal set; }
        /// <summary>
        /// DOMAINNAME, 對應到 ES_CDOMAIN.DOMAINNAME
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// 為一保留欄並無實質屬性．
        /// </summary>
        public String Name_0 { get; internal set; }
        /// <summary>
        /// 底層的 basetype
        /// </summary>
        public CESEnum_BaseType BaseType { get; set; }
        /// <summary>
        /// 資料之長度，只有資料為字串時才需用到．
        /// </summary>
        public Int32 DataLen { get; set; }
        /// <summary>
        /// 資料之準度，只有資料為浮點數時才需用到．
        /// </summary>
        public Int32 DataDec { get; set; }

        /// <summary>
        /// 電子紙的內部資料類別「COMMON」、「TEXT」、「LOGIN」、「ATTACHMENT」、「SIGNATURE」、「STSIGNATURE」
        /// ,「USERINPUT」、「DATE+TIME」、「AUTONUMBER」、「FILENAME」、「USERLEVEL」、「VERIFYCHAIN」、「FILEPATH」、「CHECKSUMMARY」、「CLIENTCOMP_NO」、「CLIENTSIG」、「USERID」、「USERFULLNAME」、「CLIENTIP」、「NODEID_2」、「NODEPATH_2」、「NODENAME_2」、「CLIENTIP」、「GENERATE_SIGNATURE」
        /// </summary>
        public String InnerType { get; set; }

        ///<summary>
        ///對應ES_CDataDomain.InnerType的值．
        ///</summary>
        public String InnerType_0 { get; internal set; }            


        /// <summary>
        /// 用來序出資料域是否為自動產生唯一值流水號（可透過Identity帶回來）．
        /// </summary>
        public Boolean IsIdentity { get; set; }
        /// <summary>
        /// 是否可以由他人使用，為系統設計給原始設計者，使用才能設為false.
        /// </summary>
        public Boolean OtherCanDesign { get; set; }

        /// <summary>
        /// 用來描述給程式讀的．
        /// </summary>
        public String Description { get; set; }
        /// <summary>
        /// 用來描述有幾個欄位使用．
        /// </summary>
        public Int32 UsedNum { get; internal set; }
        /// <summary>
        /// 此資料域的資料填充規則．
        /// </summary>
        public String MatchPattern { get; set; }
        /// <summary>
        /// 是否內定，用不到每設為不可刪除．
        /// </summary>
        public Boolean PreDefined { get; internal set; }
        /// <summary>
        /// 此ESDataDomain是否為Url. 為Url時DataDomain.DataLen=255，在cENode應用是可再做其他設定?.
        /// </summary>
        public Boolean IsUrl { get; set; }
        /// <summary>
        /// html5上傳時取得可innerHtml的結果檔案大小限制
        /// </summary>
        public String FileSizeLimit { get; set; }

        /// <summary>
        /// Html新增檔案時用以選擇檔案，以及檢查上傳檔案的副檔名(檔名).
        /// </summary>
        public String FileExt { get; set; }

        /// <summary>
        /// 設定時間格式
        /// </summary>
        public CESEnum_TimeFmt TimeFmt { get; set; }

        /// <summary>
        /// 設定地區資料域類型
        /// </summary>
        public CESEnum_LocType LocType { get; set; }
            
            
        /// <summary>
        /// 是否為二維條碼資料(條碼圖片轉碼轉回來文字與條碼有此圖片帶回來的文字解析後須相同)
        /// </summary>
        public Boolean Is2dBarcode{ get; set; }
            
        /// <summary>
        /// 是否為簽核的簽名檔
        /// </summary>
        public Boolean IsSignature { get; set; }
        
        /// <summary>
        /// 是否為多行
        /// </summary>
        public Boolean IsMulti { get; set; }



        /// <summary>
        /// 是否需要執行OCR, 針對datadomain為image , 類型為need result
        /// </summary>
        public Boolean IsOCR { get; set; }


        /// <summary>
        /// OCR掃描時要忽略之字元,目前始用在去除空白、換行、單雙引號
        /// </summary>
        public String IgnoreChar { get; set; }

        /// <summary>
        /// 自動壓縮影像附件
        /// </summary>
        public Boolean AutoCompress { get; set; }

        /// <summary>
        /// After a save, Name_0 holds the name as it is stored, so a later rename can be compared
        /// with it.
        /// </summary>
        internal override void AfterSave_()
        {
            this.Name_0 = this.Name;
        }

        /// <summary>
        /// Defaults describe a new numeric domain called int that others can use and that is not
        /// predefined or in use yet.
        /// </summary>
        public ESDataDomain()
        {
            this.Used = false;
            this.Id = 0;
            this.Name = "";
            this.Name_0 = "";
            this.BaseType = CESEnum_BaseType.esBaseTypeNum;
            this.DataLen = 0;
            this.DataDec = 0;
            this.InnerType = "int";
            this.IsIdentity = false;
            this.OtherCanDesign = true;
            this.Description = "";
            this.UsedNum = 0;
            this.MatchPattern = "";
            this.PreDefined = false;
            this.IsUrl = false;
            this.FileSizeLimit = "";
            this.FileExt = "";
            this.TimeFmt = CESEnum_TimeFmt.DateOrTime;
            this.LocType = CESEnum_LocType.other;
            this.Is2dBarcode = false;
            this.IsSignature = false;
            this.IsOCR = false;
            this.IgnoreChar = "";
            this.AutoCompress = false;
        }
    }

    /// <summary>
    /// A list of data domains that can be looked up by inner type.
    /// </summary>
    public class ESDataDomains : BOList<ESDataDomain>
    {
        /// <summary>
        /// 由innertype取得DataDomain．
        /// </summary>
        /// <param name="innerType">從element或是table的field得知．</param>
        /// <returns></returns>
        public ESDataDomain GetByInnerType(String innerType)
        {
            // The match is exact and case-sensitive. The first domain wins when several share an
            // inner type, and null comes back when none matches.
            return this.FirstOrDefault(o => o.InnerType == innerType);
        }
    }
}
