/*
 * Bridges a COM data-dictionary component ("CAX") to the service's database layer. GetCaxDD
 * creates one shared COM object from its ProgID on first use and returns that object's dictionary
 * XML. getFieldInfo and GetCaxTables parse this XML to find column types or to build table
 * descriptions. Private and public helpers map CAX numeric data-type codes to SQL column types and
 * base types, and build the names of local and temporary tables. GetCAXData calls a RefreshTable
 * method on a caller-supplied object through reflection to fill a local database file. The
 * remaining classes hold per-user or per-role object rights and designer rights, each collection
 * keyed into a BOList.
 */
using System;
using System.Xml;
using System.Reflection;
using CLDBCommon;

namespace ESService
{
    public static class CaxFunc
    {

        /// <summary>
        /// The COM instance is kept in a static field for the life of the process; GetCaxDD creates
        /// it only while the field is still null.
        /// </summary>
        static object m_oCax;

        public static string GetCaxDD(int caxType)
        {
            if (m_oCax == null)
                m_oCax = Activator.CreateInstance(
                    Type.GetTypeFromProgID("CoCesCaxInterface.cCesCaxEntry")
                );
            if (m_oCax == null)
                throw (new ESProgException("GetCaxDD() error, 'CoCesCaxInterface.cCesCaxEntry' 对象创建失败"));

            // GetDD is late-bound with the type code as its only argument. Replace acts on every
            // occurrence of "utf-16" in the returned XML, not only on the one in the declaration.
            return ((string)m_oCax.GetType().InvokeMember("GetDD", BindingFlags.InvokeMethod,
                null, m_oCax, new object[] { caxType })).Replace("utf-16", "utf-8");

        }

        /// <summary>
        /// Example: "Orders" gives "#t_CAX_Orders"; in SQL Server a leading # names a session-local
        /// temporary table.
        /// </summary>
        public static string getCaxTabName_DB(string caxName)
        {
            return "#t_CAX_" + caxName;
        }
        
        public static string getLocCaxTabName(string caxName, string CaxType)
        {
            return "CAXS_" + CaxType + "_" + caxName;
        }

        /// <summary>
        /// Uses the enum's integer value, so both overloads give the same name when the string type
        /// equals that number; for example value 3 and "Orders" give "CAXS_3_Orders".
        /// </summary>
        public static string getLocCaxTabName(string caxName,CESEnum_CaxDocType caxDocType)
        {
            return "CAXS_" + ((int)caxDocType).ToString() + "_" + caxName;
        }


        //求CAX DD对应的SQL Type及字段的数据类型代码
        private static string _GetSqlDataType(int dt, ref ESDataTypes dataType, int l = 256)
        {
            // Returns the SQL column type and sets dataType through ref; every code not listed
            // below falls to the string branch.
            string innerType = "";
            switch ((CESEnum_CAXDataType)dt)
            {
                case CESEnum_CAXDataType.CAXDD_DATATYPE_BOOL:
                case CESEnum_CAXDataType.CAXDD_DATATYPE_INTEGER:
                case CESEnum_CAXDataType.CAXDD_DATATYPE_ENUM:
                case CESEnum_CAXDataType.CAXDD_DATATYPE_REFINT:
                    innerType = "int";
                    dataType = ESDataTypes.esFldDataTypeInt;
                    break;
                case CESEnum_CAXDataType.CAXDD_DATATYPE_REAL: //numeric(18, 6)
                    innerType = "numeric(18,6)";
                    dataType = ESDataTypes.esFldDataTypeNum;
                    break;
                case CESEnum_CAXDataType.CAXDD_DATATYPE_DATE:
                    innerType = "datetime";
                    dataType = ESDataTypes.esFldDataTypeDate;
                    break;
                default:
                    // Example: l = 2048 gives "nvarchar(2048)", l = 9000 gives "ntext"; 8000
                    // itself still yields nvarchar(8000).
                    innerType = (l > 8000 ? "ntext" : ("nvarchar(" + l.ToString() + ")")); //新课程CAX有Length=2048的NVarChar字段，最大为8000
                    dataType = ESDataTypes.esFldDataTypeNVarChar;
                    break;
            }
            return innerType;
        }

