/*
 * Defines dialog buttons and ready-made button lists for modal dialogs. A button's Type picks its
 * caption from the localized Strings; the type Other takes its caption from the text given to
 * ModalDialogButtonText instead. Action and NoCloseAction hold the delegates the dialog handler
 * works with, and Destroy clears both. ModalDialogButtonListHelper builds the common sets as new
 * lists in display order, with the confirming button first.
 */
namespace AldeLin.Utils.Modal
{
    using System;
    using System.Collections.Generic;

    using AldeLin.Resources.Strings;

    public enum ModalDialogButtonType
    {
        OK,
        Cancel,
        /// <summary>
        /// Shows the same caption as Cancel; as a separate value, code that checks Type can tell
        /// the two apart.
        /// </summary>
        BarcodeCancel,
        Yes,
        No,
        Apply,
        Close,
        /// <summary>
        /// The only value with no fixed caption; its Text comes from _Text.
        /// </summary>
        Other,
        Reset,
        Now
    }

    public abstract class ModalDialogButton
    {
        /// <summary>
        /// Read by Text only when Type is Other; it is set only by the ModalDialogButtonText
        /// constructors that take a string, and stays null otherwise.
        /// </summary>
        protected string _Text;

        public ModalDialogButton(ModalDialogButtonType type)
        {
            this.Type = type;
        }

        public ModalDialogButton(ModalDialogButtonType type, Action action)
            : this(type)
        {
            this.Action = action;
        }

        /// <summary>
        /// Chains through the other two constructors, so Type, Action and NoCloseAction are all
        /// set; buttons built without these arguments keep null delegates.
        /// </summary>
        public ModalDialogButton(ModalDialogButtonType type, Action action, Func<bool> noCloseAction)
            : this(type, action)
        {
            this.NoCloseAction = noCloseAction;
        }

        public ModalDialogButtonType Type { get; private set; }

        public Action Action { get;  private set; }

        /// <summary>
        /// Null unless a constructor that takes it was used.
        /// </summary>
        public Func<bool> NoCloseAction { get; private set; }

        public string Text
        {
            get
            {
                // Example: Type BarcodeCancel returns CANCEL_BUTTON_TEXT, the same as Cancel, and
                // Type Now returns CURRENT_BUTTON_TEXT.
                switch (Type)
                {
                    case ModalDialogButtonType.OK:
                        return Strings.OK_BUTTON_TEXT;
                    case ModalDialogButtonType.Cancel:
                        return Strings.CANCEL_BUTTON_TEXT;
                    case ModalDialogButtonType.BarcodeCancel:
                        return Strings.CANCEL_BUTTON_TEXT;
                    case ModalDialogButtonType.Yes:
                        return Strings.YES_BUTTON_TEXT;
                    case ModalDialogButtonType.No:
                        return Strings.NO_BUTTON_TEXT;
                    case ModalDialogButtonType.Apply:
                        return Strings.APPLY_BUTTON_TEXT;
                    case ModalDialogButtonType.Close:
                        return Strings.CLOSE_BUTTON_TEXT;
                    case ModalDialogButtonType.Reset:
                        return Strings.RESET_BUTTON_TEXT;
                    case ModalDialogButtonType.Now:
                        return Strings.CURRENT_BUTTON_TEXT;
                    default:
                        // Every named type except Other has its own case, so Other lands here; a
                        // button of type Other without supplied text returns null.
                        return _Text;
                }
            }
        }

        /// <summary>
        /// Drops both delegates so the button no longer refers to their targets; Type and caption
        /// remain usable.
        /// </summary>
        public void Destroy()
        {
            this.Action = null;
            this.NoCloseAction = null;
        }
    }

    public static class ModalDialogButtonListHelper
    {
        public static List<ModalDialogButton> GetOKButton(Action okAction)
        {
            // Each helper returns a new list, so callers may change it without affecting other
            // dialogs.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.OK, okAction) };
        }

        public static List<ModalDialogButton> GetCloseButton()
        {
            // Close and Cancel buttons built here carry no action.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.Close) };
        }
        
        public static List<ModalDialogButton> GetCancelButton()
        {
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.Cancel) };
        }

        public static List<ModalDialogButton> GetOKCancelButtons(Action okAction)
        {
            // Only OK carries an action; Cancel has none.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.OK, okAction), new ModalDialogButtonRound(ModalDialogButtonType.Cancel) };
        }

        public static List<ModalDialogButton> GetOKCancelButtons(Action okAction, Action cancelAction)
        {
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.OK, okAction), new ModalDialogButtonRound(ModalDialogButtonType.Cancel, cancelAction) };
        }
		
        public static List<ModalDialogButton> GetOKCancelButtons(Action okAction, Func<bool> noCloseAction)
        {
            // The noCloseAction goes only to the OK button; Cancel carries neither delegate.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.OK, okAction, noCloseAction), new ModalDialogButtonRound(ModalDialogButtonType.Cancel) };
        }


        public static List<ModalDialogButton> GetYesNoButtons(Action okAction)
        {
            // okAction is attached to Yes; No carries no action.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.Yes, okAction), new ModalDialogButtonRound(ModalDialogButtonType.No) };
        }
		
		public static List<ModalDialogButton> GetApplyCancelButtons(Action okAction)
        {
            // okAction is attached to Apply, which comes first; Cancel follows with no action.
            return new List<ModalDialogButton>() { new ModalDialogButtonRound(ModalDialogButtonType.Apply, okAction), new ModalDialogButtonRound(ModalDialogButtonType.Cancel) };
        }
    }

    public class ModalDialogButtonRound : ModalDialogButton
    {
        public ModalDialogButtonRound(ModalDialogButtonType type, Action action)
            : base(type, action)
        { }

        /// <summary>
        /// Passes a null action explicitly, which gives the same result as the two-argument base
        /// constructor.
        /// </summary>
        public ModalDialogButtonRound(ModalDialogButtonType type)
            : base(type, null)
        { }
		
		public ModalDialogButtonRound(ModalDialogButtonType type, Action action, Func<bool> noCloseAction)
            : base(type, action, noCloseAction)
        { }
    }

    public class ModalDialogButtonText : ModalDialogButton
    {
        /// <summary>
        /// Fixes Type to Other, so Text returns the supplied string instead of a localized caption.
        /// </summary>
        public ModalDialogButtonText(string text, Action action, Func<bool> noCloseAction)
            : base(ModalDialogButtonType.Other, action, noCloseAction)
        {
            _Text = text;
        }

        public ModalDialogButtonText(string text, Action action = null)
            : this(text, action, null)
        { }

        /// <summary>
        /// These constructors leave _Text null, so passing Other here gives a button whose Text is
        /// null.
        /// </summary>
        public ModalDialogButtonText(ModalDialogButtonType type)
            : base(type)
        { }

        public ModalDialogButtonText(ModalDialogButtonType type, Action action)
            : base(type,action)
        { }

        public ModalDialogButtonText(ModalDialogButtonType type, Action action, Func<bool> noCloseAction)
            : base(type, action, noCloseAction)
        { }
    }
}
