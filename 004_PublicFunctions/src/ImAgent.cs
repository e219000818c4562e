using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

public class cImAgent
{
    private cMsgAgent oMsgAgent;
    public void Start()
    {
        oMsgAgent = new cMsgAgent();
    }

    public void Dispose()
    {
        if (oMsgAgent != null)
        {
            oMsgAgent.Dispose();
        }
    }
}
public class cMsgAgent
{
    private string m_sFWSyscode = "";
    private string m_sFWUrl = "";
    private Dictionary<string, List<string>> m_oUsers;

    public cMsgAgent()
    {
        Global.g_DBAgent.CreateDba("ImServerDb", "");
        Global.g_DBAgent.CreateInnerDB();

        if (!Global.g_DBAgent.GetImSetting(ref m_bEnablePrompt, ref m_iImPort))
        {
            throw new Exception("获取监听端口失败。");
        }

        modWebService.Init();

        ServerIni serverIni = new ServerIni();
        serverIni.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
        m_iImTargetEnable = serverIni.imTargetEnable;
        m_iImRemainingAction = serverIni.imRemainingAction;

        modLogFile.WriteLog_("Get TargetEnable Success:" + m_iImTargetEnable);

        CreateSocketListen();

        modMQ.Enqueue(new cMsgInfoNew() { MsgInfo = { ESop = CESEnum_IMesop.esopSubmitWi } });

        System.Threading.Thread thread = new System.Threading.Thread(DealSendFw);
        thread.IsBackground = true;
        thread.Start();

        System.Threading.Thread thread2 = new System.Threading.Thread(DealRecMsg);
        thread2.IsBackground = true;
        thread2.Start();

        System.Threading.Thread thread3 = new System.Threading.Thread(DealSendMsg);
        thread3.IsBackground = true;
        thread3.Start();
    }

    public void Dispose()
    {
        if (m_oSocket != null)
        {
            m_oSocket.Dispose();
        }
    }
    private cSocket m_oSocket;
    private void CreateSocketListen()
    {
        m_oSocket = new cSocket();
        m_oSocket.Init(m_iImPort);
    }

    /// <summary>
    /// 处理队列中的消息 
    /// </summary>
    private void DealRecMsg()
    {
        int timeCount = 0;
        while (true)
        {
            try
            {
                if (modMQ.Count() == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                    timeCount++;
                    if (timeCount >= 60)
                    {
                        // 1分钟检查一次消息是否有漏发的
                        timeCount = 0;
                        _DealSendMsg(CESEnum_IMesop.esopSubmitWi);
                    } //if (timeCount >= 60)

                    continue;
                }

                timeCount = 0;
                cMsgInfoNew msg = modMQ.Dequeue();

                if (!m_bEnablePrompt)
                {
                    continue;
                }
                switch (msg.MsgInfo.ESop)
                {
                    case CESEnum_IMesop.esopLogin:
                        DealRecMsg_login(msg.UserInfo);
                        break;
                    case CESEnum_IMesop.esopSubmitWi:
                        _DealSendMsg(CESEnum_IMesop.esopSubmitWi);
                        break;

                    case CESEnum_IMesop.esopDelWi:
                        _DealSendMsg(CESEnum_IMesop.esopDelWi);
                        break;
                    case CESEnum_IMesop.esopSesTerminate:
                        DealRecMsg_SesEnd(msg);
                        DealRecMsg_logout(msg.UserInfo);
                        break;

                    case CESEnum_IMesop.esopUntreadWi:
                        _DealSendMsg(CESEnum_IMesop.esopUntreadWi);
                        break;

                    case CESEnum_IMesop.esopRuleMessageApply:
                        _DealSendMsg(CESEnum_IMesop.esopRuleMessageApply);
                        break;
                    case CESEnum_IMesop.esopImMsg:
                        DealRecMsg_IM(msg);
                        break;
                    case CESEnum_IMesop.esopFw:
                        break;
                }


                GC.Collect(2);
            }
            catch (Exception ex)
            {
                modLogFile.WriteLog_("Error in DealRecMsg:" + ex.Message);
            }
        }
    }

