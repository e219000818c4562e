/*
 * Edits a per-application list of exception users that the caller passes in and reads back as an
 * XML string. Init must run after grd and uoSearch are assigned, since it wires the search box to
 * the grid, builds the columns and fills the rows. Loading parses the XML into a map from
 * application id to a user-id string. It then adds one fixed row for id 0 against the ESSystem
 * database, followed by one row per application, resolving each stored id list to user names in
 * that application's database. Ok turns the grid rows back into XML, exposed through
 * ExceptionUsers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Xml;
using DorreRen.Views;
using Newtonsoft.Json.Linq;

namespace DorreRen.ViewModels
{
    public partial class ExceptionUsersViewModel : ViewModelBase
    {
        [ObservableProperty]
        BaseModel _ExceptionUsersModel = new BaseModel();

        private string m_sXml;
        private ESApplicationRepo m_oAppRepo;
        private cESApplications m_oApps;
        private ESUserRepo m_oUserRepo;
        /// <summary>
        /// Filled by FromXml: the key is the appId attribute (-1 when missing) and the value is the
        /// userIds attribute as stored.
        /// </summary>
        private Dictionary<int, string> m_oUserInfos = new Dictionary<int, string>();

        /// <summary>
        /// Both are set from outside before Init is called, because Init dereferences both.
        /// </summary>
        public UC_DataGrid grd;
        public UC_SearchBox uoSearch;

        public string ExceptionUsers { get { return m_sXml; } }

        public ExceptionUsersViewModel()
        {
        }

        public void Init(string exceptionUsers)
        {
            m_oAppRepo = new ESApplicationRepo();
            // Both repositories connect with an empty database name here; GetUserNamesByIds
            // reconnects the user repository to each application's database before it queries.
            m_oAppRepo.Connect(Global.g_connState, "","");
            m_oUserRepo = new ESUserRepo();
            m_oUserRepo.Connect(Global.g_connState, "", "");
            uoSearch.Grid = grd;

            // Kept unchanged until Ok, so after Cancel ExceptionUsers still returns the input
            // string.
            m_sXml = exceptionUsers;

            ExceptionUsersModel.WinTitle =  ResourceControl.LoadResString(26440, "例外用户...").Replace("...", "");

            InitGrid();
            InitData();
        }

        private void InitGrid()
        {
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(52739, "应用名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString(50005, "用户"), true, 200, CESEnum_GridColEditStyle.eStylePopup, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("UserIds", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("AppId", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("Db", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        }

        private void InitData()
        {
            try
            {
                FromXml();

                m_oApps = m_oAppRepo.GetAll();

                var sUserIds = "";
                var sUserNames = "";
                // Key 0 holds the users for the first grid row, which is tied to the ESSystem
                // database rather than to an application.
                if (m_oUserInfos.ContainsKey(0))
                {
                    sUserIds = m_oUserInfos[0];
                    sUserNames = GetUserNamesByIds("ESSystem", sUserIds);
                }

                grd.SetRow(grd.RowCount, new object[] {
                    ResourceControl.LoadResString("R70609", "全局通讯录"),
                    sUserNames,
                    sUserIds,
                    0,
                    "ESSystem"
                });

                sUserIds = "";
                sUserNames = "";
                foreach (cESApplication app in m_oApps)
                {
                    // Reset for each application so that an app without stored users gets blank
                    // columns instead of the previous app's values.
                    sUserIds = "";
                    sUserNames = "";
                    if (m_oUserInfos.ContainsKey(app.AppId))
                    {
                        sUserIds = m_oUserInfos[app.AppId];
                        sUserNames = GetUserNamesByIds(app.Db, sUserIds);
                    }

                    grd.SetRow(grd.RowCount, new object[] {
                    app.AppName,
                    sUserNames,
                    sUserIds,
                    app.AppId,
                    app.Db
                    });
                }
            }
            catch(Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        private string GetUserNamesByIds(string db, string inUserIds)
        {
            // An empty id list returns no names without connecting or querying.
            if (string.IsNullOrEmpty(inUserIds))
                return "";

            m_oUserRepo.Connect(Global.g_connState, db, "");
            var oUsers = m_oUserRepo.GetList("", 0, -1, "", false,
                inUserIds, false, 0, false, true, false);
            // A null list and a non-zero error number are both turned into exceptions, which
            // InitData catches and shows, leaving the grid only partly filled.
            if (oUsers == null)
                throw new Exception(m_oUserRepo.ErrDescription);

            if (m_oUserRepo.ErrNumber != 0)
                throw new Exception(m_oUserRepo.ErrDescription);

            var sNames = "";
            foreach(var user in oUsers)
                Pubfunc.f_appItemToList(user.Name, ref sNames, ",", false);

            return sNames;
        }
        
        private void FromXml()
        {
            // Null or empty input leaves the map empty, so every row starts without users.
            if (string.IsNullOrEmpty(m_sXml))
                return;

            XmlDocument docXml = new XmlDocument();
            docXml.LoadXml(m_sXml);

            var root = (XmlElement)docXml.SelectSingleNode("root");
            var nodes = root.SelectNodes("user");
            // Dictionary.Add throws on a repeated appId, so XML with two user nodes for the same
            // application stops loading with an error message.
            foreach (XmlNode node in nodes)
                m_oUserInfos.Add(
                    Pubfunc.getNodeAttr(node, "appId", -1),
                    Pubfunc.getNodeAttr(node, "userIds", "")
                    );
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                ToXml();
                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        private void ToXml()
        {
            // A fresh document is built on each call, so the output holds only what the grid rows
            // contain, written in grid order.
            XmlDocument docXml = new XmlDocument();
            XmlElement xnRoot = docXml.CreateElement("root");
            docXml.AppendChild(xnRoot);

            XmlElement item;
            
            for (var i = 0; i < grd.RowCount; i ++)
            {
                // Rows whose tested cell is empty are skipped and produce no user node.
                if (!string.IsNullOrEmpty(grd.GetValText(i, 3)))
                {
                    item = docXml.CreateElement("user");
                    item.SetAttribute("appId", grd.GetValText(i, 4));
                    item.SetAttribute("userIds", grd.GetValText(i, 3));
                    xnRoot.AppendChild(item);

                }
            }

            // The document has no declaration node, so OuterXml holds only the root element and
            // its user children.
            m_sXml = docXml.OuterXml;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
