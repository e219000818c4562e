using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using EsWeb;
using EsWeb.Models;
using Microsoft.AspNetCore.Http;
using EsWeb.Utility.ESWebCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace EsWeb.Models {
    /// <summary>
    /// One header cell, addressed by sheet id, row and column.
    /// </summary>
    public class CellValue {
        public int sh;  //表Id
        public int r;   //行
        public int c;   //列
        public string v;
        public string src;
        public string txt; // rtiDspValue 带标签的联数
        public string tk;   //键值,在智能填表 附件控件中使用
    }

    /// <summary>
    /// 表头数据中的表格数据,调用Ftbl控件中的SetArrValues函数给表格一次赋值
    /// </summary>
    public class TableValue {
        /// <summary>
        /// One grid's values, set in a single call, together with the fields that receive them.
        /// </summary>
        public int tId; //表ID (会在js端转换为string)
        public string rsFldNames; //接收数据的 字段名
        public int rsFldCount; //接收数据的 字段数量
        public dynamic[,] arrVals;
    }

    /// <summary>
    /// 插入行的数据对象
    /// </summary>
    public class InsertRowInfo {
        public int rcFlag;  //1 : 列  2、行
        /// <summary>
        /// Together with rcFlag, base and num, this says where the rows or columns go and how many.
        /// </summary>
        public int sheetId; //插入表
        public int @base;   //插入根据的行/列基线 比如，从第10行插入，那base值为9
        public int num; //插入行/列的数量
        public bool baseStick = false; 
        public int baseCopyToInsRng = 0; //插入新行时，相对base行需要拷贝的内容，0：行内容，1：公式设置，2、蓝区规则公式
        public bool isInBatch = false;  //是否在批量插入记录中。（插入有先后顺序） 
    }

    /// <summary>
    /// 数字签章信息对象
    /// </summary>
    public class Sign {
        /// <summary>
        /// Signature state for one field; valid holds the result for that field.
        /// </summary>
        public int fldId; //签章字段Id 
        public bool valid;
    }

    /// <summary>
    /// 界面端通过Common函数的SetData(name, val)函数传过来的值
    /// </summary>
    public class JsCaseBookDataToCln {
        /// <summary>
        /// 不能编辑的字段列表
        /// </summary>
        public string lockFlds = ""; // _lockFlds

        //不显示的字段列表
        public string hideFlds = ""; // _hideFlds

        //表头单元格的值
        public  List<CellValue> cellValues = new List<CellValue>();

        //表格的值
        public  List<TableValue> tableValues = new List<TableValue>();

        //表网格新插入的行数
        public  List<InsertRowInfo> insertRows = new List<InsertRowInfo>();
        
        //智能填表中的附件表格(附件列表单元格)目前采用这种方式处理，所以，一张实例附表一般只放一个附件控件同时只能放一个附件表格。
        public List<CellFile> files = new List<CellFile>();

        /// <summary>
        /// 数字签章列表，脏行记录
        /// </summary>
        public List<Sign> signs = new List<Sign>();
    }


    /// <summary>
    /// CASEBOOK控件中附件列表的一个附件信息
    /// 可以以后其他控件的文件也使用
    /// 重命名之前FileHelper中的File为CellFile
    /// </summary>
    public class CellFile {
        //附件链接
        public string src;
        //附件Id
        public string no;
        // 附件名称
        public string disp;
        /// <summary>
        /// 该控件可以有两个附件表格 
        /// tk为1代表第一个附件表格  （GetDataValue时需要）
        /// tk为2代表第二个附件表格
        /// </summary>
        public string tk;
        /// <summary>
        /// 附件的扩展名 在签章控件不上传附件时，都附加上文件类型，这样开发原生应用会轻松些
        /// </summary>
        public string type;
        /// <summary>
        /// 附加md5检验
        /// </summary>
        public string hash;
    }

    /// <summary>
    /// Fields bound from a token payload. jti stays 0 when it is missing.
    /// </summary>
    public class JwtUser
    {
        public int jti = 0;
        public string ses;
    }
}