    private void DealRecMsg_login(UserInfo user)
    {

        bool repeatLogin = false;
        UserInfo u = Global.g_DBAgent.GetOne(user.SessionId);
        if (u == null)
        {
            repeatLogin = false;
        }
        else if (user.ClientIp == u.ClientIp) //不是完全代表重复登录，因为浏览器会保存Session
        {
            m_oSocket.RemoveSocketClient(u.ClientIp + ":" + u.ClientPort.ToString(), false); //踢出原来的浏览器客户端
            repeatLogin = false;
        }
        else
        {
            repeatLogin = true;
        }

        if (repeatLogin)
        {
            if (user.IsIm)
            {
                ReturnValid(user, CESEnum_ImQSourceType.imAlreadyLogin);
            }

        }
        else
        {
            # region 登录成功
            if (user.IsIm)
            {
                ReturnValid(user, CESEnum_ImQSourceType.imLoginSucc);
            }
            Global.g_DBAgent.SaveUserInfo(user);
            NotifyImLoginLogout(user, true);
            //客户端上线时需要获取消息提醒规则，避免该服务器之前保存的规则不再满足客户端需求
            _DealSendMsg(CESEnum_IMesop.esopRuleMessageApply);
            # endregion 
        }
    }

    private void ReturnValid(UserInfo user, CESEnum_ImQSourceType type)
    {
        string errmsg = "";
        cMsgInfoNew msgnew = new cMsgInfoNew();
        msgnew.MsgInfo.SourceType = type;
        SendMsg(msgnew, user.Addr(), ref errmsg);
    }

    private void NotifyImLoginLogout(UserInfo user, bool isLogin)
    {
        if (!user.IsIm) return;
        System.Threading.Thread.Sleep(2000);

        cMsgInfoNew msgnew;
        string user_ids = "";
        string errmsg = "";
        var users = Global.g_DBAgent.GetOnlineUser();
        foreach (UserInfo online in users)
        {
            if (online.Db == user.Db && online.IsIm && online.Uid != user.Uid)
            {
                msgnew = new cMsgInfoNew();
                msgnew.MsgInfo.SourceId = user.Uid;
                msgnew.MsgInfo.SourceType = isLogin ? CESEnum_ImQSourceType.imLogin : CESEnum_ImQSourceType.imLogout;
                SendMsg(msgnew, online.Addr(), ref errmsg);
                Pubfunc.f_appItemToList(online.Uid, ref user_ids, ",", false);
            }
        }
        if (isLogin && !string.IsNullOrEmpty(user_ids))
        {
            msgnew = new cMsgInfoNew();
            msgnew.MsgInfo.SourceId = user_ids;
            msgnew.MsgInfo.SourceType = CESEnum_ImQSourceType.onlineUsers;
            SendMsg(msgnew, user.Addr(), ref errmsg);
        }
    }

