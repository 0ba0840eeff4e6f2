/*
 * Root object of the saved application state: session, pages, message box and open modal dialogs.
 * Modal dialogs live in a dictionary that XmlSerializer skips, so they are written and read
 * through ModalDialogsProxy instead. Each getter lazily builds its side from the other.
 */
using System.Collections.Generic;
using AldeLin.Common.Utils;
using System.Xml.Serialization;
using AldeLin.Utils.Modal;

namespace AldeLin.State
{
    public class AppState
    {
        private Dictionary<int, ModalDialogState> _ModalDialogs;

        private DictionaryProxy<int, ModalDialogState> _ModalDialogsProxy;

        public SessionState Session { get; set; }

        public bool LoggedIn { get; set; }

        public PagesState Pages { get; set; }

        public MessageBoxState MessageBox { get; set; }

        [XmlIgnore]
        public Dictionary<int, ModalDialogState> ModalDialogs
        {
            get
            {
                // Built on first read: from the proxy when the serializer has set one, otherwise
                // as an empty dictionary.
                if (_ModalDialogs == null)
                {
                    _ModalDialogs = _ModalDialogsProxy == null ? 
                        new Dictionary<int, ModalDialogState>() : 
                        _ModalDialogsProxy.ToDictionary();
                }
                return _ModalDialogs;
            }
        }

        public DictionaryProxy<int, ModalDialogState> ModalDialogsProxy
        {
            get
            {
                if (_ModalDialogsProxy == null)
                {
                    _ModalDialogsProxy = new DictionaryProxy<int, ModalDialogState>(ModalDialogs);
                }
                return _ModalDialogsProxy;
            }
            set
            {
                _ModalDialogsProxy = value;
            }
        }
    }
}
