/*
 * Keeps one process-wide object store keyed by string and, once started, logs out browser sessions
 * that have shown no activity for Interval minutes. UpdLastActTime records activity in LastAct,
 * which the timer handler reads and prunes under a lock on the same dictionary. Start must run
 * before activity can be recorded, since UpdLastActTime ignores calls until then, and Interval
 * must be set before Start because the timer period is derived from it once.
 */
using EsWeb.Utility.ESWebCore;
using EsWeb.Utility;
using EsWeb.Utility.Im;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace EsWeb.Models {
    public class SessionState : IDisposable {
        public static SessionState Instance = new SessionState();
        System.Timers.Timer t;
        /// <summary>
        /// Minutes of inactivity allowed before logout; the check runs every Interval / 2 minutes.
        /// </summary>
        public int Interval = 20;
        bool isStart;
        Dictionary<string, DateTime> LastAct = new Dictionary<string, DateTime>();
        public object this[string key]
        {
            get
            {
                if (!Refs.ContainsKey(key)) {
                    return null;
                }
                return Refs[key];
            }
            set
            {
                // Assigning null removes the key, so a stored entry is never null and the getter's
                // null always means absent.
                if (value == null) {
                    Refs.Remove(key);
                    return;
                }
                if (!Refs.ContainsKey(key)) {
                    Refs.Add(key, value);
                }
                else {
                    Refs[key] = value;
                }
            }
        }
        public Dictionary<string, object> Refs = new Dictionary<string, object>();

        private SessionState() {
        }
        internal void Start() {
            // 60000 ms per minute times Interval, halved: with Interval 20 this gives 600000 ms, a
            // check every 10 minutes, so an idle session is closed between 20 and 30 minutes after
            // its last activity.
            t = new System.Timers.Timer(60000 * Interval / 2);
            t.Elapsed += t_Elapsed;
            t.Start();
            isStart = true;
        }
        internal static void UpdLastActTime(CESTypeConnState st) {
            if (!Instance.isStart) {
                return;
            }
            lock (Instance.LastAct) {
                if (!Instance.LastAct.ContainsKey(st.loginInfo.sesId)) {
                    Instance.LastAct.Add(st.loginInfo.sesId, DateTime.Now);
                }
                else {
                    Instance.LastAct[st.loginInfo.sesId] = DateTime.Now;
                }
            }
        }
        public void Dispose() {
            t.Stop();
            t.Dispose();
        }

        public static void CloseIm(string sesId) {
            // Disposes the ImClient stored under "im " plus the session id and removes the entry
            // by assigning null.
            string k = "im " + sesId;
            var cln = Instance[k] as ImClient;
            if (cln != null) {
                cln.Dispose();
                Instance[k] = null;
            }
        }
        void t_Elapsed(object sender, ElapsedEventArgs e) {
            TerminateSessions();
        }

        bool TerminateSessions() {
            try {
                bool hasClosed = false;
                var st = StateManager.StaticConn;
                st.db = "ESSystem";

                var sesRepo = new ESSessionRepo();
                sesRepo.Connect(st);
                var idle = sesRepo.GetList(0).Where(m => m.LoginType == CESEnum_LoginType.Browser).ToList();
                lock (Instance.LastAct) {
                    // A browser session with no activity recorded in this process, or whose last
                    // activity is older than Interval minutes, counts as idle.
                    idle = idle.Where(m => !Instance.LastAct.ContainsKey(m.Id) || Instance.LastAct[m.Id] < DateTime.Now.AddMinutes(-Interval)).ToList();
                }
                foreach (var m in idle) {
                    // Each logout runs against the session's own database.
                    st.db = m.Db;
                    WebCore.Logout(st, null, m, "Close Browser2," + m.Id);
                    lock (Instance.LastAct) {
                        if (Instance.LastAct.ContainsKey(m.Id)) {
                            Instance.LastAct.Remove(m.Id);
                        }
                    }
                    hasClosed = true;
                }
                return hasClosed;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
