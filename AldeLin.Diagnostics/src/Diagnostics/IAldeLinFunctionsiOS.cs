using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AldeLin.Diagnostics
{
    /// <summary>
    /// WCF contract for the configuration call. The namespace and Action strings must match the
    /// server's codeunit SOAP schema exactly, and this one uses a lowercase aldelinfunctions
    /// segment.
    /// </summary>
    [ServiceContract(Namespace = "urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions")]
    public interface IAldeLinFunctionsiOS
    {
        [OperationContract(Action = "urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions:InitializeConfiguration3")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        void InitializeConfiguration3(string _UserName, string _LanguageCode, int _PrevQueryID, string _DeviceID, string _SchemaID, int _IsOnLine, string initConfigXML, string _SaveFlowFilters);
    }
}
