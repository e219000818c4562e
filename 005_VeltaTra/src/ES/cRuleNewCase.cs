/*
 * Compiles a rule that creates a new record in a destination table into an XML spec of SELECT
 * statements, and also builds its readable description and its saved XML form. GetSpec_ first runs
 * _PreCompile, which initialises the rule, resolves the cached filler item and optionally renames
 * tables and fields. It then builds two "spec" nodes: usedb="0" without stored form data and
 * usedb="1" with it, each getting SQL from _getSql. When FillerType is 0, each spec also gets a
 * user-id parameter. The cached filler item is shared between renaming and SQL building, so a
 * renamed expression carries into the generated SQL.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;
using ESBasic;
using Microsoft.VisualBasic;

namespace ES
{
    /// <summary>
    /// 【参考】Action类型的详细定义
    /// </summary>
    public class cRuleNewCase : cRuleBase
	{	
		/// <summary>
		/// The code only acts on two cases: 0 adds a {userid} parameter to each spec, and 1 with a
		/// nonzero FillerRtfId adds the filler field as an extra select column.
		/// </summary>
		public int FillerType=0; //0： 系统参数，1：字段值
		/// <summary>
		/// Zero means no filler field; otherwise it is the field id that _GetFillerItem searches
		/// for in RtTables.
		/// </summary>
		public int FillerRtfId=0;

		#region 代数用到的常量
		//Filler_Id={userid}
		private const string cstFillerUId="{userid}";
		/// <summary>
		/// Select alias of the filler expression; _getSql_getOtherFld checks for this key to decide
		/// whether to join ES_User.
		/// </summary>
		private const string cstFillerNameFldAlias="_fillername";
		/// <summary>
		/// Alias of the ES_User.UserId column added next to the filler name column.
		/// </summary>
		private const string cstFillerIdFldAlias="_fillerid";

		#endregion
		
		public ESRuleNewC_FillManner FillManner
		{
			get
			{
				return m_oFillManner;
			}
		}
		/// <summary>
		/// Holds one fill item per destination field; each becomes a select column aliased "F" plus
		/// its RtfIdDest.
		/// </summary>
		private ESRuleNewC_FillManner m_oFillManner=new ESRuleNewC_FillManner();
		public string RtNameDest="";
		internal string FillerDtName="";
		internal string FillerRtfName="";
		/// <summary>
		/// Built once by _GetFillerItem and reused afterwards, so its rewritten Expr persists into
		/// _getSql_parseSet.
		/// </summary>
		private CESType_URuleFillRt m_oFillerItem=null;
		public bool IfQuickOpen=false;
		public bool AutoCommit=false;

		public bool IsDistinct=false;

		public cRuleNewCase()
			:base()
		{
			this.RuleType = Enum_RuleType.eRuleNewCase;
		}

		protected override void _PreCompile(CESTypeConnState st, string replaceDtName="", string replaceFldNames="")
		{
			this.Init(st, "", this.RtIdDest,replaceDtName,replaceFldNames);
			// Resolved before any renaming so that _ReplaceNameInContent finds the item and can
			// rewrite its expression.
			this._GetFillerItem();
			// Renaming is called only when a name is given, matching the precondition stated on
			// _ReplaceNameInContent.
			if(!string.IsNullOrEmpty(replaceDtName)  || !string.IsNullOrEmpty(replaceFldNames) )
			{
				this._ReplaceNameInContent(replaceDtName,replaceFldNames);
			}
			
		}

		/// <summary>
		/// 替换表和字段名。必须在_PreCompile之后，并且只有当替换的名称不为空才调用
		/// </summary>
		/// <param name="replaceDtName"></param>
		/// <param name="replaceFldNames"></param>
		protected override void _ReplaceNameInContent(string replaceDtName="", string replaceFldNames="")
		{
			// With both names empty nothing changes, and MakeDesc is not rerun.
			if(string.IsNullOrEmpty(replaceDtName)  && string.IsNullOrEmpty(replaceFldNames) )
			{
				return ; 
			}
			base._ReplaceNameInContent(replaceDtName,replaceFldNames);
			this.FillManner.ReplaceName_(replaceDtName,replaceFldNames);
			if(this.FillerRtfId!=0)
			{
				// Returns at once if the item is already cached, so a lookup happens only on first
				// use.
				this._GetFillerItem();
				if(this.m_oFillerItem!=null)
				{
					// Rewrites the filler expression to the new table and field names, in the
					// cached item itself.
					this.m_oFillerItem.Expr=this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName,replaceFldNames,this.m_oFillerItem.Expr); ;
				}
			}

			// Regenerated so the description shows the renamed tables and fields.
			this.MakeDesc();

		}
		
		/// <summary>
		/// 获得调用的规则的特征代码【特征代码是一个可赋值给变量的字符串】
		/// </summary>
		/// <param name="replaceDtName"></param>
		/// <param name="replaceFldNames"></param>
		/// <returns></returns>
		internal string GetSpec_(CESTypeConnState st, string replaceDtName="", string replaceFldNames="")
		{
            try
            {
                // Every later step reads state set here, so it must run first.
                this._PreCompile(st,  replaceDtName, replaceFldNames);

                XmlElement nodeSpecs = m_oXml.CreateElement("specs");
				//先从本库取,然后从集成库取。。。
				string finalSql="";
				XmlElement nodeSpec=null;
				//1，先从本地库找
				nodeSpec=m_oXml.CreateElement("spec");
				nodeSpecs.AppendChild(nodeSpec);
				nodeSpec.SetAttribute("usedb","0");
                // finalSql is shared by both specs; _getSql assigns it at its end, so each spec
                // receives its own statement.
                this._getSql(ref finalSql, false);
				if(!string.IsNullOrEmpty(finalSql))
				{
					nodeSpec.SetAttribute("sql",finalSql);
				}
				this.getSpec_(ref nodeSpec, false,null,Enum_esExpUseFor.esExpUseForUnknow,false);

				if(this.FillerType==0) //使用参数
				{
					// getSpec_ may already have created a params node; reusing it keeps all
					// parameters under a single node.
					XmlElement nodeParams=(XmlElement)nodeSpec.SelectSingleNode("params");
					if(nodeParams==null)
					{
						nodeParams=m_oXml.CreateElement("params");
						nodeSpec.AppendChild(nodeParams);
					}

					// Numeric user-id parameter bound to the {userid} placeholder.
					this._getSpec_newParam(ref nodeParams,Enum_ParamType.esParamUserId,Enum_ExpDataType.esDTypeNum, cRuleNewCase.cstFillerUId,"");
				}
				//============================
				//2，从外库找
				nodeSpec=m_oXml.CreateElement("spec");
				nodeSpecs.AppendChild(nodeSpec);
				// Second spec: the same rule, but _getSql joins the stored form data.
				nodeSpec.SetAttribute("usedb","1");
                this._getSql(ref finalSql, true);
				if(!string.IsNullOrEmpty(finalSql))
				{
					nodeSpec.SetAttribute("sql",finalSql);
				}
				this.getSpec_(ref nodeSpec,true,null, Enum_esExpUseFor.esExpUseForUnknow,false);
				if(this.FillerType==0) //使用参数
				{
					XmlElement nodeParams=(XmlElement)nodeSpec.SelectSingleNode("params");
					if(nodeParams==null)
					{
						nodeParams=m_oXml.CreateElement("params");
						nodeSpec.AppendChild(nodeParams);
					}

					this._getSpec_newParam(ref nodeParams,Enum_ParamType.esParamUserId,Enum_ExpDataType.esDTypeNum, cRuleNewCase.cstFillerUId,"");
				}

				// A cond node is added only when an execution condition exists.
				if( !string.IsNullOrEmpty(this.ExecCond) )
				{
                    XmlElement nodeCond = nodeSpecs.AppendChild(m_oXml.CreateElement("cond")) as XmlElement;
                    nodeCond.InnerXml = this.GetExecCondSpec_(st, replaceDtName,replaceFldNames);
				}

				return nodeSpecs.OuterXml;
            }
            catch(Exception ee)
            {
                // Any failure, such as a duplicate select alias or a missing filler field, is
                // recorded through SetErr, and the result is an empty string.
                this.SetErr("Error in cRuleNewCase.GetSpec_: "+ee.Message, CESEnum_ErrType.Customed);
                return "";
            }
		}

  		
		

		/// <summary>
		/// Collects select columns, from-tables, where, group-by and having terms, then joins them
		/// into one statement. Example: fill items for fields 12 and 15 plus a filler give "select
		/// F12, F15, _fillername, _fillerid from …, ES_User where … and ES_User.UserName=&lt;filler
		/// expr&gt;".
		/// </summary>
		private void  _getSql(ref string finalSql, bool thisFormDataInDB=false)
		{
            Dictionary<string,string> hSel=new Dictionary<string,string>(),hFrom=new Dictionary<string,string>();
			List<string> coWhere=new List<string>(),coHaving=new List<string>(), coGroupBy=new List<string>();
	
			// Set before parsing so that expressions resolve against the chosen form-data source.
			this.m_oExp.FormDataIn=(thisFormDataInDB==true?1:0);

			// Runs before the parse steps, which add expressions through AddExpr_; GetSpec_ calls
			// this method once per spec.
			this.ClearAllExpr_();
			this._getSql_parseSet(ref hSel);
			this._getSql_parseWhere(ref coWhere,ref coHaving);
			this.getSql_procSysVar_case(ref hFrom,ref coWhere,null);

			//'===================================================================
			//'=【程序1.2】:
			//'===================================================================
            this.getSql_getFrom(ref hFrom,true,null);
			//'===================================================================
			//'=【程序4.1】：处理关联字段
			//'===================================================================
			this.getSql_getJoinRcId(ref coWhere,hFrom );
			//'===================================================================
			//'=【程序7】：处理窗体暂存数据
			 if(thisFormDataInDB)
			{
				// Only the usedb="1" spec joins the stored form data.
				this.getSql_formVarInDB(ref hFrom,ref coWhere,null);
			}
			//'===================================================================
			//'=【程序8.1】处理GroupBy
			//'===================================================================
			bool hasGroupBy=false;
			// Group-by is computed before the extra fields, so the added UserId can be appended to
			// it when grouping.
			this.getSql_getGroupBy(ref hasGroupBy,ref coGroupBy,null,false,"");
			this._getSql_getOtherFld(ref hSel,ref hFrom,ref coWhere,hasGroupBy,ref coGroupBy);

			//'===================================================================
			//'=【程序9】:
			//'===================================================================
			string sqlStr="select ";
			if(IsDistinct)
			{
				sqlStr+="distinct ";
			}
			// hSel keys are aliases, joined with their expressions through " as ".
			sqlStr+=this.Set2String_(hSel,",",true," as ");
			if(hFrom.Count>0)
			{
				sqlStr+=" from "+this.Set2String_(hFrom,",",true," as ");
			}
			if(coWhere.Count>0)
			{
				// All where terms must hold together.
				sqlStr+=" where "+this.Set2String_(coWhere," and ");
			}
			if(coGroupBy.Count>0)
			{
				sqlStr+=" group by "+this.Set2String_(coGroupBy,",");
			}
			if(coHaving.Count>0)
			{
				sqlStr+=" having "+this.Set2String_(coHaving,",");
			}

			//'===================================================================
			//'=【程序10】:
			//'===================================================================
			finalSql=sqlStr;
		}

		#region private function
		/// <summary>
		/// Searches every field of every table and keeps the first whose Id equals FillerRtfId. The
		/// expression has the form "&lt;message 6319&gt;.&lt;table&gt;.&lt;field&gt;". If no field
		/// matches, ESUserInputException is thrown, and GetSpec_ turns it into an error.
		/// </summary>
		private void _GetFillerItem()
		{
			if(this.FillerRtfId==0)
			{
				return ; 
			}
			if(this.m_oFillerItem!=null)
			{
				return;
			}
			CESType_URuleFillRt objItem=null;
			bool hasFound=false;
			foreach(ESRtTable table in this.RtTables)
			{
				foreach(ESRtField fld in table.Fields)
				{
					if(fld.Id==this.FillerRtfId)
					{
						objItem=new CESType_URuleFillRt();
						objItem.RtfIdDest=fld.Id;
						objItem.BaseType=fld.BaseType;
						objItem.FldName=cRuleNewCase.cstFillerNameFldAlias;
						objItem.Expr=string.Format("{0}.{1}.{2}",this.GetErrMsg(6319),table.Name,fld.Name);
						hasFound=true;
						break;
					}
				}
				if(hasFound)
				{
					break;
				}
			}
			if(!hasFound)
			{
				throw new ESUserInputException(string.Format("Can not find definition of field [{0}] which stands for the name of filler.",this.FillerRtfId));
			}
			this.m_oFillerItem=objItem;
		}

		/// <summary>
		/// 处理Set部分
		/// </summary>
		/// <param name="hSel"></param>
		private void _getSql_parseSet( ref Dictionary<string, string> hSel)
		{
			int intCnt=this.FillManner.Count;
			// An extra loop pass is reserved for the filler only when the filler comes from a
			// field value.
			bool justWantFindFillerField=(this.FillerType==1 && this.FillerRtfId!=0);

			if(justWantFindFillerField)
			{
				intCnt++;
			}
			XmlElement nodExpSel=null;
			string exprSel ="",baseSql="";
			XmlElement nodeSql=null; bool hasGroupFunc=false;
			CESType_URuleFillRt tmpItem=null;
			string fldNameAlias="";
			for (int i=0;i<intCnt;i++)
			{
				// With 3 fill items plus a filler, intCnt is 4: passes 0 to 2 use FillManner items
				// aliased F<id>, and pass 3 uses the filler aliased _fillername.
				if( justWantFindFillerField && i==intCnt-1)
				{
					tmpItem=this.m_oFillerItem;
					fldNameAlias=cRuleNewCase.cstFillerNameFldAlias;
				}
				else
				{
					tmpItem= this.FillManner.Item(i);
					fldNameAlias="F"+tmpItem.RtfIdDest.ToString();
				}
				this._ParseExpression(ref this.m_oAllExpr,tmpItem.Expr, (ESRuleDataType)tmpItem.BaseType,ref exprSel,ref baseSql,ref hasGroupFunc,ref nodeSql);
				nodExpSel=m_oXml.CreateElement("fld");
				nodExpSel.SetAttribute("baseType", ((int)(tmpItem.BaseType)).ToString() );
				nodExpSel.SetAttribute("expr", tmpItem.Expr);

				nodExpSel.SetAttribute("fldIdDest", tmpItem.RtfIdDest.ToString());
				nodExpSel.SetAttribute("fldName", tmpItem.FldName);
				nodExpSel.SetAttribute("finalSql", exprSel);
				
				nodExpSel.AppendChild(nodeSql);
				this.AddExpr_(nodExpSel,"select");

				// Dictionary.Add throws on a duplicate alias, such as two fill items with the same
				// RtfIdDest.
				hSel.Add(fldNameAlias,exprSel);
			}
			
		}

		/// <summary>
		/// 处理Where部分
		/// </summary>
		/// <param name="coWhere"></param>
		/// <param name="coHaving"></param>
		private void  _getSql_parseWhere( ref List<string> coWhere, ref List<string> coHaving)
		{
			string expr = this.FilterCond;
			if(string.IsNullOrEmpty(expr))
			{
				return ;
			}
			string exprWhere="",exprHaving="";
			// The parse can split the filter into a row part and an aggregate part; either may
			// come back empty.
			this._ParseExpression(ref this.m_oAllExpr,expr,ClESRule.ESRuleDataType.esDTypeBool,ref exprWhere,ref exprHaving,"where");
			if(!string.IsNullOrEmpty(exprWhere))
			{
				coWhere.Add(exprWhere);
			}
			if(!string.IsNullOrEmpty(exprHaving))
			{
				coHaving.Add(exprHaving);
			}
		}

		/// <summary>
		/// 增加额外的字段
		/// </summary>
		/// <param name="hSel"></param>
		/// <param name="hasGroupBy"></param>
		/// <param name="coGroupBy"></param>
		private void _getSql_getOtherFld( ref Dictionary<string,string> hSel, ref Dictionary<string,string> hFrom, ref List<string> coWhere, bool hasGroupBy, ref List<string> coGroupBy)
		{
			// True only when _getSql_parseSet added the filler column.
			if(hSel.ContainsKey(cRuleNewCase.cstFillerNameFldAlias))  //如果设计了“谁”字段
			{
				// Adding "ES_User" a second time would throw, since hFrom is a dictionary.
				hFrom.Add("ES_User","ES_User");
				hSel.Add(cRuleNewCase.cstFillerIdFldAlias, "ES_User.UserId");
				// Finds the user whose name equals the filler expression, which yields the UserId
				// column.
				coWhere.Add(string.Format("ES_User.UserName={0}",hSel[cRuleNewCase.cstFillerNameFldAlias]  ));
				if(hasGroupBy)
				{
					// Keeps the added UserId column valid in a grouped select.
					coGroupBy.Add("ES_User.UserId");
				}
			}
		}

	

		#endregion
				
		#region 描述
		/// <summary>
		/// Assembles the text in this order: trigger, restriction, data source, destination table,
		/// field assignments and execution condition. It then stores the text and its coloured
		/// segments as XML in RuleDesc.
		/// </summary>
		public  void MakeDesc()
		{
			string nowDesc=this._makeDesc_uruleTrigger();//触发条件
			string baseDesc=this._makeDesc_where();//限制条件
			this._makeDesc_getDataFromWhere(ref nowDesc,baseDesc); 
			
			string tableDesc="<"+this.RtNameDest+">";
			nowDesc+=cRuleBase.cstRtn+GetErrMsg(35817)+tableDesc+": ";  //35817:，创建一条新记录到

			//***********************
			//设置
			string fillerDesc=this._makeDesc_fillManner(this.FillManner.Desc,ref nowDesc);//每个字段赋值

			//处理条件
			string condDesc=this._makeDesc_ExecCond(this.ExecCond,ref nowDesc);
            
            XmlElement nodDesc=m_oXml.CreateElement("desc");
			nodDesc.SetAttribute("txt",nowDesc);
			// The table name is marked red, the restrictions and condition green, and the
			// assignments blue.
			this._makeDesc_newRGBNode(ref nodDesc,tableDesc, 255,0,0);//红色
			if(!string.IsNullOrEmpty(baseDesc))
			{
				this._makeDesc_newRGBNode(ref nodDesc,baseDesc, 0,128,0);//绿色
			}
			this._makeDesc_newRGBNode(ref nodDesc,fillerDesc, 0,0,255);//蓝色
			if(!string.IsNullOrEmpty(condDesc))
			{
				this._makeDesc_newRGBNode(ref nodDesc,condDesc, 0,128,0);//绿色

			}
			this.RuleDesc=nodDesc.OuterXml;
		}

		#endregion
		#region 存取XML

		/// <summary>
		/// Boolean settings are written as "1" or "0". The filler field is stored by its table and
		/// field names rather than by FillerRtfId, and the fill items are appended as a child node.
		/// </summary>
		internal XmlElement ToXml_(XmlDocument xml)
		{
			XmlElement nodThis=xml.CreateElement("Rule");

			nodThis.SetAttribute("RuleName",this.RuleName);
			nodThis.SetAttribute("RuleType",((int)this.RuleType).ToString());
			nodThis.SetAttribute("FilterCond",this.FilterCond);
			nodThis.SetAttribute("Op",this.Op);
			nodThis.SetAttribute("AppOrder",this.AppOrder.ToString());
			nodThis.SetAttribute("DBType",((int)this.DbType).ToString());
			nodThis.SetAttribute("RtNameDest",RtNameDest);
			nodThis.SetAttribute("FillerType",this.FillerType.ToString());
			nodThis.SetAttribute("IfQuickOpen",this.IfQuickOpen==true?"1":"0");
			nodThis.SetAttribute("AutoCommit",this.AutoCommit==true?"1":"0");
			nodThis.SetAttribute("rtfName",this.FillerRtfName);
			nodThis.SetAttribute("DTName",this.FillerDtName);
			nodThis.SetAttribute("UseIsNull",this.UseIsNull==true?"1":"0");
			nodThis.SetAttribute("DistinctFromSelf",this.DistinctFromSelf==true?"1":"0");
			nodThis.SetAttribute("IsDistinct",this.IsDistinct==true?"1":"0");
			nodThis.SetAttribute("AppHide",this.AppHide==true?"1":"0");

			nodThis.SetAttribute("AppMenu",this.AppMenu==true?"1":"0");
			nodThis.SetAttribute("AppVBA",this.AppVBA==true?"1":"0");
			nodThis.SetAttribute("RuleRemark",this.RuleRemark);
			nodThis.SetAttribute("ReSave",this.ReSave==true?"1":"0");
			nodThis.SetAttribute("ExecCond",this.ExecCond);


			nodThis.AppendChild(this.FillManner.ToXml_(xml));

			return nodThis;
		}
		#endregion
	}

	public class cRuleNewCases : BOList<cRuleNewCase>
	{
		public cRuleNewCases()
			:base()
		{
		}
	}


}
