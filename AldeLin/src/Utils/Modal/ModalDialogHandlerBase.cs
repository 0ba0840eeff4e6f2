namespace AldeLin.Utils.Modal
{
    using AldeLin.ViewModelController;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AldeLin.Model.Configuration;
    using AldeLin.Pages;
    using AldeLin.State;
    using AldeLin.List.Filter;
    using AldeLin.List.Sort;
    using AldeLin.List;
    using AldeLin.Barcode;

    /// <summary>
    /// Collections of data about a modal dialog.
    /// </summary>
    public abstract class ModalDialogHandlerBase
    {
        /// <summary>
        /// Per-dialog record. It stays in _Dialogs from ShowModalDialog until its close wrapper
        /// calls DestroyDialog. OtherInfo and ButtonAction are set after construction through their
        /// public setters.
        /// </summary>
        public class DialogInfo
        {
            /// <summary>
            /// Collection of predefined buttons shown in the window.
            /// </summary>
            public IList<ModalDialogButton> Buttons { get; private set; }

            /// <summary>
            /// Method that will be called when dialog is closed.
            /// </summary>
            public Action<bool> ClosedCallback { get; private set; }

            /// <summary>
            /// ControllerBase that will be executed when dialog is executed.
            /// </summary>
            public ControllerBase Controller { get; private set; }

            /// <summary>
            /// The owner of the modal dialog
            /// </summary>
            public object Owner { get; private set; }

            /// <summary>
            /// Title of modal dialog.
            /// </summary>
            public string Title { get; private set; }

            /// <summary>
            /// Specific data
            /// </summary>
            public object OtherInfo { get; set; }

            /// <summary>
            /// Action to perform when button is pressed
            /// </summary>
            public Action<ModalDialogButton> ButtonAction { get; set; }


            /// <summary>
            /// Lets create a DialogInfo.
            /// </summary>
            public DialogInfo(object owner, ControllerBase controller, string title, IList<ModalDialogButton> buttons, 
                Action<bool> closedCallback)
            {
                Owner = owner;
                Controller = controller;
                Title = title;
                Buttons = buttons;
                ClosedCallback = closedCallback;
            }

            public void Destroy()
            {
                // Controller must be non-null here. It is destroyed along with the dialog, so it
                // must not be reused after close.
                Controller.Destroy();
                Controller = null;

                if (Buttons != null)
                {
                    // Buttons are destroyed before the list is cleared. Afterwards Buttons is
                    // null, so every Get*Button method returns null.
                    foreach (var b in Buttons)
                    {
                        b.Destroy();
                    }

                    Buttons.Clear();
                    Buttons = null;
                }

                ClosedCallback = null;
                OtherInfo = null;
            }

            /// <summary>
            /// Return true if dialog has an accept/yes/apply button
            /// </summary>
            public bool HasAcceptButton
            {
                get
                {
                    return GetAcceptButton() != null;
                }
            }

            /// <summary>
            /// Return the accept/yes/apply button
            /// </summary>
            public ModalDialogButton GetAcceptButton()
            {
                if (Buttons == null)
                {
                    return null;
                }
                // If several buttons qualify, the first one in list order wins.
                return Buttons.FirstOrDefault(b => b.Type == ModalDialogButtonType.OK ||  
                    b.Type == ModalDialogButtonType.Apply || b.Type == ModalDialogButtonType.Yes); 
            }


            /// <summary>
            /// Return true if dialog has a cancel/no/close button
            /// </summary>
            public bool HasCancelButton
            {
                get
                {
                    return GetCancelButton() != null;
                }
            }

            /// <summary>
            /// Return the cancel/no/close button
            /// </summary>
            public ModalDialogButton GetCancelButton()
            {
                if (Buttons == null)
                {
                    return null;
                }
                // If several buttons qualify, the first one in list order wins.
                return Buttons.FirstOrDefault(b => b.Type == ModalDialogButtonType.Cancel ||
                    b.Type == ModalDialogButtonType.No || b.Type == ModalDialogButtonType.Close);
            }

            /// <summary>
            /// Return true if dialog has a reset button
            /// </summary>
            public bool HasResetButton
            {
                get
                {
                    return GetResetButton() != null;
                }
            }

            /// <summary>
            /// Return the reset button
            /// </summary>
            public ModalDialogButton GetResetButton()
            {
                if (Buttons == null)
                {
                    return null;
                }
                return Buttons.FirstOrDefault(b => b.Type == ModalDialogButtonType.Reset);
            }
        }

        /// <summary>
        /// Keeps track of which objects have created modal dialogs since several dialogs can co-exist.
        /// Like this: There is a sort dialog on top of a filter dialog. The sort dialog closes and destroys itself but we must not allow the
        /// filter dialog to close since it would close the sort dialog.
        /// </summary>
        private List<object> _Owners = new List<object>();

        /// <summary>
        /// Since List<T> can't hold null values substitute it with an object when owner is null.
        /// </summary>
        private object _NullOwner = new object();

        /// <summary>
        /// Holds the currently shown dialogs.
        /// </summary>
        protected List<DialogInfo> _Dialogs = new List<DialogInfo>();

        private PagesController _PagesController;

        #region Abstract method

        /// <summary>
        /// Clients must implement this method in order to show a specific dialog.
        /// </summary>
        protected abstract ICloseableDialog PresentModalDialog(DialogInfo dialogInfo, ModalDialogSize modalDialogSize,ModalDialogStyle modalDialogStyle, 
            bool isMessageBox);

        /// <summary>
        /// Clients must implement this method in order to hide the progressbar.
        /// </summary>
        public abstract void ShowHideGroupView(bool show);

        /// <summary>
        /// Clients must implement this method in order to re show current dialog.
        /// </summary>
        public abstract void ReShow();
        public abstract void Resize();
        #endregion

        /// <summary>
        /// Write-only. It is used to hand barcode input back to the page once the last dialog
        /// closes.
        /// </summary>
        public PagesController PagesController
        {
            set { _PagesController = value; }
        }

        /// <summary>
        /// Show a modal dialog.
        /// </summary>
        /// <param name="title">The title of the modal dialog.</param>
        /// <param name="controller">ViewModel that will be used to draw controls in dialog.</param>
        /// <param name="buttons">Buttons that will show in dialog.</param>
        /// <param name="modalDialogSize">Dialog size</param>
        /// <param name="modalDialogStyle">How to draw dialog</param>
        /// <param name="closedCallback">Method that will be called when dialog is closed.</param>
        public ICloseableDialog ShowModalDialog(string title, ControllerBase controller, List<ModalDialogButton> buttons,
            ModalDialogSize modalDialogSize = ModalDialogSize.Normal, ModalDialogStyle modalDialogStyle = ModalDialogStyle.AldeLinBlue, Action<bool> closedCallback = null, bool isMessageBox = false)
        {
            return ShowModalDialog(null, title, controller, buttons, modalDialogSize, modalDialogStyle, closedCallback, isMessageBox);
        }

        /// <summary>
        /// Show a modal dialog.
        /// </summary>
        /// <param name="owner">The owner of the modal dialog</param>
        /// <param name="title">The title of the modal dialog.</param>
        /// <param name="controller">ViewModel that will be used to draw controls in dialog.</param>
        /// <param name="buttons">Buttons that will show in dialog.</param>
        /// <param name="modalDialogSize">Dialog size</param>
        /// <param name="modalDialogStyle">How to draw dialog</param>
        /// <param name="closedCallback">Method that will be called when dialog is closed.</param>
        public ICloseableDialog ShowModalDialog(object owner, string title, ControllerBase controller, List<ModalDialogButton> buttons, 
            ModalDialogSize modalDialogSize, ModalDialogStyle modalDialogStyle, Action<bool> closedCallback = null, bool isMessageBox = false)
        {
            // An owner may have only one dialog at a time, and all null owners share one slot. A
            // refused request returns null, so callers must handle a null result. The owner list
            // is filled only through SetIsModalDialogShowing.
            if (IsAlreadyShowing(owner))
            {
                return null;
            }

            // A new dialog whose controller listens gets the barcode input; otherwise scanning
            // goes nowhere while it is shown.
            if (controller is IBarcodeListener)
            {
                BarcodeManager.SetBarcodeListener((IBarcodeListener)controller);
                if (controller is PageControllerBase)
                {
                    ((PageControllerBase)controller).SetBarcodeFocus();
                }
            }
            else
            {
                BarcodeManager.SetBarcodeListener(null);
            }

            // The closed callback handed to the dialog. It restores the barcode listener, runs the
            // caller's callback, then destroys the dialog.
            Action<bool> cb2 = b =>
                {
                    BarcodeManager.SetBarcodeListener(null);

                    // The closing dialog stays in _Dialogs until DestroyDialog runs below. So,
                    // when it is the topmost one, index Count - 2 is the dialog beneath it.
                    if (_Dialogs.Count > 1)
                    {
                        var ctrl = _Dialogs[_Dialogs.Count - 2].Controller;
                        if (ctrl is IBarcodeListener)
                        {
                            BarcodeManager.SetBarcodeListener((IBarcodeListener)ctrl);
                        }

                    }
                    else if (_PagesController != null)
                    {
                        // When the last dialog closes, scans go back to the page controller, if
                        // one was set.
                        BarcodeManager.SetBarcodeListener(_PagesController);
                    }

                    // The caller's callback runs before DestroyDialog, so it can still read the
                    // controller's state.
                    if (closedCallback != null)
                    {
                        closedCallback(b);
                    }

                    // The controller must still be in _Dialogs, otherwise First throws.
                    DestroyDialog(controller);
                };

            DialogInfo di = new DialogInfo(owner, controller, title, buttons, cb2);
            // The dialog is added before it is presented, so the subclass sees it as the topmost
            // entry.
            _Dialogs.Add(di);

            return PresentModalDialog(di, modalDialogSize, modalDialogStyle, isMessageBox);
        }

        /// <summary>
        /// Hide a dialog.
        /// Look in all open dialogs for a dialog with a specific controller and press its cancel button
        /// </summary>
        public virtual void HideModalDialog(ControllerBase controller)
        {
            DialogInfo dialogInfo = GetInfo(controller);
            if (dialogInfo != null)
            {
                // Pressing cancel through ButtonAction follows the same path as a user tap.
                // ButtonAction must be set whenever a cancel button exists.
                if (dialogInfo.HasCancelButton)
                {
                    dialogInfo.ButtonAction(dialogInfo.GetCancelButton());
                }

                if (dialogInfo.OtherInfo != null && dialogInfo.OtherInfo is ICloseableDialog)
                {
                    ((ICloseableDialog)dialogInfo.OtherInfo).CloseDialog();
                }
            }
        }

        private DialogInfo GetInfo(ControllerBase controller)
        {
            // Controllers are compared by reference, and the first match wins.
            return _Dialogs.FirstOrDefault(di => di.Controller == controller);
        }

        /// <summary>
        /// Returns true if there is a modal dialog showing that was created without an owner
        /// </summary>
        public bool IsModalDialogShowing
        {
            get
            {
                return _Owners.Contains(_NullOwner);
            }
        }

        /// <summary>
        /// Returns true if there is a modal dialog showing that was created by a owner 
        /// </summary>
        public bool IsAlreadyShowing(object owner)
        {
            owner = GetOwner(owner);
            return _Owners.Any(eachOwner => eachOwner == owner);
        }

        /// <summary>
        /// Call me when modal dialog is shown
        /// </summary>
        protected void SetIsModalDialogShowing(object owner)
        {
            // Each call adds one entry and each Reset removes one, so show and close calls must
            // pair up.
            _Owners.Add(GetOwner(owner));
        }

        /// <summary>
        /// Call me when modal dialog is closed
        /// </summary>
        protected void ResetIsModalDialogShowing(object owner)
        {
            _Owners.Remove(GetOwner(owner));
        }

        /// <summary>
        /// Substitutes a null owner
        /// </summary>
        private object GetOwner(object owner)
        {
            if (owner != null)
            {
                return owner;
            }
            return _NullOwner;
        }

        /// <summary>
        /// Forwards the change to every open dialog, in stack order, that is a PageControllerBase.
        /// </summary>
        public void OnOrientationChanged(MNOrientation orientation)
        {
            // We handle all open dialogs
            foreach (var di in _Dialogs)
            {
                if (di.Controller is PageControllerBase)
                {
                    ((PageControllerBase)di.Controller).OnOrientationChanged(orientation);
                }
            }
        }


        /// <summary>
        /// Keys are 1-based stack positions, with the bottom dialog as 1. Other controller types
        /// get no entry, which leaves gaps. The type checks run in order, so a controller matching
        /// more than one type gets the first state that matches.
        /// </summary>
        public IDictionary<int, ModalDialogState> GetState()
        {

            // Handle dialogs state
            Dictionary<int, ModalDialogState> modalDialogStates = new Dictionary<int, ModalDialogState>();
            for (int i = 0; i < _Dialogs.Count; i++)
            {
                var dlg = _Dialogs[i].Controller;

                if (dlg is FilterController)
                {
                    modalDialogStates[i + 1] = new FilterDialogState();
                    continue;
                }

                if (dlg is SortController)
                {
                    modalDialogStates[i + 1] = new SortDialogState();
                    continue;
                }

                if (dlg is ListController)
                {
                    var c = (ListController)dlg;
                    var l = new LookupListDialogState();
                    l.ListState = c.GetState();
                    // LookupParentInfo must be non-null for list dialogs.
                    l.FieldName = c.LookupParentInfo.FieldName;
                    l.RelationNo = c.LookupParentInfo.RelationNo;
                    modalDialogStates[i + 1] = l;
                    continue;
                }


            }
            return modalDialogStates;
        }

        protected void DestroyDialog(ControllerBase controller)
        {
            // Throws InvalidOperationException if the controller is not in the stack.
            var di = _Dialogs.First(d => d.Controller == controller);
            di.Destroy();
            _Dialogs.Remove(di);
        }

        /// <summary>
        /// Destroys every dialog without running closed callbacks or closing the shown views.
        /// </summary>
        public virtual void Destroy()
        {
            foreach (var di in _Dialogs)
            {
                di.Destroy();
            }

            _Dialogs.Clear();
        }

        public bool CloseTopMostDialog(ControllerBase controller, bool withAccept)
        {
            // Acts only when the controller is the topmost dialog and ButtonAction is set. Accept
            // means OK, Apply or Yes; otherwise Cancel, No or Close is used. False means nothing
            // was pressed, either because of those conditions or because the needed button is
            // missing.
            if (_Dialogs.Count > 0 && _Dialogs.Last().Controller == controller && _Dialogs.Last().ButtonAction != null)
            {
                if (withAccept)
                {
                    if (_Dialogs.Last().HasAcceptButton)
                    {
                        _Dialogs.Last().ButtonAction(_Dialogs.Last().GetAcceptButton());
                        return true;
                    }
                }
                else
                {
                    if (_Dialogs.Last().HasCancelButton)
                    {
                        _Dialogs.Last().ButtonAction(_Dialogs.Last().GetCancelButton());
                        return true;
                    }
                }
            }
            return false;
        }

        public bool PressResetButton(ControllerBase controller)
        {
            // Same rules as CloseTopMostDialog, but for the Reset button.
            if (_Dialogs.Count > 0 && _Dialogs.Last().Controller == controller && _Dialogs.Last().ButtonAction != null)
            {
                if (_Dialogs.Last().HasResetButton)
                {
                    _Dialogs.Last().ButtonAction(_Dialogs.Last().GetResetButton());
                    return true;
                }
            }
            return false;
        }
    }
}