        public static void getFieldInfo(string tName, string fName, ref ESDataTypes dataType, ref string innerType,
                ref int strLen, XmlElement caxDDRoot=null, int caxType=0)
        {
            // Without a supplied root, each call fetches and reparses the whole dictionary, so
            // callers looking up many fields can parse once and pass the root in.
            if(caxDDRoot==null)
            {
                string caxDD = CaxFunc.GetCaxDD(caxType);

                if (string.IsNullOrEmpty(caxDD))
                    throw new ESProgException("CaxDD is Empty.");

                XmlDocument oDoc2 = new XmlDocument();
                oDoc2.LoadXml(caxDD);
                caxDDRoot = oDoc2.DocumentElement;
            }

            // Takes the first tab element named tName anywhere in the dictionary, then its first
            // descendant of any tag named fName. Both names go into the XPath between single
            // quotes, so they must not contain an apostrophe.
            XmlElement caxElem = (XmlElement)(
                (XmlElement)caxDDRoot.SelectSingleNode(
                    string.Format(".//tab[@name='{0}']",tName))
                    ).SelectSingleNode(string.Format(".//*[@name='{0}']",fName));

            // A missing dt attribute reads as 0, which falls to the string branch of
            // _GetSqlDataType.
            int caxDataType = Pubfunc.getNodeAttr(caxElem, "dt",0);
            strLen = 256;
            // Only codes 5 and 7 take their length from strLen (0 when absent); every other code
            // keeps 256, which matters only when the type maps to nvarchar.
            if (caxDataType == 5 || caxDataType == 7)
                strLen = Pubfunc.getNodeAttr(caxElem, "strLen", 0);

            innerType = _GetSqlDataType(caxDataType, ref dataType, strLen);

        }

        public static ESDBTables GetCaxTables(int caxType,string tabNames="")
        {
            string caxDD = CaxFunc.GetCaxDD(caxType);
            ESDBTableRepo _repo = new ESDBTableRepo();
            // The repository builds table descriptions from the raw dictionary XML; tabNames and
            // the flag are passed through unchanged.
            return _repo.GetAllFromXml(caxDD, tabNames, true);
        }

        public static CESEnum_BaseType TransCaxDataTypeToBaseType(int dt)
        {
            CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeNum;

            // Codes 1, 2, 3, 6 and 8 map to the numeric base type and 4 maps to date; every other
            // code, including 5, 7, 9, 10 and unknown values, maps to string.
            switch (dt)
            { 
                /*1-	CAXDD_DATATYPE_REAL, // 实数 	
2-	CAXDD_DATATYPE_INTEGER, // 整型 	
3-	CAXDD_DATATYPE_DATE,	// 日期  
4-	CAXDD_DATATYPE_TIME,    // 时间 	
5-	CAXDD_DATATYPE_CHAR,    // 字符串, 定长 	
6-	CAXDD_DATATYPE_BOOL,    // 布尔 	
7-	CAXDD_DATATYPE_DATELONG, // 长日期=日期+时间 	
8-	CAXDD_DATATYPE_ENUM,    // 枚举 	
9-	CAXDD_DATATYPE_DATASETID,  // 数据集引用 	
10- CAXDD_DATATYPE_DATASETID,  // 表引用(引用 TABNAME) */
                case 1:case 2: case 3: case 6: case 8:
                    baseType = CESEnum_BaseType.esBaseTypeNum;
                    break;
                case 4:
                    baseType = CESEnum_BaseType.esBaseTypeDate;
                    break;
                default:
                    baseType = CESEnum_BaseType.esBaseTypeString;
                    break;

            }//switch
            
           
            return baseType;
        }


        //获取CAX数据，调CAX.EXE
        public static bool GetCAXData(object caxCaller, int docType, string tableNames, ref string localDbFileName)
        {
            // An empty table list returns false without touching the caller; a null caller is an
            // error.
            if (String.IsNullOrEmpty(tableNames))
                return false;
           
            if (caxCaller == null)
                throw new ESCustomedException(35628);

            MethodInfo onvokeRefresh = caxCaller.GetType().GetMethod("RefreshTable");

            //参数 
            //1- sTabList 表名列表,逗号","分隔  

            //2- sLocDB  本地数据库文件名,SQLLite数据库文件名,(带路径,目录必须存在,如果文件已经存在将增量更新),  
            //3- sErr 用于返回错误

            //返回值 true:成功, false:出错

            string sErr = "";

            // Arguments follow the order listed above: a comma-separated table list, the local
            // database path and an error string. A false result from RefreshTable becomes
            // exception 35629.
            if (!(bool)onvokeRefresh.Invoke(caxCaller, new object[] { tableNames, localDbFileName, sErr }))
            {
                throw new ESCustomedException(35629, sErr);
            }

            return true;
        }

