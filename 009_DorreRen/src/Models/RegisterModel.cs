using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class RegisterModel : BaseModel
    {
        /// <summary>
        /// 사용자명
        /// </summary>
        [ObservableProperty]
        private string _UserName = "";
        /// <summary>
        /// 사업자번호
        /// </summary>
        [ObservableProperty]
        private string _UserNum = "";
        /// <summary>
        /// 무제한 결정
        /// </summary>
        [ObservableProperty]
        private bool _Unlimited = false;
        /// <summary>
        /// 클러스터 쓸지 말지
        /// </summary>
        [ObservableProperty]
        private bool _Cluster;
        /// <summary>
        /// Autocad, Pro, Solidwork 프로그램중 뭘 쓸지 체크
        /// </summary>
        [ObservableProperty]
        private int _Feature;
        /// <summary>
        /// feature는 3종이 다 쓸 수 있게 체크
        /// </summary>
        [ObservableProperty]
        private bool _AllChecked = false;
        /// <summary>
        /// Autocad 쓸지 안쓸지 체크
        /// </summary>
        [ObservableProperty]
        private bool _AutocadChecked = false;
        /// <summary>
        /// ProductDesignSuite 쓸지 안쓸지 체크
        /// </summary>
        [ObservableProperty]
        private bool _ProChecked = false;
        /// <summary>
        /// Solidworks쓸지 안쓸지 체크
        /// </summary>
        [ObservableProperty]
        private bool _SolidWorksChecked = false;
        /// <summary>
        /// 담당자
        /// </summary>
        [ObservableProperty]
        private string _Contact = "";
        /// <summary>
        /// 전화번호
        /// </summary>
        [ObservableProperty]
        private string _Tel = "";
        /// <summary>
        /// 팩스번호
        /// </summary>
        [ObservableProperty]
        private string _Fax = "";
        /// <summary>
        /// 이메일 주소
        /// </summary>
        [ObservableProperty]
        private string _Email = "";
        /// <summary>
        /// 주소
        /// </summary>
        [ObservableProperty]
        private string _Address = "";
        /// <summary>
        /// 우편번호
        /// </summary>
        [ObservableProperty]
        private string _ZipCode = "";
        /// <summary>
        /// 비고
        /// </summary>
        [ObservableProperty]
        private string _Remark = "";
    }
}
