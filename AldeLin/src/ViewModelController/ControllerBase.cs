/*
 * Base for every screen controller. The constructor registers OnKeyEventOccured with the view, so
 * key events go through an optional barcode reader and then to the OnKeyUp, OnKeyDown and
 * OnKeyPressed overrides. The Show helpers share one pattern: create a view through the
 * ViewFactory, wrap it in a controller that fills it, and show the controller as a full-height
 * modal dialog. GetCommonMenuItems builds the shared menu from _HelpType, session shortcut
 * settings, connection state and platform behavior.
 */
using System;
using System.Collections.Generic;
using AldeLin.About;
using AldeLin.Barcode;
using AldeLin.Common.ViewModelController;
using AldeLin.Help;
using AldeLin.Information;
using AldeLin.Login;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Shortcut;
using AldeLin.Utils;
using AldeLin.Utils.Modal;

namespace AldeLin.ViewModelController
{
    public abstract class ControllerBase
    {
        private IViewBase _View;
        /// <summary>
        /// Used only in key handling. When the barcode reader consumes a key, a controller without
        /// text input reports it handled, and one with text input reports it unhandled.
        /// </summary>
        public virtual bool HasTextInput
        {
            get {
                return false;
            }
        }
        /// <summary>
        /// Drives GetCommonMenuItems. None hides Help, About this page and Logout. Sync keeps Help
        /// but hides About this page and the Sync item.
        /// </summary>
        protected AldeLin.Help.HelpType _HelpType = AldeLin.Help.HelpType.None;

        /// <summary>
        /// Returns false rather than throwing when no session exists yet.
        /// </summary>
        protected bool IsShortcutEnabled
        {
            get
            {
                if (SessionManager.Instance == null)
                    return false;
                return SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled;
            }
        }

        protected bool IsCloseWindowOnEnterEscEnabled
        {
            get
            {
                if (SessionManager.Instance == null)
                    return false;
                return SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled;
            }
        }
        public IViewBase View
        {
            get { return _View; }
            private set { _View = value; }
        }

        #region Constructors
        /// <summary>
        /// The view is stored before the key handler is registered. From then on, the view's
        /// HandleKeyEvent calls this controller's virtual OnKeyEventOccured, so subclass overrides
        /// receive every key event.
        /// </summary>
        public ControllerBase(IViewBase view)
        {
            View = view;
            View.SetOnKeyEventOccured(OnKeyEventOccured);
        }
        #endregion

        #region Menu build
        /// <summary>
        /// AboutController fills the view in its own constructor, so nothing more is needed before
        /// the dialog is shown.
        /// </summary>
        protected void ShowAbout()
        {
            IAboutView vm = MNPlatform.Inst.ViewFactory.CreateAboutView();
            AboutController ctrl = new AboutController(vm);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_ABOUT, ctrl, AldeLin.Utils.Modal.ModalDialogButtonListHelper.GetCloseButton(),
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// The checkbox starts from the saved DemoAttentionAccepted setting. When the dialog closes
        /// by any button, the current IsChecked value is saved first and then closeCallBack, if
        /// given, is invoked.
        /// </summary>
        protected void ShowInformation(Action closeCallBack)
        {
            IInformationView vm = MNPlatform.Inst.ViewFactory.CreateInformationView();
            vm.Init(SessionManager.Instance.SettingsByLogin.LoadSettingBool("DemoAttentionAccepted"),
                OnWebButtonClicked, OnEmailButtonClicked);
            ControllerWithViewBase ctrl = new ControllerWithViewBase(vm);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_ATTENTION, ctrl, AldeLin.Utils.Modal.ModalDialogButtonListHelper.GetCloseButton(),
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, (byButton) =>
                                                   {
                                                       SessionManager.Instance.SettingsByLogin.SaveSetting(
                                                           "DemoAttentionAccepted", vm.IsChecked);
                                                       if (closeCallBack != null) closeCallBack();
                                                   });
        }

