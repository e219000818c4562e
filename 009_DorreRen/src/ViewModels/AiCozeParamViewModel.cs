/*
 * Drives a dialog that edits one Coze agent parameter record. Init connects a repository using the
 * global connection state. It then loads the record by bot id, or starts a new one when the id is
 * empty, and copies the name, bot id and personal token into the bound model. The Ok command
 * validates the model, writes the three fields back into the same record object, saves it through
 * the same repository and sends an OK window message. Cancel sends a cancel message. Init has to
 * run before Ok, because Ok relies on the record and repository that Init sets.
 */
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// AI coze智能体参数
    /// </summary>
    public partial class AiCozeParamViewModel : ViewModelBase
    {
        [ObservableProperty]
        private AiCozeParamModel _AiCozeParamModel = new AiCozeParamModel();

        /// <summary>
        /// An empty value means a new record is being created; otherwise it is the key used to load
        /// an existing record.
        /// </summary>
        private string m_sBotId = "";

        /// <summary>
        /// Set by Init and reused by Ok, so the object that gets saved is the same one that was
        /// loaded or created.
        /// </summary>
        private ESAiCozeParam? m_oParam = null;
        private ESAiCozeParamRepo? m_oRepCozeParam = null;

        public AiCozeParamViewModel()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string botId)
        {
            m_sBotId = botId;
            m_oRepCozeParam = new ESAiCozeParamRepo();
            m_oRepCozeParam.Connect(Global.g_connState, "", "");
            if (!string.IsNullOrEmpty(m_sBotId))
            {
                m_oParam = m_oRepCozeParam.GetOne(m_sBotId);
                if (m_oParam == null)
                {
                    // When the load fails, the repository's error text is shown and the model
                    // fields keep their defaults.
                    ShowErrorMessage(m_oRepCozeParam.ErrDescription);
                    return;
                }
            }
            else
            {
                m_oParam = new ESAiCozeParam();
            }

            AiCozeParamModel.Name = m_oParam.name;
            AiCozeParamModel.BotId = m_oParam.bot_id;
            AiCozeParamModel.Pat = m_oParam.pat;
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Valid stops at the first empty field and shows only that field's message, so
                // each click reports at most one error.
                if (!Valid())
                {
                    return;
                }

                m_oParam!.name = AiCozeParamModel.Name;
                m_oParam.bot_id = AiCozeParamModel.BotId;
                m_oParam.pat = AiCozeParamModel.Pat;

                if (m_oRepCozeParam!.Save(m_oParam) == false)
                {
                    ShowErrorMessage(m_oRepCozeParam.ErrDescription);
                    return;
                }

                SendWinMessageOk("");
            }
            catch (Exception ex)
            {
                // Exceptions, including repository failures that throw, are shown as a message
                // instead of leaving the command.
                ShowErrorMessage(ex.Message);
            }
        }

        private bool Valid()
        {
            if (string.IsNullOrEmpty(AiCozeParamModel.Name))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87439", "请输入 名称"));
                return false;
            }

            if (string.IsNullOrEmpty(AiCozeParamModel.BotId))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87446", "请输入 智能体 id"));
                return false;
            }

            if (string.IsNullOrEmpty(AiCozeParamModel.Pat))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87447", "请输入 个人令牌"));
                return false;
            }

            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
