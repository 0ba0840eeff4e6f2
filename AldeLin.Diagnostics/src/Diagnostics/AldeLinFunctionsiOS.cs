/*
 * Each initialization call ignores its arguments and delegates to the Windows request trace, which
 * always throws after logging.
 */
namespace AldeLin.Diagnostics
{
    public class AldeLinFunctionsiOS : IAldeLinFunctionsiOS
    {
        public void InitializeConfiguration3(string _UserName, string _LanguageCode, int _PrevQueryID, string _DeviceID
                                                            , string _SchemaID, int _IsOnLine, string initConfigXML, string _SaveFlowFilters)
        {
            AldeLinFunctionsWindows.TraceRequestInfo();
        }
    }
}
