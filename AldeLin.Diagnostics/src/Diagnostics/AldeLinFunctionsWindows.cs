/*
 * Reports the caller's network identity for a service request. InitializeConfiguration3 calls
 * TraceRequestInfo, which reads the remote endpoint of the current operation's incoming message.
 * It then resolves that IP to a MAC address through a Windows ARP request, logs the text and
 * throws it as an exception, so the call never returns normally.
 */
using AldeLin.Utils;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.InteropServices;
using System.Net;

namespace AldeLin.Diagnostics
{
    public class AldeLinFunctionsWindows : IAldeLinFunctionsWindows
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        public void InitializeConfiguration3(string _UserName, string _LanguageCode, int _PrevQueryID, string _DeviceID
                                   , string _SchemaID, int _IsOnLine, string initConfigXML, string _SaveFlowFilters)
        {
            TraceRequestInfo();
        }

        public static void TraceRequestInfo()
        {
            string result = "";

            MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
            // If no remote endpoint property is present, the result stays empty and an empty
            // message is still logged and thrown.
            RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

            if (endpoint != null)
            {
                result += "Your IP address is : " +  endpoint.Address
                          + "\nYour MAC addess is: " + GetMacUsingARP(endpoint.Address);
            }

            Trace.LogInfo(result);

            throw new System.Exception(result);
        }

        public static string GetMacUsingARP(string IPAddr)
        {
            try
            {
                IPAddress IP = IPAddress.Parse(IPAddr);
                byte[] macAddr = new byte[6];
                uint macAddrLen = (uint)macAddr.Length;
                // SendARP returns zero on success and rewrites macAddrLen to the number of bytes
                // it filled.
                if (SendARP((int)IP.Address, 0, macAddr, ref macAddrLen) != 0)
                    return "ARP command failed";

                // Each byte becomes two lowercase hex digits joined by colons, for example six
                // bytes giving "00:1a:2b:3c:4d:5e".
                string[] str = new string[(int)macAddrLen];
                for (int i = 0; i < macAddrLen; i++)
                    str[i] = macAddr[i].ToString("x2");
                return string.Join(":", str);
            }
            catch (System.Exception er)
            {
                return er.ToString();
            }

        }
    }
}
