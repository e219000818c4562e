/*
 * Holds one database sync configuration and decides whether a record type may be sent to a given
 * sub server. The constructor resets the scalar properties to neutral defaults: publisher role,
 * empty strings and zero ids and ports. CheckDirection looks the sub server id up in Scopes. A
 * missing entry refuses, a null entry allows everything, and otherwise the record type's direction
 * is matched against the current role, passing back that scope's filter on success. ESSyncSettings
 * is the list type for these items.
 */
using System.Collections.Generic;

using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// 与本程序相关的订阅连接信息
    /// </summary>
    public class ESSyncSetting : BOItem
    {
        /// <summary>
        /// 发布服务器信息
        /// </summary>
        public ESDistServers DistServers;

        /// <summary>
        /// 计划
        /// </summary>
        public ESSchedule Schedule = new ESSchedule();

        /// <summary>
        /// 分发代理
        /// </summary>
        public ESDistServer DistServer = new ESDistServer();

        /// <summary>
        /// 发布内容
        /// </summary>
        public ESSyncSubServers SubServers = new ESSyncSubServers();

        /// <summary>
        /// 订阅+设置的范围
        /// </summary>
        public Dictionary<int, ESSubscribeScopes> Scopes = new Dictionary<int, ESSubscribeScopes>();

        public ESSyncSetting() : base()
        {
            this.SyncId = 0;
            this.UseSync = false;
            this.DB = "";
            this.SyncRole = CESEnum_SyncRole.Publisher;
            this.ListenPort = 0;
            this.DistServerId = 0;
            this.MainServerIp = "";
            this.MainServerPort = 0;
            this.SubServerName = "";
            this.SubServerNo = "";
        }

        /// <summary>订阅号</summary>
        public int SyncId { get; set; }
        /// <summary>使用数据库同步</summary>
        public bool UseSync { get; set; }
        /// <summary>同步软件对应的数据库</summary>
        public string DB { get; set; }
        /// <summary>0-发布端，1-订阅端</summary>
        public CESEnum_SyncRole SyncRole { get; set; }
        /// <summary>本分发服务器监听端口</summary>
        public int ListenPort { get; set; }
        /// <summary>分发服务器Id号</summary>
        public int DistServerId { get; set; }
        /// <summary>主服务器IP地址</summary>
        public string MainServerIp { get; set; }
        /// <summary>主服务器端口</summary>
        public int MainServerPort { get; set; }
        /// <summary>分发服务器名称</summary>
        public string SubServerName { get; set; }
        /// <summary>分发服务器电文中的编号</summary>
        public string SubServerNo { get; set; }

        /// <summary>
        /// Flags the item as already stored in the database once a save has gone through.
        /// </summary>
        internal override void AfterSave_()
        {
            this.ExistsInDB = true;
        }

        /// <summary>检查下载任务是否允许发送到客户端</summary>
        public bool CheckDirection(string rtId, int subServerId, ref string filterSpec)
        {
            // Publisher path: it refuses outright when no sub servers are configured, then
            // requires a Scopes entry for this sub server id; a null entry means no per-type
            // limits, so it returns true and leaves filterSpec as the caller passed it.
            if (this.SyncRole == CESEnum_SyncRole.Publisher)
            {
                if (this.SubServers.Count == 0)
                {
                    return false;
                }
                if (!this.Scopes.ContainsKey(subServerId))
                {
                    return false;
                }
                if (this.Scopes[subServerId] == null)
                {
                    return true;
                }
            }
            else if (!this.Scopes.ContainsKey(subServerId))
            {
                // Any non-publisher role skips the SubServers count check but still refuses a sub
                // server id that has no Scopes entry.
                return false;
            }
            else if (this.Scopes[subServerId] == null)
            {
                // A null scope entry accepts every rtId without touching filterSpec.
                return true;
            }
            //
            ESSubscribeScopes oScope = this.Scopes[subServerId];
            // With a real scope, only record types listed in it may pass.
            if (!oScope.ContainsKey(rtId))
            {
                return false;
            }
            // Main2Sub2Main passes for either role, Main2Sub only for a publisher and Sub2Main
            // only for a subscriber; for example, a subscriber whose scope says Main2Sub for this
            // rtId gets false.
            if (oScope.Item(rtId).Direction == CESEnum_SyncDirection.Main2Sub2Main ||
                (SyncRole == CESEnum_SyncRole.Publisher && oScope.Item(rtId).Direction == CESEnum_SyncDirection.Main2Sub) ||
                (SyncRole == CESEnum_SyncRole.Subscriber && oScope.Item(rtId).Direction == CESEnum_SyncDirection.Sub2Main))
            {
                // filterSpec is written only on this success path, so on every false return the
                // caller's value is kept.
                filterSpec = oScope.Item(rtId).FilterSpec;
                return true;
            }
            else
            {
                return false;
            }
        }


    }

    /// <summary>
    /// Typed list of sync settings built on the BOList base.
    /// </summary>
    public class ESSyncSettings : BOList<ESSyncSetting>
    {
    }


}
