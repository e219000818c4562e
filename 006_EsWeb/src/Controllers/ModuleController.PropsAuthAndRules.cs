/*
 * Web-side template maintenance actions. Most public methods load a template or related record
 * through a repository connected with the controller state st, read or change it, and return an
 * ApiResult, with repository failures mostly reported through EchoError. The property, rule-cycle,
 * ACL and designer saves overwrite or rebuild parts of the loaded cTmp and persist them with one
 * repository call. Each of these then clears the template cache for that rtId. The private rule
 * helpers form a copy pipeline: CopyRules serializes a source form's rules to XML, ReplaceRules
 * rewrites table and form names inside that XML using a comma list of old:new pairs, and the
 * rewritten XML is loaded into the target form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using CLDBCommon;
using ClESRule;
using EsWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NPOI.POIFS.Crypt;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using NPOI.XWPF.UserModel;
using static System.Collections.Specialized.BitVector32;

namespace EsWeb.Controllers
{
	/// <summary>
	/// web 端模版维护
	/// </summary>
	public partial class ModuleController : BaseApiController
	{
		#region 属性设置

		/// <summary>
		/// 保存表尾信息
		/// </summary>
		/// <param name="rtId">表单id</param>
		/// <param name="rtNo">表单代号</param>
		/// <param name="rtName">表单名称</param>
		/// <param name="classId">表单分类</param>
		/// <param name="qryOnly">表单类型</param>
		/// <param name="popWinOnSave">保存时弹窗</param>
		/// <param name="noPromptAfterSave">保存后不弹窗</param>
		/// <param name="afterSave">保存后处理</param>
		/// <param name="timingSave">定时事件保存</param>
		/// <param name="timingSaveInterval">定时时间</param>
		/// <param name="timingSaveIntervalUnit">定时单位</param>
		/// <param name="promptPrint">打印时提示</param>
		/// <param name="noSaveNoPrint">保存后才能打印</param>
		/// <param name="exportFileType">输出文件类型</param>
		/// <param name="inheritNFS">继承分类模板设置</param>
		/// <param name="saveFileInNFS">保存到网络文件资料室</param>
		/// <param name="printTimes">打印限制</param>
		/// <param name="webFillable">Web端可登记</param>
		/// <param name="canDownload">允许输出文件文件另存</param>
		/// <param name="allowSysCol">送到工作流</param>
		/// <param name="notMergeLink">合并关联查询发起工作联系单</param>
		/// <param name="logoPath">logo</param>
		/// <param name="forbiddenCopyNew">禁止复制新增</param>
		/// <param name="protectOnExport">输出时保护文件</param>
		/// <param name="protectOnExportChg">防止在线改变保护设置</param>
		/// <param name="waterMarkJson">水印设置json</param>
		/// <param name="waterMarkingUseType">使用水印类型</param>
		/// <param name="autoSaveFillRtfIds">自动保存时填充的模板id</param>
		/// <param name="exportSysCol">输出时输出系统变量</param>
		/// <param name="mbEnable">启用手机登记</param>
		/// <param name="enableShareDoc">启用一表多模板</param>
		/// <param name="lockSyncData">共享目标同步锁定</param>
		/// <param name="relDocSelfDel">允许用户删除关联文档</param>
		/// <param name="relDocAdminDel">允许管理员删除关联文档</param>
		/// <param name="showRelDocMark">显示关联文档标记</param>
		/// <param name="forbiddenSearch">忽略查重</param>
		/// <param name="notUsePicObj">不使用图片对象</param>
		/// <param name="noSaveNoExport">保存后才能输出</param>
		/// <param name="webFormCenter">表单登记在中间</param>
		/// <param name="customOrd">自定义排序</param>
		public ApiResult SaveTmpProp(string rtId
			, string rtNo
			, string rtName
			, int classId
			, bool qryOnly
			, bool popWinOnSave
			, bool noPromptAfterSave
			, int afterSave
			, bool timingSave
			, int timingSaveInterval
			, CESEnum_TimeUnit timingSaveIntervalUnit
			, CESEnum_PromptPrint promptPrint
			, bool noSaveNoPrint
			, CESEnum_ExportFileType exportFileType
			, bool inheritNFS
			, bool saveFileInNFS
			, int printTimes
			, bool webFillable = false
			, bool canDownload = false
			, bool allowSysCol = false
			, bool notMergeLink = false
			, string logoPath = ""
			, bool forbiddenCopyNew = false
			, bool protectOnExport = false
			, bool protectOnExportChg = false
			, string waterMarkJson = ""
			, CESEnum_WaterMarkingUseType waterMarkingUseType = CESEnum_WaterMarkingUseType.NotUse
			, string autoSaveFillRtfIds = ""
			, bool exportSysCol = false
			, bool mbEnable = false
			, bool enableShareDoc = false
			, bool lockSyncData = false
			, bool relDocSelfDel = false
			, bool relDocAdminDel = false
			, bool showRelDocMark = false
			, bool forbiddenSearch = false
			, bool notUsePicObj = false
			, bool noSaveNoExport = false
			, bool webFormCenter = false
			, bool customOrd = false
			)
		{
			// Loads the stored template first so that only the fields assigned below change, and
			// everything else on the record keeps its saved value.
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);
			string sMsg = "";
			// Uniqueness of the new name and number is checked before any field is assigned; the
			// repository fills sMsg through ref with the text that EchoError returns.
			if (!repo.IsUnique(tmp, rtName, rtNo, ref sMsg))
			{
				this.EchoError(-1, sMsg);
			}

			tmp.RtNo = rtNo;
			tmp.RtName = rtName;
			tmp.ClassId = classId;
			tmp.QryOnly = qryOnly;
			tmp.Prop.PopWinOnSave = popWinOnSave;
			tmp.Prop.NoPromptAfterSave = noPromptAfterSave;
			// The single afterSave code is spread over three flags: 1 sets only CloseAfterSave, 2
			// sets PromptNext and PromptNextSilent, 3 sets PromptNext alone, and any other value
			// such as 0 clears all three.
			tmp.Prop.PromptNext = afterSave == 2 || afterSave == 3;
			tmp.Prop.PromptNextSilent = afterSave == 2;
			tmp.Prop.CloseAfterSave = afterSave == 1;
			tmp.Prop.AutoSaveFillRtfIds = autoSaveFillRtfIds;
			tmp.Prop.TimingSave = timingSave;
			tmp.Prop.TimingSaveInterval = timingSaveInterval;
			tmp.Prop.TimingSaveIntervalUnit = timingSaveIntervalUnit;
			tmp.Prop.PromptPrint = promptPrint;
			tmp.Prop.NoSaveNoPrint = noSaveNoPrint;
			tmp.Prop.PrintTimes = printTimes;
			tmp.Prop.ExportFileType = exportFileType;
			tmp.Prop.InheritNFS = inheritNFS;
			tmp.Prop.SaveFileInNFS = saveFileInNFS;
			tmp.Prop.WebFillable = webFillable;
			tmp.Prop.CanDownload = canDownload;
			tmp.MbEnable = mbEnable;
			tmp.Prop.AllowSysCol = allowSysCol;
			// The request sends negated flags here, so the default notMergeLink=false stores
			// MergeLink=true; UsePicObj below is inverted the same way.
			tmp.Prop.MergeLink = !notMergeLink;
			tmp.Prop.ForbiddenCopyNew = forbiddenCopyNew;
			tmp.Prop.ForbiddenSearch = forbiddenSearch;
			tmp.Prop.UsePicObj = !notUsePicObj;
			tmp.Prop.NoSaveNoExport = noSaveNoExport;
			tmp.Prop.WebFormCenter = webFormCenter;
			tmp.Prop.CustomOrd = customOrd;
			// A path under imgs/dynamic/ leaves the stored LogoPath unchanged. Any other non-empty
			// path is mapped from the site root through Util.MapPath, and an empty path clears the
			// logo.
			if (!logoPath.StartsWith("imgs/dynamic/"))
			{
				tmp.LogoPath = string.IsNullOrEmpty(logoPath) ? "" : Util.MapPath("~/" + logoPath);

			}
			tmp.Prop.ProtectOnExport = protectOnExport;
			tmp.Prop.ProtectOnExportChg = protectOnExportChg;
			tmp.Prop.WaterMarkingUseType = waterMarkingUseType;
			tmp.Prop.ExportSysCol = exportSysCol;
			// Watermark settings are only touched when JSON is posted, so an empty waterMarkJson
			// keeps any watermark already saved while WaterMarkingUseType above is still updated.
			if (!string.IsNullOrEmpty(waterMarkJson))
			{
				var waterMarkJsonObj = ConvertHelper.ToJsonObj<EsWeb.Utility.PostWaterMark>(waterMarkJson);
				if (tmp.Prop.ESWaterMarking == null)
					tmp.Prop.ESWaterMarking = new ESWaterMarking();
				tmp.Prop.ESWaterMarking.WaterMarking.Type = waterMarkJsonObj.Type;
				// The stored Word goes through Desc2Spec_ with this template's RtId, while the
				// text as posted is kept separately in WordDesc.
				tmp.Prop.ESWaterMarking.WaterMarking.Word = this.Desc2Spec_(0, tmp.RtId, waterMarkJsonObj.Word, true);
				tmp.Prop.ESWaterMarking.WaterMarking.WordDesc = waterMarkJsonObj.WordDesc;
				tmp.Prop.ESWaterMarking.WaterMarking.FontName = waterMarkJsonObj.FontName;
				tmp.Prop.ESWaterMarking.WaterMarking.FontSize = waterMarkJsonObj.FontSize;
				tmp.Prop.ESWaterMarking.WaterMarking.Angle = waterMarkJsonObj.Angle;
				// Type 0 stores no image; any other type decodes the posted Base64 string into an
				// image.
				tmp.Prop.ESWaterMarking.WaterMarking.Image = waterMarkJsonObj.Type == 0 ? null : EsWeb.Utility.PrintHelper.Base64ToImage(waterMarkJsonObj.Image);
				tmp.Prop.ESWaterMarking.WaterMarking.Opacity = waterMarkJsonObj.Opacity;
				tmp.Prop.ESWaterMarking.WaterMarking.Width = waterMarkJsonObj.Width;
				tmp.Prop.ESWaterMarking.WaterMarking.Height = waterMarkJsonObj.Height;
				tmp.Prop.ESWaterMarking.WaterMarking.Position = waterMarkJsonObj.Position;
				tmp.Prop.ESWaterMarking.WaterMarking.ImgWidth = waterMarkJsonObj.ImgWidth;
				tmp.Prop.ESWaterMarking.WaterMarking.ImgHeight = waterMarkJsonObj.ImgHeight;
				// FontColor is read as "#RRGGBB": characters 1-2, 3-4 and 5-6 are parsed as hex,
				// so "#FF8000" gives red 255, green 128, blue 0, and the colour is built without
				// an alpha value.
				var fontColorStr = waterMarkJsonObj.FontColor;
				int red = Convert.ToInt32("0x" + fontColorStr.Substring(1, 2), 16);
				int green = Convert.ToInt32("0x" + fontColorStr.Substring(3, 2), 16);
				int blue = Convert.ToInt32("0x" + fontColorStr.Substring(5, 2), 16);
				tmp.Prop.ESWaterMarking.WaterMarking.FontColor = System.Drawing.Color.FromArgb(red, green, blue);
				
			}

			tmp.Prop.EnableShareDoc = enableShareDoc;
			// Sync locking is stored only when share-doc is enabled, so lockSyncData=true with
			// enableShareDoc=false saves false.
			tmp.Prop.LockSyncData = enableShareDoc && lockSyncData;
			tmp.Prop.RelDocSelfDel = relDocSelfDel;
			tmp.Prop.RelDocAdminDel = relDocAdminDel;
			tmp.Prop.ShowRelDocMark = showRelDocMark;

			if (!repo.UpdateProp(ref tmp, true, false, true, true))
				EchoError(repo);

			// The cache is cleared after the update succeeds, so later requests reload the
			// template with the new properties.
			EsWeb.Utility.CacheHelper.ClearTmpCache(rtId, st,Cache);
			return Api();
		}

		/// <summary>
		/// 删除模板
		/// </summary>
		/// <param name="rtId">表单ID</param>
		/// <param name="rtName">表单名称</param>
		/// <param name="pwd">管理员密码</param>
		public ApiResult DeleteTmp(string rtId, string rtName, string pwd)
		{
			// CheckOpPwd receives a selector for the DelTmpNeedPwd setting. A refused password is
			// logged as "cancel" and returns -1 before anything is deleted; otherwise a "start"
			// entry is logged.
			if (!this.CheckOpPwd(pwd, o => { return o.DelTmpNeedPwd; }))
			{
				this._AddActLog("deltmp", "cancel", rtName);
				return Api(-1, Util.GetString(mRm, "R84325", "密码不正确。"));
			}
			else
			{
				this._AddActLog("deltmp", "start", rtName);
			}

			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);

			cESM bom = new cESM();
			bom.Connect(st);

			// Deletion runs from dependents to owner: form data through cESM, then the mobile
			// function info, and the template record itself last.
			if (!bom.DelTmpData(rtId, false, ""))
			{
				this.EchoError(bom);
			}

			MbFuncInfoRepository mbRepo = new MbFuncInfoRepository(st);
			if (!mbRepo.Delete(rtId))
			{
				this.EchoError(mbRepo);
			}

			if (!repo.Delete(rtId))
				EchoError(repo);

			return Api();
		}
		/// <summary>
		/// 保存高级设置
		/// </summary>
		public ApiResult SaveRuleAdvanced(string rtId, bool ruleCycle = false)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// Only RuleCycle is changed here; UpdateProp is called with its default arguments,
			// unlike the property save above.
			tmp.Prop.RuleCycle = ruleCycle;

			if (!repo.UpdateProp(ref tmp))
				EchoError(repo);

			EsWeb.Utility.CacheHelper.ClearTmpCache(rtId, st,Cache);
			return Api();
		}
		
		#endregion

		[Auth("AuthAdmin")]
		public ApiResult GetTmpAuth(string rtId)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// Returns the template's ObjId alongside the ACL view built by MakeTmpAuth.
			return Api(new { tmpId = tmp.ObjId, tmpAuth = this.MakeTmpAuth(tmp) });
		}

		[Auth("AuthAdmin")]
		public ApiResult SaveTmpAuth(string rtId, List<TmpAuth> auths)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// The whole ACL is replaced by the posted list: it is cleared first, so a null or
			// empty auths saves a template with no entries.
			tmp.Acl.Clear();
			if (auths != null)
			{
				foreach (var auth in auths)
				{
					// AuthBy 0 fills the role id and name, AuthBy 1 fills the user id and name,
					// and any other value leaves both at 0 and empty.
					var acl = new cBOAci() { AuthBy = auth.AuthBy, RoleId = auth.AuthBy == 0 ? auth.Id : 0, 
						RoleName = auth.AuthBy == 0 ? auth.Name : "", 
						UserId = auth.AuthBy == 1 ? auth.Id : 0, 
						UserName = auth.AuthBy == 1 ? auth.Name : "", 
						DeptScope = auth.DeptScope,
						DeptIds = auth.DeptIds,
						DeptNames = auth.DeptNames,
						C = auth.C, U = auth.U, D = auth.D, R = auth.R, Prt = auth.Prt,
						CanLock = auth.CanLock,
						CanUnlock = auth.CanUnlock,
						SaveLocal = auth.SaveLocal,
						Export = auth.Export,
						ExportList = auth.ExportList,
						InitData = auth.InitData,
						DeleteDetails = auth.DeleteDetails,
						InitPic = auth.InitPic,
						CanWatchWfProc = auth.CanWatchWfProc,
						RelaDoc = auth.RelaDoc,
						BatchUpd = auth.BatchUpd,
						
					};
					// ReadScope arrives as an int and is cast to the enum. InProc copies the
					// in-process options, and AdvSet copies the field list, plus the expression
					// text when ByFlds contains "0:4".
					acl.AdvRead.ReadScope = (CESEnum_TmpReadScope)auth.ReadScope;
					if (acl.AdvRead.ReadScope == CESEnum_TmpReadScope.InProc)
					{
						acl.AdvRead.PartInProc = auth.PartInProc;
						acl.AdvRead.FillBySub = auth.FillBySub;
					}
					if (acl.AdvRead.ReadScope == CESEnum_TmpReadScope.AdvSet)
					{
						acl.AdvRead.ByFlds = auth.ByFlds;
						if (auth.ByFlds.IndexOf("0:4") > -1)
						{
							acl.AdvRead.ExpDesc = auth.ExpDesc;
						}
					}
					acl.AdvUpd.FillFlds = auth.FillFlds;
					acl.AdvUpd.HiddenFlds = auth.HiddenFlds;
					acl.AdvUpd.SelfUpd = auth.SelfUpd;
					// AuthId is reset to 0 for every rebuilt entry. The advanced-read fields that
					// follow are assigned for each entry whatever its read scope.
					acl.AuthId = 0;
					acl.AdvRead.ByFlds = auth.ByFlds;
					acl.AdvRead.ExpSpec = auth.ExpSpec;
					acl.AdvRead.ExpDesc = auth.ExpDesc;
					acl.AdvRead.ExpDts = auth.ExpDts;
					// ExpJoinCond is posted as JSON for a list of LinkCondParam and stored as XML;
					// null is stored as an empty string.
					acl.AdvRead.ExpJoinCond = auth.ExpJoinCond == null ? "" : Models.LinkCondParam.ToXml(ConvertHelper.ToJsonObj<List<Models.LinkCondParam>>(auth.ExpJoinCond));

					tmp.Acl.Add(acl);
				}
			}
			
			if (!repo.UpdateAcl(ref tmp))
				EchoError(repo);

			// ClearTmpCache is called here with two extra arguments, unlike the other saves in
			// this controller.
			EsWeb.Utility.CacheHelper.ClearTmpCache(rtId, st,Cache,0,false);
			return Api();
		}

		[Auth("AuthAdmin")]
		public ApiResult CopyAuth(string rtId, string toRtNames, string fromRtName)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// toRtNames wins: when it is set, this template's ACL is copied to those forms. Only
			// when it is empty is the ACL copied from fromRtName into this template. When both are
			// empty nothing is copied and success is still returned.
			if (!string.IsNullOrEmpty(toRtNames))
			{
				if (!repo.CopyAuth(ref tmp, toRtNames))
					EchoError(repo);
			}
			else if (!string.IsNullOrEmpty(fromRtName))
			{
				if (!repo.CopyAuth(fromRtName, ref tmp))
					EchoError(repo);
			}
			return Api();
		}

		[Auth("AuthAdmin")]
		public ApiResult GetAuthCustomInfo()
		{
			// rtId and authId are read from the request instead of from parameters, and the
			// repositories connect with thisConn.m_stateForBradeTix rather than st.
			string rtId = (string)Request["rtId"];
			int authId = ConvertHelper.ToInt32(Request["authId"]);
			cBOAci auth = null;

			cBORepo repo = new cBORepo();
			repo.Connect(thisConn.m_stateForBradeTix);
			cBO bo = repo.GetOneByRtId(rtId, true);
			if (bo == null)
				return Api(-1, repo.ErrDescription);
			// Picks the ACL entry whose AuthId matches the requested id; its stored expression
			// settings are expanded for display below.
			auth = bo.Acl.Find(o => { return o.AuthId == authId; });
			string dts = auth.AdvRead.ExpDts;
			ESDBTables dbTables = new ESDBTables();
			if (!string.IsNullOrEmpty(dts))
			{
				ESDBTableRepo tableRepo = new ESDBTableRepo();
				tableRepo.Connect(thisConn.m_stateForBradeTix);
				// ExpDts is a comma list of table ids. Each one is looked up on its own, and ids
				// that return no table are left out of the result.
				foreach (var tableId in dts.Split(','))
				{
					var table = tableRepo.GetOne(tableId, true);
					if (table != null)
					{
						dbTables.Add(table);
					}
				}
			}
			// The stored join-condition XML is turned back into LinkCondParam objects, the reverse
			// of the conversion in SaveTmpAuth.
			var joinCond = Models.LinkCondParam.FromXml(auth.AdvRead.ExpJoinCond);
			
			return Api(new { ExpDesc = auth.AdvRead.ExpDesc, ExpDts = dbTables, ExpJoinCond = joinCond });
		}

		public ApiResult GetRefs(string rtId)
		{
			ESRtTableRepo rtTableRepo = new ESRtTableRepo();
			rtTableRepo.Connect(st);
			ESRtTables rtTables = rtTableRepo.GetAll(rtId, true);
			var arr = new List<object>();
			cESM bom = new cESM();
			bom.Connect(st);
			foreach (var rtTable in rtTables)
			{
				// The position id joins the table's Id and DtId with a colon, for example "12:3",
				// and that key is used for the reference lookup.
				string posId = rtTable.Id + ":" + rtTable.DtId;
				var ds = bom.getRefInfo(posId, true);
				if (ds == null)
				{
					this.EchoError(bom);
				}
				// Each entry pairs a table's name and id with its reference rows, converted from
				// the dataset by Util.ToDataTable.
				arr.Add(new
				{
					Name = rtTable.Name,
					Id = rtTable.Id,
					Data = Util.ToDataTable(ds)
				});
			}
			return Api(arr);
		}

		/// <summary>
		/// 表单登记人员设置
		/// </summary>
		public ApiResult GetTmpDesigners(string rtId)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// MakeTmpDesigner builds the designer view from the template's stored design ACL.
			return Api(this.MakeTmpDesigner(tmp));
		}

		public ApiResult GetAllDesigners()
		{
			// Projects the candidate designers to plain userId/userName pairs for the client.
			return Api(new
			{
				designers = _GetAllDesigners().Select<ESUser, object>(t => new { userId = t.Id, userName = t.Name })
			});
		}

		protected ESUsers _GetAllDesigners()
		{
			ESUserRepo repoUser = new ESUserRepo();
			repoUser.Connect(st);
			// Candidates are scoped by the current user: the user record is loaded by UserId, and
			// its id, department and organization are passed to GetAllDesigner.
			var user = repoUser.GetOne(UserId);
			return repoUser.GetAllDesigner(user.Id, user.DeptId, user.OrgId);
		}

		/// <summary>
		/// 保存表单登记人员设置
		/// </summary>
		public ApiResult SaveTmpDesigners(string rtId, List<DgnAuthParam> designers)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// As with the ACL, the designer list is replaced wholesale: each posted entry becomes
			// a new cBODesignAci holding the Dgn, Map, Qry and Rewrite flags, and SetDesigners
			// saves the list.
			tmp.DesignAcl.Clear();
			foreach (var dgn in designers)
			{
				cBODesignAci designAcl = new cBODesignAci();
				designAcl.DesignerId = dgn.DesignerId;
				designAcl.DesignerName = dgn.DesignerName;
				designAcl.Dgn = dgn.Dgn;
				designAcl.Map = dgn.Map;
				designAcl.Qry = dgn.Qry;
				designAcl.Rewrite = dgn.Rewrite;

				tmp.DesignAcl.Add(designAcl);
			}

			if (!repo.SetDesigners(tmp))
				EchoError(repo);

			EsWeb.Utility.CacheHelper.ClearTmpCache(rtId, st, Cache);
			return Api();
		}

		#region 模板分类



		/// <summary>
		/// 获取表单分类
		/// </summary>
		public ApiResult GetTmpClassList()
		{
			var list = this.GetTmpClasses();

			// The flat class list from GetTmpClasses is reshaped into tree form by
			// MakeTmpClassesForTree before it is returned.
			return Api(new { classes = this.MakeTmpClassesForTree(list) });
		}
		#endregion

		/// <summary>
		/// 获取表单信息
		/// </summary>
		/// <param name="rtId">表单id</param>
		public ApiResult GetTmpInfo(string rtId)
		{
			cTmpRepo repo = new cTmpRepo();
			repo.Connect(st);
			cTmp tmp = repo.GetOne(rtId);
			if (tmp == null)
				EchoError(repo);

			// Collects the form's tables, its rules and its workflow into one response, each step
			// reporting its repository's error when the read returns null.
			var tabs = this.GetTmpTables(rtId, 0);

			//规则设置相关
			cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
			ruleRepo.Connect(st);
			var ruleList = ruleRepo.GetAll(new CESType_FilterRule
			{ 
				rtIds = rtId,
			});
			if (ruleList == null)
			{
				EchoError(ruleRepo);
			}

			cWorkflowRepo wfRepo = new cWorkflowRepo();
			wfRepo.Connect(st);
			cWorkflow wf = wfRepo.GetOne(rtId);
			if (wf == null)
			{
				EchoError(wfRepo);
			}
			// TrimName drops the form-name prefix and keeps the underscore, so RtName "Order" with
			// table "Order_Items" gives "_Items". A name without the prefix gets "_" added, so
			// "Items" also gives "_Items".
			var obj = new
			{
				RtId = tmp.RtId,
				RtName = tmp.RtName,
				ClassId = tmp.ClassId,
				QryOnly = tmp.QryOnly,
				Tables = tabs.Select(t => new
				{
					Id = t.Id,
					Name = t.Name,
					DsName = t.DsName(),
					TrimName = t.Name.StartsWith(t.RtName + "_") ? t.Name.Substring(t.RtName.Length):"_"+t.Name,
					Created = t.Created,
				}),
				Rules = ruleList.Select(r => new
				{
					RuleName = r.RuleName,
					RuleType = r.RuleType,
					Op = r.Op,
					RuleId = r.RuleId
				}),
				Wf = new
				{
					PId = wf.PId,
					PName = wf.PName,
					PDesc = wf.PDesc
				}
			};
			return Api(obj);
		}

		#region 规则相关
		/// <summary>
		/// Finds the FldLinks child of a field node and rewrites the LinkPara and opCond
		/// expressions of each link that names a linked form; links without LinkRtName and empty
		/// attributes are left as they are.
		/// </summary>
		private void _ReplaceTableNameInLinkXml(XmlElement fldNode, ClESRule.CESExpresstion oExp, string sReplaceTabs)
		{
			var links = fldNode.SelectSingleNode("FldLinks");
			if (links == null)
				return;
			foreach (XmlElement link in links.ChildNodes)
			{
				if (!string.IsNullOrEmpty(link.GetAttribute("LinkRtName")))
				{
					var sOldCond = link.GetAttribute("LinkPara");
					if (!string.IsNullOrEmpty(sOldCond))
					{
						sOldCond = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", sOldCond);
						link.SetAttribute("LinkPara", sOldCond);
					}
					var sOldLinkCond = link.GetAttribute("opCond");
					if (!string.IsNullOrEmpty(sOldLinkCond))
					{
						sOldLinkCond = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", sOldLinkCond);
						link.SetAttribute("opCond", sOldLinkCond);
					}
				}
			}
		}
		/// <summary>
		/// Rewrites, in place, every rule element under node for a copy. sReplaceTabs is a comma
		/// list of "old:new" table names, and expressions are passed to ChangeExpWithNewDtDfNames
		/// with it. Bare table-name attributes are matched by the prefix "name:" and replaced with
		/// the text after the first colon. For example, "Main:CMain,Items:CItems" turns DtNameDest
		/// "Items" into "CItems", and names with no entry stay unchanged.
		/// </summary>
		private void ReplaceRules(XmlElement node, ClESRule.CESExpresstion oExp, string sReplaceTabs, string oldRtName, string newRtName)
		{
			if(!node.HasChildNodes)
				return;

			foreach (XmlNode rule in node.ChildNodes)
			{
				var ruleType = (Enum_RuleType)int.Parse(Util.GetAttribute(rule, "RuleType"));
				//设置触发条件中的表单引用
				var condition = Util.GetAttribute(rule, "FilterCond");    //规则触发条件
				// The trigger condition is rewritten for every rule type, but only when both the
				// condition and the replacement list are non-empty.
				if (!string.IsNullOrEmpty(condition) && !string.IsNullOrEmpty(sReplaceTabs))
				{
					condition = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", condition);
					Util.SetAttribute(rule, "FilterCond", condition);
				}

				if (ruleType != Enum_RuleType.GetByConn && ruleType != Enum_RuleType.AddNew)   //复制规则不处理Defs
				{
					// These types keep their field expressions in Manners; GetByMatching also
					// rewrites its Matcher expression, and GetValue remaps its DTName.
					if (ruleType == Enum_RuleType.CopyData 
						|| ruleType == Enum_RuleType.MultiCopy
						|| ruleType == Enum_RuleType.ClearData
						|| ruleType == Enum_RuleType.GetValue
						|| ruleType == Enum_RuleType.GetByMatching
						|| ruleType == Enum_RuleType.GetPic)
					{
						//设置字段规则中引用的表单
						var defs = rule.SelectSingleNode("Manners");
						foreach (XmlNode m in defs.ChildNodes)
						{
							var expr = Util.GetAttribute(m, "expr");
							if (!string.IsNullOrEmpty(expr) && !string.IsNullOrEmpty(sReplaceTabs))
							{
								expr = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", expr);
								Util.SetAttribute(m, "expr", expr);
							}
						}

						//查找助手中引用的表单
						if (ruleType == Enum_RuleType.GetByMatching)
						{
							var sHelperCond = Util.GetAttribute(rule, "Matcher");
							if (!string.IsNullOrEmpty(sHelperCond) && !string.IsNullOrEmpty(sReplaceTabs))
							{
								sHelperCond = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", sHelperCond);
								Util.SetAttribute(rule, "Matcher", sHelperCond);
							}
						}
						//查询盒子中的dtname
						if(ruleType == Enum_RuleType.GetValue)
						{
							var dtName = Util.GetAttribute(rule, "DTName");
							if (!string.IsNullOrEmpty(dtName))
							{
								var replaceStr = sReplaceTabs.Split(',').Where(t => t.StartsWith(dtName + ":")).FirstOrDefault();
								if(replaceStr != null)
								{
									Util.SetAttribute(rule, "DTName", replaceStr.Substring(replaceStr.IndexOf(":") + 1));
								}
							}
						}
					}
					else
					{
						// The remaining types can carry an execution condition, Manners,
						// MannersReq and Params. Each present node has its expressions rewritten,
						// and missing nodes are skipped.
						var execCond = Util.GetAttribute(rule, "ExecCondition");
						if (!string.IsNullOrEmpty(execCond) && !string.IsNullOrEmpty(sReplaceTabs))
						{
							execCond = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", execCond);
							Util.SetAttribute(rule, "ExecCondition", execCond);
						}
						var defs = rule.SelectSingleNode("Manners");
						if (defs != null)
						{
							string dtNameDest;   //目标表的Name。如果存在Details子结点，则此属性是在Details子结点，否则会自己的也有此属性
							// CalData keeps DtNameDest on the rule element itself, and the other
							// types keep it on the Manners node, so the lookup and the write-back
							// use the same element.
							if (ruleType == Enum_RuleType.CalData)
							{
								dtNameDest = Util.GetAttribute(rule, "DtNameDest");
							}
							else
							{
								dtNameDest = Util.GetAttribute(defs, "DtNameDest");
							}
							var dtNameReplace = sReplaceTabs.Split(',').Where(t => t.StartsWith(dtNameDest + ":")).FirstOrDefault();
							if (dtNameReplace != null)
							{
								if (ruleType == Enum_RuleType.CalData)
								{
									Util.SetAttribute(rule, "DtNameDest", dtNameReplace.Substring(dtNameReplace.IndexOf(":") + 1));
								}
								else
								{
									Util.SetAttribute(defs, "DtNameDest", dtNameReplace.Substring(dtNameReplace.IndexOf(":") + 1));
								}
							}
							foreach (XmlNode m in defs.ChildNodes)
							{
								var expr = Util.GetAttribute(m, "expr");
								if (!string.IsNullOrEmpty(expr) && !string.IsNullOrEmpty(sReplaceTabs))
								{
									expr = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", expr);
									Util.SetAttribute(m, "expr", expr);
								}
							}
						}
						defs = rule.SelectSingleNode("MannersReq");
						if (defs != null)
						{
							foreach (XmlNode m in defs.ChildNodes)
							{
								var expr = Util.GetAttribute(m, "expr");
								if (!string.IsNullOrEmpty(expr) && !string.IsNullOrEmpty(sReplaceTabs))
								{
									expr = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", expr);
									Util.SetAttribute(m, "expr", expr);
								}
							}
						}
						//boolop中的条件  其他规则中暂时没有
						defs = rule.SelectSingleNode("Params");
						if (defs != null)
						{
							foreach (XmlNode m in defs.ChildNodes)
							{
								var expr = Util.GetAttribute(m, "InputExpr");
								if (!string.IsNullOrEmpty(expr) && !string.IsNullOrEmpty(sReplaceTabs))
								{
									expr = oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", expr);
									Util.SetAttribute(m, "InputExpr", expr);
								}
							}
							// A CalData rule without Manners still needs its rule-level DtNameDest
							// remapped, which the Manners branch above did not reach.
							if (ruleType == Enum_RuleType.CalData)
							{
								if (rule.SelectSingleNode("Manners") == null)
								{
									var dtNameDest = Util.GetAttribute(rule,"DtNameDest");
									var dtNameReplace = sReplaceTabs.Split(',').Where(t => t.StartsWith(dtNameDest + ":")).FirstOrDefault();
									if (dtNameReplace != null)
									{
										if(ruleType == Enum_RuleType.CalData)
										{
											Util.SetAttribute(rule, "DtNameDest", dtNameReplace.Substring(dtNameReplace.IndexOf(":") + 1));
										}
									}
								}
							}
						}
					}
				}
				// RtNameDest is replaced only when it names the old form itself, so rules that
				// point at other forms keep their target.
				if(ruleType == Enum_RuleType.GetByConn || ruleType == Enum_RuleType.AddNew || ruleType == Enum_RuleType.GetValue || ruleType == Enum_RuleType.GetByMatching)
				{
					//规则源表单中的rtname替换
					var postRtName = Util.GetAttribute(rule, "RtNameDest");
					if(postRtName == oldRtName)
					{
						postRtName = newRtName;
						Util.SetAttribute(rule, "RtNameDest", postRtName);
					}
				}

				// For these types the destination table on the rule element is remapped through
				// the same old:new lookup.
				if(ruleType == Enum_RuleType.CopyData || ruleType == Enum_RuleType.MultiCopy || ruleType == Enum_RuleType.GetByMatching || ruleType == Enum_RuleType.ClearData || ruleType == Enum_RuleType.AddNew)
				{
					var dtNameDest = Util.GetAttribute(rule, "DtNameDest");
					if (!string.IsNullOrEmpty(dtNameDest))
					{
						var dtNameReplace = sReplaceTabs.Split(',').Where(t => t.StartsWith(dtNameDest + ":")).FirstOrDefault();
						if (dtNameReplace != null)
						{
							Util.SetAttribute(rule, "DtNameDest", dtNameReplace.Substring(dtNameReplace.IndexOf(":") + 1));
						}
					}
				}
				//替换规则中的源表
				if(ruleType == Enum_RuleType.CopyData || ruleType == Enum_RuleType.MultiCopy || ruleType == Enum_RuleType.BoolOp || ruleType == Enum_RuleType.CalData || ruleType == Enum_RuleType.CustomEx)
				{
					var sDts = Util.GetAttribute(rule, "DTs");
					if (!string.IsNullOrEmpty(sDts))
					{
						// Each name in the DTs list is remapped on its own and the list is
						// rejoined, so "A,B" with the pair "A:X" becomes "X,B".
						var sNewDts = string.Join(",",sDts.Split(',').Select(t => {
							var tReplace = sReplaceTabs.Split(',').Where(item => item.StartsWith(t + ":")).FirstOrDefault();
							if (tReplace != null)
							{
								return tReplace.Substring(tReplace.IndexOf(":") + 1);
							}
							else
								return t;
						}));
						sDts = sNewDts;
						Util.SetAttribute(rule, "DTs", sDts);
					}
					var sJoinCond = Util.GetAttribute(rule, "JoinCond");
					if (!string.IsNullOrEmpty(sJoinCond))
					{
						// JoinCond holds an XML fragment; it is parsed, the left and right
						// expressions of each join child are rewritten, and the fragment is
						// written back as the attribute value.
						XmlDocument docJoin = new XmlDocument();
						docJoin.LoadXml(sJoinCond);
						XmlElement djoinRoot = docJoin.DocumentElement;
						foreach(XmlNode join in djoinRoot.ChildNodes)
						{
							Util.SetAttribute(join, "left", oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", Util.GetAttribute(join, "left")));
							Util.SetAttribute(join, "right", oExp.ChangeExpWithNewDtDfNames(sReplaceTabs, "", Util.GetAttribute(join, "right")));
						}
						Util.SetAttribute(rule, "JoinCond", djoinRoot.OuterXml);
					}
				}

			}
		}

		/// <summary>
		/// Copies rules from sourceRtId into rtId. All rules of the source are loaded, any whose
		/// RuleId is in ruleIds is dropped, the rest go through XML and ReplaceRules, and they are
		/// stored on the target with FromXml.
		/// </summary>
		private void CopyRules(string rtId, string sourceRtId, List<string> ruleIds, ClESRule.CESExpresstion oExp, string sReplaceTabs, string oldRtName, string newRtName)
		{
			cRuleBaseRepo ruleRepo = new cRuleBaseRepo();
			ruleRepo.Connect(st);
			var rules = ruleRepo.GetAll(new CESType_FilterRule
			{
				rtIds = sourceRtId
			});
			if (rules == null)
			{
				EchoError(ruleRepo);
			}
			////不能复制到自身，所以移除需要复制的规则
			foreach (var rule in rules.Where(t => ruleIds.Contains(t.RuleId)).ToArray())
			{
				rules.Remove(rule);
			}

			// When no rules remain after the removal, nothing is serialized or written to the
			// target.
			if (rules.Count() > 0)
			{
				string sXml = "";
				if (!ruleRepo.ToXml(rules, ref sXml))
				{
					this.EchoError(ruleRepo);
				}
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(sXml);
				XmlElement root = doc.DocumentElement;
				// An empty document gets a fresh "Rules" element, so ReplaceRules and FromXml
				// always receive an element.
				if (root == null)
					root = doc.CreateElement("Rules");
				//加载完规则后 需要特殊处理规则设置中规则中的文件引用

				ReplaceRules(root, oExp, sReplaceTabs, oldRtName, newRtName);
				if (!ruleRepo.FromXml(root, rtId, false))
				{
					this.EchoError(ruleRepo);
				}
			}
		}
		#endregion
	}
}
