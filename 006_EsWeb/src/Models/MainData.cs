using EsWeb.Controllers;
using EsWeb.Utility;
using ESBasic;
using ESBasic.Loggers;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;
using System.Web;

namespace EsWeb.Models
{
    /// <summary>
    /// Carries only the identifying kk and tmpName of a workbook, without the sheet contents found
    /// in XlBookData.
    /// </summary>
    public class WpsXlBookData
    {
        public string kk;
        public string tmpName;
    }
    public class sheet
    {
        public string name;
        /// <summary>
        /// bg defaults to an empty string, so serialized sheets never send null for it.
        /// </summary>
        public string bg="";
        public int no;// dwrId;
        public int index;
        public bool isHide;// 是否隐藏
        public int rows;
        public int cols;
        public bool displayHeader;
        public bool displayGridline;

        public int rowsLoaded;  //已加载行数

        public double rowHeight;
        public double colWidth;


        public int rngMergedColMinR1;
        public int rngMergedColMaxR2;
        public int rngMergedRowMinC1;
        public int rngMergedRowMaxC2;

        public int rngPramsR1;
        public int rngPramsC1;
        public int rngPramsR2;
        public int rngPramsC2;

        public List<RowHeight> rowsHeight;
        public List<ColWidth> colsWidth;

        public string fontname;//默认字体
        public string fontsize;//默认字号

        //以下需要等init底表完成。
        public int zero;   //0:不显示0  1:显示0
        public int splitHorizontal;
        public int splitVertical;
        public bool protect;
        public List<string> useStandardHeight;
    }
    /// <summary>
    /// One entry covers the row range r1 to r2 with a single height, so a run of equal rows needs
    /// only one item. ColWidth works the same way for columns c1 to c2.
    /// </summary>
    public class RowHeight
    {
        public int r1;
        public int r2;
        public double height;
    }
    public class ColWidth
    {
        public int c1;
        public int c2;
        public double width;
    }

    /// <summary>
    /// All cell values and flags are strings. An unset member stays null instead of taking a
    /// numeric default.
    /// </summary>
    [Serializable]
    public class cell
    {
        public string css;  //绘制需要
        public string v;//v=1 非数字 如果非数字不用前边的bt。
        public string txt; // 用txt替换v。 可防止有的单元格式刚好是数据的数字 导致沿用数字的话式。
        public string rowSpan;//合并单元格
        public string colSpan;

        public string s;//需要Xl.css保存
        public string sOld;//需要Xl.css保存,sOld 为初始化ESXml时 cell的s对应的文本
        public string sn;//需要Xl.css保存,sn 在ESServer更新初始化时?

        public string mia;//hyperlink text
        public string fid;//formula

        public string e; //ERR_CODE
        public string bt; //basetype小写type  varchar，string，Number,decimal,int,datetime,varbinary,byte[],image,binary,Guid
        public string sbt; //safe basetype小写 如果该底表未加载时 不能从Xl.css取得准确的type 此时使用sbt。 eg:combox select种类

        public string st; //sheet type 如果将来修改了T1时 可以判断t1增加了几个fld。
        public string link; //link的name; 用于点击link名字时传值
        public string src; //来源？ 是从哪个t1复制过来的？ 用于rtfIdent含有fldIdent公式中所需

        public string auto; //自动计算 ESClient作用
        public string mergedR; //自动计算 ESClient of fld 作用 合并单元格自动扩展行数
        public string mergedC; //自动计算 ESClient of fld 作用 合并单元格自动扩展列数


        //from Xl.css des of this cell
        public string dvt;//datavalidation of validation type
        public string dvsi;//showInputMessage
        public string dvit;
        public string dvim;

        public string ime;//输入法 inputmethod

        public string barcodeMia;//二维码cell中存储barcode2d时 mia不用。因为业务员可能将二维码Fld拉动为多个fld

        //from WF??
        public string fld2dBarCodeType; //用于判断二维码字段cell中保存是mia还是digtalSign...

        public string multi;//fld是否多行格式

        public string igc;//公式是否待计算

        public string tk;//16=文本 32768=层数数值 2=数字 8=货币

        public string fpb; //Fld嵌入字段的进度条。0表示非1=表示进度条。
        public string fp;//Fld嵌入字段的算法
        public string autos;//此field是否有多选项自动添加sheet
        public string dyns;//Fld嵌入字段sheet是否为动态生成 Dynamics TD= n
        public string ts;//当此fld的fp为5,7,10三个时为定义的多选项字符串串,当此fld的fp为3,13时为此fld生成的多选项工作表的集。
        public string ddm;//自动计算t2中生成sheet的相对地址
    }
    public class cssborder
    {
        public int style;
        public int weight;
        public string color;
        public string color_RGB;
    }
    public class cssfont
    {
        public string name;
        public string size;
        public string color;
        public string color_RGB;
        public string style;
    }
    public class cssXl
    {
        public string border;
        public string fontid;
        public int wrapText;
        public string align;
        public string color;//drawForme
        public string color_RGB;
        public int shrinkToFit;//drawForme
    }
    public class fld
    {
        public string cssName;
    }

    public class SignInfo
    {
        public int rtfId;
        public string rtId;
        public int rttId;
        public int signId;
    }


    public class XlBookData
    {
        public string kk;
        public string tmpName;
        public string caption;
        public List<sheet> sheets;
        /// <summary>
        /// Indexed as [sheet][column][row]. For example, cells[0][2][5] is column index 2, row
        /// index 5 of the first sheet.
        /// </summary>
        public List<List<List<cell>>> cells;//first is sheet,second is col,third is row
        public Dictionary<string, cssXl> cssLst;
        public Dictionary<string, cssfont> cssFonts;
        public Dictionary<string, cssborder> cssBorders;
        /// <summary>
        /// Dropdown option lists, keyed by string.
        /// </summary>
        public Dictionary<string, List<string>> cboDatas;
        public List<SignInfo> signs;
        public Dictionary<string, FormControlInfo> formControlDatas;
        public List<AutoFilterInfo> autoFilterInfo;
    }

    /// <summary>
    /// Each entry locates one autofilter by sheet sh, row r and column c.
    /// </summary>
    public class AutoFilterInfo
    {
        public int sh;
        public int r;
        /// <summary>
        /// c is 1-based.
        /// </summary>
        public int c;//c是名义列。1表示A
    }
    public class FormControlInfo
    {
        public int ct;
        public int maxOfRow;
        public string splitChar;
        public string data;
    }
    /// <summary>
    /// Describes one range update. Val is needed only for Add and Ins operations. NofInsOrDel
    /// drives which dependent tables are recalculated.
    /// </summary>
    public class tUpdInfo
    {
        public EsWeb.Utility.ESWebCore.XlRng Rng;
        public object[,] Val;//Add和Ins类wed行需要Val values
        public int UpdOp; //EsWebOpXlCell
        public int NofInsOrDel; //Add or Ins or Del 操作的影响行数//Add类影响了多少行相应的计算0带过的底表都得重新计算//Ins Row时所影响底表的最后一行必须重算Ins Col时此参数无影响

        //用于server重算前的处理 （此类重算处理可能是多余的，但有必要处理，以免重算时用到）
        //Ins 类要计算producer，Del类要计算consumer；AddRange和Cut计算producer和consumer
        //EsWebOpXlCell say ESCal.esOpXlCell
        public CESEnum_BaseType Bt;
        public CESEnum_TabStyle tSty;
        public int fId;

        public bool Lock;
    }
}
