/*
 * Runs an expression-builder dialog. Init takes the starting expression, source tables, database
 * and optional report id, connects the cExpressionWrapper, and merges its option XML into one
 * options element that fills the type tree. Choosing a type fills the option tree, choosing an
 * option shows its description, and double-tapping an option inserts its syntax into the text box
 * and selects the next <...> placeholder. Ok verifies the text with the wrapper, stores it in Exp
 * and closes; verifying also fills ExpIsFld and ExpType. The view must set tvType, tvOption and
 * txtExp before Init, which uses them directly.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


using System.Xml;
using DorreRen.Public;
using DorreRen.Models;
using Avalonia.Collections;
using DorreRen.Views;

namespace DorreRen.ViewModels
{
	public partial class ExpViewModel : ViewModelBase
	{
		/// <summary>
		/// 基本信息
		/// </summary>
		[ObservableProperty]
		private ExpModel _ExpModel=new ExpModel();
		/// <summary>
		/// Serves the connection, the option lists and verification; after each call its ErrNumber
		/// or ErrDescription tells whether the call failed.
		/// </summary>
		private cExpressionWrapper m_oExp = new cExpressionWrapper();

		/// <summary>
		/// Tells the wrapper which variable groups to offer; Init sets the flags and then hands
		/// them to m_oExp.expOptionExists.
		/// </summary>
		private CESType_ExpOptionExists m_oExpOptionExists;

		//返回的数据
		private string m_sExp;
		/// <summary>
		/// Read by the caller after the dialog closes; holds the initial text until Ok stores the
		/// trimmed, verified text.
		/// </summary>
		public string Exp 
		{
			get { return m_sExp; }
		}
		/// <summary>
		/// Starts as the value passed to Init and is overwritten by reference on each successful or
		/// failed Verify call.
		/// </summary>
		private bool m_bExpIsFld;
		public bool ExpIsFld
		{
			get { return m_bExpIsFld; }
		}
		/// <summary>
		/// Filled by reference during verification; ExpType casts it to Enum_ExpDataType.
		/// </summary>
		private int m_iBaseType;
		public Enum_ExpDataType ExpType 
		{
			get { return (Enum_ExpDataType)m_iBaseType; }
		}

		/// <summary>
		/// Scratch document reloaded for every options string; m_oOptions is created from it so
		/// loaded nodes can be appended without importing them into another document.
		/// </summary>
		private System.Xml.XmlDocument m_oXml=new();
		private System.Xml.XmlElement m_oOptions;

		//用于输入的初值
		private string m_sTabs;//textModel 用逗号隔开
		private string m_sDb;
		private Enum_esExpUseFor m_iUseFor;
		private Enum_ExpDataType m_iResultType;
		/// <summary>
		/// Host report id; when empty, setRt and the report options step are skipped.
		/// </summary>
		private string m_sRtId;
		public UC_TreeView tvType;
		public UC_TreeView tvOption;
		public TextBox txtExp;
		#region 外部接口
		public ExpViewModel() { }

		/// <summary>
		/// 得到外部传入的有效数据
		/// </summary>
		public void Init(string exp, bool expIsFld,Enum_ExpDataType expType,string sourceTables,string db,
			Enum_esExpUseFor useFor = Enum_esExpUseFor.esUseForAny, Enum_ExpDataType typeRequried = Enum_ExpDataType.esDT_ANY,
			string hostRtId="")
		{
			// Inputs are stored before connecting because InitForm and Ok read them later.
			m_sExp = exp;
			m_bExpIsFld = expIsFld;
			m_sTabs = sourceTables;
			m_sDb = db;
			m_iUseFor = useFor;
			m_iResultType = typeRequried;
			m_sRtId = hostRtId;

			ExpModel.WinTitle = ResourceControl.LoadResString("R2700", "输入表达式");

			CESTypeConnState oConnState = Global.g_connState;
			oConnState.db = m_sDb;


			m_oExp.Conn(oConnState);

			try
			{
				if (!string.IsNullOrEmpty(m_sRtId))
				{
					m_oExp.setRt(m_sRtId);
				}
				if (m_sTabs.Length > 0)
				{
					m_oExp.setDts(m_sTabs);
				}
			}
			catch (Exception ex)
			{
				// A failed setRt or setDts ends Init here, so the trees are never filled.
				ShowErrorMessage(ex.Message);
				return;
			}

			m_oExpOptionExists.hasDT_SysVar_Rep = false;
			m_oExpOptionExists.hasInputVar = false;
			m_oExpOptionExists.hasSysVar_Rep = false;
			m_oExpOptionExists.hasSysVar_User = false;


			// Cross-tab use also offers report data-table variables, user variables and
			// current-form variables.
			if (m_iUseFor == Enum_esExpUseFor.esUseForXtab)
			{
				m_oExpOptionExists.hasDT_SysVar_Rep = true;
				m_oExpOptionExists.hasSysVar_User = true;
				m_oExpOptionExists.hasSysVar_CurrentForm = true;
			}

			//属性也类型转换了，使用下面的方法
			m_oExp.expOptionExists = m_oExpOptionExists;

			// Checked after the flags are handed over, so an error from connecting or from the
			// assignment stops Init before any tree is built.
			if (m_oExp.ErrNumber != 0)
			{
				ShowErrorMessage(m_oExp.ErrDescription);
				return;
			}

			InitForm();

			//初始化treeView 
			if (tvType.Nodes.Count > 0)
			{
				tvType.SelectedItem = tvType.Nodes[0];
			}
			if (tvOption.Nodes.Count > 0)
			{
				tvOption.SelectedItem = tvOption.Nodes[0];
			}


			// An empty initial expression leaves the text box unchanged.
			if (m_sExp.Length > 0)
			{
				ExpModel.Exp = m_sExp;
			}
		}

		/// <summary>
		/// Compared with the flag attribute of a type node; a missing flag reads as 0.
		/// </summary>
		private enum CESEnum_ExpOptFlag
		{
			esRttsInThisRpt = 0,
			esDataTable = 1,
			esInput = 2,
			esOther = 3
		}

		private void InitForm()
		{
			InitForm_getOption();
		}

		/// <summary>
		/// Gathers options in order: one block per source table, then the report block, then the
		/// general block. Any empty result shows the wrapper's error and returns before
		/// InitForm_showType, leaving the type tree empty.
		/// </summary>
		private void InitForm_getOption()
		{
			m_oOptions = m_oXml.CreateElement("options");

			string xml;
			if (!string.IsNullOrEmpty(m_sTabs))
			{
				string[] vTabs = m_sTabs.Split(',');
				for (int i = 0; i < vTabs.Length; i++)
				{
					xml = m_oExp.GetOptions_DT(vTabs[i]);
					if (string.IsNullOrEmpty(xml))
					{
						ShowErrorMessage(m_oExp.ErrDescription);
						return;
					}

					// LoadXml replaces the scratch content; appending moves the loaded root
					// element into m_oOptions.
					m_oXml.LoadXml(xml);
					if (m_oXml.DocumentElement != null)
						m_oOptions.AppendChild(m_oXml.DocumentElement);
				}
			}

			if (!string.IsNullOrEmpty(m_sRtId))
			{
				xml = m_oExp.GetOptions_rtts(m_sRtId, true, true);
				if (string.IsNullOrEmpty(xml))
				{
					ShowErrorMessage(m_oExp.ErrDescription);
					return;
				}

				m_oXml.LoadXml(xml);
				if (m_oXml.DocumentElement != null)
					m_oOptions.AppendChild(m_oXml.DocumentElement);
			}

			xml = m_oExp.GetOptions();
			if (string.IsNullOrEmpty(xml))
			{
				ShowErrorMessage(m_oExp.ErrDescription);
				return;
			}

			m_oXml.LoadXml(xml);
			if (m_oXml.DocumentElement != null)
			{
				XmlElement tempEl = m_oXml.DocumentElement;
				// Unlike the table and report blocks, the general block's children are appended
				// directly, without their root element.
				while (tempEl.HasChildNodes == true)
				{
					//如果使用AppendChild 添加，那么第一个子节点，操作之后，子节点列表就减少了1，会导致程序异常
					m_oOptions.AppendChild(tempEl.FirstChild);
				}
			}

			InitForm_showType();


		}

		private void InitForm_showType()
		{
			tvType.Clear();

			// Matches type elements at every depth in document order, so a parent type is always
			// added before the types nested in it.
			XmlNodeList oSelType = m_oOptions.SelectNodes("//type");

			string name;
			string key;
			XmlElement parent;

			string pName;

			foreach (XmlElement tempEl in oSelType)
			{
				name = tempEl.GetAttribute("name");
				key = tempEl.GetAttribute("key");
				parent = (XmlElement)tempEl.ParentNode;

				// For example, <type key="a"><type key="b"/></type> adds b under a, while a
				// top-level type gets an empty parent key.
				if (parent.Name != "type")
				{
					pName = "";
				}
				else
				{
					pName = parent.GetAttribute("key");
				}
				tvType.AddNode(key, name, pName, "");
			}

		}

		/// <summary>
		/// 在左侧的类型树形滚动条 选择的变化时， 触发此方法
		/// </summary>
		public void TvTypeSelectionChanged(string nodeKey)
		{
			ExpModel.Comment = "";

			ExpModel.TvOptionVisible = false;

			try
			{
				// Takes the first type whose key matches; if none matches, the option tree stays
				// hidden.
				XmlElement oNode = (XmlElement)m_oOptions.SelectSingleNode("//type[@key = '" + nodeKey + "']");

				if (oNode == null)
				{
					return;
				}


				int iFlag = (int)Pubfunc.getNodeAttr(oNode, "flag", 0);

				//对于不同的结点类型，有不同的处理方法
				switch (iFlag)
				{
					case (int)CESEnum_ExpOptFlag.esRttsInThisRpt:
						ShowOption_Tv(oNode);
						break;
					case (int)CESEnum_ExpOptFlag.esDataTable:
						ShowOption_Tv(oNode);
						break;
					// Input types show no option list, so the option tree stays hidden.
					case (int)CESEnum_ExpOptFlag.esInput:
						break;
					default:
						ShowOption_Tv(oNode);
						break;
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex.Message);
			}
		}


		private void ShowOption_Tv(XmlElement typeNode)
		{
			tvOption.Clear();

			ExpModel.TvOptionVisible = true;

			//如果不含有选项，处理方法是直接 ，20130413
			XmlNodeList vOpt = typeNode.SelectNodes(".|.//type[option]");
			if (vOpt.Count == 0)
				return;

			int oFlag;
			string syntax;
			string childSyntax;

			foreach (XmlElement tempEl in vOpt)
			{
				if (tempEl.ChildNodes.Count == 0)
					continue;

				oFlag = (int)Pubfunc.getNodeAttr(tempEl, "flag", 0);

				foreach (XmlElement optEl in tempEl.ChildNodes)
				{
					// Reading stops at the first child that is not an option, so options must come
					// before nested elements.
					if (optEl.Name != "option")
						break;

					syntax = optEl.GetAttribute("syntax");
					tvOption.AddNode(syntax, syntax, "", "");

					// Only report (0) and data-table (1) types list each option's child elements,
					// keyed under the option's syntax.
					if (oFlag == 0 || oFlag == 1)
					{
						for (int i = 0; i < optEl.ChildNodes.Count; i++)
						{
							if (optEl.ChildNodes.Item(i).NodeType != XmlNodeType.Element)
								continue;
							childSyntax = Pubfunc.getNodeAttr(optEl.ChildNodes.Item(i), "syntax", "");
							tvOption.AddNode(childSyntax, childSyntax, syntax, "");
						}
					}

				}
			}

			if (tvOption.Nodes.Count > 0)
			{
				tvOption.SelectedItem = tvOption.Nodes[0];
			}
		}


		/// <summary>
		/// 选择左侧的可选选项时触发
		/// </summary>
		public void TvOptionSelectionChanged(string nodeName)
		{
			ShowOptionDesc(nodeName);
		}


		private void ShowOptionDesc(string s)
		{
			// Takes the first option with this syntax and a non-empty desc; when none exists, the
			// previous description stays shown.
			XmlElement oOptNode = (XmlElement)m_oOptions.SelectSingleNode("//option[./@syntax='" + s + "' and @desc!='' ]");

			if (oOptNode == null)
			{
				return;
			}

			ExpModel.Comment = Pubfunc.getNodeAttr(oOptNode, "desc", "");

			oOptNode = null;
		}



		/// <summary>
		/// 双击左侧的 可选选项
		/// </summary>
		public async void TvOptionDoubleTapped()
		{
			await AddExp();

		}


		private async Task AddExp()
		{
			// The node name is the option's syntax text.
			string sLst = tvOption.SelectedItem.NodeName;
			// The "and" and "or" options start on a new line, as the matching buttons do.
			if (sLst == ResourceControl.LoadResString(6306, "") || sLst == ResourceControl.LoadResString(6307, "")) //并且  或者
			{
				sLst = Environment.NewLine + sLst;
			}

			int position;
			string context;
			string selectedOption;

			// 日期类型 (处理很特殊)
			if (sLst.IndexOf(ResourceControl.LoadResString(2722, "")) > -1 //  "?类型?" (日期类型函数的可选部分)
				&& sLst.IndexOf(ResourceControl.LoadResString(2723, "")) > -1)// "?日期样式?")
			{
				var dialog = new frm_ExpDateStyle();
				var sDateStyle = "";
				await dialog.ShowAndReturn(Global.MainWnd);

				if (dialog.DialogResult == DorreRen.Public.DialogResult.OK)
				{
					var oTransType = ((ExpDateStyleViewModel)dialog.DataContext).TransType;
					sDateStyle = ((ExpDateStyleViewModel)dialog.DataContext).DateStyle;

					position = sLst.LastIndexOf(",");
					// esDate
					if (oTransType == CESEnum_CastType.esDate)
					{
						sLst = sLst.Replace("," + ResourceControl.LoadResString(2723, ""), "," + sDateStyle);
					}
					else
					{
						sLst = sLst.Replace("," + ResourceControl.LoadResString(2723, ""), "");
					}
				}
			}

			// TrimStr keeps a leading line break added above.
			selectedOption = TrimStr(sLst);

			// With no selection, the option is inserted at the caret. For example, text "a+b" with
			// the caret at 1 and option "X" gives "aX +b" and moves the caret to 2.
			if (txtExp.SelectedText.Length==0)
			{
				//说明当前没有选中字符串
				position = ExpModel.ExpSelectionStart;
				context = ExpModel.Exp;

				if (string.IsNullOrEmpty(context))
				{
					ExpModel.Exp = selectedOption;
					ExpModel.ExpSelectionStart = selectedOption.Length;
				}
				else if (position == 0)
				{
					// Prepended at the start; the caret is not moved.
					ExpModel.Exp = selectedOption + " " + context;
				}
				else if (position == context.Length)
				{
					ExpModel.Exp = context + " " + selectedOption;
					ExpModel.ExpSelectionStart = ExpModel.Exp.Length;
				}
				else
				{
					ExpModel.Exp = context.Substring(0, position) + selectedOption + " " + context.Substring(position);
					ExpModel.ExpSelectionStart = position + selectedOption.Length;
				}
			}
			else
			{
				// A selection is replaced by the option.
				txtExp.SelectedText = selectedOption;
			}

			

			FindPara();

			ExpModel.OkEnabled = true;
		}

		/// <summary>
		/// Selects the first &lt;...&gt; placeholder, skipping "&lt;" that begins "&lt;=" or
		/// "&lt;&gt;". For "a &lt;= &lt;x&gt;", the "&lt;" at 2 is skipped, the next "&lt;" is at 5
		/// and "&gt;" at 7, so the selection is 5–7. Returns 0 when there is no placeholder.
		/// </summary>
		private int FindPara()
		{
			int nValSelStart=-1;
			int nValSelEnd=-1;

			string exp = ExpModel.Exp;

			nValSelStart = exp.IndexOf("<");

			while (nValSelStart > -1)
			{
				if (nValSelStart + 1 < exp.Length
					&& (exp.Substring(nValSelStart + 1, 1) == "=" || exp.Substring(nValSelStart + 1, 1) == ">"))
				{
					nValSelStart += 1;
				}
				else
				{
					break;
				}
				nValSelStart = exp.IndexOf("<", nValSelStart);
			}

			if (nValSelStart == -1)
			{
				return 0;
			}

			nValSelEnd = exp.IndexOf(">", nValSelStart);

			if (nValSelEnd == -1)
			{
				return 0;
			}

			ExpModel.ExpSelectionStart = nValSelStart;
			ExpModel.ExpSelectionEnd=nValSelEnd;

			return nValSelStart;
		}

		/// <summary>
		/// 去掉多余空格
		/// </summary>
		private string TrimStr(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return "";
			}

			// Line breaks are swapped for a marker so Trim strips only spaces at the ends and
			// keeps "\r\n" pairs there.
			return s.Replace("\r\n", "!@#$%^&").Trim().Replace("!@#$%^&", "\r\n");
		}
		#endregion

		#region 界面响应

		[RelayCommand]
		internal void Ok()
		{
			try
			{
				// Line breaks become spaces for the verifier. Blank text skips verification and
				// closes with an empty result.
				string sReplaced = ExpModel.Exp.Replace(Environment.NewLine, " ");
				if (sReplaced.Trim() != "")
				{
					string sErrPos = "";

					// A failed check keeps the dialog open; otherwise ExpIsFld and the base type
					// are updated by reference.
					if (!m_oExp.Verify((int)m_iResultType, sReplaced, ref sErrPos, ref m_bExpIsFld, ref m_iBaseType))
					{
						ShowErrorMessage(m_oExp.ErrDescription);
						return;
					}
				}

				// The stored result keeps its line breaks.
				m_sExp = TrimStr(ExpModel.Exp);

				//关闭当前窗口
				SendWinMessageOk("");

			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex.Message);
			}
		}

		[RelayCommand]
		void Verify()
		{
			string s = ExpModel.Exp;
			if (string.IsNullOrEmpty(s.Trim()))
			{
				return;
			}
			
			// The box is trimmed, but the untrimmed text s is what gets verified.
			ExpModel.Exp = TrimStr(ExpModel.Exp);


			string sErrPos = "";

			if (m_oExp.Verify((int)m_iResultType, s, ref sErrPos, ref m_bExpIsFld, ref m_iBaseType))
			{

				ShowInfoMessage(ResourceControl.LoadResString("2711", "验证通过"));
				// OK is enabled or disabled to match the result.
				ExpModel.OkEnabled = true;
			}
			else
			{
				ShowErrorMessage(m_oExp.ErrDescription);
				ExpModel.OkEnabled = false;
			}
		}

		[RelayCommand]
		void Cancel()
		{
			SendWinMessageCancel();
		}

		// +
		[RelayCommand]
		void btn1()
		{
			// Each operator button replaces the selection, or inserts at the caret, with the
			// operator preceded by a space.
			txtExp.SelectedText = " +";
		}
		// -
		[RelayCommand]
		void btn2()
		{
			txtExp.SelectedText = " -";
		}
		// *
		[RelayCommand]
		void btn3()
		{
			txtExp.SelectedText = " *";
		}
		// /
		[RelayCommand]
		void btn4()
		{
			txtExp.SelectedText = " /";
		}
		// ^
		[RelayCommand]
		void btn5()
		{
			txtExp.SelectedText = " ^";
		}
		// ()
		[RelayCommand]
		void btn6()
		{
			txtExp.SelectedText =" ()";
		}
		// =
		[RelayCommand]
		void btn7()
		{
			txtExp.SelectedText = " =";
		}
		//>
		[RelayCommand]
		void btn8()
		{
			txtExp.SelectedText = " >";
		}
		// >=
		[RelayCommand]
		void btn9()
		{
			txtExp.SelectedText = " >=";
		}
		// <
		[RelayCommand]
		void btn10()
		{
			txtExp.SelectedText = " <";
		}
		// <=
		[RelayCommand]
		void btn11()
		{
			txtExp.SelectedText = " <=";
		}
		//<>
		[RelayCommand]
		void btn12()
		{
			txtExp.SelectedText = " <>";
		}

		//形如
		[RelayCommand]
		void btn13()
		{
			txtExp.SelectedText = " "+ ResourceControl.LoadResString(6305,"形如");
		}
		//属于
		[RelayCommand]
		void btn14()
		{
			txtExp.SelectedText =" "+ ResourceControl.LoadResString(6309,"属于");
		}
		// 介于
		[RelayCommand]
		void btn15()
		{
			txtExp.SelectedText = " "+ ResourceControl.LoadResString(6304,"介于");
		}
		// ''
		[RelayCommand]
		void btn16()
		{
			txtExp.SelectedText = " ''";
		}
		// &
		[RelayCommand]
		void btn17()
		{
			txtExp.SelectedText = " & ";
		}
		// 并且
		[RelayCommand]
		void btn18()
		{
			// "And" and "or" start a new line before the keyword.
			txtExp.SelectedText = Environment.NewLine + " "+ ResourceControl.LoadResString(6306,"并且");
		}
		//或者
		[RelayCommand]
		void btn19()
		{
			txtExp.SelectedText = Environment.NewLine + " "+ ResourceControl.LoadResString(6307,"或者");
		}

		//不满足
		[RelayCommand]
		void btn20()
		{
			txtExp.SelectedText = " "+ ResourceControl.LoadResString(6308,"不满足");
		}
		#endregion
	}
}