        /// <summary>
        /// Works on raw integer codes rather than the enum and sets no ESDataTypes. Codes 1, 2, 6
        /// and 8 give plain "numeric", 3 gives numeric(18,6), 4 gives datetime, and the rest give
        /// nvarchar or ntext as in _GetSqlDataType.
        /// </summary>
        public static string GetSqlDataType_(int dataType, int l = 256)
        {
            string innerType = "";
            switch (dataType)
            {
                case 1: case 2: case 6: case 8:
                    innerType = "numeric";
                    break;

                case 3:
                    innerType = "numeric(18,6)";
                    break;

                case 4:
                    innerType = "datetime";
                    break;

                default:
                    innerType = (l > 8000 ? "ntext" : ("nvarchar(" + l.ToString() + ")")); //新课程CAX有Length=2048的NVarChar字段，最大为8000
                    break;
            }

            return innerType;

        }



    }

    public class cBOAci_TmpRead
    {
        public CESEnum_TmpReadScope ReadScope;
        public bool PartInProc;
        public bool FillBySub;
        public bool FillBySuper;
        public string ByFlds = "";
        public string ExpDesc = "";
        public string ExpSpec = "";
        public string ExpDts = "";
        public string ExpJoinCond = "";
    }
    public class cBOAci_TmpUpd
    {
        public bool SelfUpd;
        public string FillFlds = "";
        public string HiddenFlds = "";
    }

    /// <summary>
    /// One access-control entry for a role or a user on an object. The AuthBy flag decides whether
    /// Name and Id come from the user or the role fields.
    /// </summary>
    public class cBOAci
    {
        /// <summary>
        /// Both sub-objects are created with the entry and exposed through getter-only properties;
        /// callers change their fields rather than replacing them.
        /// </summary>
        private cBOAci_TmpRead m_oReadAci = new cBOAci_TmpRead();
        private cBOAci_TmpUpd m_oUpdAci = new cBOAci_TmpUpd();

        //对象访问授权信息
        public int RoleId;
        public int AuthBy; //角色授权还是用户授权，0-角色，非0-用户
        public int UserId;
        public int AuthId { get; set; }

        public CESEnum_UserState AccState;
        public int DeptScope;
        public string RoleName = "";
        public string UserName = "";
        public string Name { get { return AuthBy != 0 ? UserName : RoleName; } }

        public string DeptIds = "";
        public string DeptNames = "";
        /// <summary>
        /// Example: AuthBy = 0, RoleId = 5, UserId = 9 gives Id 5 and Name = RoleName; any non-zero
        /// AuthBy gives 9 and UserName.
        /// </summary>
        public int Id { get { return AuthBy != 0 ? UserId : RoleId; } }
        public cBOAci_TmpRead AdvRead { get { return m_oReadAci; } }
        public cBOAci_TmpUpd AdvUpd { get { return m_oUpdAci; } }

        //对象功能权限集合，记录当用户或角色对某个对象(表)有操作权限，那么
        //对象功能权限集合只需维护一个指向此表的ID即可
        internal int ObjId { get; set; }

        #region 对象功能权限
        public bool R;
        public bool C;
        public bool U;
        public bool D;
        public bool Export;
        public bool ExportList;
        public bool Prt;
        public bool SaveLocal;
        public bool CanLock;
        public bool CanUnlock;
        public bool InitData;
        public bool DeleteDetails;
        public bool InitPic;
        public bool CanWatchWfProc;
        public bool RelaDoc;
        public bool CreateWord;
        public bool BatchUpd;
        #endregion
    }

    public class cBOAcl : BOList<cBOAci>
    {        
        public void Add(cBOAci itm)
        {
            // Example key: AuthBy 1, UserId 12, RoleId 0, DeptScope 2, DeptIds "3,4" gives
            // "1|12|0|2|3,4". AuthId goes to the base list as the third argument.
            string sKey = itm.AuthBy.ToString() + "|" + itm.UserId.ToString() + "|" + itm.RoleId.ToString()  + "|" 
                + itm.DeptScope.ToString() + "|" + itm.DeptIds;
            base.Add(sKey, itm, itm.AuthId);
        }
    }


    public class cBODesignAci
    {
        public int DesignerId; 
        public string DesignerName = "";
        public bool Dgn = true;
        public bool Qry;
        public bool Rewrite;
        public bool Map;

    }


    //BO设计器对象功能权限集合
    public class cBODesignAcl:BOList<cBODesignAci>
    {
        public void Add(cBODesignAci itm)
        {
            // The designer name is the key and DesignerId the third argument, so two entries with
            // the same name share one key.
            base.Add(itm.DesignerName, itm, itm.DesignerId);
        }
    }
}