        /// <summary>
        /// The view is initialised with the help type before it is wrapped and shown.
        /// </summary>
        protected void ShowHelp(HelpType type)
        {
            IHelpView vm = MNPlatform.Inst.ViewFactory.CreateHelpView();
            vm.Init(type);
            ControllerWithViewBase ctrl = new ControllerWithViewBase(vm);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_HELP, ctrl, AldeLin.Utils.Modal.ModalDialogButtonListHelper.GetCloseButton(),
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// OK and Cancel both delegate to SettingsController, which also receives closeAction and
        /// logoutAction. What happens on closing is therefore decided there, not here.
        /// </summary>
        protected void ShowSetting(Action<Action> closeAction, Action logoutAction)
        {
            ISettingsView view = MNPlatform.Inst.ViewFactory.CreateSettingsView();
            SettingsController ctrl = new SettingsController(view, closeAction, logoutAction);
            var buttons = new List<AldeLin.Utils.Modal.ModalDialogButton>();
            buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.OK, null, ()=>ctrl.OnOkClicked()));
            buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.Cancel, null, ()=>ctrl.OnCloseClicked()));
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_SETTINGS, ctrl, buttons,
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// An exact string comparison with one fixed server value, so a different port or host
        /// spelling does not count as the demo server.
        /// </summary>
        protected bool IsConnectedToDemoServer()
        {
            return SessionManager.Instance.LoginConfiguration.Server == "10.168.1.136:7047";
        }

        /// <summary>
        /// Both the id and the label flip with the current state: offline shows Go online, and
        /// online shows Go offline.
        /// </summary>
        protected MNMenuItem GetGoOfflineMenuItem()
        {
            return new MNMenuItem((ConnectionStateManager.Inst.IsOffline) ? "MENU_GO_ONLINE" : "MENU_GO_OFFLINE",
                (ConnectionStateManager.Inst.IsOffline)
                ? Strings.MENU_GO_ONLINE
                : Strings.MENU_GO_OFFLINE);
        }

        protected MNMenuItem GetSynchronizationMenuItem()
        {
            string menu_synq_txt = Strings.MENU_SYNC;
            // Appends " (!)" to the Sync label while a background sync error is flagged, for
            // example "Sync (!)".
            if (ConnectionStateManager.Inst.IsBGSyncError)
                menu_synq_txt += " (!)";
            return new MNMenuItem("MENU_SYNC",
                                       menu_synq_txt);
        }

        protected MNMenuItem GetSettingsMenuItem()
        {
            return new MNMenuItem("SETTINGS",
                                       Strings.MENU_SETTINGS);
        }

        protected MNMenuItem GetAboutMenuItem()
        {
            return new MNMenuItem("MENU_ABOUT",
                                       Strings.MENU_ABOUT);
        }

        protected MNMenuItem GetAttentionMenuItem()
        {
            return new MNMenuItem("MENU_ATTENTION",
                                       Strings.MENU_ATTENTION);
        }

        /// <summary>
        /// Returns null by default, so GetCommonMenuItems adds a favorite entry only when a
        /// subclass overrides this.
        /// </summary>
        protected virtual MNMenuItem GetFavoriteMenuItem()
        {
            return null;
        }

        /// <summary>
        /// Order is fixed: Help and About this page, Attention, About, Settings, Shortcut, Sync, Go
        /// offline/online, then Logout and Favorite. For example, with _HelpType None, no demo
        /// server, shortcuts off, a connection mode other than OnlineOffline and no full menu, the
        /// result is About, Settings, Sync.
        /// </summary>
        protected List<MNMenuItem> GetCommonMenuItems()
        {
            List<MNMenuItem> menuItemList = new List<MNMenuItem>();
            if (_HelpType != AldeLin.Help.HelpType.None) {
                menuItemList.Add(new MNMenuItem("MENU_HELP",
                                                Strings.MENU_HELP));                
                if (_HelpType != AldeLin.Help.HelpType.Sync)
                {
                    menuItemList.Add(new MNMenuItem("MENU_ABOUT_THIS_PAGE",
                        Strings.ABOUT_THIS_PAGE));                    
                }
            }
            if (IsConnectedToDemoServer())
            {
                menuItemList.Add(GetAttentionMenuItem());
            }
            menuItemList.Add(GetAboutMenuItem());
            menuItemList.Add(GetSettingsMenuItem());
            // Unlike IsShortcutEnabled, this reads SessionManager.Instance without a null check,
            // so building the menu needs an active session.
            if (SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled)
                menuItemList.Add(new MNMenuItem("MENU_SHORTCUT",
                                                Strings.MENU_SHORTCUT));
            if (_HelpType != AldeLin.Help.HelpType.Sync)
            {
                menuItemList.Add(GetSynchronizationMenuItem());

            }
            // The Go offline/online entry is offered only when the connection mode allows
            // switching between online and offline.
            if (ConnectionStateManager.Inst.ConnectionMode ==
                ConnectionMode.OnlineOffline)
                menuItemList.Add(GetGoOfflineMenuItem());
            // Logout and Favorite are added only on platforms that show the full menu on a page,
            // and Logout also requires a help type other than None.
            if (MNPlatform.Inst.PlatformBehavior.FullMenuOnPage)
            {
                if (_HelpType != AldeLin.Help.HelpType.None)
                {
                    menuItemList.Add(new MNMenuItem("MENU_LOGOUT",
                        Strings.LOG_OUT_TEXT));
                }
                MNMenuItem favItem = GetFavoriteMenuItem();
                if (favItem != null) menuItemList.Add(favItem);
            }
            return menuItemList;
        }
        #endregion

        public virtual void OnReShow()
        {
        }

        /// <summary>
        /// Shared by AboutController and ShowInformation, which pass these two handlers to their
        /// views as button actions.
        /// </summary>
        public void OnWebButtonClicked()
        {
            MNPlatform.Inst.ExtraActionHelper.ShowWebSite(Strings.ATTENTION_WEB);
        }

        public void OnEmailButtonClicked()
        {
            MNPlatform.Inst.ExtraActionHelper.SendEmail(Strings.ATTENTION_EMAIL);
        }

        #region Key handling
        /// <summary>
        /// Ok and Cancel shortcuts work when either shortcuts or close-on-Enter/Esc are enabled,
        /// and close the top dialog with true or false. Reset works only with shortcuts enabled.
        /// For example, with just close-on-Enter/Esc on, the Ok key closes the dialog, but Reset
        /// returns false.
        /// </summary>
        public virtual bool OnKeyUp(int key)
        {
            if (SessionManager.Instance!=null && 
                (SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled || SessionManager.Instance.ShortcutSettingsManager.CloseWindowOnEnterEscEnabled))
            {
                GlobalShortcut? shortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);
                if (shortcut != null) 
                {
                    if (shortcut == GlobalShortcut.Ok)
                        return MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(this, true);
                    if (shortcut == GlobalShortcut.Cancel)
                        return MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(this, false);
                    if (SessionManager.Instance.ShortcutSettingsManager.ShortcutEnabled == false)
                        return false;
                    if (shortcut == GlobalShortcut.Reset)
                        return MNPlatform.Inst.ModalDialogHandler.PressResetButton(this);                    
                }
            }
            return false;
        }

        public virtual bool OnKeyDown(int key)
        {
            return false;
        }

        protected virtual bool OnKeyPressed(int key)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// The keyboard barcode reader gets the event first, but only in character mode, with a
        /// reader present, and when this controller implements IBarcodeListener. Otherwise the
        /// event goes straight to the type dispatch below.
        /// </summary>
        protected virtual bool OnKeyEventOccured(MNKeyEventData keyEventData)
        {
            Utils.Trace.LogDebug("ControllerBase::OnKeyEventOccured Type: " + keyEventData.EventType + ", KeyCode = " + keyEventData.KeyCode);
            bool handled = false;
            if (BarcodeManager.IsCharacterMode
                && BarcodeManager.ReaderInstance != null && this is IBarcodeListener)
            {
                //First of all we give a chance to keyboard reader to handle the key event.
                handled = BarcodeManager.KeyboardReaderInstance.HandleKeyEvent(keyEventData);

                if (handled && HasTextInput == false)
                    return handled;
        }

            // Reached only by a controller with text input whose key the reader consumed. It
            // returns false without dispatching the key to the handlers below.
            if (handled)
                return false;

            // Each event type goes to its own virtual handler, and any other type returns false.
            if (keyEventData.EventType == MNKeyEventType.KeyUp)
            {
                return OnKeyUp(keyEventData.KeyCode);
            }
            if (keyEventData.EventType == MNKeyEventType.KeyDown)
            {
                return OnKeyDown(keyEventData.KeyCode);
            }
            if (keyEventData.EventType == MNKeyEventType.KeyPress)
            {
                return OnKeyPressed(keyEventData.KeyCode);
            }

            return false;
        }

        /// <summary>
        /// Init must run after construction and before showing, because the ShortcutController
        /// constructor does not take the page type or card page.
        /// </summary>
        protected void ShowShortcut(ShortcutPageType type, AldeLin.Model.Configuration.Page cardPage)
        {
            IShortcutView vm = MNPlatform.Inst.ViewFactory.CreateShortcutView();
            ShortcutController ctrl = new ShortcutController(vm);
            ctrl.Init(type, cardPage);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_SHORTCUT, ctrl, AldeLin.Utils.Modal.ModalDialogButtonListHelper.GetCloseButton(),
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// AboutThisPageController looks up the web service URL through the SOAP caller in its
        /// constructor, so that lookup finishes before the dialog appears.
        /// </summary>
        protected void ShowAboutThisPage(AldeLin.Model.Configuration.Page page)
        {
            IAboutThisPageView vm = MNPlatform.Inst.ViewFactory.CreateAboutThisPageView();
            AboutThisPageController ctrl = new AboutThisPageController(vm, page);
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.ABOUT_THIS_PAGE, ctrl, AldeLin.Utils.Modal.ModalDialogButtonListHelper.GetCloseButton(),
                                               ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue);
        }

        /// <summary>
        /// Empty hook; subclasses override it to release their own resources.
        /// </summary>
        public virtual void Destroy()
        {
        }
    }
}
