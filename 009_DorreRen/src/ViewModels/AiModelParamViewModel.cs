/*
 * Drives a dialog that edits one model parameter record, where the name can be picked from a list
 * of templates or typed in. Init connects the repository and loads the record by id, or starts a
 * new one. It fills the name list with the record's own name first and then the templates from
 * GetList(true), and copies the remaining fields into the bound model. NameSelectionChanged copies
 * a chosen template's model name and base URL and locks those two inputs, while AddNameList
 * unlocks them for a typed name. Ok validates the input, copies the model back into the record,
 * keeps a single default record and saves.
 */
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// AI openai模型参数
    /// </summary>
    public partial class AiModelParamViewModel : ViewModelBase
    {
        [ObservableProperty]
        private AiModelParamModel _AiModelParamModel = new AiModelParamModel();

        /// <summary>
        /// An empty value means a new record; otherwise it is the id used to load the record and
        /// the key of the first name entry.
        /// </summary>
        private string m_sId = "";

        private ESAiModelParam? m_oParam = null;
        /// <summary>
        /// Templates loaded by Init; NameSelectionChanged looks up the selected key here, so Init
        /// has to run first.
        /// </summary>
        private ESAiModelParams? m_oTemps = null;
        private ESAiModelParamRepo? m_oRepModelParam = null;

        public AiModelParamViewModel()
        {
        }

        public void Init(string id)
        {
            m_sId = id;
            m_oRepModelParam = new ESAiModelParamRepo();
            m_oRepModelParam.Connect(Global.g_connState, "", "");
            if (!string.IsNullOrEmpty(m_sId))
            {
                m_oParam = m_oRepModelParam.GetOne(m_sId);
                if (m_oParam == null)
                {
                    ShowErrorMessage(m_oRepModelParam.ErrDescription);
                    return;
                }
            }
            else
            {
                m_oParam = new ESAiModelParam();
            }

            m_oTemps = m_oRepModelParam.GetList(true);
            if (m_oTemps == null)
            {
                ShowErrorMessage(m_oRepModelParam.ErrDescription);
                return;
            }

            if (!string.IsNullOrEmpty(m_sId))
            {
                // When editing, the record's own name goes first under its id, so the selection
                // made at the end of Init shows the current name rather than a template.
                AiModelParamModel.NameList.Add(new ComboBoxKeyValue(m_sId, m_oParam.name));
            }

            foreach (var v in m_oTemps)
            {
                AiModelParamModel.NameList.Add(new ComboBoxKeyValue(v.id, v.name));
            }

            AiModelParamModel.ModelName = m_oParam.model_name;
            AiModelParamModel.BaseUrl = m_oParam.base_url;
            AiModelParamModel.ApiKey = m_oParam.api_key;
            AiModelParamModel.Endpoint = m_oParam.api_id;
            AiModelParamModel.DefaultChecked = m_oParam.is_default;
            // A record that is already the default cannot be unticked here; the default only moves
            // when another record is saved as the default.
            if (m_oParam.is_default)
            {
                AiModelParamModel.DefaultEnabled = false;
            }

            // With no id and no templates the list stays empty and nothing is selected, which
            // Valid then rejects.
            if (AiModelParamModel.NameList.Count > 0)
            {
                AiModelParamModel.NameListSelected = AiModelParamModel.NameList[0];
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (!Valid())
                {
                    return;
                }

                // The stored name is the selected entry's display value, so a name added by
                // AddNameList is saved exactly as typed.
                m_oParam!.name = AiModelParamModel.NameListSelected!.value.ToString();
                m_oParam.model_name = AiModelParamModel.ModelName;
                m_oParam.api_key = AiModelParamModel.ApiKey;
                m_oParam.base_url = AiModelParamModel.BaseUrl;
                m_oParam.api_id = AiModelParamModel.Endpoint;
                m_oParam.is_default = AiModelParamModel.DefaultChecked;

                var temps = m_oRepModelParam!.GetList(false);
                if (temps == null)
                {
                    ShowErrorMessage(m_oRepModelParam.ErrDescription);
                    return;
                }

                // Example: with no records returned, the record is made the default whatever the
                // checkbox says.
                if (temps.Count == 0)
                {
                    m_oParam.is_default = true;
                }

                if (m_oParam.is_default)
                {
                    // Each other record flagged as default is cleared and saved first. For
                    // example, if A is the default and B is saved as default, A is saved with
                    // is_default false and then B is saved. A failed save stops the loop before
                    // this record is written.
                    foreach (var v in temps)
                    {
                        if (v.is_default == true && v.id != m_oParam.id)
                        {
                            v.is_default = false;
                            if (m_oRepModelParam.Save(v) == false)
                            {
                                ShowErrorMessage(m_oRepModelParam.ErrDescription);
                                return;
                            }
                        }
                    }
                }

                if (m_oRepModelParam.Save(m_oParam) == false)
                {
                    ShowErrorMessage(m_oRepModelParam.ErrDescription);
                    return;
                }

                SendWinMessageOk("");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        private bool Valid()
        {
            // The selection has to exist and have a non-empty display value.
            if (AiModelParamModel.NameListSelected == null || string.IsNullOrEmpty(AiModelParamModel.NameListSelected!.value.ToString()))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87439", "请输入名称"));
                return false;
            }

            if (string.IsNullOrEmpty(AiModelParamModel.ModelName))
            {
                // Each check shows its own localized message and stops at the first failure.
                ShowErrorMessage(ResourceControl.LoadResString("R87440", "请输入 model_name"));
                return false;
            }

            if (string.IsNullOrEmpty(AiModelParamModel.BaseUrl))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87441", "请输入 base_url"));
                return false;
            }

            if (string.IsNullOrEmpty(AiModelParamModel.ApiKey))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R87442", "请输入 app_key"));
                return false;
            }

            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            
            SendWinMessageCancel();
        }

        /// <summary>
        /// Only the model name and base URL inputs are toggled.
        /// </summary>
        private void SetEnable(bool enable)
        {
            AiModelParamModel.ModelNameEnabled = enable;
            AiModelParamModel.BaseUrlEnabled = enable;
        }

        /// <summary>
        /// Matches existing entries by display value, ignoring case. A match is simply selected;
        /// otherwise a new entry is added with the text as both key and value, and then selected.
        /// Both inputs are unlocked before the lookup.
        /// </summary>
        public void AddNameList(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return;
            }

            SetEnable(true);

            var v = AiModelParamModel.NameList.FirstOrDefault(o => o.value!.ToString()!.ToUpper() == val.ToUpper());
            if (v != null)
            {
                AiModelParamModel.NameListSelected = v;
                return;
            }

            v = new ComboBoxKeyValue(val, val);
            AiModelParamModel.NameList.Add(v);
            AiModelParamModel.NameListSelected = v;
        }

        public void NameSelectionChanged()
        {
            // A key that matches no template id leaves the fields and their enabled state
            // unchanged.
            var v = m_oTemps!.FirstOrDefault(o=>o.id == AiModelParamModel.NameListSelected!.key.ToString());
            if (v != null)
            {
                AiModelParamModel.ModelName = v.model_name;
                AiModelParamModel.BaseUrl = v.base_url;
                SetEnable(false);
            }
        }

    }
}
