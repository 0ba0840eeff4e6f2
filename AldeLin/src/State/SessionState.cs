/*
 * Serializable snapshot of the login session: offline flag, connection mode, login configuration,
 * general setting and user info pairs. User infos sit in a dictionary that XmlSerializer skips, so
 * they travel through UserInfosProxy, and each getter creates its side lazily from the other.
 */
using System.Collections.Generic;
using AldeLin.Utils;
using AldeLin.Common.Utils;
using AldeLin.WebService;
using System.Xml.Serialization;
using AldeLin.Model.Configuration;
using System.Linq;
using AldeLin.Login;

namespace AldeLin.State
{
    public class SessionState
    {
        private Dictionary<string, string> _UserInfos;

        private DictionaryProxy<string, string> _UserInfosProxy;

        public bool IsOffline { get; set; }

        public CurrentConnectionMode CurrentConnectionMode { get; set; }

        [XmlIgnore]
        public Dictionary<string, string> UserInfos
        {
            get
            {
                if (_UserInfos == null)
                {
                    _UserInfos = _UserInfosProxy == null ? new Dictionary<string, string>() : _UserInfosProxy.ToDictionary();
                }
                return _UserInfos;
            }
        }

        public DictionaryProxy<string, string> UserInfosProxy
        {
            get
            {
                if (_UserInfosProxy == null)
                {
                    // On save, the proxy wraps UserInfos, and reading UserInfos here creates it
                    // empty if nothing was set yet.
                    _UserInfosProxy = new DictionaryProxy<string, string>(UserInfos);
                }
                return _UserInfosProxy;
            }
            set
            {
                _UserInfosProxy = value;
            }
        }

        public LoginConfiguration LoginConfiguration { get; set; }

        public GeneralSetting GeneralSetting { get; set; }
    }
}
