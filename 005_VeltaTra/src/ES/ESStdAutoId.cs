/*
 * Holds one auto-numbering rule as an ordered list of parts (fixed text, date, system variable,
 * per-case placeholder and a counter) and turns that list into identifier strings. Parts are meant
 * to go in through AddPart, which uses _CheckValid to reject a second date or counter part or any
 * non-text part after the counter. CheckValid re-checks the whole list and also requires exactly
 * one counter. The cached m_iNumLen and m_iSysVarNum are kept in step by AddPart, RemovePart and
 * ClearParts, but not by edits made directly on the Parts list. GetSample_, GetPrefix_ and
 * GetTail_ render the full code, the text before the counter and the text after it, and ToXml_
 * exports the rule.
 */
using System.Collections.Generic;

namespace ES
{
	/// <summary>
	/// 计数规则编码对象，不管理IDrec
	/// </summary>
	public class ESStdAutoId: BOItem
	{
		#region 公开接口

		/// <summary>
		/// 
		/// </summary>
		public ESStdAutoId() { }

		#region 计数器标准
		/// <summary>
		/// 编码ID不再用于IdPart表和IDrec表以及storeers。2024.6
		/// </summary>
		public int Id
		{
			get; internal set;
		}
		/// <summary>
		/// 编码ID不再用于IdPart表和IDrec表以及storeers。2024.6
		/// </summary>
		public int Id_0
		{
			// Set only by AfterSave_, from Id, so it holds the Id as of the last save.
			get; internal set;
		}
		/// <summary>
		/// 规则名称
		/// </summary>
		public string Name
		{
			get; set;
		}
		/// <summary>
		/// Snapshot of Name taken in AfterSave_, so it differs from Name while a rename is unsaved.
		/// </summary>
		public string Name_0
		{
			get; internal set;
		}
		/// <summary>
		/// 实体类id。同时也是规则的 stdtype。
		/// </summary>
		public int ClassId
		{
			get; set;
		}
		/// <summary>
		/// 实体类名称
		/// </summary>
		public string ClassFullName
		{
			get; set;
		}
		/// <summary>
		/// 编码表达式
		/// </summary>
		public string Pattern
		{
			get; set;
		}
		/// <summary>
		/// 编码重用选项
		/// </summary>
		public CESEnum_IdReuse Reuse
		{
			get; set;
		}
		/// <summary>
		/// 保存对象时创建编码
		/// </summary>
		public bool GenAtSave
		{
			get; set;
		}
		/// <summary>
		/// 使用上述编码表达式生成的范例
		/// </summary>
		public string Sample
		{
			get; set;
		}
		/// <summary>
		/// 除了创建者，其他人能否修改
		/// </summary>

		public bool OtherCanUpd
		{
			get; set;
		}
		#endregion


