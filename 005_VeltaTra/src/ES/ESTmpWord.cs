/*
 * Describes a Word document template as a business object. It holds export settings, mail-merge
 * sizes, a parameter list and a naming rule, and builds output file names and an XML summary from
 * them. MakeFileName asks NamingRule for the create or re-create pattern. MakeFileName_ then fills
 * in system variables and table-field tokens from the supplied record data, and the result is
 * stripped of characters not allowed in file names. ToXml writes the settings as attributes and,
 * when a logo file exists, copies it into the work directory. ESTmpWords keys templates by RtId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ES
{
    public class ESTmpWord : cBO
    {
     
        #region 属性
        /// <summary>
        /// 业务对象定义Id
        /// </summary>
        public string RtId { get; set; }
   
        /// <summary>
        /// 业务对象定义Id
        /// </summary>
        public string RtId_0 { get; internal set; }

        /// <summary>
        /// 系统编码
        /// </summary>
        public string RtNo
        {
            // RtNo and RtName are aliases over the inherited No and Name, so writing either one
            // changes the base object's values.
            get { return No; }
            set { No = value; }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string RtName
        {
            get
            {
                return Name;
            }
            set
            {
                Name = value;
            }
        }
        /// <summary>
        /// 业务流程版本号
        /// </summary>
        public int Ver = 0;

        /// <summary>
        /// 序号
        /// </summary>
        public int OrdNum = 0;
        /// <summary>
        /// 导出文件格式
        /// </summary>
        public CESEnum_ExportFileType ExportFileType;

        /// <summary>
        /// Created once with the object. Params exposes this same instance, and ClearParam and
        /// AddParam change it in place.
        /// </summary>
        private ESWordParams m_oParams = new ESWordParams();
        /// <summary>
        /// 参数列表
        /// </summary>
        public ESWordParams Params
        {
            get { return m_oParams; }
        }
        /// <summary>
        /// 参数数量
        /// </summary>
        public int ParamNum
        {
            get { return m_oParams.Count; }
        }
        /// <summary>
        /// 所在文件夹路径
        /// </summary>
        public string Path
        {
            // Another alias, here over the inherited ClassPath.
            get { return ClassPath; }
            set { ClassPath = value; }
        }
        /// <summary>
        /// 文件名
        /// </summary>
        public string TmpFile = "";

        public string SubTmpFile = "";

        /// <summary>
        /// 是否打开邮件合并
        /// </summary>
        public bool MailMerge = false;

        /// <summary>
        /// 合并行数
        /// </summary>
        public int MergeRow = 0;

        /// <summary>
        /// 合并列数
        /// </summary>
        public int MergeCol = 0;
        /// <summary>
        /// 能否自定义列数和行数
        /// </summary>
        public bool CustomSubTmp = false;
        /// <summary>
        /// 文件格式
        /// </summary>
        public CESEnum_fileFormatWord FileFormat;
        /// <summary>
        /// 命名规则
        /// </summary>
        public ESTmpWordNamingRule NamingRule = new ESTmpWordNamingRule();
        #endregion
        /// <summary>
        /// 创建对象
        /// </summary>
        public ESTmpWord()
            : base()
        {
            // Every template gets this object kind and operation type at construction.
            ObjType = CESEnum_objType.objWord;
            OpType = CESEnum_opType.opOperator;
        }


        internal override void AfterSave_()
        {
            // The base post-save step runs first, then RtId is copied so RtId_0 reflects the key
            // that was just saved.
            base.AfterSave_();
            RtId_0 = RtId;
        }
        #region 方法
        public void ClearParam()
        {
            m_oParams.Clear();
        }

        public void AddParam(ESWordParam param)
        {
            // Parameters are keyed by ParamName, with ParamId passed as the list id.
            // ESWordParams.FromXml adds with id 0 instead.
            m_oParams.Add(param.ParamName, param, param.ParamId);
        }

        public ESWordParam Param(int i)
        {
            // Positional lookup. The string overload below looks up by the ParamName key used in
            // AddParam.
            return m_oParams.Item(i);
        }

        public ESWordParam Param(string name)
        {
            return m_oParams.Item(name);
        }
        /// <summary>
        /// 对象转Xml文本
        /// </summary>
        /// <param name="workDir"></param>
        /// <returns></returns>
        public string ToXml(string workDir)
        {
            System.Xml.XmlDocument doc_ = new System.Xml.XmlDocument();
            // The element comes from a throwaway document and is never appended to it. Only its
            // OuterXml string is returned.
            System.Xml.XmlElement oNode = doc_.CreateElement("TmpProp");
            oNode.SetAttribute("rtName", Name);
            oNode.SetAttribute("rtNo", No);
            // Enums are written as their integer values, so renumbering CESEnum_ExportFileType or
            // CESEnum_fileFormatWord changes what readers of this XML get.
            oNode.SetAttribute("exportFileType", ((int)this.ExportFileType).ToString());

            oNode.SetAttribute("ClassFullName", this.ClassFullName);
            oNode.SetAttribute("MailMerge", this.MailMerge ? "1" : "0");
            oNode.SetAttribute("MergeRow", this.MergeRow.ToString());
            oNode.SetAttribute("MergeCol", this.MergeCol.ToString());
            oNode.SetAttribute("CustomSubTmp", this.CustomSubTmp ? "1" : "0");
            // The naming rules are stored in their name-based Desc form, not the id-based Spec
            // form. Spec is rebuilt from Desc by ESTmpWordNamingRule.Desc2Spec.
            oNode.SetAttribute("CreateNamingRule", this.NamingRule.CreateNamingRuleDesc);
            oNode.SetAttribute("ReCreateNamingRule", this.NamingRule.ReCreateNamingRuleDesc);
            oNode.SetAttribute("fileFormat", ((int)FileFormat).ToString());

            // Logo handling runs only when a path is set and the file exists. Otherwise no
            // LogoExportPath attribute is written.
            if (!string.IsNullOrEmpty(LogoPath) && System.IO.File.Exists(LogoPath))
            {
                string expPath = workDir;
                expPath += System.IO.Path.DirectorySeparatorChar.ToString() + "extmp";

                if (!System.IO.Directory.Exists(expPath))
                {
                    System.IO.Directory.CreateDirectory(expPath);
                }
                // Overwrites any earlier copy. The target name is RtId plus .png whatever the
                // source format, so templates with the same RtId share one file.
                System.IO.File.Copy(LogoPath, expPath + System.IO.Path.DirectorySeparatorChar.ToString() + RtId + ".png", true);

                // Records the path relative to workDir, starting with a separator and ending in
                // extmp, a separator, RtId and .png.
                oNode.SetAttribute("LogoExportPath", System.IO.Path.DirectorySeparatorChar.ToString() + "extmp" + System.IO.Path.DirectorySeparatorChar.ToString() + RtId + ".png");
            }

            return oNode.OuterXml;
        }
        /// <summary>
        /// 创建文件名
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public string MakeFileName(CESEnum_TmpWordNamingRule type, Dictionary<string,Dictionary<string,object>> data,string rcId,ESRtTables rtts)
        {
            // GetSpec_ returns the user pattern for this type or, when that is empty, the default
            // pattern.
            string spec = NamingRule.GetSpec_(type);

            // Tokens are replaced while their angle brackets still mark them. The stripping below
            // then also removes these characters from any substituted values.
            MakeFileName_(ref spec, data, rcId,rtts);

            // 文件名中不支持\/:*?"|
            spec = spec.Replace("<", "").Replace(">", "");
            spec = spec.Replace("\\", "").Replace("/", "");
            spec = spec.Replace(":", "").Replace("*", "");
            spec = spec.Replace("?", "").Replace("\"", "");
            spec = spec.Replace("|", "");
            return spec;
        }

        /// <summary>
        /// Replaces tokens in spec in place: system variables first, then every remaining
        /// &lt;...&gt; that contains a dot, treated as a T&lt;tableId&gt;.F&lt;fieldId&gt; token.
        /// Any exception is swallowed, leaving spec with whatever replacements were already made,
        /// so a bad rule yields a partly filled name rather than an error.
        /// </summary>
        private void MakeFileName_(ref string spec, Dictionary<string, Dictionary<string, object>> data, string rcId, ESRtTables rtts)
        {
            try
            {
                spec = spec.Replace("<" + RulePubFunc.cst_SysVar_tmpName + ">", Name);

                spec = spec.Replace("<" + RulePubFunc.cst_SysVar_currentDate + ">", System.DateTime.Now.ToString("yyyy-MM-dd"));
                // Time parts are separated by dots because colons would be stripped from the final
                // name by MakeFileName.
                spec = spec.Replace("<" + RulePubFunc.cst_SysVar_currentDateTime + ">", System.DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff"));

                spec = spec.Replace("<" + RulePubFunc.cst_SysVar_RcId + ">", rcId);

                // Tokens are collected from the string after the system variables are replaced, so
                // those no longer show up here.
                List<string> vars = new List<string>();

                //读取活动中的变量 -- start
                string specDic = spec;
                int seuqenceBegin = 0;
                int sequenceEnd = 0;
                string val = "";

                // The scan finds a '<', then the next '>' after it, takes the text between, and
                // continues on the rest of the string after that '>'. For example, a<b>c<T3.F7>
                // yields b, which has no dot and is skipped, and T3.F7, which is kept. An
                // unmatched '<' ends the scan.
                seuqenceBegin = specDic.IndexOf('<');
                while(seuqenceBegin >= 0)
                {
                    sequenceEnd = specDic.IndexOf('>',seuqenceBegin+1);
                    if(sequenceEnd < 0)
                    {
                        break;
                    }

                    val = specDic.Substring(seuqenceBegin+1,sequenceEnd - seuqenceBegin-1);
                    if(val.IndexOf('.') > -1)
                    {
                        vars.Add(val);
                    }

                    specDic = specDic.Substring(sequenceEnd+1);
                    seuqenceBegin = specDic.IndexOf('<');
                }
                //读取活动中的变量 -- end

                //无其他变量则直接返回，
                if (vars.Count == 0) return;

                if (data != null && data.Count > 0)
                {
                    string nr = "";
                    string varName = "";
                    int rtId;
                    ESRtTable rtt;
                    Dictionary<string, object> tabData = null;
                    WordData wd;
                    System.Collections.ArrayList oItems = null;

                    // Each key is split on '|'. The second part must be 1 for the table to be
                    // used, and the first part minus its first character is the table id, so a key
                    // like x12|1 yields table 12. A key without '|' or with non-numeric parts
                    // throws and ends in the catch below.
                    foreach (var v in data.Keys)
                    {
                        if (Convert.ToInt32(v.Split('|')[1]) == 1)
                        {
                            rtId = Convert.ToInt32(v.Split('|')[0].Substring(1));
                            rtt = rtts.ItemById(rtId);

                            tabData = data[v];

                            foreach (var vo in tabData.Keys)
                            {
                                // Each data field name is resolved through the table's field list
                                // to its id, building the same form Desc2Spec produces: table 12,
                                // field 5 gives T12.F5.
                                varName = "T" + rtId.ToString() + ".F" + rtt.Fields.Item(vo).Id.ToString();

                                if (vars.Contains(varName))
                                {
                                    // Each field's data is an ArrayList of WordData. Only the
                                    // first entry feeds the file name, and an empty list leaves
                                    // the token for the cleanup loop.
                                    oItems = (System.Collections.ArrayList)tabData[vo];

                                    if (oItems.Count != 0)
                                    {
                                        wd = (WordData)oItems[0];

                                        // A null value also leaves the token unresolved, so it is
                                        // removed below instead of replaced.
                                        if (wd.Val != null)
                                        {
                                            // Dates are formatted without separators: yyyyMMdd for
                                            // pure dates, HHmmss for pure times and yyyyMMddHHmmss
                                            // otherwise. Other types use ToString().
                                            if (wd.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                            {
                                                if (wd.TimeFmt == CESEnum_TimeFmt.pureDate)
                                                {
                                                    nr = ((DateTime)wd.Val).ToString("yyyyMMdd");
                                                }
                                                else if (wd.TimeFmt == CESEnum_TimeFmt.pureTime)
                                                {
                                                    nr = ((DateTime)wd.Val).ToString("HHmmss");
                                                }
                                                else
                                                {
                                                    nr = ((DateTime)wd.Val).ToString("yyyyMMddHHmmss");
                                                }
                                            }
                                            else
                                            {
                                                nr = wd.Val.ToString();
                                            }

                                            // Replaces every occurrence of this token in spec, not
                                            // just the first.
                                            spec = spec.Replace('<' + varName + '>', nr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Removes each token no data filled in. That includes tokens for tables whose key
                // flag was not 1, and all field tokens when data is null or empty.
                foreach (string variable_var in vars)
                {
                    spec = spec.Replace('<' + variable_var + '>', "");
                }
            }
            catch
            {
                //此处捕捉一下，避免命名规则出误入口
            }
        }
        /// <summary>
        /// 文件格式转后缀名
        /// </summary>
        /// <returns></returns>
        public string FileExt(bool contantPoint = true)
        {
            // Only docm maps to a different extension; any other FileFormat value falls back to
            // docx. With contantPoint false the dot is left off, so docm gives "docm" instead of
            // ".docm".
            string typeStr = "docx";
            switch (this.FileFormat)
            {
                case CESEnum_fileFormatWord.docx:
                    typeStr = "docx";
                    break;
                case CESEnum_fileFormatWord.docm:
                    typeStr = "docm";
                    break;
            }

            if (contantPoint)
                typeStr = '.' + typeStr;
            return typeStr;
        }

        #endregion
    }

    /// <summary>
    /// BO流程集合类
    /// </summary>
    public class ESTmpWords : BOList<ESTmpWord>
    {
        /// <summary>
        /// 添加项目。对象以业务对象定义Id为键名。
        /// </summary>
        /// <param name="item">项目对象。</param>
        /// <returns>无返回值</returns>
        public void Add(ESTmpWord item)
        {
            // Templates are keyed by RtId, with ObjId passed as the list id.
            this.Add(item.RtId, item, item.ObjId);

        }
    }
}
