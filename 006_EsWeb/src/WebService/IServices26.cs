using System.ServiceModel;
using System.Xml;

namespace EsWeb.WebService
{
    // The SOAP contracts of /DataQuery.asmx, /UserManage.asmx and /DataUpload.asmx (Program.cs), written
    // from their implementations DataQuery26, UserManage26 and DataUpload26. The credential header
    // (header) is read by SoapMessageProcessor and ServiceOperationTuner in the same namespace.

    [ServiceContract(Namespace = "http://www.dormero.com/")]
    public interface IDataQuery26
    {
        [OperationContract]
        XmlDataDocument GetToDoListByLoginName(string db, string loginName, string outerFields, string orderBy);
        [OperationContract]
        XmlDataDocument GetToDoList(string db, string queryParams, string outerFields, string orderBy);
        [OperationContract]
        XmlDataDocument GetReportsByName(string db, string reportName, string queryParams, string outerFields, string orderBy, int perPage, int page);
        [OperationContract]
        XmlDataDocument GetReportData(string db, string rcId);
        [OperationContract]
        XmlDataDocument GetCanNewCaseTmpListByLoginName(string db, string loginName);
    }

    [ServiceContract(Namespace = "http://www.dormero.com/")]
    public interface IUserManage26
    {
        [OperationContract]
        string AddUser(string json);
        [OperationContract]
        string UpdateUser(string json);
        [OperationContract]
        string DeleteUser(string json);
        [OperationContract]
        string DisableUser(string json);
        [OperationContract]
        string EnableUser(string json);
    }

    [ServiceContract(Namespace = "http://www.dormero.com/")]
    public interface IDataUpload26
    {
        [OperationContract]
        string NewCase20(string db, string rtName, string file, ExcelType type);
    }
}
