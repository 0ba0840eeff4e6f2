/*
 * WCF contract for the same InitializeConfiguration3 call. It differs from its sibling contracts
 * only in its interface name and the casing of its Action string.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AldeLin.Diagnostics
{
    [ServiceContract(Namespace = "urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions")]
    public interface IAldeLinFunctionsWindows
    {
        /// <summary>
        /// This Action writes Codeunit with a capital C.
        /// </summary>
        [OperationContract(Action = "urn:microsoft-dynamics-schemas/Codeunit/aldelinfunctions:InitializeConfiguration3")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        void InitializeConfiguration3(string _UserName, string _LanguageCode, int _PrevQueryID, string _DeviceID, string _SchemaID, int _IsOnLine, string initConfigXML, string _SaveFlowFilters);
    }
}
