/*
 * WCF contract through which a client calls the server codeunit's InitializeConfiguration3
 * operation. All eight arguments are sent wrapped in one request element, and nothing is returned.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AldeLin.Diagnostics
{
    [ServiceContract(Namespace = "urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions")]
    public interface IAldeLinFunctionsAndroid
    {
        /// <summary>
        /// This Action writes the codeunit path segment in lowercase.
        /// </summary>
        [OperationContract(Action = "urn:microsoft-dynamics-schemas/codeunit/aldelinfunctions:InitializeConfiguration3")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        void InitializeConfiguration3(string _UserName, string _LanguageCode, int _PrevQueryID, string _DeviceID, string _SchemaID, int _IsOnLine, string initConfigXML, string _SaveFlowFilters);
    }
}