		#region 操作规则部件
		/// <summary>
		/// 
		/// </summary>
		public int PartNum
		{
			// Counts every part, fixed text included.
			get { return m_lParts.Count; }
		}
		/// <summary>
		/// 取出数字长度。如果缺 列表中没有Num型元素，则返回0。
		/// </summary>
		public int NumLen
		{
			// Set by AddPart from the counter part and reset to 0 by ClearParts or by RemovePart
			// on the counter.
			get { return m_iNumLen; }
		}
		/// <summary>
		/// 
		/// </summary>
		public List<CESType_IdPart> Parts
		{
			get { return m_lParts; }
		}
		/// <summary>
		/// 
		/// </summary>
		public List<CESType_IdRec> IdRecs
		{
			get { return m_lRecs; }
		}
		/// <summary>
		/// 数字部件的个数
		/// </summary>
		private int NoNum
		{
			// Recounted by scanning the list on each read, unlike the cached m_iNumLen.
			get
			{
				int count = 0;
				for (int i = 0; i < m_lParts.Count; i++)
				{
					if (m_lParts[i].PartType == CESEnum_IdPartType.Num)
					{
						count++;
					}
				}
				return count;
			}
		}
		/// <summary>
		/// 日期部件的个数
		/// </summary>
		private int YmdNum
		{
			get
			{
				int count = 0;
				for (int i = 0; i < m_lParts.Count; i++)
				{
					if (m_lParts[i].PartType == CESEnum_IdPartType.dateVar)
					{
						count++;
					}
				}
				return count;
			}
		}
		/// <summary>
		/// 
		/// </summary>
		public int SysVarNum
		{
			// AddPart increments this for both dateVar and sysVar parts.
			get { return m_iSysVarNum; }
		}
		/// <summary>
		/// 清除所有规则部件
		/// </summary>
		public void ClearParts() //清除规则部件
		{
			m_lParts.Clear();
			m_iNumLen = 0;
			m_iSysVarNum = 0; //20220430
		}
		/// <summary>
		/// 追加部件
		/// </summary>
		/// <param name="part"></param>
		/// <returns></returns>
		public bool AddPart(CESType_IdPart part) //追加新部件
		{
			// On rejection _CheckValid has already set the error code, and the list and counters
			// are left unchanged.
			if (!_CheckValid(part))  //限定标准中 时间部分 和 数字部分 的个数 最多都是 1个
			{
				return false;
			}
			m_lParts.Add(part);
			switch (part.PartType)
			{
				case CESEnum_IdPartType.Num:
					// Only one counter part can pass _CheckValid, so plain assignment is enough.
					m_iNumLen = part.NumLen;
					break;
				case CESEnum_IdPartType.dateVar:
					m_iSysVarNum++;
					break;
				case CESEnum_IdPartType.sysVar:
					m_iSysVarNum++;
					break;
			}
			return true;
		}
		/// <summary>
		/// 删除指定规则
		/// </summary>
		public void RemovePart(int i)
		{
			if (m_lParts.Count == 0)
			{
				return;
			}
			// An out-of-range index is clamped rather than thrown: with 3 parts, i = 7 removes
			// index 2 and i = -1 removes index 0.
			if (i > m_lParts.Count - 1)
			{
				i = m_lParts.Count - 1;
			}
			if (i < 0)
			{
				i = 0;
			}
			//
			switch (m_lParts[i].PartType)
			{
				case CESEnum_IdPartType.Num:
					m_iNumLen = 0;
					break;
				case CESEnum_IdPartType.sysVar:
					m_iSysVarNum--;
					break;
			}
			m_lParts.RemoveAt(i);
		}
		/// <summary>
		/// 
		/// </summary>
		public CESType_IdPart GetPart(int i)
		{
			if (m_lParts.Count == 0)
			{
				return null;
			}
			// Same clamping as RemovePart, so null comes back only when the list is empty.
			if (i > m_lParts.Count - 1)
			{
				i = m_lParts.Count - 1;
			}
			if (i < 0)
			{
				i = 0;
			}
			//
			return m_lParts[i];
		}
		/// <summary>
		/// 
		/// </summary>
		public bool CheckValid() //检测整个规则是否合理
		{
			if (m_lParts.Count == 0)
			{
				// An empty rule fails with 1524.
				SetErr(1524);
				return false;
			}
			//
			int iEnd = 0, iNum = 0, iNumI = -1;  //计数器，标记iEnd的位置
			CESType_IdPart part;
			for (int i = 0; i < m_lParts.Count; i++)
			{
				part = m_lParts[i];
				//
				switch (part.PartType)
				{
					case CESEnum_IdPartType.dateVar:
						iEnd++;
						break;
					case CESEnum_IdPartType.Num:
						iNum++;
						if(i>iNumI)  //最后一个 数部件的位置，不用 _GetEndIndex 的原因是，不够直观
						{
							iNumI = i;
						}
						break;
				}
				//
				if (part.PartType != CESEnum_IdPartType.FixText && i > iNumI && iNumI >= 0)//20220509 0023
				{
					SetErr(1528);
					return false;
				}
				//
				if (iEnd > 1)
				{
					SetErr(1525);
					return false;
				}
				if (iNum > 1)
				{
					SetErr(1526);
					return false;
				}
			}
			//
			if (iNumI == -1)
			{
				// A rule with no counter part fails with 1527.
				SetErr(1527);
				return false;
			}
			//
			return true;
		}
		#endregion

