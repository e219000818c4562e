using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class SmsModel: BaseModel
    {
        /// <summary>
        /// 仅用于控制整个mvvm模式，非前端控件
        /// </summary>
        [ObservableProperty] private bool _IfUse;
        /// <summary>
        /// 以60为选定下标时，才可见。
        /// 当以60为选定下标时，这是对应免登录开关，
        /// 也要为选定状态
        /// </summary>
        [ObservableProperty] private bool _SmsLoginChecked;
        /// <summary>
        /// tab 选择,
        /// 该属性，实际并未使用
        /// </summary>
        [ObservableProperty] private int _TabSelectedIndex;
        /// <summary>
        /// 以1为选定下标时，modem才可见.
        /// 当以53为选定下标时，这是对应GSM编码开关，
        /// 实际不显示，GSM编码恒启用。
        /// </summary>
        [ObservableProperty] private bool _SmsModemVisible;
        /// <summary>
        /// 下标为60，60之后的所有值，全都要显示
        /// </summary>
        [ObservableProperty] private bool _SmsPlatformVisible;
        /// <summary>
        /// 是否显示接收面板，与运营商无关，属于SMS自身的DAM的特性。
        /// 下标为：55, 58, 60
        /// </summary>
        [ObservableProperty] private bool _ReceiveVisible;
        /// <summary>
        /// 当 选定下标 为60时，才可见。
        /// 无论显示与否，除53外，全部关闭，并强制为GSM编码。
        /// </summary>
        [ObservableProperty] private bool _EncodeUrlChecked;
        /// <summary>
        /// 当以53为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _Url = "";
        /// <summary>
        /// 当以53为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _SuccessFlag = "";
        /// <summary>
        /// 当以53为选定下标时才可见
        /// </summary>
        [ObservableProperty] private bool _ModemGSMChecked;
        /// <summary>
        /// 当以54为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _SMSCCode = "";
        /// <summary>
        /// 当以54为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _RegionCode = "";
        /// <summary>
        /// 当以55为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _Space = "";
        /// <summary>
        /// 当以55、56为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _MaxNum = "";
        /// <summary>
        /// tab 保活时间
        /// </summary>
        [ObservableProperty] private bool _KeepTimeChecked;       
        /// <summary>
        /// 当以56为选定下标时才可见
        /// </summary>
        [ObservableProperty] private ComboBoxKeyValue? _SmsSenderTypeListSelected;
        /// <summary>
        /// 当以57、58为选定下标时才可见
        /// </summary>
        [ObservableProperty] private ComboBoxKeyValue? _SpeedListSelected;
        /// <summary>
        /// 当以57、58为选定下标时才可见
        /// </summary>
        [ObservableProperty] private ComboBoxKeyValue? _PortListSelected;
        /// <summary>
        /// 当以55为选定下标时才可见
        /// </summary>
        [ObservableProperty] private ComboBoxKeyValue? _KeepTimeUnitListSelected;
        /// <summary>
        /// 当以55为选定下标时才可见
        /// </summary>
        [ObservableProperty] private string? _KeepTime = "";
        /// <summary>
        /// test按钮总是启用，只有初始化时禁用
        /// </summary>
        [ObservableProperty] private bool _InitTestEnabled = true;
        /// <summary>
        /// 短信接收的消息文本，总是需要合法赋有值
        /// </summary>
        [ObservableProperty] private string? _RecvedText = "";
        /// <summary>
        /// 只有发送接受都有了效消息，才启用
        /// </summary>
        [ObservableProperty] private bool _BtnSendSMCEnabled = true;
        /// <summary>
        /// 总是要求必须有内容
        /// </summary>
        [ObservableProperty] private string? _Msg = "";
        /// <summary>
        /// 短信接收的电话号码，总是需要合法赋有值。
        /// </summary>
        [ObservableProperty] private string? _RecPhone = "";
        /// <summary>
        /// tab 短信平台，短信发送方式
        /// </summary>
        [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _SmsSenderTypeList = new ();
        /// <summary>
        /// tab 短信平台，接收短信波特率
        /// </summary>
        [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _SpeedList = new();
        /// <summary>
        /// tab 短信平台，接收短信端口号
        /// </summary>
        [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _PortList = new();
        /// <summary>
        /// 包含：秒、分
        /// </summary>
        [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _KeepTimeUnitList = new();



        /// <summary>
        /// The constructor adds nothing, so a new instance holds only the field initializers: every
        /// text field starts as an empty string rather than null, the four option lists start
        /// empty, and each list's selected item stays null until it is set. Code reading a
        /// selection must allow for null until the lists are filled and an entry is chosen. The
        /// test and send buttons start enabled, and every other flag starts false, so the modem,
        /// platform and receive panels are hidden until the corresponding flags are set. Each
        /// private field marked ObservableProperty becomes a public property generated by
        /// CommunityToolkit.Mvvm, which is why the class must stay partial. Bindings have to assign
        /// through those generated properties, not the underscore fields, or change notifications
        /// are never raised and the screen stops following the state.
        /// </summary>
        public SmsModel()
        {

        }
    }
}
