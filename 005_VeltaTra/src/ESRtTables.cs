/*
 * Holds the runtime tables of a form as a keyed list, with lookups that find a field by id or by
 * table and field name across every table, falling back to attachment fields where a method allows
 * it. Tables are keyed by Name and indexed by Id through Add, so AfterSave_ rebuilds the keys
 * after a rename. Filter XML goes through ReplaceFilterFlds, which stamps each condition with
 * names and type, and AppendFilterConds, which puts equality conditions ahead of an existing
 * filter. GenerateXML writes the table and field layout, with extra attributes when forWeb is set,
 * and uses FldIsNotNull_ for each field's required flag.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 用户定义的表集合
/// </summary>
public class ESRtTables : BOList<ESRtTable>
{
	/// <summary>
	/// 工作流过程中使用的表对象集合对象
	/// </summary>
	internal bool bWfProc;

	/// <summary>
	/// 是否是打印状态
	/// </summary>
	public bool bPrint;

	/// <summary>
	/// 是否是行业迁出状态
	/// </summary>
	public bool bExport;
	
	/// <summary>
	/// 是否是行业迁出列表状态
	/// </summary>
	public bool bExportList;

	/// <summary>
	/// 是否处于初始化数据状态
	/// </summary>
	public bool bInitData;

	/// <summary>
	/// 是否处于初始化图片字段状态
	/// </summary>
	public bool bInitPic;

	/// <summary>
	/// 系统信息字段是否可编辑的
	/// </summary>
	public bool AllowSysCol;

	/// <summary>
	/// 是否可创建新记录
	/// </summary>
	public bool bCanCreate;

	/// <summary>
	/// 是否是批量录入模式
	/// </summary>
	public bool bBatchUpd;

	internal string HiddenFlds = "";

	internal string TotalHiddenFlds = "";

	internal string TotalOrderByFlds = "";

	/// <summary>
	/// 判断所有表在rng范围内是否有字段重叠
	/// </summary>
	/// <returns></returns>
	public bool FldsOverlap(ref string msg)
	{
		// With zero or one table there is no pair to compare, so msg is left untouched.
		if (Count <= 1)
		{
			return false;
		}

		bool result = false;
		ESRtTable rtt1 = null;
		ESRtTable rtt2 = null;

		// Each unordered pair of distinct tables is checked once: with three tables the pairs are
		// (0,1), (0,2) and (1,2). Fields within the same table are never compared with each other.
		for (int i = 0; i < Count; i++)
		{
			rtt1 = this[i];
			for (int j = (i + 1); j < Count; j++)
			{
				rtt2 = this[j];
				foreach (ESRtField rtf1 in rtt1.Fields)
				{
					foreach (ESRtField rtf2 in rtt2.Fields)
					{
						if (rtf1.OverlapWith(rtf2))
						{
							// Scanning goes on after a hit so that every overlapping pair is
							// listed, each as "Table.Field(range) -- Table.Field(range)" with a
							// comma between entries.
							result = true;
							Pubfunc.f_appItemToList(String.Format("{0}({1}) -- {2}({3})", rtt1.Name + "." + rtf1.Name, rtf1.DataRng, rtt2.Name + "." + rtf2.Name, rtf2.DataRng), ref msg, ",", false);
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the first match in table order, or null when no table's Fields has the id;
	/// attachment fields are not searched here.
	/// </summary>
	public ESRtField FindFld(int rtfId)
	{
		foreach (ESRtTable rtt in this)
		{
			if (rtt.Fields.ContainsId(rtfId))
			{
				return rtt.Fields.ItemById(rtfId);
			}
		}

		return null;
	}

	/// <summary>
	/// 查找给定表字段的带所属表的字段名称
	/// </summary>
	/// <param name="rtfId"></param>
	/// <returns></returns>
	public string FindFldFullName(int rtfId)
	{
        // The first table holding the id wins; its field's FullName is returned before attachment
        // fields are tried.
        ESRtField ret = null;
        foreach (ESRtTable rtt in this)
		{
			if (rtt.Fields.ContainsId(rtfId))
			{
				ret = rtt.Fields.ItemById(rtfId);
                break;
			}
		}

        if (ret != null)
        {
            return ret.FullName;
        }
		else
		{
			// Only when no ordinary field matches are attachment fields searched; if neither
			// matches the result is the empty string, not null.
			ESAttchField rtaf = FindAttchFld(rtfId);
            if (rtaf != null)
            {
                return rtaf.FullName;
            }
		}
        
        return "";
	}

	/// <summary>
	/// 查找对应id的附件表字段
	/// </summary>
	public ESAttchField FindAttchFld(int id)
	{
		ESAttchField ret = null;
		foreach (ESRtTable rtt in this)
		{
			// Returns on the first table whose attachment list has a field with this id.
			ret = rtt.AttchFields.Find(f => f.Id == id);
			if (ret != null)
			{
				return ret;
			}
		}

		return null;
	}

	/// <summary>
	/// 字段是否存在
	/// </summary>
	/// <param name="rtfId"></param>
	/// <returns></returns>
	public bool ExitsFld(int rtfId)
	{
		// Checks ordinary fields only, so an id that exists only as an attachment field gives
		// false.
		foreach (ESRtTable rtt in this)
		{
			if (rtt.Fields.ContainsId(rtfId))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// 已知表名，字段名，查找字段对象
	/// </summary>
	/// <param name="dtName"></param>
	/// <param name="fldName"></param>
	/// <returns></returns>
	public ESRtField FindFld(string dtName, string fldName)
	{
		ESRtField ret = null;
		foreach (ESRtTable rtt in this)
		{
			// The table name is compared case-sensitively, while the field name below ignores
			// case. If several tables share the name, the first one containing the field wins.
			if (rtt.Name == dtName)
			{
				foreach (ESRtField rtf in rtt.Fields)
				{
					if (string.Equals(rtf.Name, fldName, StringComparison.OrdinalIgnoreCase))
					{
						ret = rtf;
						break;
					}
					
				}
				if (ret != null)
				{
					break;
				}
			}
		}

		return ret;
	}

	/// <summary>
	/// 已知字段的表名及字段名，查找对应字段的rttid，rtfid
	/// </summary>
	/// <param name="dtName"></param>
	/// <param name="fldName"></param>
	/// <param name="rttId"></param>
	/// <param name="rtfId"></param>
	public void FindRtfsByFullName(string dtName, string fldName, ref int rttId, ref int rtfId)
	{
        // An ordinary field takes precedence; the refs are set from it and the attachment fields
        // are not consulted.
        ESRtField rtf = FindFld(dtName, fldName);
        if (rtf != null)
        {
            rttId = rtf.RttId;
            rtfId = rtf.Id;
            return;
        }

		ESAttchField rtaf = null;
		// The attachment match is by exact FullName "dtName.fldName". The loop does not stop on a
		// hit, so if several tables match, the last one leaves its ids in the refs. With no match
		// at all, rttId and rtfId keep the values the caller passed in.
		foreach (ESRtTable rtt in this)
		{
			rtaf = rtt.AttchFields.Find(f => f.FullName == dtName + "." + fldName);
			if (rtaf != null)
			{
				rttId = rtaf.RttId;
				rtfId = rtaf.Id;
			}
		}
	}

	/// <summary>
	/// 已知带字段所属的表的字段名字，查找对应字段的dtid和fldId
	/// </summary>
	/// <param name="dtName"></param>
	/// <param name="fldName"></param>
	/// <param name="dtId"></param>
	/// <param name="fldId"></param>
	public void FindFldByFullName(string dtName, string fldName, ref int dtId, ref int fldId)
	{
        // Same search order as FindRtfsByFullName, but it returns the DtId and BaseFldId or FldId
        // pair instead of the runtime table and field ids.
        ESRtField rtf = FindFld(dtName, fldName);
        if (rtf != null)
        {
            dtId = rtf.DtId;
            fldId = rtf.BaseFldId;
            return;
        }

        ESAttchField rtaf = null;
		// As above, the last matching attachment field wins, and the refs are left unchanged when
		// nothing matches.
		foreach (ESRtTable rtt in this)
		{
			rtaf = rtt.AttchFields.Find(f => f.FullName == dtName + "." + fldName);
			if (rtaf != null)
			{
				dtId = rtaf.DtId;
				fldId = rtaf.FldId;
			}
		}
	}

	public void Add(ESRtTable item)
	{
		// Tables are keyed by their Name, so the key goes stale if the name changes later;
		// AfterSave_ deals with that.
		Add(item.Name, item, item.Id);
	}

	public ESRtTable Item(string key)
	{
		// An exact key match is tried first. After that, a key like "T15" is read as "T" plus an
		// id and resolved through ItemById(15), while "Tabc" or any other key gives null.
		if (ContainsKey(key))
		{
			return base.Item(key);
		}
		else if (key.Substring(0, 1) == "T")
		{
			int id = 0;
			if (!int.TryParse(key.Substring(1), out id))
			{
				return null;
			}
			return ItemById(id);
		}
		else
		{
			return null;
		}
	}

	internal void AfterSave_()
	{
		int n = 0;
		// A snapshot of the tables is kept because Clear below empties the collection while they
		// are being re-added.
		System.Collections.Generic.List<ESRtTable> rtts = new System.Collections.Generic.List<ESRtTable>();
		foreach (ESRtTable rtt in this)
		{
			rtts.Add(rtt);
			// Counts tables whose Name differs from Name_0, read before rtt.AfterSave_ runs on
			// that table.
			if (rtt.Name != rtt.Name_0)
			{
				n++;
			}
			rtt.AfterSave_();
		}

		// When any table was renamed, every table is re-added under its current Name, so keyed
		// lookups through Item(string) follow the new names.
		if (n > 0)
		{
			Clear();
			foreach (ESRtTable rtt in rtts)
			{
				Add(rtt.Name, rtt, rtt.Id);
			}
		}
	}

	public void HasSpecialFld(ref bool hasPicFld, ref bool hasLinkFld, ref bool hasLinkTo, ref string fldsHasLinkTo,
		ref bool hasSpecialFld, ref string specialFlds, ref bool hasFillPromptFld)
	{
		// Only the two string lists are reset here. The bool refs are only ever set to true, so
		// the caller must pass them in as false.
		fldsHasLinkTo = "";
        specialFlds = "";
        foreach (ESRtTable rtt in this)
		{
			foreach (ESRtField rtf in rtt.Fields)
			{
				// The else-if means a field that first sets hasPicFld is not tested against the
				// link type in the same step.
				if (!hasPicFld && rtf.BaseType == CESEnum_BaseType.esBaseTypePic)
				{
					hasPicFld = true;
				}
				else if (!hasLinkFld && rtf.BaseType == CESEnum_BaseType.esBaseTypeLink)
				{
					hasLinkFld = true;
				}

                if (rtf.FldSpecial)
                {
                    hasSpecialFld = true;
                    Pubfunc.f_appItemToList(rtf.Id.ToString(), ref specialFlds);
                }

                // Any non-zero LinkType marks the field as linking out; its id goes into
                // fldsHasLinkTo.
                if ((int)rtf.LinkType != 0)
				{
					hasLinkTo = true;
					Pubfunc.f_appItemToList(rtf.Id.ToString(), ref fldsHasLinkTo);
				}

                if (!string.IsNullOrEmpty(rtf.FillPrompt))
                {
                    hasFillPromptFld = true; 
                }
            }
		}
	}

	/// <summary>
	/// 是否有标准的自动编号字段（用于工作流快速录入表）
	/// </summary>
	public bool HasStdAutoIdFld()
	{
		// True as soon as any table reports a standard auto-id field.
		foreach (ESRtTable rtt in this)
		{
			if (rtt.HasStdAutoIdFld())
			{
				return true;
			}
		}

		return false;
	}
	public bool HasLabelColor()
	{
		foreach (ESRtTable rtt in this)
		{
			// A LabelColor of -1 is treated as unset, so the result is true only if some table has
			// another value.
			if (rtt.LabelColor != -1)
			{
				return true;
			}
		}

		return false;
	}
	public string PicFlds(string rtfIds)
	{
		// With no ids given there is nothing to filter, so each table's PicFlds is not called.
		if (string.IsNullOrEmpty(rtfIds) ) 
		{
			return "";
		}

		string ret = "";
		foreach (ESRtTable rtt in this)
		{
            // Each table's result is merged into ret through Pubfunc.f_mergeSet.
            Pubfunc.f_mergeSet(rtt.PicFlds(rtfIds), ref ret);
        }
        return ret;
	}

    public string ReplaceFilterFlds(string dataFilter, bool isDisplay = false)
    {
        if (string.IsNullOrEmpty(dataFilter))
        {
            return "";
        }

        try
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(dataFilter);
            System.Xml.XmlElement rootCon = document.DocumentElement;

            // A new root is built so that only the conditions that resolve are carried over; the
            // original op attribute is copied onto it.
            System.Xml.XmlElement rootNew = document.CreateElement("filter");
            if (rootCon.HasAttribute("op"))
            {
                rootNew.SetAttribute("op", rootCon.GetAttribute("op"));
            }

            string rttName = "";
            string rtfName = "";
            System.Xml.XmlElement child = null;
            int rttId = 0;
            int rtfId = 0;
            ESRtTable rtt = null;
            ESRtField rtf = null;
            foreach (System.Xml.XmlElement childNew in rootCon.ChildNodes)
            {
                // Conditions with a type attribute above zero are copied unchanged without any
                // field lookup; the rest need a table and field that resolve.
                if (Pubfunc.getNodeAttr(childNew, "type", 0) > 0)
                {
                    child = (System.Xml.XmlElement)childNew.Clone();
                    rootNew.AppendChild(child);
                    continue;
                }

                rttId = Pubfunc.getNodeAttr(childNew, "rttId", 0);
                // Conditions whose rttId or rtfId does not resolve in this collection are dropped
                // from the result rather than causing an error.
                if (!ContainsId(rttId))
                {
                    continue;
                }

                rtt = ItemById(rttId);
                rtfId = Pubfunc.getNodeAttr(childNew, "rtfId", 0);
                rtf = FindFld(rtfId);
                if (rtf == null) 
                {
                    continue;
                }

                // The table is re-read from the field's own RttId, so the names written below come
                // from the table that owns the field.
                rtt = ItemById(rtf.RttId);

				// For display, the alias is used and falls back to the name when empty; otherwise
				// RealName is used for both the table and the field.
				if (isDisplay)
				{
					rttName = String.IsNullOrEmpty(rtt.Alias) ? rtt.Name : rtt.Alias;
					rtfName = String.IsNullOrEmpty(rtf.Alias) ? rtf.Name : rtf.Alias;
				}
				else
				{
					rttName = rtt.RealName;
					rtfName = rtf.RealName;
				}

                child = (System.Xml.XmlElement)childNew.Clone();
                child.SetAttribute("rtTName", rttName);
                child.SetAttribute("refName", rtt.RefName);
                child.SetAttribute("rtfName", rtfName);
                child.SetAttribute("dataType", ((int)rtf.BaseType).ToString());

                rootNew.AppendChild(child);
            }

            // If every condition was dropped, the result is the empty string, not an empty filter
            // element.
            return rootNew.HasChildNodes ? rootNew.OuterXml : "";
        }
        catch (Exception e)
        {
            throw new Exception("Error in ESRtTables.ReplaceFilterFlds: " + e.Message);
        }

    }

	/// <summary>
	/// 扩展记录过滤器，添加搜索条件
	/// </summary>
	/// <param name="dataFilter"></param>
	/// <param name="conds"></param>
	/// <returns></returns>
	public string AppendFilterConds(string dataFilter, Dictionary<int, string> conds)
	{
		if (conds == null)
		{
			// A null conds returns the filter unchanged; an empty conds also does, through the
			// children.Count check below.
			return dataFilter;
		}

		string origin = dataFilter;
		if (string.IsNullOrEmpty(origin))
		{
			// An empty filter is replaced by an empty "and" filter, so the new conditions are
			// simply put in front of nothing.
			origin = "<filter op=\"and\"></filter>";
		}

		System.Xml.XmlDocument document = new System.Xml.XmlDocument();
		document.LoadXml(origin);

		List<System.Xml.XmlElement> children = new List<System.Xml.XmlElement>();
		// Each id that resolves to a field becomes an equality condition with v1 set to the given
		// value; ids with no field are skipped.
		foreach (int fldId in conds.Keys)
		{
			ESRtField rtf = FindFld(fldId);
			if (rtf != null)
			{
				System.Xml.XmlElement cond = document.CreateElement("cond");
                cond.SetAttribute("rtTName", rtf.DtName);
                cond.SetAttribute("rtfName", rtf.Name);
                cond.SetAttribute("rttId", rtf.RttId.ToString());
                cond.SetAttribute("rtfId", rtf.Id.ToString());
                cond.SetAttribute("type", "0");
                cond.SetAttribute("op", "1");
                cond.SetAttribute("op1", "=");
                cond.SetAttribute("v1", conds[fldId]);
                cond.SetAttribute("v2", "");
                cond.SetAttribute("dataType", ((int)rtf.BaseType).ToString());
                cond.SetAttribute("itemData", "");
                children.Add(cond);
            }
		}

		if (children.Count == 0)
		{
			// When no id resolved, the caller's original string is returned, which may be null or
			// empty.
			return dataFilter;
		}

		System.Xml.XmlElement root = document.DocumentElement;
		if (root.HasAttribute("op"))
		{
			// Under an "and" root the new conditions can be put in front of the existing ones
			// directly, with no brackets. Each is prepended in turn, so they end up in reverse
			// order of enumeration.
			if (root.GetAttribute("op") == "and")
			{
				foreach (System.Xml.XmlElement child in children)
				{
					root.PrependChild(child);
				}
				return document.OuterXml;
			}

			// A non-"and" op is turned into explicit per-condition logic. For example, with
			// op="or" and conditions A and B, both get logic "or" and cleared brackets, ready to
			// be wrapped below.
			root.RemoveAttribute("op");
            foreach (System.Xml.XmlElement child in root.ChildNodes)
            {
                child.SetAttribute("leftBracket", "");
                child.SetAttribute("rightBracket", "");
                child.SetAttribute("logic", "or");
            }

        }

		// The existing conditions are wrapped in one pair of parentheses, added to any brackets
		// they already had. Continuing the example, A gets "(" and B gets ")", giving "(A or B)".
		if (root.HasChildNodes)
		{
			System.Xml.XmlElement child = (System.Xml.XmlElement)root.FirstChild;
			child.SetAttribute("leftBracket", "(" + child.GetAttribute("leftBracket"));
            child = (System.Xml.XmlElement)root.LastChild;
            child.SetAttribute("rightBracket", child.GetAttribute("rightBracket") + ")");
        }

        // The new conditions go in front with logic "and", so the result reads "new and (A or B)".
        foreach (System.Xml.XmlElement child in children)
        {
            child.SetAttribute("leftBracket", "");
            child.SetAttribute("rightBracket", "");
            child.SetAttribute("logic", "and");
            root.PrependChild(child);
        }

        return document.OuterXml;
	}

    private bool FldIsNotNull_(ESRtField f, string fldsHasAuth, string fldIdsHasAutoIdBeforeSave)
    {
        // A field is required only if it is marked NotNull and is not an identity column.
        bool ret = f.NotNull && !f.IsIdentity;

        if (ret)
        {
            // Fields whose ids are in fldIdsHasAutoIdBeforeSave get their value from an auto-id
            // before saving, so they are not required.
            if (Pubfunc.f_itemExists(f.Id.ToString(), fldIdsHasAutoIdBeforeSave))
            {
                ret = false;
            }
        }

        //用户角色权限管理中，如果表或字段没有授权写权限，字段会变成非必填项
        if (ret && fldsHasAuth != "*")
        {
            // Unless fldsHasAuth is "*", a field whose id is not in that list loses its required
            // flag.
            if (!Pubfunc.f_itemExists(f.Id.ToString(), fldsHasAuth))
            {
                ret = false;
            }
        }

        return ret;
    }

    /// <summary>
    /// 把表的各类属性生成xml记录
    /// </summary>
    public string GenerateXML(bool forWeb = false, string fldsHasAuth = "", string fldIdsHasAutoIdBeforeSave = "", Dictionary<string, string> fldTriggerRules = null)
    {
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        System.Xml.XmlElement root = document.CreateElement("ts");
        {
            System.Xml.XmlElement child, grandChild;
            ESRtTable rtt;
            // Each table becomes a "t" element holding its sheet, id, name, style and the
            // r1/r2/c1/c2 cell range, with one "f" child per field.
            for (int i = 0; i < Count; i++)
            {
                rtt = Item(i);

                child = document.CreateElement("t");
                root.AppendChild(child);
                child.SetAttribute("sh", rtt.SheetId.ToString());
                child.SetAttribute("i", rtt.Id.ToString());
                child.SetAttribute("n", rtt.Name);
				child.SetAttribute("s", ((int)rtt.Style).ToString());
                child.SetAttribute("r1", rtt.Rf.ToString());
                child.SetAttribute("r2", rtt.Rt.ToString());
                child.SetAttribute("c1", rtt.Cf.ToString());
                child.SetAttribute("c2", rtt.Ct.ToString());
                if (forWeb)
                {
                    // Extension directions and the Created state are written only for the web
                    // layout.
                    child.SetAttribute("ev", rtt.ExtDownward ? "1" : "0");
                    child.SetAttribute("eh", rtt.ExtRightward ? "1" : "0");
                    child.SetAttribute("state", rtt.Created ? "1" : "0");
                }

                foreach (ESRtField f in rtt.Fields)
                {
                    grandChild = document.CreateElement("f");
                    child.AppendChild(grandChild);
                    grandChild.SetAttribute("sh", f.SheetId.ToString());
                    grandChild.SetAttribute("i", f.Id.ToString());
                    grandChild.SetAttribute("n", f.Name);
                    grandChild.SetAttribute("bt", ((int)f.BaseType).ToString());
                    grandChild.SetAttribute("hm", f.HeadMark.ToString());
                    grandChild.SetAttribute("r1", f.Rf.ToString());
                    grandChild.SetAttribute("r2", f.Rt.ToString());
                    grandChild.SetAttribute("c1", f.Cf.ToString());
                    grandChild.SetAttribute("c2", f.Ct.ToString());
                    //字段是否必填，如果用户角色权限管理中，字段没有写权限时，字段为非必填项
                    grandChild.SetAttribute("nn", FldIsNotNull_(f, fldsHasAuth, fldIdsHasAutoIdBeforeSave) ? "1" : "0");
                    grandChild.SetAttribute("merge", f.IsMerge ? "1" : "0");
                    grandChild.SetAttribute("mergeDependFld", f.MergeDependFld.ToString());
                    grandChild.SetAttribute("s", ((int)f.StdType).ToString());
                    grandChild.SetAttribute("virtual", f.IsVirtual ? "1" : "0");
                    grandChild.SetAttribute("dispTotal", f.DispTotal ? "1" : "0");

                    if (forWeb)
                    {
                        grandChild.SetAttribute("isUrl", f.IsUrl ? "1" : "0"); //是否是超级链接字段
                        grandChild.SetAttribute("isFp", f.InputFingerPrint ? "1" : "0"); //是否是指纹签到字段
						//触发器规则
						if (fldTriggerRules != null && fldTriggerRules.ContainsKey("F" + f.Id.ToString()))
                        {
                            grandChild.SetAttribute("rules", fldTriggerRules["F" + f.Id.ToString()]);
                        }
						
						grandChild.SetAttribute("nc", f.NoClear ? "1" : "0"); //文字提示内容允许清空

						// For a dropdown, sn combines the standard id and the special base type as
						// "StdId_type", for example "12_2". For any other non-zero standard type,
						// sn is the standard name.
						if (f.StdType == CESEnum_StdType.stdDropdown)
						{
							grandChild.SetAttribute("sn", f.StdId.ToString() + "_" + ((int)f.SpecialBaseType).ToString());
							grandChild.SetAttribute("mia", f.StdMia ? "1" : "0");
						}
						else if ((int)f.StdType != 0)
						{
							grandChild.SetAttribute("sn", f.StdName);
						}

						if (f.StdType == CESEnum_StdType.stdTree || f.StdType == CESEnum_StdType.stdList)
						{
							grandChild.SetAttribute("tree", f.StdName);
							grandChild.SetAttribute("mia", f.StdMia ? "1" : "0");
						}

						// A signature field with no standard type has its earlier "s" attribute
						// replaced by "-1".
						if (f.SpecialBaseType == CESEnum_SpecialBaseType.signature && (int)f.StdType == 0)
						{
							grandChild.SetAttribute("s", "-1");
                        }

                        if (!string.IsNullOrEmpty(f.Prompt))
                        {
                            grandChild.SetAttribute("pp", f.Prompt);
                        }

                        if (!String.IsNullOrEmpty(f.FillPrompt))
                        {
                            grandChild.SetAttribute("fp", f.FillPrompt);
                        }

                        grandChild.SetAttribute("ignoreChar", f.IgnoreChar);

						// Fields of the files special type are marked as taking multiple values.
						if (f.SpecialBaseType == CESEnum_SpecialBaseType.files)
						{
							grandChild.SetAttribute("multi", "1");
						}
					}
                }
            }
        }

        // The root is built from the document but never appended to it; only its OuterXml is
        // returned.
        return root.OuterXml;
    }

    public List<ESRtField> GetStdAutoIdFlds()
    {
		List<ESRtField> ret = new List<ESRtField>();
        // Auto-id fields are collected table by table, in collection order.
        for (int i = 0; i < Count; i++)
        {
            ret.AddRange((System.Collections.Generic.IEnumerable<ESRtField>)this[i].GetStdAutoIdFlds());
        }

		return ret;

    }
}
