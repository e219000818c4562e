/*
 * Moves a map object (cESMap with its nodes and lines) to and from three subtables of a
 * business-object repository, and wraps adds, updates, deletes and lookups in transactions. Writes
 * go through _SetBO: the base object first, then the map row, then each node, which gets a new
 * system id, then each line, whose node ids are looked up from the nodes' graphic keys. Reads go
 * through GetOne, which finds the map row, reloads the whole object by ObjId and passes it to
 * _GetBO. _GetBO decrypts the map spec, moves pictures into the working directory and writes their
 * paths into the spec XML held in the shared m_oDoc field. MakeParam is a separate helper that
 * expands user placeholders and MD5/BASE64 calls in a string.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

public class cESMapRepo : cBORepo
{
    /// <summary>
    /// Declares the schema: one ES_FuncMap row per base object, keyed by mapId = ObjId, plus many
    /// ES_MapNode and ES_MapLine rows per map. Each is linked by a foreign key with cascade on the
    /// first delete action. Nodes and lines are read through the views named as the second
    /// argument.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        AddSubTable("ES_FuncMap", "", "", "", true,BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_FuncMap", "mapId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,CESEnum_SysId.none);
        AddFldInSub("ES_FuncMap", "mapName", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 50);
        AddFldInSub("ES_FuncMap", "mapSpec", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_FuncMap", "builtIn", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_FuncMap", "BGImg", ESDataTypes.Blob, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_FuncMap", "BGColor", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_FuncMap", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_FuncMap", "BGImgLayout", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFk("ES_FuncMap", "ObjId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        AddSubTable("ES_MapNode", "ES_v_BOMapNode", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MapNode", "nodeId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 0, true,CESEnum_SysId.none);
        AddFldInSub("ES_MapNode", "nodeName", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 4000);
        AddFldInSub("ES_MapNode", "mapId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapNode", "objId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapNode", "pic", ESDataTypes.Blob, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapNode", "op", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapNode", "bannerObjId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapNode", "runProg", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 500);
        AddFldInSub("ES_MapNode", "toUrl", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 500);
        AddFldInSub("ES_MapNode", "graNodeKey", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 50);
        // objName and BannerObjName are read in _GetBO_MapNode but never set by _SetBO_MapNode;
        // they arrive through the ES_v_BOMapNode view.
        AddFldInSub("ES_MapNode", "objName", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_MapNode", "BannerObjName", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_MapNode", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_MapNode", "Params", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFk("ES_FuncMap", "ES_MapNode", "mapId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        
        AddSubTable("ES_MapLine", "ES_v_LineAndMapNode", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MapLine", "mapId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 0, true);
        AddFldInSub("ES_MapLine", "lineKey", ESDataTypes.Sstr, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 50, true);
        AddFldInSub("ES_MapLine", "startNodeId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapLine", "endNodeId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFldInSub("ES_MapLine", "style", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        // startNodeKey and endNodeKey are read back in _GetBO_MapLine but not written by
        // _SetBO_Line, which stores the resolved node ids instead.
        AddFldInSub("ES_MapLine", "startNodeKey", ESDataTypes.Sstr, "","", 50, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_MapLine", "endNodeKey", ESDataTypes.Sstr,"","", 50, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_MapLine", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"");
        AddFk("ES_FuncMap", "ES_MapLine", "mapId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

    }
     
    /// <summary>
    /// Fills the base object, then the map subtables; Add and Update call this.
    /// </summary>
    private void _SetBO(ref cESMap map)
    {
        _SetBO0(ref map.BaseObj);
        _SetBO_Map(map);

    }
    /// <summary>
    /// Fills the base object and only the id and name of the map row, leaving nodes and lines
    /// untouched.
    /// </summary>
    private void _SetBO_MapProp(ref cESMap map)
    {
        _SetBO0(ref map.BaseObj);
        _SetBO_MapProp(map);

    }
    /// <summary>
    /// Shared by _GetBO: the decrypted spec is loaded here, node picture paths are written into it,
    /// and it is serialized back into MapSpec.
    /// </summary>
    XmlDocument m_oDoc = new XmlDocument();
    /// <summary>
    /// Copies the map, its nodes and its lines into the subtable rows at the given index. Nodes
    /// must be written before lines, because the node loop replaces every NodeId, and the line loop
    /// then reads those new ids.
    /// </summary>
    private void _SetBO_Map(cESMap map,int index=0)
    {
         BOTable tb = SubTable("ES_FuncMap"); 
        // The map row shares its id with the base object, which matches the ObjId to mapId foreign
        // key declared in Init_.
        map.MapId = map.BaseObj.ObjId;
        tb.SetFldValue("mapId", map.MapId, map.MapId_0, index);
        tb.SetFldValue("mapName", map.MapName, index);
        tb.SetFldValue("BGColor", map.BGColor, index);
        tb.SetFldValue("BGImg", map.BGImg, index);
        // BGImg is stored as a plain value first; a non-empty value is also treated as a file path
        // and loaded as the blob.
        if(string.IsNullOrEmpty(map.BGImg)==false)
        {
            tb.SetFldBlob("BGImg", map.BGImg, index);
        }
        tb.SetFldValue("BGImgLayout", (int)map.BGImgLayout, index);
        string sMapSpec = map.MapSpec;
        // The spec is encrypted before it is stored; _GetBO decrypts it when reading.
        sMapSpec = DBHelper.EncryptSM4(sMapSpec, "hello world");
        tb.SetFldValue("mapSpec", sMapSpec, index);
        for (int i = 0; i < map.Nodes.Count;i++)
        {
            _SetBO_MapNode(map.MapId,map.Nodes[i], i);
        }
        for(int i=0;i<map.Lines.Count;i++)
        {
            map.Lines[i].MapId = map.BaseObj.ObjId;//一定要给mapId赋值，因为在主数据提取后只有BaseObj.ObjId被赋值，cESMap.MapId还没有被赋值，故主数据网格绑定时根据ObjId查找==objId,查找失败返回第一个
            cESMapNode node;
            cESLine line=map.Lines[i];
            // Looks up the line's endpoints by graphic key. If several nodes share a key, the last
            // one wins. If no node matches, the line keeps the StartNodeId or EndNodeId it already
            // had.
            for(int j=0;j<map.Nodes.Count;j++)
            {
                node = map.Nodes[j];
                if (node.GraNodeKey == line.StartNodeKey)
                {
                    line.StartNodeId = node.NodeId;
                }
                if (node.GraNodeKey == line.EndNodeKey)
                {
                    line.EndNodeId = node.NodeId;
                }
            }

            _SetBO_Line(line, i);
        }
        
    }
    private void _SetBO_MapProp(cESMap map, int index = 0)
    {
        BOTable tb = SubTable("ES_FuncMap");
        tb.SetFldValue("mapId", map.MapId, map.MapId_0, index);
        tb.SetFldValue("mapName", map.MapName, index);
    }
    /// <summary>
    /// Each call draws a fresh id from the system sequence and overwrites node.NodeId. NodeId_0
    /// keeps the earlier value, and it is passed as the second value to SetFldValue.
    /// </summary>
    private void _SetBO_MapNode(int mapId,cESMapNode node, int index = 0)
    {
        BOTable tb = SubTable("ES_MapNode");
        int iNewNodeId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTId,1);
        node.NodeId = iNewNodeId;
        tb.SetFldValue("mapId", mapId, index);
        tb.SetFldValue("nodeId", node.NodeId, node.NodeId_0, index);
        tb.SetFldValue("nodeName", node.NodeName, index);
        tb.SetFldValue("op", node.Op, index);
        tb.SetFldValue("objId", node.ObjId, index);
        tb.SetFldValue("bannerObjId", node.BannerObjId, index);
        tb.SetFldValue("runProg", node.RunProg, index);
        tb.SetFldValue("toUrl", node.ToUrl, index);
        tb.SetFldValue("graNodeKey", node.GraNodeKey, index);
        tb.SetFldValue("Params", node.Params, index);
        // The picture blob is set only when a path is present, so a node without a picture leaves
        // the pic field as it was.
        if (string.IsNullOrEmpty(node.PicPath) == false)
        {
            tb.SetFldBlob("pic", node.PicPath, index);
        }
        

    }
    private void _SetBO_Line(cESLine line, int index = 0)
    {
        BOTable tb = SubTable("ES_MapLine");
        tb.SetFldValue("mapId", line.MapId, index);
        tb.SetFldValue("lineKey", line.LineKey, index);
        tb.SetFldValue("startNodeId", line.StartNodeId, index);
        tb.SetFldValue("endNodeId", line.EndNodeId, index);
        tb.SetFldValue("style", line.Style, index);
    }

    /// <summary>
    /// Builds a cESMap from the rows loaded by GetOne. The _0 fields and ExistsInDB record the
    /// loaded state, so a later Update can pass the original ids.
    /// </summary>
    private cESMap _GetBO(int index=0)
    {
        cESMap map = new cESMap();
        _GetBO0(ref map.BaseObj,0);
        BOTable tb = SubTable("ES_FuncMap");
        map.ExistsInDB = true;
        map.MapId = tb.GetFldValue<int>("mapId", index);
        map.MapId_0=map.MapId;
        map.MapName = tb.GetFldValue<string>("mapName", index);
        map.BGColor = tb.GetFldValue<int>("BGColor", index);
        map.BGImg = tb.GetFldSource("BGImg", index);
        if (string.IsNullOrEmpty(map.BGImg) == false)
        {
            //如果弄成动态文件，把图片存盘，而不复制到working,图片会被锁住，导致用户无法删除图片
            string sFilePath = DBHelper.GetKKWkDir(m_oConnState) + Path.DirectorySeparatorChar + "MapBG_" + map.MapId;
            File.Delete(sFilePath);
            File.Move(map.BGImg, sFilePath);
            map.BGImg = sFilePath;
        }
        map.BGImgLayout = (CESEnum_BGImgLayout)tb.GetFldValue<int>("BGImgLayout", index);

        // The spec is decrypted and reparsed. OuterXml of the root element then replaces the text,
        // dropping anything outside the document element.
        string sMapSpec = tb.GetFldValue<string>("mapSpec", index);
        if (string.IsNullOrEmpty(sMapSpec) == false)
        {
            sMapSpec = DBHelper.DecryptMessage(sMapSpec, "hello world");
            if (string.IsNullOrEmpty(sMapSpec) == false)
            {
                m_oDoc.LoadXml(sMapSpec);
                map.MapSpec = m_oDoc.DocumentElement.OuterXml;//过滤掉多余的字符串
            }
        }
        
        map.BuiltIn = tb.GetFldValue<int>("builtIn", index)==0?false:true;
        cESMapNode node;
        for (int i=0;i< SubTable("ES_MapNode").RecordNum;i++)
        {
            node = _GetBO_MapNode(map.MapId, i);
            // Only when a spec was loaded is m_oDoc current for this map. The shape whose key
            // attribute equals the node's graphic key gets imgPath set to the node's local picture
            // copy.
            if (string.IsNullOrEmpty(map.MapSpec) == false)
            {
                System.Xml.XmlNode nodeImg = m_oDoc.SelectSingleNode(string.Format("//shapes/shape[@key='{0}']",node.GraNodeKey));
                if (nodeImg!=null)
                {
                    ((System.Xml.XmlElement)nodeImg).SetAttribute("imgPath",node.PicPath);
                }
            
            }
            
            map.Nodes.Add(node.GraNodeKey, node);
        }
        // Serializes the spec again so the imgPath attributes added above are kept in MapSpec.
        if (string.IsNullOrEmpty(map.MapSpec) == false)
        {
            map.MapSpec = m_oDoc.DocumentElement.OuterXml;
        }
        for (int i=0;i< SubTable("ES_MapLine").RecordNum;i++)
        {
            map.Lines.Add(_GetBO_MapLine(i));
        }
        return map;
    }
    /// <summary>
    /// Reads one node row. A stored picture is moved to a file named "MapNode_" followed by the
    /// mapId and NodeId written back to back, for example map 12 and node 5 give MapNode_125.
    /// </summary>
    private cESMapNode _GetBO_MapNode(int mapId,int index)
    {
        BOTable tb = SubTable("ES_MapNode");
        cESMapNode node = new cESMapNode();
        node.ExistsInDB = true;
        node.NodeId = tb.GetFldValue<int>("nodeId", index);
        node.NodeId_0 = node.NodeId;
        node.NodeName = tb.GetFldValue<string>("nodeName",index);
        node.Op=(CESEnum_NodeOpType)tb.GetFldValue<int>("op", index);
        node.ObjId= tb.GetFldValue<int>("objId", index);
        node.ObjName = tb.GetFldValue<string>("objName", index);
        node.BannerObjId= tb.GetFldValue<int>("bannerObjId", index);
        node.BannerObjName = tb.GetFldValue<string>("BannerObjName", index);
        node.RunProg= tb.GetFldValue<string>("runProg", index);
        node.ToUrl= tb.GetFldValue<string>("toUrl", index);
        node.GraNodeKey= tb.GetFldValue<string>("graNodeKey", index);
        node.PicPath = tb.GetFldSource("pic", index);
        node.Params = tb.GetFldValue<string>("Params", index);
        if (string.IsNullOrEmpty(node.PicPath) == false)
        {
            string sFilePath = DBHelper.GetKKWkDir(m_oConnState) + Path.DirectorySeparatorChar + "MapNode_" +mapId+ node.NodeId;
            File.Delete(sFilePath);
            File.Move(node.PicPath, sFilePath);
            node.PicPath = sFilePath;
        }
        
        return node;
    }
    /// <summary>
    /// Reads one line row, including the endpoint keys supplied by the ES_v_LineAndMapNode view.
    /// </summary>
    private cESLine _GetBO_MapLine(int index=0)
    {
        cESLine line = new cESLine();
        line.ExistsInDB = true;
        BOTable tb = SubTable("ES_MapLine");
        line.MapId = tb.GetFldValue<int>("mapId", index);
        line.MapId_0= line.MapId;
        line.LineKey = tb.GetFldValue<string>("LineKey", index);
        line.LineKey_0 = line.LineKey;
        line.StartNodeId = tb.GetFldValue<int>("StartNodeId", index);
        line.EndNodeId= tb.GetFldValue<int>("EndNodeId", index);
        line.Style= tb.GetFldValue<int>("style", index);
        line.StartNodeKey = tb.GetFldValue<string>("StartNodeKey", index);
        line.EndNodeKey= tb.GetFldValue<string>("EndNodeKey", index);
        return line;
    }
    /// <summary>
    /// Clears any earlier values and filters, opens a transaction, fills every subtable and adds
    /// the whole object. The transaction is committed only if the add succeeds. EndTrans runs on
    /// every exit, including the early false return and exceptions.
    /// </summary>
    public bool Add(ref cESMap map)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            BeginTrans(ref bTrans);
            // Also assigns new NodeIds to the nodes in the caller's map, as _SetBO_MapNode does.
            _SetBO(ref map);
            if(Add(true)==false)
            {
                return false;
            }
           
            return CommitTrans(ref bTrans);
        }
        catch(Exception ex)
        {
            this.SetErr("Error in cESMapRepo.Add:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Same flow as Add but calls the base Update. Every node again gets a new NodeId, with the
    /// previous one kept as its original value.
    /// </summary>
    public bool Update(ref cESMap map)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            BeginTrans(ref bTrans);
            _SetBO(ref map);
            if (Update(true) == false)
            {
                return false;
            }
            
            return CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESMapRepo.Update:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Updates only the ACL, the main table's ObjId/ObjName pair and the map row's display fields.
    /// The spec, nodes and lines are not written.
    /// </summary>
    public bool UpdateProp(cESMap map)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            BeginTrans(ref bTrans);
            if(UpdAcl(ref map.BaseObj)==false)
            {
                return false;
            }
            MainTable.Update2DB(-1, "ObjId", "ObjName");
            
            BOTable tb = SubTable("ES_FuncMap");
            tb.SetFldValue("mapId", map.MapId, map.MapId_0, 0);
            tb.SetFldValue("mapName", map.MapName,0);
            tb.SetFldValue("BGColor",map.BGColor,0);
            tb.SetFldValue("BGImg", map.BGImg, 0);
            if (string.IsNullOrEmpty(map.BGImg) == false)
            {
                tb.SetFldBlob("BGImg", map.BGImg,0);
            }
            tb.SetFldValue("BGImgLayout", (int)map.BGImgLayout, 0);

            // Writes the ES_FuncMap row, passing mapId and mapName to Update2DB. The BGColor,
            // BGImg and BGImgLayout values set above are part of the same row.
            tb.Update2DB(-1, "mapId", "mapName");

            return CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr(" Error in cESMap.UpdateProp:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 删除一个地图，根据id
    /// </summary>
    /// <param name="mapId"></param>
    public bool Delete(int mapId)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            // A zero id returns false before any transaction is opened.
            if(mapId==0)
            {
                return false;
            }
            BeginTrans(ref bTrans);
            // Deletes by the main object's ObjId, which equals the mapId. Node and line rows hang
            // off it through the cascade foreign keys declared in Init_.
            MainTable.SetFilter("ObjId", mapId,"=");
            if(Delete(true,true,true)==false)
            {
                return false;
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cESMapRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 根据地图Id，查询获得地图对象,builtIn=true时按内置地图检索，此时不考虑id
    /// </summary>
    /// <param name="id"></param>
    public cESMap GetOne(int id,bool builtIn=false)
    {
        // Works in two steps. It first queries ES_FuncMap alone, by builtIn = 1 or by mapId, to
        // find the map's id. It then clears the state and loads the full object by ObjId.
        this.ClearValuesAndFilter();
        BOTable tb = SubTable("ES_FuncMap");
        if (builtIn==true)
        {
            tb.SetFilter("builtIn", 1);
        }
        else
        {
            tb.SetFilter("mapId", id);
        }
        if(tb.GetOne()==false)
        {
            SetErr(tb.ErrInfo);
            return null;
        }
        int iObjId = tb.GetFldValue<int>("mapId", 0);
        // A found row with mapId 0 is treated as not found and gives null without setting an
        // error.
        if (iObjId == 0)
        {
            return null;
        }

        ClearValuesAndFilter();
        this.MainTable.SetFilter("ObjId", iObjId);
        bool bRet = GetOne(false);
        if (bRet==false)
        {
            return null;
        }
        return _GetBO(0);

     
    }

    /// <summary>
    /// 制作参数，本方法可提供外部使用
    /// </summary>
    public bool MakeParam(string desc, ref string spec)
    {
        try
        {
            spec = desc;
            this.ClearErr();
            Dictionary<string, object> oVar = new Dictionary<string, object>();
            RulePubFunc.f_getUserInfo(ref oVar, m_oDba, st.loginInfo.userId,true, st.loginInfo.sesId);
            string sVars = "";
            string sNames = "";
            cExpressionWrapper oExpr = new cExpressionWrapper();
            oExpr.GetSysVar(ref sNames, ref sVars,false);
            // sVars and sNames are parallel comma lists. Entry i of the names is the placeholder
            // text written as <name>, and entry i of the vars is the key looked up in the user
            // info. Placeholders whose key is absent are left as they are.
            string[] arySysVar = sVars.Split(',');
            string[] aryDispName = sNames.Split(',');
            for(int i=0;i<arySysVar.Length;i++)
            {
                if(oVar.ContainsKey(arySysVar[i]))
                {
                    spec = spec.Replace("<" + aryDispName[i] + ">", oVar[arySysVar[i]].ToString());
                }
            }

            //然后再替换运算符
            string sFuncName = "";
            // Calls are expanded from the rightmost opening, so inner calls are done first. For
            // example, "MD5(BASE64(ab))" first turns "BASE64(ab)" into "YWI=", then hashes "YWI=".
            int iPos = GetLastFunc(spec, ref sFuncName);
            while (iPos > -1)
            {
                // The argument runs up to the first ")" after the call. If there is none, IndexOf
                // gives -1, Substring throws, and the catch sets the error.
                int iVarPos = spec.IndexOf(")", iPos);
                string sVarValue = spec.Substring(iPos + sFuncName.Length, iVarPos - iPos - sFuncName.Length);
                // string.Replace swaps every identical call text at once, not only the one found.
                spec = spec.Replace(string.Format(sFuncName + "{0})", sVarValue), MakeStr(sFuncName, sVarValue));
                iPos = this.GetLastFunc(spec, ref sFuncName);
            }         
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the largest LastIndexOf over the two call prefixes, or -1 if neither occurs.
    /// funcName is set only when a match is found, so on -1 it keeps its old value.
    /// </summary>
    private int GetLastFunc(string s,ref string funcName)
    {
        string[] arysFuncName = new string[]{ "MD5(", "BASE64(" };
        int iPos=-1;
        int iPos2 = -1;
        for (int index=0;index<arysFuncName.Length;index++)
        {            
            iPos2 = s.LastIndexOf(arysFuncName[index]);
            if(iPos2>iPos)
            {
                iPos = iPos2;
                funcName = arysFuncName[index];
            }
        }
        return iPos;

    }
    /// <summary>
    /// The prefix includes the "(" as returned by GetLastFunc. Any other prefix returns the
    /// argument unchanged.
    /// </summary>
    private string MakeStr(string funcName, string s)
    {
        if (funcName == "MD5(")
        {
            return Pubfunc.MD5_Str1(s);
        }else if(funcName == "BASE64(")
        {
            // BASE64 encodes the argument's UTF-8 bytes; for example "ab" becomes "YWI=".
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }
        return s;
    }
  
}