    private void DealRecMsg_SesEnd(cMsgInfoNew msg)
    {
        if (string.IsNullOrEmpty(msg.MsgInfo.StopSesIds))
        {
            return;
        }
        var users = Global.g_DBAgent.GetOnlineUser();
        string[] sesids = msg.MsgInfo.StopSesIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < sesids.Length; i++)
        {
            string sesId = sesids[i];
            UserInfo stopUser = users.Find(t => t.SessionId == sesId);
            if (stopUser != null)
            {
                string errmsg = "";
                cMsgInfoNew msgnew = new cMsgInfoNew();
                msgnew.MsgInfo.SourceId = stopUser.Uid;
                msgnew.MsgInfo.SourceType = CESEnum_ImQSourceType.imDisconnect;
                msgnew.MsgInfo.ESop = CESEnum_IMesop.esopSesTerminate;
                SendMsg(msgnew, stopUser.Addr(), ref errmsg);
            }
        }
    }

    private void DealRecMsg_logout(UserInfo user)
    {
        if (user.IsIm)
        {
            NotifyImLoginLogout(user, false);
        }
    }

    private void DealRecMsg_IM(cMsgInfoNew info)
    {
        string errmsg = "";
        //目标用户需要为具有协同办公机的用户
        var touser = Global.g_DBAgent.GetOnlineUser_BySesIds(info.UserInfo.ToJid);
        foreach (UserInfo sendUser in touser)
        {
            if (sendUser.IsIm) SendMsg(info, sendUser.Addr(), ref errmsg);
        }
    }

    private bool m_bEnablePrompt;
    private int m_iImPort;
    public int m_iImTargetEnable;
    public int m_iImRemainingAction;

    /// <summary>
    /// 发送数据库中队列的消息
    /// </summary>
    private void DealSendMsg()
    {
        if (m_iImTargetEnable == -1)
        {
            modLogFile.WriteLog_("此消息服务不处理消息的发送");
            return;
        }


        //用来检查是否有漏发的
        while (true)
        {
            System.Threading.Thread.Sleep(1000 * 1 * 60);
            _DealSendMsg(CESEnum_IMesop.esopNone);
        }
    }
    /// <param name="type">type=0为检查遗漏的所以</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void _DealSendMsg(CESEnum_IMesop type)
    {
        try
        {

            string errmsg = "";

            List<cImq> imqBakList;
            List<cImq> imqList;

            bool canSend;

            # region ...
            string alreadyDealIds = "";
            imqBakList = new List<cImq>();
            m_oUsers = Global.g_DBAgent.GetOnlineUser_Group();
            imqList = Global.g_DBAgent.GetSengMsg(type != CESEnum_IMesop.esopNone);
            if (imqList == null || imqList.Count == 0) return;

            string qianyi;
            foreach (cImq imq in imqList)
            { //处理消息明细
                if (!m_bEnablePrompt)
                {
                    imq.State = CESEnum_ImQSendState.err;
                    imq.ErrDesc = "消息提醒未启用";

                    Pubfunc.f_appItemToList(imq.ImId.ToString(), ref alreadyDealIds, ",", false);
                    continue;
                }

                canSend = false;
                if (imq.Target == CESEnum_ImQTarget.app)
                {
                    if (imq.SourceType == CESEnum_ImQSourceType.wfDeadLine)
                    {
                        imqBakList.Add(imq.Clone());
                    }
                    //发送移动端消息
                    if (!Pubfunc.CheckImTargetEnable(m_iImTargetEnable, CESEnum_ImQTargetEnable.wx)
                        && !Pubfunc.CheckImTargetEnable(m_iImTargetEnable, CESEnum_ImQTargetEnable.ding)
                        && !Pubfunc.CheckImTargetEnable(m_iImTargetEnable, CESEnum_ImQTargetEnable.fs))
                    {
                        //未开启任何的移动端消息提醒,理论上不会出现这种情况
                        if (m_iImRemainingAction != 0)// 传 0 则剩余待办事项异动时 通知微信
                        {
                            continue;
                        }

                        imq.State = CESEnum_ImQSendState.err;
                        imq.ErrDesc = "已设置不发送移动端消息";

                        Pubfunc.f_appItemToList(imq.ImId.ToString(), ref alreadyDealIds, ",", false);
                        continue;
                    }
                    imq.TargetEnable = m_iImTargetEnable;
                    if (!modWebService.SendMsg2Wx(imq, ref errmsg))
                    {
                        imq.State = CESEnum_ImQSendState.err;
                        imq.ErrDesc = errmsg;
                    }
                    else
                    {
                        imq.State = CESEnum_ImQSendState.succ;
                    }
                }
                else if (imq.Target == CESEnum_ImQTarget.client)
                {
                    if (!Pubfunc.CheckImTargetEnable(m_iImTargetEnable, CESEnum_ImQTargetEnable.client))
                    {
                        imq.State = CESEnum_ImQSendState.err;
                        imq.ErrDesc = "已设置不发送客户端消息";

                        Pubfunc.f_appItemToList(imq.ImId.ToString(), ref alreadyDealIds, ",", false);
                        continue;
                    }

                    //发送客户端消息
                    qianyi = (imq.UserId + ":" + imq.Db).ToLower();
                    bool okUser = m_oUsers.ContainsKey(qianyi);
                    switch (imq.SourceType)
                    {
                        case CESEnum_ImQSourceType.autoCmd:
                        case CESEnum_ImQSourceType.ruleMessageApply:
                            if (!okUser)
                                continue;
                            canSend = true;
                            break;
                        case CESEnum_ImQSourceType.wfTodo:
                        case CESEnum_ImQSourceType.wfBack:
                            if (!okUser)
                            {
                                imq.ErrDesc = "用户不在线";
                                imq.State = CESEnum_ImQSendState.err;
                            }
                            else
                            {
                                canSend = true;
                            }
                            break;

                        case CESEnum_ImQSourceType.wfDeadLine:
                            if (!okUser)
                                continue;
                            canSend = true;
                            break;
                        case CESEnum_ImQSourceType.chat:
                        case CESEnum_ImQSourceType.voip:
                        case CESEnum_ImQSourceType.videoCall:
                        case CESEnum_ImQSourceType.rem:
                            if (!okUser)
                                continue;
                            canSend = true;
                            break;
                    }

                    if (canSend)
                    {
                        if (!SendMsg(imq, m_oUsers[qianyi], ref errmsg))
                        {
                            imq.ErrDesc = errmsg;
                            imq.State = CESEnum_ImQSendState.err;
                        }
                        else
                        {
                            imq.State = CESEnum_ImQSendState.succ;
                        }
                    }
                }

                Pubfunc.f_appItemToList(imq.ImId.ToString(), ref alreadyDealIds, ",", false);
            }

            if (!string.IsNullOrEmpty(alreadyDealIds))
            {
                Global.g_DBAgent.MoveImq2Bak(imqList, alreadyDealIds);
            }
            if (imqBakList.Count > 0)
            {
                new System.Threading.Thread(ComputerDeadLineRmd) { IsBackground = true }.Start(imqBakList);
            }
            #endregion

            GC.Collect(2);
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in cMsgAgent._DealSendMsg:" + ex.Message);
        }

    }

    /// <summary>
    /// 给一个指定的连接发送消息
    /// </summary>
    /// <param name="info"></param>
    /// <param name="clientKey"></param>
    /// <param name="errmsg"></param>
    private bool SendMsg(cMsgInfoNew info, string clientKey, ref string errmsg)
    {
        try
        {
            errmsg = "";
            if (string.IsNullOrEmpty(clientKey))
            {
                errmsg = "找不到目标用户";
                return false;
            }
            return m_oSocket.SendMsg2Client(clientKey, info.ToXml());
        }
        catch (Exception ex)
        {
            errmsg = ex.Message;
            return false;
        }
    }
    private bool SendMsg(cImq imq, List<string> clientKey, ref string errmsg)
    {
        try
        {
            errmsg = "";
            if (clientKey == null || clientKey.Count == 0)
            {
                errmsg = "找不到目标用户";
                return false;
            }

            bool sent = false;
            foreach (string client in clientKey)
            {
                sent |= m_oSocket.SendMsg2Client(client, imq.ToMsgInfo());
            }
            if (!sent) errmsg = "发送失败";
            return sent;
        }
        catch (Exception ex)
        {
            errmsg = ex.Message;
            return false;
        }
    }

    private void ComputerDeadLineRmd(object list)
    {
        try
        {
            if (list == null) return;
            List<cImq> imqDlBakList = (List<cImq>)list;
            if (imqDlBakList.Count == 0) return;

            List<cImq> dlList;
            Dictionary<string, List<cImq>> dlAppList;
            Dictionary<string, Dictionary<string, List<cImq>>> dlUserList = new Dictionary<string, Dictionary<string, List<cImq>>>();
            foreach (cImq item in imqDlBakList)
            {
                string db = item.Db;
                if (dlUserList.ContainsKey(db))
                {
                    if (dlUserList[db].ContainsKey(item.SourceId))
                    {
                        dlList = dlUserList[db][item.SourceId];
                    }
                    else
                    {
                        dlList = new List<cImq>();
                        dlUserList[db].Add(item.SourceId, dlList);
                    }
                }
                else
                {
                    dlList = new List<cImq>();
                    dlAppList = new Dictionary<string, List<cImq>>();
                    dlAppList.Add(item.SourceId, dlList);
                    dlUserList.Add(db, dlAppList);
                }
                dlList.Add(item);
            }

            string wiSql = "";
            if (Global.g_DBAgent.DBMSType == CLDBCommon.DBMSTypes.Oracle)
            {
                wiSql = "select to_char(wi.rmdTime,'yyyy-mm-dd hh24:mi:ss') as rmdTime,wi.ifRemind,wi.reUnit,wi.reNum,wi.WiId,wi.RmdStartTime,wi.RmdEndTime,wi.IfRmdTime";
                wiSql += " from {0}.ES_v_WiList wi";
                wiSql += " where wi.wiId in ('{1}')";
                wiSql += " and wi.ifRemind=2";
                wiSql += " and wi.rmdTime is not null";
            }
            else
            {
                wiSql = "select convert(nvarchar(20),wi.rmdTime,120) as rmdTime,wi.ifRemind,wi.reUnit,wi.reNum,wi.WiId,wi.RmdStartTime,wi.RmdEndTime,wi.IfRmdTime";
                wiSql += " from {0}..ES_v_WiList wi";
                wiSql += " where wi.wiId in ('{1}')";
                wiSql += " and wi.ifRemind=2";
                wiSql += " and wi.rmdTime is not null";
            }
            DateTime now = DateTime.Now;
            CLDBCommon.IESRecordset ds;
            string strSql, wis;
            int reUnit, reNum;
            DateTime rmdStartTime, rmdEndTime;
            bool IfRmdTime;
            foreach (string db in dlUserList.Keys)
            {
                dlList = new List<cImq>();
                dlAppList = dlUserList[db];
                wis = "";
                foreach (string appId in dlAppList.Keys)
                {
                    Pubfunc.f_appItemToList(appId, ref wis, "','", false);
                }
                strSql = string.Format(wiSql, db, wis);
                ds = Global.g_DBAgent.Dba.ExecQuery(strSql);
                if (ds.eof || ds.rowCount == 0) continue;

                while (!ds.eof)
                {
                    reUnit = ds.get_fieldsInt("reUnit");
                    reNum = ds.get_fieldsInt("reNum");
                    rmdStartTime = ds.get_fieldsDate("RmdStartTime");
                    rmdEndTime = ds.get_fieldsDate("RmdEndTime");
                    IfRmdTime = ds.get_fieldsInt("IfRmdTime") == 1;
                    foreach (cImq imq in dlAppList[ds.get_fieldsText("wiId")])
                    {
                        imq.CreTime = now;
                        // 并发会发送两次消息，但不用担心客户端重复显示提醒框，因为唯一Id必然是相同的
                        imq.SendTime = GetNextTime(reUnit, reNum, IfRmdTime, rmdStartTime, rmdEndTime, imq.SendTime);
                        dlList.Add(imq);

                        cImq t = imq.Clone();
                        t.Target = CESEnum_ImQTarget.client;
                        dlList.Add(t);
                    }
                    ds.MoveNext();
                }

                Global.g_DBAgent.InsertImqList(dlList);
            }//下一个实例库
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in cMsgAgent.ComputerDeadLineRmd:" + ex.Message);
        }
    }
    private DateTime GetNextTime(int iReUnit, int iReNum, bool IfRmdTime, DateTime startTime, DateTime endTime, DateTime rmdTime)
    {
        DateTime next = rmdTime;
        switch ((CESEnum_wftimeUnit)iReUnit)
        {
            case CESEnum_wftimeUnit.tuMinute:
                next = next.AddMinutes(iReNum);
                break;
            case CESEnum_wftimeUnit.tuHour:
                next = next.AddHours(iReNum);
                break;
            case CESEnum_wftimeUnit.tuDay:
                next = next.AddDays(iReNum);
                break;
            case CESEnum_wftimeUnit.tuWeek:
                next = next.AddDays(iReNum * 7);
                break;
            case CESEnum_wftimeUnit.tuMonth:
                next = next.AddMonths(iReNum);
                break;
        }
        if (IfRmdTime)
        {
            DateTime t_start = new DateTime(next.Year, next.Month, next.Day, startTime.Hour, startTime.Minute, startTime.Second);
            DateTime t_end = new DateTime(next.Year, next.Month, next.Day, endTime.Hour, endTime.Minute, endTime.Second);
            if (next.CompareTo(t_start) < 0)
            {
                next = t_start;
            }
            else if (next.CompareTo(t_end) > 0)
            {
                next = t_start.AddDays(1);
            }
        }
        return next;
    }
    private void DealSendFw()
    {
        int iSeconds = 60;
        try
        {
            ServerIni serverIni = new ServerIni();
            serverIni.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
            if (serverIni.fwDisabled) return;

            iSeconds = serverIni.fwInterval;

            modLogFile.WriteLog_("Get Interval Success, Interval:" + iSeconds + "s");
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in Get Interval:" + ex.Message + ",Default 60s");
        }
        Global.g_DBAgent.GetFWSetting(ref m_sFWSyscode, ref m_sFWUrl);
        if (string.IsNullOrEmpty(m_sFWSyscode) || string.IsNullOrEmpty(m_sFWUrl))
        {
            return;
        }
        modLogFile.WriteLog_("Start DealSendFw");
        while (true)
        {
            System.Threading.Thread.Sleep(iSeconds * 1000);
            _DealSendFW();
        }
    }

    private void _DealSendFW()
    {
        try
        {
            if (string.IsNullOrEmpty(m_sFWSyscode) || string.IsNullOrEmpty(m_sFWUrl)) return;

            string errmsg = "";
            var Fws = Global.g_DBAgent.GetFWWait();

            foreach (string dbid in Fws.Keys)
            {
                CLDBCommon.IDBAccessor dba = Global.g_DBAgent.CreateAppDba(dbid);
                // 先获取，是为了避免第二次查询库，从而可决可以解决掉一次库查询问题
                var users = Global.g_DBAgent.GetESUser(dba);
                if (users == null) continue;

                foreach (FW item in Fws[dbid])
                {
                    try
                    {
                        errmsg = "";
                        if (!string.IsNullOrEmpty(item.DeleteWis))
                        {
                            errmsg = FWSend.DeleteWis(m_sFWSyscode, m_sFWUrl, item.DeleteWis);
                        }
                        if (!string.IsNullOrEmpty(item.TodoWis))
                        {
                            Pubfunc.f_appItemToList(FWSend.TodoWis(dbid, dba, users, m_sFWSyscode, m_sFWUrl, item.TodoWis), ref errmsg, "|", false);
                        }

                        if (!string.IsNullOrEmpty(item.DoneWis))
                        {
                            Pubfunc.f_appItemToList(FWSend.DoneWis(dbid, dba, users, m_sFWSyscode, m_sFWUrl, item.DoneWis), ref errmsg, "|", false);
                        }

                        item.SendTime = DateTime.Now;
                        item.SendResult = errmsg;
                        item.SendState = CESEnum_FWSendState.Succ;
                        continue;
                    }
                    catch (System.Exception ex)
                    {
                        item.SendTime = DateTime.Now;
                        item.SendResult = ex.Message;
                        item.SendState = CESEnum_FWSendState.Fail;
                    }
                }
                Global.g_DBAgent.MoveFW2Bak(Fws[dbid]);
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in cMsgAgent._DealSendFW:" + ex.Message);
        }
    }
}
public class cSocket
{
    private Dictionary<string, System.Net.Sockets.Socket> dict = new Dictionary<string, System.Net.Sockets.Socket>();
    private Dictionary<string, Thread> dictThread = new Dictionary<string, Thread>();

