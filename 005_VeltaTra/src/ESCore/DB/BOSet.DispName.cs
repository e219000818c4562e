namespace ESCore.DB
{
    public abstract partial class BOSet
    {
        /// <summary>
        /// Captions of fields, passed to GetDisplayName. The resource ids behind them are not in the
        /// code, so every caption is 0, which GetDisplayName turns into no text.
        /// </summary>
        public enum Enum_DispName
        {
            ES_HomeInfo_Id = 0,
            ES_FillStd_UpdUName = ES_HomeInfo_Id, ES_FillStd_UpdTime = ES_HomeInfo_Id,
            ES_FillStd_StdName = ES_HomeInfo_Id, ES_FillStd_CreUName = ES_HomeInfo_Id,
            ES_User_UserName = ES_HomeInfo_Id, ES_Log_OpTime = ES_HomeInfo_Id, ES_Log_Ip = ES_HomeInfo_Id,
            ES_Log_Computer = ES_HomeInfo_Id, dept_name = ES_HomeInfo_Id, ES_WebApi_WebApiName = ES_HomeInfo_Id,
            ES_User_UserLogin = ES_HomeInfo_Id, ES_User_UType = ES_HomeInfo_Id, ES_SmQRecv_SmText = ES_HomeInfo_Id,
            ES_Rules_RuleName = ES_HomeInfo_Id, ES_LoginLog_ErrMsg = ES_HomeInfo_Id,
            ES_Log_LoginTypeDesc = ES_HomeInfo_Id, user_name = ES_HomeInfo_Id, user_login = ES_HomeInfo_Id,
            userRole_deptName = ES_HomeInfo_Id, role_name = ES_HomeInfo_Id, ES_v_SmQ_UserName = ES_HomeInfo_Id,
            ES_v_SmQ_MobilePhone = ES_HomeInfo_Id, ES_v_SmQ_CreTime = ES_HomeInfo_Id,
            ES_User_WxAccount = ES_HomeInfo_Id, ES_User_SmsVerify = ES_HomeInfo_Id, ES_User_RoleNames = ES_HomeInfo_Id,
            ES_User_MobilePhone = ES_HomeInfo_Id, ES_User_FpGathered = ES_HomeInfo_Id,
            ES_User_FpEnabled = ES_HomeInfo_Id, ES_User_EmailVerify = ES_HomeInfo_Id, ES_User_Email = ES_HomeInfo_Id,
            ES_User_DispName = ES_HomeInfo_Id, ES_User_DeptName = ES_HomeInfo_Id, ES_User_BuiltIn = ES_HomeInfo_Id,
            ES_User_AccState = ES_HomeInfo_Id, ES_UserRegInfo_UserDesc = ES_HomeInfo_Id,
            ES_UserRegInfo_NoPassReason = ES_HomeInfo_Id, ES_UserRegInfo_DealTime = ES_HomeInfo_Id,
            ES_UserRegInfo_Approver = ES_HomeInfo_Id, ES_Log_UserName = ES_HomeInfo_Id, ES_Log_OpDesc = ES_HomeInfo_Id,
            ES_Log_AppName = ES_HomeInfo_Id, ES_Log_AgentName = ES_HomeInfo_Id, ColName_TNAME = ES_HomeInfo_Id,
            ColName_RCDESC = ES_HomeInfo_Id, ColName_DLDATE = ES_HomeInfo_Id, ColName_CREDATE = ES_HomeInfo_Id,
            ColName_CREBYNAME = ES_HomeInfo_Id, role_superDeptId = ES_HomeInfo_Id,
            ES_v_TaskSche_pTime = ES_HomeInfo_Id, ES_v_TaskSche_msg = ES_HomeInfo_Id,
            ES_v_TaskSche_eTime = ES_HomeInfo_Id, ES_WebApi_WebApiId = ES_HomeInfo_Id,
            ES_WebApiRequestLog_RequestTime = ES_HomeInfo_Id, ES_WebApiRequestLog_FromIp = ES_HomeInfo_Id,
            ES_WebApiRequestLog_ErrCode = ES_HomeInfo_Id, ES_WebApiRequestLog_ActionName = ES_HomeInfo_Id,
            ES_UserMgr = ES_HomeInfo_Id, ES_Tmp_RtName = ES_HomeInfo_Id, ES_SmQRecv_RecvTime = ES_HomeInfo_Id,
            ES_Role = ES_HomeInfo_Id, ES_MailQ_sendTime = ES_HomeInfo_Id, ES_MailQ_sendResult = ES_HomeInfo_Id,
            ES_LoginLog_UserLogin = ES_HomeInfo_Id, ES_LoginLog_StateDesc = ES_HomeInfo_Id,
            ES_Log_RtName = ES_HomeInfo_Id, ES_Log_FuncName = ES_HomeInfo_Id, ES_ImQ_UserName = ES_HomeInfo_Id,
            ES_ImQ_Target = ES_HomeInfo_Id, ES_ImQ_SourceType = ES_HomeInfo_Id, ES_ImQ_SendTime = ES_HomeInfo_Id,
            ES_ImQ_ImBody = ES_HomeInfo_Id, ES_ImQ_ErrDesc = ES_HomeInfo_Id, ES_ImQ_CreTime = ES_HomeInfo_Id,
            ES_ImQ_AppName = ES_HomeInfo_Id, role_superRoleName = ES_HomeInfo_Id, role_superDeptType = ES_HomeInfo_Id,
            role_superDeptName = ES_HomeInfo_Id, role_id = ES_HomeInfo_Id, role_hasSuper = ES_HomeInfo_Id,
            role_desc = ES_HomeInfo_Id, role_deptScope = ES_HomeInfo_Id, role_classFullName = ES_HomeInfo_Id,
            esrResponseInfo120 = ES_HomeInfo_Id, dept_superNo = ES_HomeInfo_Id, dept_superFullName = ES_HomeInfo_Id,
            dept_no = ES_HomeInfo_Id, dept_isOuter = ES_HomeInfo_Id, dept_isOrg = ES_HomeInfo_Id,
            dept_fullName = ES_HomeInfo_Id, ES_v_UserDBTableInfo_UsedMB = ES_HomeInfo_Id,
            ES_v_UserDBTableInfo_UsedKB = ES_HomeInfo_Id, ES_v_UserDBTableInfo_UnusedMB = ES_HomeInfo_Id,
            ES_v_UserDBTableInfo_UnusedKB = ES_HomeInfo_Id, ES_v_UserDBTableInfo_TotalMB = ES_HomeInfo_Id,
            ES_v_UserDBTableInfo_TotalKB = ES_HomeInfo_Id, ES_v_UserDBTableInfo_RowCount = ES_HomeInfo_Id,
            ES_v_UserDBTableInfo_MapByRtNames = ES_HomeInfo_Id, ES_v_UserDBTableInfo_DtName = ES_HomeInfo_Id,
            ES_v_UserDBTableInfo_CreDate = ES_HomeInfo_Id, ES_v_SmQ_State = ES_HomeInfo_Id,
            ES_WebApi_ClassName = ES_HomeInfo_Id, ES_WebApiLog_StateDesc = ES_HomeInfo_Id,
            ES_User_NotSynLogin = ES_HomeInfo_Id, ES_User_LinkId = ES_HomeInfo_Id,
            ES_User_ExitOnNewLogin = ES_HomeInfo_Id, ES_User_DeptFullName = ES_HomeInfo_Id,
            ES_UserRole = ES_HomeInfo_Id, ES_Tmp_RtNo = ES_HomeInfo_Id, ES_SmQRecv_State = ES_HomeInfo_Id,
            ES_SmQRecv_MobilePhone = ES_HomeInfo_Id, ES_Result_editRule_Success = ES_HomeInfo_Id,
            ES_Result_addRule_Success = ES_HomeInfo_Id, ES_Result_DeleteRule_Success = ES_HomeInfo_Id,
            ES_Prompt_EditRule = ES_HomeInfo_Id, ES_Prompt_DeleteRule = ES_HomeInfo_Id,
            ES_Prompt_AddRule = ES_HomeInfo_Id, ES_Job = ES_HomeInfo_Id, ES_IdRule_ReUse = ES_HomeInfo_Id,
            ES_IdRule_Pattern = ES_HomeInfo_Id, ES_DispMessage320 = ES_HomeInfo_Id, ES_Dept = ES_HomeInfo_Id,
            ES_DataRef = ES_HomeInfo_Id, ES_DataDomain_IsOCR = ES_HomeInfo_Id,
            ColName_REPLACERNAME_LSTFILL = ES_HomeInfo_Id, ColName_COMDATE = ES_HomeInfo_Id,
        }
    }
}
