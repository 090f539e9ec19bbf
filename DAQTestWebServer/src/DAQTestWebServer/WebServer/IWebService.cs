/*
 * Declares a WCF REST contract in which each operation answers an HTTP GET whose path matches its
 * UriTemplate. Operations return JSON-serialized objects, raw streams or hand-built messages, and
 * any other path falls through to the catch-all file handler.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;


namespace DAQTestWebServer.WebServer
{
    // 注意: 使用“重构”菜单上的“重命名”命令，可以同时更改代码和配置文件中的接口名“IWebService”。
    [ServiceContract]
    public interface IWebService
    {
        /// <summary>
        /// WCF converts the val query value to the int parameter before the method is called.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "data?val={value}", ResponseFormat = WebMessageFormat.Json)]
        List<string> GetData(int value);
        /// <summary>
        /// With a Stream return and a bare body, the stream's bytes are sent as the response body
        /// without a wrapper.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "dataFile", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream DownloadFile();

        [OperationContract]
        [WebGet(UriTemplate = "dataPack", ResponseFormat = WebMessageFormat.Json)]
        CompositeType GetDataUsingDataContract();

        /// <summary>
        /// A Message return is sent as the method builds it, not serialized by WCF.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "customJson", BodyStyle = WebMessageBodyStyle.Bare)]
        Message GetCustomJson();

        [OperationContract]
        [WebGet(UriTemplate = "GetDashboradData", ResponseFormat = WebMessageFormat.Json)]
        Message GetDashboradData();

        /// <summary>
        /// WCF parses the start and end query values into DateTime arguments.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetDashboradReport?start={start}&end={end}", ResponseFormat = WebMessageFormat.Json)]
        Message GetDashboradReport(System.DateTime start, System.DateTime end);

        [OperationContract]
        [WebGet(UriTemplate = "GetDashboradCsv?start={start}&end={end}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetDashboradCsv(System.DateTime start, System.DateTime end);

        /// <summary>
        /// The catch-all template serves static files for any path not matched by a more specific
        /// template. Declared last: Mono's WCF takes the first operation whose template matches.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "*")]
        Stream Files();
    }
}