    public cSocket()
    {
    }

    public void Init(int port)
    {
        // 创建Socket并监听
        socketWatch = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        // 这里是IP地址和端口号
        System.Net.IPEndPoint address = new System.Net.IPEndPoint(System.Net.IPAddress.Any, port);
        int iCounter = 0;
        while (iCounter < 20)
        {
            try
            {
                socketWatch.Bind(address);
                modLogFile.WriteLog_("绑定监听端口成功。");
                break;
            }
            catch (Exception ex)
            {
                iCounter++;
                modLogFile.WriteLog_("绑定监听端口(" + port.ToString() + ")失败：" + ex.Message + ",继续尝试绑定...");
                System.Threading.Thread.Sleep(2000);
            }
        }

        socketWatch.Listen(10);
        this.threadWatch = new System.Threading.Thread(WatchConnection);
        // 监听线程是只要应用程序存在就必须一直进行处理
        this.threadWatch.IsBackground = true;
        // 开始线程
        this.threadWatch.Start();

        modMQ.Init();

        modLogFile.WriteLog_("服务器(" + port.ToString() + ")监听成功，等待客户端连接......");
    }

    public void Dispose()
    {
        try
        {
            lock (dict)
            {
            foreach (System.Net.Sockets.Socket client in dict.Values)
            {
                if (client != null && client.Connected)
                {
                    client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                }
            }
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("释放Socket出错：" + ex.Message);
        }
    }
    #region ......................................
    private Thread threadWatch = null; // 负责监听客户端的线程

    // 创建监听Socket对象
    private System.Net.Sockets.Socket socketWatch;

    /// <summary>
    /// 监听客户端连接
    /// </summary>
    /// <param name="obj"></param>
    private void WatchConnection(object obj)
    {
        while (true)
        {

            try
            {
                System.Net.Sockets.Socket client = socketWatch.Accept();
                string key = client.RemoteEndPoint.ToString();

                Thread oldThread = null;
                lock (dict)
                {
                if (dict.ContainsKey(key))
                {
                    dict[key] = client;
                }
                else
                {
                    dict.Add(key, client);
                }

                Thread newThread = new Thread(RecMsg);
                newThread.IsBackground = true;
                newThread.Start(client);
                if (dictThread.ContainsKey(key))
                {
                    oldThread = dictThread[key];
                    dictThread[key] = newThread;
                }
                else
                {
                    dictThread.Add(key, newThread);
                }

                //移除
                List<String> removes = new List<string>();
                foreach (String key2 in dict.Keys)
                {
                    if (dict[key2] == null)
                    {
                        removes.Add(key2);
                    }
                }
                foreach (String item in removes)
                {
                    dict.Remove(item);
                }
                removes = new List<string>();
                foreach (String key2 in dictThread.Keys)
                {
                    if (dictThread[key2] == null)
                    {
                        removes.Add(key2);
                    }
                }
                foreach (String item in removes)
                {
                    dictThread.Remove(item);
                }
                }
                if (oldThread != null)
                {
                    try
                    {
                        oldThread.Abort();
                    }
                    catch
                    { }
                }
            }
            catch (Exception ex)
            {
                modLogFile.WriteLog_("Error in WatchConnection:" + ex.ToString() + "|" + ex.StackTrace + "|" + ex.TargetSite + "|" + ex.Source);
            }
        }
    }

    //用于处理远程客户连接的线程
    private void RecMsg(object socketClient)
    {
        System.Net.Sockets.Socket clientSocket = socketClient as System.Net.Sockets.Socket;
        string remote = clientSocket.RemoteEndPoint.ToString();
        //每个线程都要一个完整的数据包
        string tmp = "";
        System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
        byte[] arrServerRecBytes = null;
        string strRecData = "";
        int iCount = -1;
        while (true)
        {
            // 创建一个内存缓冲区 其大小为1024*1024字节 即1M
            arrServerRecBytes = new byte[1024 * 1024];
            iCount = -1;
            try
            {
                iCount = clientSocket.Receive(arrServerRecBytes);//等待接收数据
                if (iCount <= 0)
                {
                    RemoveSocketClient(remote, true);
                    break;
                }
                else
                {
                    // 将机器接受到的字节数组转换为人可以读懂的字符串
                    char[] arrChars = new char[decoder.GetCharCount(arrServerRecBytes, 0, iCount)];
                    decoder.GetChars(arrServerRecBytes, 0, iCount, arrChars, 0);
                    strRecData = new string(arrChars);
                }

                tmp += strRecData;
            }
            catch
            {
                RemoveSocketClient(remote, true);
                break;
            }

            try
            {
                arrServerRecBytes = null;
                //离线消息在上线后一起发送过来的，需要进行拆包
                tmp = UnPack(tmp, remote);
                System.GC.Collect(2);
            }
            catch (Exception ex)
            {
                modLogFile.WriteLog_(ex.Message);
                tmp = "";
            }
        }
    }
    /// <summary>
    /// 拆包
    /// </summary>
    /// <param name="orgStr"></param>
    /// <returns>返回没有拆完的字符串</returns>
    private string UnPack(string orgStr, string sClientKey)
    {
        string orgInfoXml;
        int index1 = orgStr.IndexOf("<Message>");
        int index2 = orgStr.IndexOf("</Message>");
        while (index1 != -1 && index2 != -1)
        {
            orgInfoXml = orgStr.Substring(index1, index2 - index1 + 10);
            modMQ.Enqueue(sClientKey, orgInfoXml);
            orgStr = orgStr.Substring(index2 + 10);
            index1 = orgStr.IndexOf("<Message>");
            index2 = orgStr.IndexOf("</Message>");
        }

        return orgStr;
    }
    /// <summary>
    /// 给某个客户端发送消息
    /// </summary>
    /// <param name="clientKey">客户端标识</param>
    /// <param name="msg">消息</param>
    public bool SendMsg2Client(string clientKey, string msg)
    {
        if (string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(msg))
        {
            return false;
        }
        byte[] arrSendMsg = System.Text.Encoding.UTF8.GetBytes(msg);
        try
        {
            System.Net.Sockets.Socket client = null;
            lock (dict)
            {
                if (CheckClientExist(clientKey)) client = dict[clientKey];
            }
            if (client == null)
            {
                modLogFile.WriteLog_("发送失败：" + clientKey + "已丢失连接");
                RemoveSocketClient(clientKey);
                return false;
            }
            client.Send(arrSendMsg);
            return true;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("给" + clientKey + "发送时异常：" + ex.Message);
            return false;
        }
    }

    private bool CheckClientExist(string clientKey)
    {
        if (!dict.ContainsKey(clientKey)) return false;
        if (dict[clientKey] == null) return false;
        if (!dict[clientKey].Connected) return false;
        return true;
    }
    public void RemoveSocketClient(string key, bool notify = true)
    {
        try
        {
            System.Net.Sockets.Socket oClient = null;
            Thread oThread = null;
            lock (dict)
            {
                if (dict.ContainsKey(key)) oClient = dict[key];
                if (dictThread.ContainsKey(key)) oThread = dictThread[key];
            }
            try
            {
                if (oClient != null && oClient.Connected)
                {
                    oClient.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                }
                if (oThread != null && oThread != Thread.CurrentThread)
                {
                    oThread.Abort();
                }
            }
            catch { }
            finally
            {
                lock (dict)
                {
                if (dict.ContainsKey(key))
                {
                    dict[key] = null;
                }
                if (dictThread.ContainsKey(key))
                {
                    dictThread[key] = null;
                }
                }
            }

            try
            {
                if (notify && key.Split(':').Length == 2)
                {
                    cMsgInfoNew msg = new cMsgInfoNew();
                    msg.MsgInfo.ESop = CESEnum_IMesop.esopSesTerminate;
                    msg.UserInfo = Global.g_DBAgent.GetOne(key.Split(':')[0], int.Parse(key.Split(':')[1]));
                    if (msg.UserInfo != null)
                    {
                        modMQ.Enqueue(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                modLogFile.WriteLog_("终止" + key + "的连接，查询用户信息时异常：" + ex.Message);
            }
            Global.g_DBAgent.DeleteUserInfo(key);
        }
        catch
        {

        }
    }
    #endregion
}
