/*
 * Wraps a CESExpresstion rule engine. Through it, callers connect the engine, validate
 * expressions, remove references to given data tables, and build XML option trees that list
 * functions, operators, variables and table fields. The constructor fills fixed arrays of operator
 * and function entries, taking their display texts from GetErrMsg by message id. Conn stores the
 * connection state that the BOTable lookups in GetOptions_DT and GetOptions_rtts reuse, so it must
 * run before them. Each GetOptions method returns the OuterXml of "type" and "option" elements
 * created from one shared XmlDocument. A small tokenizer splits expression text at operators,
 * whitespace and quoted strings so checkDtInsExp can tell whether an expression names any listed
 * table.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CLDBCommon;
using ClESRule;

namespace ES_Base
{
    /// <summary>
    /// ESRule库的封装类
    /// </summary>
    public class cExpressionWrapper:ESBaseObj
    {
        #region 字段定义
        public override DBMSTypes DBMSType2 { get; set; }

        /// <summary>
        /// Set by Conn and passed to BOTable.Connect in GetOptions_DT and GetOptions_rtts; those
        /// queries need Conn to have been called first.
        /// </summary>
        CESTypeConnState m_oConnState;

        /// <summary>
        /// Only the getter is internal, so code outside the assembly can set these flags but not
        /// read them; GetOptions, GetOptions_getSysVarRoot and GetOptions_DT read them, so they
        /// must be set before those calls.
        /// </summary>
        public CESType_ExpOptionExists expOptionExists{ internal get; set; }

        /// <summary>
        /// The engine that does the real work; Verify, removeDt, RtId, setRt, setDts and SetCAXDD
        /// all delegate to this one instance, so rt and dts settings made through the setters stay
        /// in effect for later verifications.
        /// </summary>
        private CESExpresstion m_oExp = new CESExpresstion();
        /// <summary>
        /// Shared document: Verify reloads it with each parsed expression, and the GetOptions
        /// builders use it only as a factory for new elements, which they never attach to it.
        /// </summary>
        private XmlDocument m_oXml = new XmlDocument();
        #endregion

        #region  初始化
        /// <summary>
        /// The operator and function tables are filled here, before any Conn call, so GetErrMsg
        /// must already be able to resolve the message ids at construction time.
        /// </summary>
        public cExpressionWrapper()
        {
            this.init();
        }

        #region  初始化函数
        private void init()
        {
            init_op();
            init_Function();
        }

        /// <summary>
        /// 操作符
        /// </summary>
        private void init_op()
        {
            // Each init_newOp call writes slot i and then increments it, so call order decides
            // slot order. The 15 calls exactly fill the 15-slot maOp array, and adding an operator
            // needs a larger array to avoid an index out of range.
            int i = 0;
            init_newOp(ref i, 6306, ESRuleSymbolType.esValue);
            init_newOp(ref i, 6307, ESRuleSymbolType.esValue);
            init_newOp(ref i, 6308, ESRuleSymbolType.esValue);
            init_newOp(ref i, 6305, ESRuleSymbolType.esEqueal);
            init_newOp(ref i, 6309, ESRuleSymbolType.esOR);
            init_newOp(ref i, 6310, ESRuleSymbolType.esOR);
            init_newOp(ref i, 6304, ESRuleSymbolType.esEqueal);

            //has
            init_newOp(ref i, 6330, ESRuleSymbolType.esIn);
            init_newOp(ref i, 6331, ESRuleSymbolType.esIn);

            // These entries hold literal operator lists separated by '|'; GetOptions_getOpRoot
            // later splits them so that, for example, "+|-" becomes two options "+" and "-".
            init_newOp(ref i, "*=|=*", ESRuleSymbolType.esSuperEqueal);
            init_newOp(ref i, "=|<>|>|>=|<|<=", ESRuleSymbolType.esEqueal);
            init_newOp(ref i, "&", ESRuleSymbolType.esAndLogical);
            init_newOp(ref i, "+|-", ESRuleSymbolType.esAddSub);
            init_newOp(ref i, "*|/|^|%", ESRuleSymbolType.esMul);
            init_newOp(ref i, "(|)|,", ESRuleSymbolType.esSeperator);
        }

        /// <summary>
        /// Message-id overload: the stored content is the text GetErrMsg returns for the id, and
        /// that text is split on '|' in the same way as the literal lists.
        /// </summary>
        private void init_newOp(ref int i, int content, ESRuleSymbolType symbol)
        {
            this.maOp[i].content = this.GetErrMsg(content);
            this.maOp[i].symbol = symbol;
            this.maOp[i].opType = init_getOpType(symbol);
            i++;
        }

        private void init_newOp(ref int i, string content, ESRuleSymbolType symbol)
        {
            this.maOp[i].content = content;
            this.maOp[i].symbol = symbol;
            this.maOp[i].opType = init_getOpType(symbol);
            i++;
        }

        /// <summary>
        /// Maps a symbol kind to the message id of its group name. Add/sub and mul share one id,
        /// and equal, super-equal, OR and in share another, so those symbols fall under one group
        /// node in GetOptions_getOpRoot. Any symbol not listed leaves the id at 0.
        /// </summary>
        private string init_getOpType(ESRuleSymbolType symbol)
        {
            int l_Id = 0;
            switch (symbol)
            {
                case ESRuleSymbolType.esAddSub:
                case ESRuleSymbolType.esMul:
                    l_Id = 6384;
                    break;
                case ESRuleSymbolType.esAndLogical:
                    l_Id = 6385;
                    break;
                case ESRuleSymbolType.esEqueal:
                case ESRuleSymbolType.esSuperEqueal:
                case ESRuleSymbolType.esOR:
                case ESRuleSymbolType.esIn:
                    l_Id = 6386;
                    break;
                case ESRuleSymbolType.esValue:
                case ESRuleSymbolType.esField:
                    l_Id = 6387;
                    break;
                case ESRuleSymbolType.esSeperator:
                    l_Id = 6392;
                    break;
            }
            // The group name is the GetErrMsg text, so two ids that return the same text would
            // also end up in the same group.
            return this.GetErrMsg(l_Id);
        }

        /// <summary>
        /// 函数
        /// </summary>
        private void init_Function()
        {
            //转换
            int l_Id = 0;
            // index runs across every category and is shared by all calls. The 81 init_newFunc
            // calls below exactly fill the 81-slot maFunc array, so any added function needs the
            // array grown as well.
            int index = 0;
            l_Id = 6380;
            init_newFunc(ref index, l_Id, 6426, 6427);
            init_newFunc(ref index, l_Id, 6428, 6429);
            init_newFunc(ref index, l_Id, 6430, 6431);
            init_newFunc(ref index, l_Id, 6432, 6433);
            init_newFunc(ref index, l_Id, 6434, 6435);
            init_newFunc(ref index, l_Id, 6436, 6437);
            init_newFunc(ref index, l_Id, 6438, 6439);
            init_newFunc(ref index, l_Id, 6572, 6573);

            //字符处理
            l_Id = 6381;
            init_newFunc(ref index, l_Id, 6440, 6441);
            init_newFunc(ref index, l_Id, 6442, 6443);
            init_newFunc(ref index, l_Id, 6444, 6445);
            init_newFunc(ref index, l_Id, 6586, 6587);
            init_newFunc(ref index, l_Id, 6589, 6590);
            init_newFunc(ref index, l_Id, 6446, 6447);
            init_newFunc(ref index, l_Id, 6448, 6449);
            init_newFunc(ref index, l_Id, 6475, 6476);
            init_newFunc(ref index, l_Id, 6478, 6479);
            init_newFunc(ref index, l_Id, 6481, 6482);
            init_newFunc(ref index, l_Id, 6484, 6485);
            init_newFunc(ref index, l_Id, 6487, 6488);
            init_newFunc(ref index, l_Id, 6490, 6491);
            init_newFunc(ref index, l_Id, 6493, 6494);
            init_newFunc(ref index, l_Id, 6496, 6497);
            init_newFunc(ref index, l_Id, 6499, 6500);
            init_newFunc(ref index, l_Id, 6502, 6503);
            init_newFunc(ref index, l_Id, 6508, 6509);
            init_newFunc(ref index, l_Id, 6511, 6512);
            init_newFunc(ref index, l_Id, 6514, 6515);
            init_newFunc(ref index, l_Id, 6517, 6518);
            init_newFunc(ref index, l_Id, 6520, 6521);
            init_newFunc(ref index, l_Id, 6523, 6524);
            init_newFunc(ref index, l_Id, 6526, 6527);
            init_newFunc(ref index, l_Id, 6529, 6530);
            init_newFunc(ref index, l_Id, 6532, 6533);
            init_newFunc(ref index, l_Id, 6535, 6536);
            init_newFunc(ref index, l_Id, 6538, 6539);
            init_newFunc(ref index, l_Id, 6541, 6542);
            init_newFunc(ref index, l_Id, 6544, 6545);
            init_newFunc(ref index, l_Id, 6547, 6548);
            init_newFunc(ref index, l_Id, 6550, 6551);
            init_newFunc(ref index, l_Id, 6553, 6554);
            init_newFunc(ref index, l_Id, 6556, 6557);
            init_newFunc(ref index, l_Id, 6462, 6463);
            init_newFunc(ref index, l_Id, 6464, 6465);
            init_newFunc(ref index, l_Id, 6151, 6152);
            init_newFunc(ref index, l_Id, 6187, 6188);

            l_Id = 6389;
            init_newFunc(ref index, l_Id, 6466, 6467);
            l_Id = 6382;
            init_newFunc(ref index, l_Id, 6468, 6469);
            init_newFunc(ref index, l_Id, 6470, 6471);
            init_newFunc(ref index, l_Id, 6472, 6473);
            init_newFunc(ref index, l_Id, 6102, 6103);
            init_newFunc(ref index, l_Id, 6595, 6597);
            init_newFunc(ref index, l_Id, 6596, 6598);
            init_newFunc(ref index, l_Id, 6154, 6155);
            init_newFunc(ref index, l_Id, 6157, 6158);
            init_newFunc(ref index, l_Id, 6160, 6161);
            init_newFunc(ref index, l_Id, 6184, 6185);
            init_newFunc(ref index, l_Id, 6190, 6191);
            init_newFunc(ref index, l_Id, 6193, 6194);
            init_newFunc(ref index, l_Id, 6105, 6106);
            init_newFunc(ref index, l_Id, 6163, 6164);
            init_newFunc(ref index, l_Id, 6166, 6167);
            init_newFunc(ref index, l_Id, 6169, 6170);
            init_newFunc(ref index, l_Id, 6172, 6173);
            init_newFunc(ref index, l_Id, 6181, 6182);
            init_newFunc(ref index, l_Id, 6197, 6198);
            l_Id = 6383;
            init_newFunc(ref index, l_Id, 6451, 6452);
            init_newFunc(ref index, l_Id, 6413, 6414);
            init_newFunc(ref index, l_Id, 6416, 6417);
            init_newFunc(ref index, l_Id, 6342, 6343);
            init_newFunc(ref index, l_Id, 6576, 6577);
            init_newFunc(ref index, l_Id, 87602, 87603);
            l_Id = 6390;
            init_newFunc(ref index, l_Id, 6558, 6559);
            init_newFunc(ref index, l_Id, 6560, 6561);
            init_newFunc(ref index, l_Id, 6563, 6564);
            init_newFunc(ref index, l_Id, 6566, 6567);
            init_newFunc(ref index, l_Id, 6141, 6142);
            init_newFunc(ref index, l_Id, 6144, 6145);
            init_newFunc(ref index, l_Id, 6569, 6570);
            init_newFunc(ref index, l_Id, 6175, 6176);
            init_newFunc(ref index, l_Id, 6178, 6179);
        }

        /// <summary>
        /// Stores the category, syntax and optional remark texts for slot i and then advances i. A
        /// remark id of 0 or less leaves Remark at its default, which GetOptions_getFuncRoot then
        /// passes on as the option's desc.
        /// </summary>
        private void init_newFunc(ref int i, int funcType, int syntax, int remark = 0)
        {
            this.maFunc[i].FuncType = this.GetErrMsg(funcType);
            this.maFunc[i].Syntax = this.GetErrMsg(syntax);
            if (remark > 0)
            {
                this.maFunc[i].Remark = this.GetErrMsg(remark);
            }
            i++;
        }
        #endregion
        #endregion

        #region 对外接口
        /// <summary>
        /// Opens the engine connection from the state object, turning the integer isLocal into a
        /// bool (any non-zero value means true), and keeps the same state for the BOTable queries.
        /// </summary>
        public void Conn(CESTypeConnState st)
        {
            m_oExp.Connect(
                st.server, st.port, st.getProxyInfo(), st.db, st.token,
                (int)st.dbmsType, (int)st.dbDriverType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);
            m_oConnState = st;
        }

        /// <summary>
        /// RtId, setRt, setDts and SetCAXDD pass straight through to the engine and return its
        /// result unchanged.
        /// </summary>
        public string RtId()
        {
            return m_oExp.RtId;
        }
        public bool setRt(string rtId)
        {
            return m_oExp.SetRt(rtId);   
        }
        public bool setDts(string dts)
        {
            return m_oExp.SetDts(dts);
        }
        public bool SetCAXDD(int docType, string ddXml)
        {
            return m_oExp.SetCAXDD(docType, ddXml);
        }

        public int formDataIn;
        public bool useIsNull;

        /// <summary>
        /// Validates expr as the given result type. On success it returns the engine's parsed XML
        /// and reads two facts from that XML's root: the real base type and whether the whole
        /// expression is a single field. Any exception is caught, recorded as a custom error, and
        /// reported as false.
        /// </summary>
        public bool Verify(int exprDataType, string expr, ref string parsedXml, ref bool isField, ref int realBaseType)
        {
            try
            {
                // Reset first so a failed or throwing call never leaves a stale true from an
                // earlier call; realBaseType, by contrast, is left untouched on failure.
                isField = false;
                bool bRt = m_oExp.Verify((ESRuleDataType)exprDataType, expr, ref parsedXml); //判断表达式是否合法
                if (!bRt)
                {
                    // The engine's own error text and number are copied into this object's error
                    // state so callers can read them after a false return.
                    this.SetErr(m_oExp.ErrDescription, m_oExp.ErrNumber, CESEnum_ErrType.Customed);
                    return false;
                }

                // The parse result replaces the shared document's content; elements created
                // earlier by GetOptions are detached and unaffected.
                m_oXml.LoadXml(parsedXml);
                XmlElement tree = m_oXml.DocumentElement;
                // If the root has no dataType attribute, the requested exprDataType is returned as
                // the real type.
                realBaseType = Pubfunc.getNodeAttr(tree, "dataType", exprDataType);
                // A field is recognised only when the root has no child nodes and its symbol
                // attribute equals 4; any compound expression keeps isField false.
                if (tree.ChildNodes.Count == 0 && Pubfunc.getNodeAttr(tree, "symbol", 0) == 4) 
                {
                    isField = true; //说明是字段
                }

                return bRt;
            }
            catch (Exception ex)
            {
                // The prefix names this method so the message can be told apart from engine errors
                // set in the failure branch above.
                this.SetErr("Error in cExpressionWrapper.Verify: " + ex.Message,CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Rewrites expr in place through the engine so that parts referring to the tables in
        /// delTables are removed.
        /// </summary>
        public void removeDt(string delTables, ref string expr, int resultType)
        {
            string parsedXml = "";
            if (!m_oExp.Verify((ESRuleDataType)resultType, expr, ref parsedXml)) //判断表达式是否合法
            {
                // An expression the engine rejects is returned unchanged, and no error is recorded
                // for it.
                return;
            }
            m_oExp.RemoveDt(ref expr, delTables, (ESRuleDataType)resultType);
        }
        /// <summary>
        /// Recursively prunes a parsed expression tree and reports removal by setting tree to null.
        /// A leaf is removed when its primary attribute names one of the keys tables. An inner node
        /// loses children that were removed, and then collapses depending on how many children
        /// remain and on its symbol.
        /// </summary>
        private void _removeSubTree(string keys,ref XmlElement tree)
        {
            string primary = "";
            int count = tree.ChildNodes.Count;
            // Leaf case: the decision rests only on checkDtInsExp over the leaf's primary text.
            if (count == 0)
            {
                primary = Pubfunc.getNodeAttr(tree, "primary", "");
                if(this.checkDtInsExp(keys,primary))
                {
                    tree = null;
                }
                return;
            }

            XmlElement subNode = null;
            XmlElement subTree = null;
            // Walking from the last child down to the first keeps the indexes of children not yet
            // visited valid when RemoveChild shifts later ones.
            for(int i=count-1;i>=0;i--)
            {
                subNode = (XmlElement)tree.ChildNodes[i];
                // The recursion runs on a deep copy, and only its null-or-not outcome is used
                // here, to decide whether to remove the original child subNode.
                subTree = (XmlElement)subNode.CloneNode(true);
                _removeSubTree(keys,ref subTree);
                if (subTree == null)
                {
                    // Once any child is removed from a node whose symbol attribute is 27, the
                    // whole node is reported removed at once, without looking at its other
                    // children.
                    tree.RemoveChild(subNode);

                    //删除一个子节点后，变成了函数，直接将函数设置为null
                    if (Pubfunc.getNodeAttr(tree, "symbol", 0) == 27)
                    {
                        tree = null;
                        return;
                    }
                }
            }

            // With no children left the node is removed. With exactly one left, a function or
            // bracket node is kept, a value node is replaced by its only child, and any other node
            // is removed. Two or more children keep the node.
            if (tree.ChildNodes.Count == 0)
            {
                tree = null;
                return;
            }
            else if (tree.ChildNodes.Count == 1)
            {
                ESRuleSymbolType symbol = (ESRuleSymbolType)Pubfunc.getNodeAttr(tree, "symbol", 0);
                if (symbol != ESRuleSymbolType.esFunction
                    && symbol != ESRuleSymbolType.esBracket)
                {
                    // For example, a value node whose second part was removed is replaced by its
                    // first remaining child.
                    if (symbol == ESRuleSymbolType.esValue)
                    { 
                        //删除b.c后，整个节点应该是b后内部不剩下任何东西
                        tree = (XmlElement)tree.FirstChild;
                        return;
                    }

                    tree = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any token of expr refers to a table listed in keys, a
        /// comma-separated list. A null or empty expr yields no tokens, so the result is false.
        /// </summary>
        public bool checkDtInsExp(string keys,string expr)
        {
            int startn = 0;
            int end=0;
            string token ="";
            bool contain = false;
            string dt = "";
            string fld = "";

            int i = 0;
            // Tokens are read one after another until the tokenizer returns an empty string, which
            // it does at the end of the text; startn moves to the end position each token reports.
            while(true)
            {
                token = this.getToken_getStr(expr,startn,ref end).Trim();
                if (token == "")
                {
                    break;
                }

                if (token != "")
                {
                    {
                        // First form: Pubfunc.SplitStr with '.' fills dt and fld, and dt is then
                        // looked up in keys. For example, with keys "Orders,Items", the token
                        // "Orders.Qty" gives dt "Orders" and a match.
                        contain = Pubfunc.SplitStr(token, '.', ref dt, ref fld) && Pubfunc.f_itemExists(dt,keys,",");
                        if (!contain)
                        {
                            // Second form: a token with '[' is read as name[table], the form
                            // GetOptions_DT emits for per-table variables.
                            i = token.IndexOf('[');
                            if (i >= 0)
                            {
                                // The table name runs from after '[' up to, but not including, the
                                // token's last character. For "i[Orders]", of length 9 with '[' at
                                // 1, the substring starts at 2 with length 9 - 1 - 2 = 6, giving
                                // "Orders".
                                dt = token.Substring(i + 1, token.Length - i - 2);
                                contain = Pubfunc.f_itemExists(dt, keys, ",");
                            }
                        }

                        if (contain)
                        {
                            break;
                        }
                    }
                }
                // Separator tokens such as "+" also pass through the checks above; they normally
                // match neither form and only move the scan forward.
                startn = end;
            }

            return contain;
        }
        #endregion

        #region 对外接口使用的私有方法

        /// <summary>
        /// 获取一个表达式单元
        /// </summary>
        /// <param name="s"></param>
        /// <param name="startp"></param>
        /// <param name="newp"></param>
        /// <returns></returns>
        private string getToken_getStr(string s, int startp, ref int newp)
        {
            // Reads one token starting at startp and reports in newp where the next one begins.
            // status 0 means nothing read yet, 1 a plain word, 2 a run of separator characters, 3
            // inside a quoted string, and 4 just after a quote that may close the string. The
            // returned text can carry leading spaces, so callers trim it.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Null or empty input returns early without setting newp. If startp is at or past the
            // end, the loop never runs and an empty token is returned with newp equal to startp.
            int pos = startp;
            int endp = s.Length;
            bool find = false;
            int status = 0;
            string str = "";
            string strToken = "";
            while (!find && pos < endp)
            {
                // One character is examined at a time. "Put back" below means pos-- so that the
                // character that ended a token starts the next one.
                str = s.Substring(pos, 1);
                pos++;
                if (_IsSplit(str))
                {
                    switch (status)
                    {
                        // Leading spaces keep status 0 and are swallowed into the token; any other
                        // separator starts a separator run.
                        case 0:
                            if (str != " ")//之前没有内容，首个字符被分隔符截获。
                            {
                                status = 2;
                            }
                            break;
                        // A separator ends a plain word; the separator itself is put back.
                        case 1: //普通字符
                            pos--;
                            find = true;
                            break;
                        // The run grows only while the collected text is still one entry of the
                        // separator list. For ">=" the second char gives ">=", which is listed, so
                        // the run continues; for "+-" the text "+-" is not listed, so "-" is put
                        // back and "+" is returned.
                        case 2://上一个字符也是截止符
                            strToken = s.Substring(startp, pos - startp<0?1:pos - startp);
                            if (_IsSplit(strToken))
                            {
                                status = 2;
                            }
                            else
                            {
                                pos--;
                                find = true;
                            }
                            break;
                        // Inside quotes, separators and spaces are part of the string.
                        case 3:
                            break;
                        // After a closing quote, a separator ends the string token.
                        case 4:
                            pos--;
                            find = true;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (status)
                    {
                        // A leading single quote opens a string; anything else starts a plain
                        // word.
                        case 0:
                            if (str == "'")
                            {
                                status = 3;
                            }
                            else
                            {
                                status = 1;
                            }
                            break;
                        case 1:
                            status = 1;
                            break;
                        // A plain character after a separator run ends the run before that
                        // character. If the run collected so far is blank, the character is
                        // consumed again and scanning continues.
                        case 2:
                            pos--;
                            strToken = s.Substring(startp, pos - startp<0?1:pos - startp);
                            if (strToken.Trim() == "")
                            {
                                pos++;
                                status = 2;
                            }
                            else
                            {
                                find = true;
                            }
                            break;
                        // A quote inside a string moves to status 4, because it may be either the
                        // closing quote or the first half of a doubled quote.
                        case 3:
                            if (str == "'")
                            {
                                status = 4;
                            }
                            break;
                        // A second quote returns to the string, so doubled quotes stay inside it.
                        // For "'it''s'+x" the whole "'it''s'" is one token, and "+" ends it.
                        case 4:
                            if (str == "'")
                            {
                                status = 3;
                            }
                            else
                            {
                                pos--;
                                find = true;
                            }
                            break;
                    }
                }
            }
            // The token is the text from startp to pos, and pos becomes the caller's next start
            // position.
            strToken = s.Substring(startp, pos - startp<0?1:pos - startp);
            newp = pos;
            return strToken;
        }

        #region
        /// <summary>
        /// Every separator and multi-character operator is wrapped in '|', so a lookup of "|"+s+"|"
        /// matches only whole entries; it includes a space entry, backslash, and the two-character
        /// forms &gt;=, &lt;=, &lt;&gt;, *= and =*.
        /// </summary>
        private const string cst_Exp_Mise = "|(|)|,|+|-|/|\\|*|=|>|<|&|%|^|>=|<=|<>| |*=|=*|";
        /// <summary>
        /// Any string that is blank after trimming counts as a separator. Otherwise the trimmed
        /// text must equal one entry, so "&lt;&gt;" matches but "+-" does not.
        /// </summary>
        private bool _IsSplit(string s)
        {
            if (s.Trim() == "")
            {
                return true;
            }
            if (cst_Exp_Mise.IndexOf("|" + s.Trim() + "|", 0) >= 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #endregion

        #region 对外接口(XML返回)
        /// <summary>
        /// Builds the options tree in a fixed order: functions, operators, the input-variable group
        /// when hasInputVar is set, system variables, then the other group. The root is never
        /// attached to the shared document; only its OuterXml is returned.
        /// </summary>
        public string GetOptions()
        {
            // Because this element is named "options" rather than "type", its first-level groups
            // get keys that start at "/".
            XmlElement root = m_oXml.CreateElement("options");
            this.GetOptions_getFuncRoot(ref root);
            this.GetOptions_getOpRoot(ref root);
            if (this.expOptionExists.hasInputVar)
            {
                //输入变量
                this.GetOptions_newTypeNode(ref root, 6393, Enum_expOptFlag.esInput); //输入变量
            }
            this.GetOptions_getSysVarRoot(ref root);
            this.GetOptions_getOther(ref root);
            return root.OuterXml;
        }

        #region 私有方法(生成各节点)
        /// <summary>
        /// Adds a functions group and, under it, one subgroup per distinct category text, holding
        /// every maFunc entry as an option with its syntax and remark.
        /// </summary>
        private void GetOptions_getFuncRoot(ref XmlElement root)
        {
            XmlElement rootTypeNode = this.GetOptions_newTypeNode(ref root, 6200, Enum_expOptFlag.esOther); //函数
            string funcType = "";
            string desc = "";
            string full = "";
            Dictionary<string, XmlElement> hTypeNode = new Dictionary<string, XmlElement>();
            XmlElement typeNode = null;
            tyFuncDef tyitem;
            for (int i = 0; i < this.maFunc.Length; i++)
            {
                tyitem = this.maFunc[i];
                funcType = tyitem.FuncType;
                full = tyitem.Syntax;
                desc = tyitem.Remark;
                // The dictionary keeps one node per category text, so functions sharing a category
                // text land in one subgroup, whose position follows the first function of that
                // category.
                if (hTypeNode.ContainsKey(funcType))
                {
                    typeNode = hTypeNode[funcType];
                }
                else
                {
                    typeNode = this.GetOptions_newTypeNode(ref rootTypeNode, funcType, Enum_expOptFlag.esOther);
                    hTypeNode.Add(funcType, typeNode);
                }
                this.GetOptions_newOptionNode(ref typeNode, full, desc);
            }
        }
        /// <summary>
        /// Id overload: resolves the display name through GetErrMsg, then appends under fNode in
        /// the same way as the string overload.
        /// </summary>
        private XmlElement GetOptions_newTypeNode(ref XmlElement fNode, int name, Enum_expOptFlag flag = Enum_expOptFlag.esOther)
        {
            return this.GetOptions_newTypeNode(ref fNode, this.GetErrMsg(name), flag);
        }

        /// <summary>
        /// A type node nested in another type node extends the parent's key; under any other
        /// parent, or none, the key starts from "/". With a null fNode the new node is returned
        /// unattached.
        /// </summary>
        private XmlElement GetOptions_newTypeNode(ref XmlElement fNode, string name, Enum_expOptFlag flag = Enum_expOptFlag.esOther)
        {
            string fkey = "/";
            if (fNode != null && fNode.Name == "type")
            {
                fkey = fNode.GetAttribute("key");
            }
            XmlElement tNode = this.GetOptions_newTypeNode(name, flag, fkey);
            if (fNode != null)
            {
                fNode.AppendChild(tNode);
            }
            return tNode;
        }

        /// <summary>
        /// The key is the parent key plus the name and a slash, so group "B" under a group with key
        /// "/A/" gets key "/A/B/". The flag is stored as the enum's integer value.
        /// </summary>
        private XmlElement GetOptions_newTypeNode(string name, Enum_expOptFlag flag = Enum_expOptFlag.esOther, string fkey = "/")
        {
            XmlElement typeNode = this.m_oXml.CreateElement("type");
            string key = fkey + name + "/";
            typeNode.SetAttribute("name", name);
            typeNode.SetAttribute("key", key);
            typeNode.SetAttribute("flag", ((int)flag).ToString());

            return typeNode;
        }

        /// <summary>
        /// Appends the option before setting its attributes and returns it, so callers such as
        /// GetOptioans_newFldNode can nest further options under it.
        /// </summary>
        private XmlElement GetOptions_newOptionNode(ref XmlElement fNode,string syntax, string desc = "")
        {
            XmlElement optionNode = this.m_oXml.CreateElement("option");
            fNode.AppendChild(optionNode);
            optionNode.SetAttribute("syntax", syntax);
            optionNode.SetAttribute("desc", desc);

            return optionNode;
        }

        private XmlElement GetOptions_newOptionNode(ref XmlElement fNode, int syntax, string desc = "")
        {
            return GetOptions_newOptionNode(ref fNode, this.GetErrMsg(syntax), desc);
        }
        /// <summary>
        /// Builds the operators group: one subgroup per operator-type text, with each '|'-separated
        /// symbol in an entry becoming its own option.
        /// </summary>
        private void GetOptions_getOpRoot(ref XmlElement root)
        {
            //运算符
            XmlElement opTypeNode = this.GetOptions_newTypeNode(ref root, 6599, Enum_expOptFlag.esOther);//运算符
            Dictionary<string, XmlElement> hTypeNode = new Dictionary<string, XmlElement>();
            XmlElement typeNode = null;
            string opType = "";
            string content = "";
            string[] ary = null;
            for (int i = 0; i < this.maOp.Length; i++)
            {
                // The scan stops at the first entry whose content is null or empty, so no entries
                // after that slot are listed.
                if (string.IsNullOrEmpty(this.maOp[i].content))
                {
                    break;
                }
                opType = this.maOp[i].opType;
                content = this.maOp[i].content;
                if (hTypeNode.ContainsKey(opType))
                {
                    typeNode = hTypeNode[opType];
                }
                else
                {
                    typeNode = this.GetOptions_newTypeNode(ref opTypeNode, opType, Enum_expOptFlag.esOther);
                    hTypeNode.Add(opType, typeNode);
                }
                // For example, "=|<>|>|>=|<|<=" yields six options under the group of its op type.
                ary = content.Split('|');
                for (int j = 0; j < ary.Length; j++)
                {
                    this.GetOptions_newOptionNode(ref typeNode, ary[j]);
                }
            }
        }


        /// <summary>
        /// Adds the system-variable group. Current date and current date-time are always listed;
        /// the user, current-form, per-table and web-api variables appear only when their
        /// expOptionExists flags are set.
        /// </summary>
        private void GetOptions_getSysVarRoot(ref XmlElement root)
        {
            //系统变量
            XmlElement rootTypeNode = this.GetOptions_newTypeNode(ref root, 6318, Enum_expOptFlag.esOther); //内系统变量
            if (expOptionExists.hasSysVar_User) 
            {
                this.GetOptions_newOptionNode(ref rootTypeNode, 6320);//UserNmae
                this.GetOptions_newOptionNode(ref rootTypeNode, 6335);//UserLogin
                this.GetOptions_newOptionNode(ref rootTypeNode, 6580);//userdisp
                
                this.GetOptions_newOptionNode(ref rootTypeNode, 6321);//UserDept
                this.GetOptions_newOptionNode(ref rootTypeNode, 6379);//userworkdept
                this.GetOptions_newOptionNode(ref rootTypeNode, 6326);//UserDeptId
                this.GetOptions_newOptionNode(ref rootTypeNode, 6338);//UserDeptName
                //org
                this.GetOptions_newOptionNode(ref rootTypeNode, 6332);//UserOrg
                this.GetOptions_newOptionNode(ref rootTypeNode, 6339);//UserOrgFullName
                
                this.GetOptions_newOptionNode(ref rootTypeNode, 6591);//userMobile
                this.GetOptions_newOptionNode(ref rootTypeNode, 6592);//userAgentname
                this.GetOptions_newOptionNode(ref rootTypeNode, 6344);//UserNameOrAgentName
            }

            if (expOptionExists.hasSysVar_CurrentForm) 
            {
                this.GetOptions_newOptionNode(ref rootTypeNode, 6336);//CFPKeys
                this.GetOptions_newOptionNode(ref rootTypeNode, 6395);//CFSKey                
            }

            // These two entries have no flag and are present in every options tree.
            this.GetOptions_newOptionNode(ref rootTypeNode, 6322);//CurrentDate
            this.GetOptions_newOptionNode(ref rootTypeNode, 6323);//CurrentDateTime

            if (expOptionExists.hasDT_SysVar_Rep)
            {
                this.GetOptions_newOptionNode(ref rootTypeNode, 6333);//i
                this.GetOptions_newOptionNode(ref rootTypeNode, 6334);//n
                this.GetOptions_newOptionNode(ref rootTypeNode, 6328);//drId
                this.GetOptions_newOptionNode(ref rootTypeNode, 6329);//id
                this.GetOptions_newOptionNode(ref rootTypeNode, 6584, this.GetErrMsg(6195));//表名称
                this.GetOptions_newOptionNode(ref rootTypeNode, 6504, this.GetErrMsg(6505));//当前数据集的名称
            }
            // Unlike the entries above, this option's syntax is the literal constant itself rather
            // than a message text.
            if (expOptionExists.hasSysVar_WebApi)
            {
                this.GetOptions_newOptionNode(ref rootTypeNode, RulePubFunc.cst_SysVar_WebApiBody);//Body
            }
        }

        /// <summary>
        /// Adds a fixed group with two options and no descriptions.
        /// </summary>
        private void GetOptions_getOther(ref XmlElement root)
        {
            //其他
            XmlElement otherTypeNode = this.GetOptions_newTypeNode(ref root, 6579, Enum_expOptFlag.esOther);//其他
            this.GetOptions_newOptionNode(ref otherTypeNode, 6574);//<返回当前值>
            this.GetOptions_newOptionNode(ref otherTypeNode, 6578);//<上一记录值>
        }
        #endregion
        /// <summary>
        /// 获取表的字段信息
        /// </summary>
        /// <param name="tabName">表名</param>
        /// <returns></returns>
        public string GetOptions_DT(string tabName)
        {
            // Lists the non-virtual fields of one table from ES_v_DataField as a standalone type
            // node named "<tabName>". Each field's option is written as tabName.FldName, and
            // numeric, date, picture and link fields get nested function options. On query failure
            // it records error 6250 and returns an empty string.
            BOTable oTab = new BOTable();
            oTab.SetTableName("ES_v_DataField", "");
            oTab.Connect(m_oConnState);
            oTab.AddField("DtName", ESDataTypes.esString);
            oTab.AddField("FldName", ESDataTypes.esString);
            oTab.AddField("BaseType", ESDataTypes.esInt);
            oTab.AddField("DataType", ESDataTypes.esString);
            oTab.AddField("BuiltIn", ESDataTypes.esInt);
            oTab.AddField("IsView", ESDataTypes.esInt);
            oTab.AddField("DsId", ESDataTypes.esInt);
            //web api options
            oTab.AddField("IfCanMap", ESDataTypes.esInt);
            oTab.AddField("IsVirtual", ESDataTypes.esInt);
            oTab.AddField("IsWebApi", ESDataTypes.esInt);

            //获取表的字段信息
            oTab.ClearValuesAndFilter();
            // Both filters apply together: only rows of this table whose IsVirtual is 0.
            oTab.SetFilter("DtName", tabName, "=");
            oTab.SetFilter("IsVirtual", 0, "=");
            if (!oTab.GetList(false,"fldName,baseType,dataType,builtIn,isView,dsId,ifCanMap,IsWebApi"))
            {
                this.SetErr(6250, oTab.ErrDescription);
                return "";
            }

            // Built with the root key "/", so the node's key is "/<tabName>/" no matter where a
            // caller places it.
            XmlElement root = this.GetOptions_newTypeNode("<" + tabName + ">", Enum_expOptFlag.esDataTable, "/");
            bool curTabNeedMap = false; //为true，表示该表的fld不能用于映射设置
            string item = "";
            for (int i = 0; i < oTab.RecordNum; i++)
            {
                // The mapping flag is decided from the first record alone. It becomes true if
                // IsView is non-zero, else if IsWebApi is non-zero, else if builtIn is above 0,
                // else if dsId is above 0 and ifCanMap is 0. With no records it stays false.
                if (i == 0)
                {
                    curTabNeedMap = oTab.GetFldValue<int>("IsView", i) != 0;
                    if (!curTabNeedMap)
                    {
                        curTabNeedMap = oTab.GetFldValue<int>("IsWebApi", i) != 0;
                    }
                    if (!curTabNeedMap)
                    {
                        curTabNeedMap = oTab.GetFldValue<int>("builtIn", i) > 0;
                    }
                    if (!curTabNeedMap && oTab.GetFldValue<int>("dsId", i) > 0)
                    {
                        curTabNeedMap = oTab.GetFldValue<int>("ifCanMap", i) == 0;
                    }
                }
                // The description is a leading space, the label text for message 6300, a colon,
                // and the field's DataType text.
                item = string.Format("{0}.{1}", tabName, oTab.GetFldText("FldName", i));
                this.GetOptioans_newFldNode(ref root, item,
                    (CESEnum_BaseType)(oTab.GetFldValue<int>("BaseType", i)), 
                    string.Format(" {0}: {1}", this.GetErrMsg(6300), oTab.GetFldText("DataType", i))
                    );
            }
            // Per-table variables are added as name[table], the bracket form checkDtInsExp parses.
            // They can appear even when the table returned no fields, as long as the first-row
            // checks did not set the flag.
            if (expOptionExists.hasDT_SysVar_Rep && !curTabNeedMap)
            {
                string dt_view = tabName.Trim();
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6333), dt_view));//i
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6334), dt_view));//n
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6328), dt_view));//drId
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6329), dt_view));//id
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6584), dt_view), this.GetErrMsg(6195));//表名称
                this.GetOptions_newOptionNode(ref root, string.Format("{0}[{1}]", this.GetErrMsg(6504), dt_view), this.GetErrMsg(6505));//当前数据集的名称
            }

            return root.OuterXml;
        }

        /// <summary>
        /// 获取所有已被报表使用的表达式字段名
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public string GetOptions_rtts(string rtId,bool createOnly=false, bool createFldOnly=false)
        {
            // Lists the fields recorded for one rt in ES_v_Rtfs, grouped by table, under a
            // standalone root type node. createOnly keeps only rows with State 1, and
            // createFldOnly keeps only non-virtual rows.
            BOTable oTab = new BOTable();
            oTab.Connect(m_oConnState);
            oTab.SetTableName("ES_v_Rtfs");
            oTab.AddField("RtId", ESDataTypes.esString);
            oTab.AddField("State", ESDataTypes.esInt);
            oTab.AddField("DtName", ESDataTypes.esString);
            oTab.AddField("FldName", ESDataTypes.esString);
            oTab.AddField("BaseType", ESDataTypes.esInt);
            oTab.AddField("DataType", ESDataTypes.esString);
            oTab.AddField("DataRng", ESDataTypes.esString);
            oTab.AddField("IsVirtual", ESDataTypes.esInt);
            oTab.ClearValuesAndFilter();
            oTab.SetFilter("RtId", rtId, "=");
            if (createOnly)
            {
                oTab.SetFilter("State", 1, "=");
            }
            if (createFldOnly)
            {
                oTab.SetFilter("IsVirtual", 0, "=");
            }

            //获取表的字段信息
            if (!oTab.GetList(false,"DtName,FldName,BAseType,DataType,DataRng", "DtName,FldName"))
            {
                // On query failure, error 6252 is recorded with the table's error text and an
                // empty string is returned.
                this.SetErr(6252, oTab.ErrDescription);
                return "";
            }
            // The root's display name wraps the message 6319 text in angle brackets, and the same
            // text prefixes every field option below.
            XmlElement root = this.GetOptions_newTypeNode("<" + this.GetErrMsg(6319) + ">", Enum_expOptFlag.esRttsInThisRpt, "/"); //系统变量
            string dtName = "",dtName1="";
            string item = "", item1="";            
            XmlElement tNode = null;
            for (int i = 0; i < oTab.RecordNum; i++)
            {
                dtName = oTab.GetFldText("DtName", i);
                // A new table node starts whenever DtName differs from the previous row, so rows
                // of one table must be adjacent to share a node; the "DtName,FldName" argument
                // passed to GetList goes with this.
                if (dtName != dtName1)
                {
                    tNode = this.GetOptions_newTypeNode(ref root, dtName, Enum_expOptFlag.esRttsInThisRpt);
                    dtName1 = dtName;
                }
                // Field options are written as label.table.field, for example L.Orders.Qty when
                // the label text is L; they are added with an empty description.
                item = string.Format("{0}.{1}.{2}", this.GetErrMsg(6319), oTab.GetFldText("DtName", i), oTab.GetFldText("FldName", i));
                item1 = string.Format("{0}: {1}\r\n{2}: {3}"
                    , this.GetErrMsg(6300), oTab.GetFldText("DataType", i)
                    , this.GetErrMsg(6301), oTab.GetFldText("DataRng", i));
                this.GetOptioans_newFldNode(ref tNode, item,
                    (CESEnum_BaseType)(oTab.GetFldValue<int>("BaseType", i)), "");
            }

            return root.OuterXml;
        }

        /// <summary>
        /// Adds a field option and, under it, function options that wrap the field name, chosen by
        /// base type. Numeric fields get five, date fields seven, the last of which also takes the
        /// message 6420 text as a second argument. Picture and link fields get one, and every other
        /// base type gets none.
        /// </summary>
        private void GetOptioans_newFldNode(ref XmlElement fNode, string fldName, CESEnum_BaseType baseType, string desc = "")
        {
            XmlElement fldNode = this.GetOptions_newOptionNode(ref fNode, fldName, desc);
            //运算
            switch (baseType)
            {
                // Each entry has the form Func(field), where Func is the text for that message id.
                case CESEnum_BaseType.esBaseTypeNum: //数字
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6400), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6401), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6402), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6403), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6412), fldName));
                    break;
                case CESEnum_BaseType.esBaseTypeDate://日期
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6407), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6408), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6409), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6410), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6406), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(6405), fldName));
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1},{2})", this.GetErrMsg(6412), fldName, this.GetErrMsg(6420)));
                    break;
                // Picture and link share a single wrapping function.
                case CESEnum_BaseType.esBaseTypePic://图片
                case CESEnum_BaseType.esBaseTypeLink://链接
                    this.GetOptions_newOptionNode(ref fldNode, string.Format("{0}({1})", this.GetErrMsg(87601), fldName));
                    break;
            }
        }

        /// <summary>
        /// Returns two comma-separated lists built in the same pass: specs holds the display names
        /// and keys holds the matching internal constants, so the nth item of one corresponds to
        /// the nth item of the other.
        /// </summary>
        public void GetSysVar(ref string specs, ref string keys, bool containStarter = false)
        {
            this._initSysVar(containStarter);
            specs = "";
            keys = "";
            // Both lists are cleared above and then filled in one enumeration, which keeps their
            // positions aligned.
            foreach (int i in this.m_hSysVar.Keys)
            {
                Pubfunc.f_appItemToList(this.GetErrMsg(i), ref specs, ",", false);
                Pubfunc.f_appItemToList(this.m_hSysVar[i], ref keys, ",", false);
            }
        }

        /// <summary>
        /// Fills the id-to-constant table of system variables once, on first use, and later calls
        /// return at once. As a result, containStarter takes effect only on the first call, and a
        /// later call cannot add or drop the starter entry.
        /// </summary>
        private void _initSysVar(bool containStarter = false)
        {
            // This guard also keeps the Add calls below from throwing on duplicate keys when the
            // method runs again.
            if (m_hSysVar.Count > 0)
            {
                return;
            }
            //内部系统变量
            m_hSysVar.Add(6320, RulePubFunc.cst_SysVar_userName);//username
            m_hSysVar.Add(6335, RulePubFunc.cst_SysVar_userLogin);//userlogin
            m_hSysVar.Add(6580, RulePubFunc.cst_SysVar_userDisp);//userdisp

            m_hSysVar.Add(6321, RulePubFunc.cst_SysVar_userDept);//userdept
            m_hSysVar.Add(6326, RulePubFunc.cst_SysVar_userDeptId);//userdeptId
            m_hSysVar.Add(6338, RulePubFunc.cst_SysVar_userDeptFullName);//userdeptFullname
            m_hSysVar.Add(6379, RulePubFunc.cst_SysVar_userWorkDept);//userworkdept
            
            m_hSysVar.Add(6332, RulePubFunc.cst_SysVar_userOrg);//userorg
            m_hSysVar.Add(6339, RulePubFunc.cst_SysVar_userOrgFullName);//userorgfullname
            
            m_hSysVar.Add(6591, RulePubFunc.cst_SysVar_userMobilePhone); //userMobile
            m_hSysVar.Add(6592, RulePubFunc.cst_SysVar_userAgentName); //userAgentname
            
            m_hSysVar.Add(6344, RulePubFunc.cst_SysVar_userNameOrAgentName); //userNameOrAgentName

            m_hSysVar.Add(6322, RulePubFunc.cst_SysVar_currentDate);//currentDate
            m_hSysVar.Add(6323, RulePubFunc.cst_SysVar_currentDateTime);//currentDateTime
            m_hSysVar.Add(6146, RulePubFunc.cst_SysVar_userPwd);//UserPwd
            m_hSysVar.Add(6147, RulePubFunc.cst_SysVar_timeStamp);//TimeStamp

            // The starter variable is the only entry that depends on the argument.
            if (containStarter)
            {
                this.m_hSysVar.Add(87604, RulePubFunc.cst_SysVar_Starter); //starter
            }
        }
        #region 私有变量       
        /// <summary>
        /// Slot count must equal the number of init_newFunc calls in init_Function, which is
        /// currently 81.
        /// </summary>
        private tyFuncDef[] maFunc = new tyFuncDef[81];
        /// <summary>
        /// Slot count must equal the number of init_newOp calls in init_op, which is currently 15.
        /// Slots left with empty content would stop GetOptions_getOpRoot's scan.
        /// </summary>
        private tyOperatorDef[] maOp = new tyOperatorDef[15];
        /// <summary>
        /// Lazily filled cache from message id to internal variable constant; only _initSysVar
        /// writes it, and GetSysVar reads it.
        /// </summary>
        private Dictionary<int, string> m_hSysVar = new Dictionary<int, string>();
        #endregion

        #endregion
    }
}