		#region 内部支持

		/// <summary>
		/// Digit width of the counter part, read by GetNum_ and MaxNumAllowed.
		/// </summary>
		private int m_iNumLen;
		private int m_iSysVarNum;
		internal List<CESType_IdRec> m_lRecs = new List<CESType_IdRec>();
		private List<CESType_IdPart> m_lParts = new List<CESType_IdPart>();
		internal List<CESType_IdUsed> m_lUsed = new List<CESType_IdUsed>();

		internal override void AfterSave_()
		{
			// Marks the rule as stored and snapshots Id and Name into their _0 copies.
			ExistsInDB = true;
			Id_0 = Id;
			Name_0 = Name;
		}
		/// <summary>
		/// 增加新规则时候的检测，如果增加count大于1时则不成功
		/// </summary>
		/// <param name="newPart"></param>
		/// <returns></returns>
		private bool _CheckValid(CESType_IdPart newPart) //增加新规则时候的检测，如果增加count大于1时则不成功
		{
			// Checks run against the list before the new part is appended, so a count of 1 already
			// means a duplicate.
			switch (newPart.PartType)
			{
				case CESEnum_IdPartType.dateVar:
					if (YmdNum >= 1)
					{
						SetErr(1525);
						return false;
					}
					break;
				case CESEnum_IdPartType.Num:
					if (NoNum >= 1)
					{
						SetErr(1526);
						return false;
					}
					break;
			}

			// When the list already has a counter, only FixText may be appended; a second Num is
			// caught earlier with 1526.
			if(newPart.PartType != CESEnum_IdPartType.FixText && NoNum >= 1)
			{
				SetErr(1528);
				return false;
			}

			//
			return true;
		}
		/// <summary>
		/// 
		/// </summary>
		internal string GetNum_(int no=1) //no: 从0开始
		{
			// Zero-pads by adding no to 10^len and dropping the leading "1": with len 4 and no 7,
			// 10007 gives "0007".
			string str = "";
			// 实际规则长度 不包含 CESEnum_IdPartType.FixText的字符
			if (m_iNumLen <= 14)
			{
				// With at most 14 digits, the double sum stays small enough to print as plain
				// digits.
				str = ((System.Math.Pow(10, m_iNumLen) + no).ToString()).Substring(1);
			}
			else //20191217第一次调整
			{
				// Wider counters use a fixed 20-digit decimal width, whatever m_iNumLen is.
				str = (((decimal)System.Math.Pow(10, 20) + no).ToString()).Substring(1);
			}
			//
			return str;
		}
		internal int MaxNumAllowed
		{
			get
			{
				// Largest number that fits the width: for m_iNumLen 3 this is 999, and for 0 it is
				// 0.
				return (int)System.Math.Pow(10, m_iNumLen)-1;
			}
		}
		/// <summary>
		/// 得到完整的标识：注意，部分规则里，打入下一个号时，会连同参数都写入历史表，所以方法最后要强制排出参数。"?"
		/// </summary>
		internal string GetSample_(CESType_SysVar sv, int no = 1)
		{
			if (PartNum == 0)
			{
				// Unlike CheckValid, an empty rule throws here instead of setting an error code.
				throw new ESUserInputException(1524);
			}
			string ret = "";
			CESType_IdPart part;
			for (int i = 0; i < m_lParts.Count; i++)
			{
				part = m_lParts[i];
				switch (part.PartType)
				{
					case CESEnum_IdPartType.FixText:
						ret += part.FixText;
						break;
					case CESEnum_IdPartType.dateVar:
						switch (part.YmdStyle)
						{
							case CESEnum_YmdStyle.yy:
								// Each date style formats sv.CurrentDate with a custom format
								// string; a style not listed adds nothing.
								ret += sv.CurrentDate.ToString("yy");
								break;
							case CESEnum_YmdStyle.yyyy:
								ret += sv.CurrentDate.ToString("yyyy");
								break;
							case CESEnum_YmdStyle.yymm:
								ret += sv.CurrentDate.ToString("yyMM");
								break;
							case CESEnum_YmdStyle.yyyymm:
								ret += sv.CurrentDate.ToString("yyyyMM");
								break;
							case CESEnum_YmdStyle.yymmdd:
								ret += sv.CurrentDate.ToString("yyMMdd");
								break;
							case CESEnum_YmdStyle.yyyymmdd:
								ret += sv.CurrentDate.ToString("yyyyMMdd");
								break;
							case CESEnum_YmdStyle.mmdd:
								ret += sv.CurrentDate.ToString("MMdd");
								break;
							default://20191217第二次调整
								break;
						}
						break;
					case CESEnum_IdPartType.sysVar:
						switch (part.SysVar)
						{
							case CESEnum_IdSysVar.DeptDispName:
								ret += sv.DeptDispName;
								break;
							case CESEnum_IdSysVar.DeptFullName:
								ret += sv.DeptFullName;
								break;
							case CESEnum_IdSysVar.deptName:
								ret += sv.DeptName;
								break;
							case CESEnum_IdSysVar.DeptNo:
								ret += sv.DeptNo;
								break;
							case CESEnum_IdSysVar.OrgDispName:
								ret += sv.OrgDispName;
								break;
							case CESEnum_IdSysVar.OrgFullName:
								ret += sv.OrgFullName;
								break;
							case CESEnum_IdSysVar.OrgName:
								ret += sv.OrgName;
								break;
							case CESEnum_IdSysVar.OrgNo:
								ret += sv.OrgNo;
								break;
							case CESEnum_IdSysVar.userLogin:
								ret += sv.UserLogin;
								break;
							case CESEnum_IdSysVar.userName:
								ret += sv.UserName;
								break;
						}
						break;
					case CESEnum_IdPartType.Num://20191217第三次调整
						// Uses the same pad-by-power-of-ten step as GetNum_, but with the part's
						// own NumLen and without the wide-width branch.
						ret += ((System.Math.Pow(10, part.NumLen) + no).ToString()).Substring(1);
						break;
					case CESEnum_IdPartType.thisCaseVar:
						// A per-case part always renders as the "?" placeholder here, whereas
						// GetPrefix_ uses the part's FixText when one is set.
						ret += "?";
						break;
				}
			}
			return ret;
		}
		/// <summary>
		/// 
		/// </summary>
		internal string GetPrefix_(CESType_SysVar sv, bool excludeDatePart = false)
		{
			// Builds the code up to the counter; when excludeDatePart is true, date parts add no
			// text.
			string ret = "";
			CESType_IdPart part;
			bool bEnd = false;
			for (int i = 0; i < m_lParts.Count; i++)
			{
				part = m_lParts[i];
				switch (part.PartType)
				{
					case CESEnum_IdPartType.FixText:
						ret += part.FixText;
						break;
					case CESEnum_IdPartType.dateVar:
						if (!excludeDatePart)
						{
							switch (part.YmdStyle)
							{
								case CESEnum_YmdStyle.yy:
									ret += sv.CurrentDate.ToString("yy");
									break;
								case CESEnum_YmdStyle.yyyy:
									ret += sv.CurrentDate.ToString("yyyy");
									break;
								case CESEnum_YmdStyle.yymm:
									ret += sv.CurrentDate.ToString("yyMM");
									break;
								case CESEnum_YmdStyle.yyyymm:
									ret += sv.CurrentDate.ToString("yyyyMM");
									break;
								case CESEnum_YmdStyle.yymmdd:
									ret += sv.CurrentDate.ToString("yyMMdd");
									break;
								case CESEnum_YmdStyle.yyyymmdd:
									ret += sv.CurrentDate.ToString("yyyyMMdd");
									break;
								case CESEnum_YmdStyle.mmdd:
									ret += sv.CurrentDate.ToString("MMdd");
									break;
								default://20191217第二次调整
									break;
							}
						}
						break;
					case CESEnum_IdPartType.sysVar:
						switch (part.SysVar)
						{
							case CESEnum_IdSysVar.DeptDispName:
								ret += sv.DeptDispName;
								break;
							case CESEnum_IdSysVar.DeptFullName:
								ret += sv.DeptFullName;
								break;
							case CESEnum_IdSysVar.deptName:
								ret += sv.DeptName;
								break;
							case CESEnum_IdSysVar.DeptNo:
								ret += sv.DeptNo;
								break;
							case CESEnum_IdSysVar.OrgDispName:
								ret += sv.OrgDispName;
								break;
							case CESEnum_IdSysVar.OrgFullName:
								ret += sv.OrgFullName;
								break;
							case CESEnum_IdSysVar.OrgName:
								ret += sv.OrgName;
								break;
							case CESEnum_IdSysVar.OrgNo:
								ret += sv.OrgNo;
								break;
							case CESEnum_IdSysVar.userLogin:
								ret += sv.UserLogin;
								break;
							case CESEnum_IdSysVar.userName:
								ret += sv.UserName;
								break;
						}
						break;
					case CESEnum_IdPartType.Num:
						// Stops at the counter. For [FixText "PO", dateVar yymm, Num] the result
						// is "PO" plus the yyMM text.
						bEnd = true; //20191217
						break;
					case CESEnum_IdPartType.thisCaseVar:
						// An empty per-case value falls back to the "?" placeholder.
						if (string.IsNullOrEmpty(part.FixText))
						{
							ret += "?";
						}
						else
						{
							ret += part.FixText;
						}
						break;
				}
				if (bEnd)
				{
					break;
				}
			}
			return ret;
		}
		/// <summary>
		/// 只适合创建时用
		/// </summary>
		/// <returns></returns>
		internal string GetTail_()
		{
			// Collects the FixText of every part after the counter. The add and check rules allow
			// only fixed text there, so this is the literal suffix.
			string ret = "";
			CESType_IdPart part;
			bool bStart = false;
			for (int i = 0; i < m_lParts.Count; i++)
			{
				part = m_lParts[i];
				if(bStart)
				{
					ret += part.FixText;
				}
				else if(part.PartType == CESEnum_IdPartType.Num)
				{
					bStart = true;
				}
			}
			return ret;
		}
		#endregion

