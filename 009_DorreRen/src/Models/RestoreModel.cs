using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
  public partial class RestoreModel : BaseModel
  {
    /// <summary>
    /// 비밀번호
    /// </summary>
    [ObservableProperty]
    private string _Password = "";

    /// <summary>
    /// 백업 초기화 메세지 Label
    /// </summary>
    [ObservableProperty]
    private string _LblBackUp = "";

    /// <summary>
    /// 백업 체크박스 - DB 체크
    /// </summary>
    [ObservableProperty]
    private bool _BackupDBChecked;

    /// <summary>
    /// Unlike the other flags here, this one starts false, so the control bound to it stays hidden
    /// until the view model sets it to true. The [ObservableProperty] generator turns this field
    /// into a public DbOnServerVisible property that raises change notifications, and bindings must
    /// use that property name rather than the field.
    /// </summary>
    [ObservableProperty]
    private bool _DbOnServerVisible;

    /// <summary>
    /// 백업경로 저장 선택 버튼
    /// </summary>
    [ObservableProperty]
    private bool _BtnDBPathEnabled = true;

    /// <summary>
    /// 백업경로 저장 선택 버튼
    /// </summary>
    [ObservableProperty]
    private bool _BtnFilePathEnabled;

    /// <summary>
    /// 백업 경로 불러오기 허용 여부
    /// </summary>
    [ObservableProperty]
    private bool _TxtFilePathEnabled;

    /// <summary>
    /// 백업 경로 불러오기 허용 여부
    /// </summary>
    [ObservableProperty]
    private bool _TxtDBPathEnabled = true;

    /// <summary>
    /// 백업 체크박스 - 파일 체크
    /// </summary>
    [ObservableProperty]
    private bool _BackUpFileChecked;

    /// <summary>
    /// 백업 체크박스 - 파일 체크
    /// </summary>
    [ObservableProperty]
    private bool _BackUpFileEnabled = true;

    /// <summary>
    /// 백업 경로
    /// </summary>
    [ObservableProperty]
    private string _DBPath = "";

    /// <summary>
    /// 백업 경로
    /// </summary>
    [ObservableProperty]
    private string _FilePath = "";

    /// <summary>
    /// 백업 진행
    /// </summary>
    [ObservableProperty]
    private bool _BtnRestoreDBEnabled;

    /// <summary>
    /// 백업 초기화 메세지 Label
    /// </summary>
    [ObservableProperty]
    private string _LblRestore = "";

    /// <summary>
    /// 경로 설정 Enable 여부
    /// </summary>
    [ObservableProperty]
    private bool _TxtRestoreDBEnabled = true;

    /// <summary>
    /// 경고 문구 프린트
    /// </summary>
    [ObservableProperty]
    private bool _LblAttentionVisible;

    /// <summary>
    /// Strings in this model start as "" rather than null, so bound text boxes and labels show
    /// nothing instead of failing on a null value. Assign through the generated ProInfo property,
    /// not the field, or the view will not be notified of the change.
    /// </summary>
    [ObservableProperty]
    private string _ProInfo = "";

    /// <summary>
    /// 불러올 경로
    /// </summary>
    [ObservableProperty]
    private string _RestoreDBPath = "";

    /// <summary>
    /// 백업 체크박스 - 파일 체크
    /// </summary>
    [ObservableProperty]
    private bool _RestoreFileChecked;

    /// <summary>
    /// 백업 경로
    /// </summary>
    [ObservableProperty]
    private string _RestoreFilePath = "";

    /// <summary>
    /// 폴더 경로 선택 버튼
    /// </summary>
    [ObservableProperty]
    private bool _BtnRestoreFileEnable;

    /// <summary>
    /// 탭 선택된 인덱스
    /// </summary>
    [ObservableProperty]
    private int _TabSelectedIndex;

    /// <summary>
    /// 탭 Visible
    /// </summary>
    [ObservableProperty]
    private bool _TabItem0Visible;

    /// <summary>
    /// 탭 Visible
    /// </summary>
    [ObservableProperty]
    private bool _TabItem1Visible;

    /// <summary>
    /// 탭 Visible
    /// </summary>
    [ObservableProperty]
    private bool _TabItem2Visible;

    /// <summary>
    /// 탭 Visible
    /// </summary>
    [ObservableProperty]
    private bool _TabItem3Visible;

    /// <summary>
    /// 탭 Visible
    /// </summary>
    [ObservableProperty]
    private bool _TabItem4Visible;

    /// <summary>
    /// 이전 버튼 Visible
    /// </summary>
    [ObservableProperty]
    private bool _BtnPrevVisible;

    /// <summary>
    /// 이전 버튼 Enabled
    /// </summary>
    [ObservableProperty]
    private bool _BtnPrevEnabled = true;

    /// <summary>
    /// 다음 버튼 Enabled
    /// </summary>
    [ObservableProperty]
    private bool _BtnNextEnabled = true;

    /// <summary>
    /// Text Title
    /// </summary>
    [ObservableProperty]
    private string _BtnNextContent = "";

    /// <summary>
    /// 취소버튼 Enabled
    /// </summary>
    [ObservableProperty]
    private bool _BtnCancelEnabled = true;
  }
}
