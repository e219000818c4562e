/*
 * Implements a modal form for editing one department, backed by a DeptViewModel that holds the
 * department and its parent id. ShowAndReturn loads the view model, shows the dialog and returns
 * its result. OpenForm messages naming frm_DeptSel open a department picker, whose choice replaces
 * the parent department after a check that stops a department from becoming its own ancestor.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_Dept : frm_Base
    {
        public frm_Dept()
        {
            InitializeComponent();
            // Every later method casts DataContext to DeptViewModel, so it must keep that type.
            this.DataContext = new DeptViewModel();

            this.Loaded += delegate
            {
                
            };
        }

        public async Task<DialogResult> ShowAndReturn(Window owner,int deptId,int superId)
        {
            // When Init fails the form is never shown and the caller gets Cancel.
            if (!((DeptViewModel)this.DataContext).Init(deptId,superId))
            {
                return DialogResult.Cancel;
            }

            await this.ShowDialog(owner);
            // The result is whatever DialogResult the form set before closing.
            return base.DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
            try
            {
                
                // Other commands are ignored.
                if (winMessage.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    Type frmType = (Type)PubHelper.GetPropertyValue(winMessage.Data, "frmTyp");
                    object objData = PubHelper.GetPropertyValue(winMessage.Data, "frmData");

                    if(frmType== typeof(frm_DeptSel))
                    {
                        DeptSel();
                    }

                }
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message);
            }
        }

        private async void DeptSel()
        {
            try
            {
                string res = "";
                frm_DeptSel v = new frm_DeptSel();
                // The picker starts from the current parent id.
                await v.ShowAndReturn(this, ((DeptViewModel)this.DataContext).SuperId.ToString(),false,false);
                if (v.DialogResult == DialogResult.OK)
                {
                    res = v.Depts;
                    if (String.IsNullOrWhiteSpace(res))
                    {
                        return;
                    }
                    // Fields are read by position: 0 is the id, 1 the name, 3 the icon and 4 a
                    // dotted path of ids.
                    string[] arrStr = res.Split('|');

                    string deptId = arrStr[0];
                    string deptName = arrStr[1];
                    string icon = arrStr[3];
                    if (String.IsNullOrWhiteSpace(deptId))
                    {
                        return;
                    }
                    // Only a saved department, with an id above zero, needs the cycle check.
                    if(((DeptViewModel)this.DataContext).DeptId > 0)
                    {
                        // With DeptId 7, a choice whose path holds ".7." is itself or below it and
                        // is refused.
                        if (arrStr[4].Contains("." + ((DeptViewModel)this.DataContext).DeptId.ToString() + "."))
                        {
                            await ShowErrorMessage(ResourceControl.LoadResString(51115, "上级部门不能指定为自己或自己的下级部门！"));
                            return;
                        }
                    }
                    ((DeptViewModel)this.DataContext).DeptModel.SuperName = deptName;
                    ((DeptViewModel)this.DataContext).SuperId = int.Parse(deptId);
                }
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message);
                return;
            }
        }
    }
}