		#region 导入导出
		internal string ToXml_()
		{
			// The element is never appended to xDoc, but OuterXml still serializes it with its
			// children.
			var xDoc = new System.Xml.XmlDocument();
			System.Xml.XmlElement xStd = xDoc.CreateElement("std");
			// StdType is always written as the autoId value, not from ClassId.
			xStd.SetAttribute("StdType", ((int)CESEnum_StdType.autoId).ToString());
			xStd.SetAttribute("Name", Name);
			// The boolean is written as "1" or "0".
			xStd.SetAttribute("otherCanDesign", OtherCanUpd ? "1" : "0");
			xStd.SetAttribute("Pattern", Pattern);
			xStd.SetAttribute("Reuse", ((int)Reuse).ToString());
			xStd.SetAttribute("Sample", Sample);
			xStd.SetAttribute("classFullName", ClassFullName);//20191217
			//
			System.Xml.XmlElement xVals = xDoc.CreateElement("StdVals");
			xStd.AppendChild(xVals);
			//
			System.Xml.XmlElement xId = null;
			foreach (CESType_IdPart part in this.Parts)
			{
				xId = xDoc.CreateElement("StdVal");
				xVals.AppendChild(xId);
				// Enum values are written as their integer codes, and each part also carries its
				// PartId.
				xId.SetAttribute("partType", ((int)part.PartType).ToString());
				xId.SetAttribute("partId", part.PartId.ToString());
				// Val holds the type-specific setting; per-case parts get no Val attribute.
				switch (part.PartType)
				{
					case CESEnum_IdPartType.FixText:
						xId.SetAttribute("Val", part.FixText);
						break;
					case CESEnum_IdPartType.sysVar:
						xId.SetAttribute("Val", ((int)part.SysVar).ToString());
						break;
					case CESEnum_IdPartType.dateVar:
						xId.SetAttribute("Val", ((int)part.YmdStyle).ToString());
						break;
					case CESEnum_IdPartType.Num:
						xId.SetAttribute("Val", part.NumLen.ToString());
						break;
				}
			}

			return xStd.OuterXml;
		}
		#endregion
		#endregion


	}
}
