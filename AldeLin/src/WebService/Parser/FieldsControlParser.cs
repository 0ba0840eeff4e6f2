/*
 * Interprets a comma-separated command string into a FieldsControl, and can also remove chosen
 * commands from such a string. Parse splits the text at commas, cuts each item at its first colon
 * into a lowercased command and a trimmed parameter, and sets flags, per-field items, list
 * styling, stage actions or message-box parts on the FieldsControl. Message-box parts build up
 * over several items and are attached only at the end if all four are set. ParseCardOpen resolves
 * page and field names through the session configuration into filters. Because commas and colons
 * act as separators, "###" and "$$$" inside some parameters are turned back into them after
 * splitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Model.Configuration;
using AldeLin.ViewModelController;
using AldeLin.Model;
using AldeLin.Utils;

namespace AldeLin.WebService.Parser
{
    public class FieldsControlParser
    {
        #region constants

        /// <summary>
        /// Codes are compared against the lowercased command, so they must stay lowercase; Parse
        /// matches "e", "n", "c", "a" and "o" as literals with the same values.
        /// </summary>
        private const string CMD_REFRESH_PARENT = "rp";
        private const string CMD_REFRESH_CHILD = "rc";
        private const string CMD_REFRESH_CURRENT = "rcu";
        private const string CMD_REFRESH_DRILL_DOWN = "rd";
        private const string CMD_REFRESH_GRAND_PARENT = "rgp";
        private const string CMD_EDIT = "e";
        private const string CMD_NEXT = "n";
        private const string CMD_CLOSE = "c";
        private const string CMD_CREATION = "a";
        private const string CMD_OPEN = "o";
        private const string CMD_MSG_BOX_ID = "mi";
        private const string CMD_MSG_BOX_CAPTION = "mc";
        private const string CMD_MSG_BOX_TEXT = "mt";
        private const string CMD_MSG_BOX_BUTTONS = "mb";
        private const string CMD_REMOVE_PARENT_FILTER = "pr"; // remove parent filter
        private const string CMD_CLOSE_PARENT = "cp";
        private const string CMD_CLOSE_ALL_AND_OPEN_CARD = "cao"; // close all layers except of chart and open card according to param
        private const string CMD_SET_TOAST_MESSAGE = "t"; // set toast message

        /// <summary>
        /// Parse ignores any item without a colon, so even commands with no parameter must be
        /// written with one, e.g. "n:" or "rp:".
        /// </summary>
        private const string SEP_CMD_DETAIL = ":";
        private const string SEP_CMD = ",";

        /// <summary>
        /// The colon suffix lets RemoveCommands match whole command names by prefix: "rc:" does not
        /// match an item "rcu:X", because the fourth character differs.
        /// </summary>
        private const string CMD_WITH_SEP_REFRESH_PARENT = CMD_REFRESH_PARENT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_REFRESH_CHILD = CMD_REFRESH_CHILD + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_REFRESH_CURRENT = CMD_REFRESH_CURRENT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_REFRESH_DRILL_DOWN = CMD_REFRESH_DRILL_DOWN + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_REFRESH_GRAND_PARENT = CMD_REFRESH_GRAND_PARENT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_EDIT = CMD_EDIT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_NEXT = CMD_NEXT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_CLOSE = CMD_CLOSE + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_OPEN = CMD_OPEN + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_CREATION = CMD_CREATION + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_MSG_BOX_ID = CMD_MSG_BOX_ID + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_MSG_BOX_CAPTION = CMD_MSG_BOX_CAPTION + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_MSG_BOX_TEXT = CMD_MSG_BOX_TEXT + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_MSG_BOX_BUTTONS = CMD_MSG_BOX_BUTTONS + SEP_CMD_DETAIL;

        private const string CMD_WITH_SEP_CLOSE_ALL_AND_OPEN_CARD = CMD_CLOSE_ALL_AND_OPEN_CARD + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_SET_TOAST_MESSAGE = CMD_SET_TOAST_MESSAGE + SEP_CMD_DETAIL;

        /// <summary>
        /// Prefixes that RemoveRefreshCommands strips.
        /// </summary>
        private static readonly string[] CMDS_WITH_SEP_REFRESH = new string[]
            {
                CMD_WITH_SEP_REFRESH_PARENT, 
                CMD_WITH_SEP_REFRESH_CHILD, 
                CMD_WITH_SEP_REFRESH_CURRENT,
                CMD_WITH_SEP_REFRESH_DRILL_DOWN,
                CMD_WITH_SEP_REFRESH_GRAND_PARENT
            };

        /// <summary>
        /// Prefixes that RemoveActionCommands strips; the message-box parts are listed here, so
        /// removing actions also removes any message box.
        /// </summary>
        private static readonly string[] CMDS_WITH_SEP_ACTION = new string[]
            {
                CMD_WITH_SEP_EDIT, 
                CMD_WITH_SEP_NEXT, 
                CMD_WITH_SEP_CLOSE, 
                CMD_WITH_SEP_OPEN,
                CMD_WITH_SEP_CREATION,
                CMD_WITH_SEP_MSG_BOX_ID,
                CMD_WITH_SEP_MSG_BOX_CAPTION,
                CMD_WITH_SEP_MSG_BOX_TEXT,
                CMD_WITH_SEP_MSG_BOX_BUTTONS,
                CMD_WITH_SEP_CLOSE_ALL_AND_OPEN_CARD
            };


        #endregion

        #region CMD constants

        /// <summary>
        /// These list-style codes are parsed as colors with MNColor, except the row icon, which is
        /// kept as text.
        /// </summary>
        private const string LIST_UI_FIRSTLINE_COLOR = "flc"; // list UI - color of first line
        private const string LIST_UI_SECOND_COLOR = "slc"; // list UI - second line
        private const string LIST_UI_BACKGROUND_COLOR = "bc"; // list UI - background color
        private const string LIST_UI_ROW_ICON = "ri"; // list UI - row icon base64

        /// <summary>
        /// Workflow commands: "sf" names the field for barcode focus, the stage commands fill
        /// FieldsControl.StageManipulation, and the field commands add per-field items.
        /// </summary>
        private const string CMD_SET_BARCODE_FOCUS = "sf";
        private const string CMD_SET_STAGE_VALIDATED = "ssv";
        private const string CMD_RESET_STAGE_VALIDATION = "rsv";
        private const string CMD_SET_FIELD_VALIDATED = "sfv";
        private const string CMD_RESET_FIELD_VALIDATION = "rfv";
        private const string CMD_FINISH_STAGING = "fs";
        private const string CMD_RESET_STAGING = "rs";

        private const string CMD_WITH_SEP_SET_STAGE_VALIDATED = CMD_SET_STAGE_VALIDATED + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_RESET_STAGE_VALIDATION = CMD_RESET_STAGE_VALIDATION + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_SET_FIELD_VALIDATED = CMD_SET_FIELD_VALIDATED + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_RESET_FIELD_VALIDATION = CMD_RESET_FIELD_VALIDATION + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_FINISH_STAGING = CMD_FINISH_STAGING + SEP_CMD_DETAIL;
        private const string CMD_WITH_SEP_RESET_STAGING = CMD_RESET_STAGING + SEP_CMD_DETAIL;

        #endregion

        /// <summary>
        /// Each recognised item updates ctrl in place; unknown commands are skipped without
        /// logging, and a later item of the same kind overwrites single-valued settings.
        /// </summary>
        public FieldsControl Parse(string text)
        {
            // The FieldsControl keeps the text exactly as passed, including null, before the null
            // substitution below.
            FieldsControl ctrl = new FieldsControl(text);
            FCMessageBox msg = null;
            // With an empty string, Split yields one empty item that has no colon, so the result
            // has no settings.
            if (text == null)
            {
                text = "";
            }
            // Commas written as "###" inside a parameter survive this split and are restored later
            // by ResetEscapedComma.
            foreach (string item in text.Split(SEP_CMD.ToCharArray()))
            {
                string cmd = item.Trim();
                // Only the first colon splits the item, so "f:Qty:0:1:Amount" gives command "f"
                // and parameter "Qty:0:1:Amount".
                int indexSep = cmd.IndexOf(SEP_CMD_DETAIL);
                if (indexSep >= 0)
                {
                    // command with parameter
                    string cmd2 = cmd.Substring(0, indexSep).Trim().ToLower();
                    // The parameter is trimmed but keeps its case, unlike the command name.
                    string cmdParam = cmd.Substring(indexSep+1).Trim();
                    if (cmd2 == "r")
                    {//read-only
                        ctrl.Add(cmdParam, FCItemType.ReadOnly);
                    }
                    else if (cmd2 == "h")
                    {//hidden
                        ctrl.Add(cmdParam, FCItemType.Hidden);
                    }
                    else if (cmd2 == "e")
                    {//edit
                        ctrl.Add(cmdParam, FCItemType.Edit);
                    }
                    else if (cmd2 == "n")
                    {//next
                        // "n" and "c" only set flags; any parameter after the colon is ignored.
                        ctrl.NavigationNext = true;
                    }
                    else if (cmd2 == "c")
                    {//close
                        ctrl.CloseNeeded = true;
                    }
                    else if (cmd2 == CMD_MSG_BOX_ID)
                    {//message box id
                        // Whichever of "mi", "mc", "mt" or "mb" comes first creates the message
                        // box; later parts fill the same object.
                        if (msg == null)
                        {
                            msg = new FCMessageBox();
                        }
                        try
                        {
                            // If the id is not an integer, the error is logged and Id is left as
                            // it was, so the check after the loop can reject the box.
                            msg.Id = Convert.ToInt32(cmdParam);
                        }
                        catch (Exception ex)
                        {
                            Trace.LogError(ex);
                        }
                    }
                    else if (cmd2 == CMD_MSG_BOX_CAPTION)
                    {//message box caption
                        if (msg == null)
                        {
                            msg = new FCMessageBox();
                        }
                        msg.Caption = ResetEscapedComma(cmdParam);
                    }
                    else if (cmd2 == CMD_MSG_BOX_TEXT)
                    {//message box text
                        if (msg == null)
                        {
                            msg = new FCMessageBox();
                        }
                        msg.Text = ResetEscapedComma(cmdParam);
                    }
                    else if (cmd2 == CMD_MSG_BOX_BUTTONS)
                    {//message box buttons
                        if (msg == null)
                        {
                            msg = new FCMessageBox();
                        }
                        try
                        {
                            // Enum.Parse ignores case here; text that is not a member of the enum
                            // is logged and Type stays unset.
                            msg.Type = (FCMessageBoxType)Enum.Parse(typeof(FCMessageBoxType), cmdParam, true);
                        }
                        catch (Exception ex)
                        {
                            Trace.LogError(ex);
                        }
                    }
                    else if (cmd2 == "f")
                    {//field properties
                        // The parameter layout is
                        // name:hidden:readonly:caption:captionColor:valueColor, for example
                        // "Qty:0:1:Amount" adds a ReadOnly item and a Caption "Amount" for Qty.
                        string[] pars = cmdParam.Split(':');
                        if (pars.Length == 0)
                        {
                            Trace.LogError("Invalid field properties in fields control: " + cmdParam);
                            continue;
                        }

                        string fieldName = pars[0];

                        for (int i = 1; i < pars.Length; i++)
                        {
                            string par = pars[i];
                            // An empty position means "no change", so "Qty::1" sets only ReadOnly;
                            // positions after the fifth fall through the switch and are ignored.
                            if (par.Length == 0)
                            {
                                continue;
                            }
                            switch (i)
                            {
                                case 1:
                                    // Only "1" adds an item; "0" or any other text adds nothing.
                                    if (par == "1")
                                    {
                                        ctrl.Add(fieldName, FCItemType.Hidden);
                                    }
                                    break;

                                case 2:
                                    if (par == "1")
                                    {
                                        ctrl.Add(fieldName, FCItemType.ReadOnly);
                                    }
                                    break;

                                case 3:
                                    // The caption has already been split at colons, so "###" and
                                    // "$$$" are unescaped only now, giving back the commas and
                                    // colons they stand for.
                                    ctrl.Add(fieldName, FCItemType.Caption, ResetEscapedDQ(ResetEscapedComma(par)));
                                    break;

                                case 4:
                                    try
                                    {
                                        // The color is parsed only to reject bad values; the text
                                        // itself is stored. A bad color is logged and only this
                                        // property is dropped.
                                        MNColor.Parse(par); // real color for validation only
                                        ctrl.Add(fieldName, FCItemType.CaptionColor, par);
                                    }
                                    catch (Exception)
                                    {
                                        Trace.LogError("Invalid field color in fields control: " + par);
                                    }
                                    break;

                                case 5:
                                    try
                                    {
                                        MNColor.Parse(par); // real color for validation only
                                        ctrl.Add(fieldName, FCItemType.ValueColor, par);
                                    }
                                    catch (Exception)
                                    {
                                        Trace.LogError("Invalid field color in fields control: " + par);
                                    }
                                    break;
                            }
                        }
                    }
                    // card
                    else if (cmd2 == "a")
                    {//create
                        ctrl.Creation = true;
                    }
                    else if (cmd2 == "o")
                    {//open
                        // ParseCardOpen returns null for an unknown page or field, or for a value
                        // that cannot be built, and that null is stored.
                        ctrl.CardOpenInformation = ParseCardOpen(cmdParam);
                    }
                    else if (cmd2 == CMD_REFRESH_PARENT)
                    {//refresh parent
                        ctrl.RefreshParent = true;
                    }
                    else if (cmd2 == CMD_REFRESH_CHILD)
                    {//refresh child
                        ctrl.RefreshChild = true;
                    }
                    else if (cmd2 == CMD_REFRESH_CURRENT)
                    {//refresh current
                        ctrl.RefreshCurrent = true;
                    }
                    else if (cmd2 == CMD_REFRESH_DRILL_DOWN)
                    {//refresh drill down
                        ctrl.RefreshDrillDownFieldName = cmdParam;
                    }
                    else if (cmd2 == CMD_REFRESH_GRAND_PARENT)
                    {//refresh grand parent
                        ctrl.RefreshGrandParent = true;
                    }
                    else if (cmd2 == CMD_CLOSE_ALL_AND_OPEN_CARD)
                    {//close all and open card
                        ctrl.CloseAllAndOpenCard = ParseCardOpen(cmdParam);
                    }
                    else if (cmd2 == CMD_REMOVE_PARENT_FILTER)
                    {//remove parent filter
                        // An empty parameter still assigns a list, just an empty one; otherwise
                        // the list holds the colon-separated names, e.g. "pr:A:B" gives A and B.
                        if (cmdParam.Trim().Length == 0)
                        {
                            ctrl.ParentFilterFieldsToRemove = new List<string>();
                        }
                        else
                        {
                            ctrl.ParentFilterFieldsToRemove = new List<string>(cmdParam.Split(':'));
                        }
                    }
                    else if (cmd2 == CMD_CLOSE_PARENT)
                    {//close parent
                        ctrl.CloseParentNeeded = true;
                    }
                    else if (cmd2 == LIST_UI_FIRSTLINE_COLOR)
                    {//list ui -> first line color
                        // The style object is made by the first list-style command; a color that
                        // fails to parse is dropped without logging, and any earlier value stays.
                        if (ctrl.ListItemStyle == null)
                        {
                            ctrl.ListItemStyle = new List.ListItemStyle();
                        }
                        try
                        {
                            ctrl.ListItemStyle.FirstLineColor = MNColor.Parse(cmdParam);
                        }
                        catch { }
                    }
                    else if (cmd2 == LIST_UI_SECOND_COLOR)
                    {//list ui -> second line color
                        if (ctrl.ListItemStyle == null)
                        {
                            ctrl.ListItemStyle = new List.ListItemStyle();
                        }
                        try
                        {
                            ctrl.ListItemStyle.SecondLineColor = MNColor.Parse(cmdParam);
                        }
                        catch { }
                    }
                    else if (cmd2 == LIST_UI_BACKGROUND_COLOR)
                    {//list ui -> background color
                        if (ctrl.ListItemStyle == null)
                        {
                            ctrl.ListItemStyle = new List.ListItemStyle();
                        }
                        try
                        {
                            ctrl.ListItemStyle.BackgroundColor = MNColor.Parse(cmdParam);
                        }
                        catch { }
                    }
                    else if (cmd2 == LIST_UI_ROW_ICON)
                    {//list ui -> line icon
                        if (ctrl.ListItemStyle == null)
                        {
                            ctrl.ListItemStyle = new List.ListItemStyle();
                        }
                        // The icon text is stored without parsing or unescaping.
                        ctrl.ListItemStyle.Icon = cmdParam;
                    }
                    #region Workflow
                    else if (cmd2 == CMD_SET_BARCODE_FOCUS)
                    {//workflow barcoede focused
                        ctrl.BarcodeFocusFieldName = cmdParam;
                    }
                    else if (cmd2 == CMD_FINISH_STAGING)
                    {
                        // Finish and reset carry no categories, but still create an entry for
                        // their action type.
                        HandleStageManipulation(ctrl, StageActionType.Finish, null);
                    }
                    else if (cmd2 == CMD_RESET_STAGING)
                    {
                        HandleStageManipulation(ctrl, StageActionType.Reset, null);
                    }
                    else if (cmd2 == CMD_SET_STAGE_VALIDATED)
                    {
                        // Category codes are colon-separated and are added to any codes from
                        // earlier items of the same kind.
                        HandleStageManipulation(ctrl, StageActionType.FinishStage, cmdParam);
                    }
                    else if (cmd2 == CMD_RESET_STAGE_VALIDATION)
                    {
                        HandleStageManipulation(ctrl, StageActionType.ResetStage, cmdParam);
                    }
                    else if (cmd2 == CMD_SET_FIELD_VALIDATED)
                    {//workflow - field
                        ctrl.Add(cmdParam, FCItemType.WorkFlowSetFieldValidated);
                    }
                    else if (cmd2 == CMD_RESET_FIELD_VALIDATION)
                    {//workflow - field
                        ctrl.Add(cmdParam, FCItemType.WorkFlowResetFieldValidation);
                    }
                    #endregion
                    #region A2
                    else if (cmd2 == CMD_SET_TOAST_MESSAGE)
                    {
                        ctrl.ToastMessage = cmdParam;
                    }
                    #endregion
                }
            }
            {//check msg
                // A message box is attached only if id, caption, text and type are all set; every
                // missing part is logged, and if any part is missing MessageBox is not assigned at
                // all.
                if (msg != null)
                {
                    bool inValid = false;
                    // -1 is treated as the "no id" value, so an "mi" item with the value -1 also
                    // fails this check.
                    if (msg.Id == -1)
                    {
                        inValid = true;
                        Trace.LogError("Fields control: message box id not set");
                    }
                    if (string.IsNullOrEmpty(msg.Caption))
                    {
                        inValid = true;
                        Trace.LogError("Fields control: message box caption not set");
                    }
                    if (string.IsNullOrEmpty(msg.Text))
                    {
                        inValid = true;
                        Trace.LogError("Fields control: message box text not set");
                    }
                    if (!msg.Type.HasValue)
                    {
                        inValid = true;
                        Trace.LogError("Fields control: message box type not set");
                    }
                    if (!inValid)
                    {
                        ctrl.MessageBox = msg;
                    }
                }
                return ctrl;
            }
        }

        /// <summary>
        /// Keeps one category list per action type in fc.StageManipulation, creating it on first
        /// use and appending in command order; duplicate codes are kept.
        /// </summary>
        private static void HandleStageManipulation(FieldsControl fc, StageActionType stageType, string categoryCodes)
        {
            List<string> categories;
            if (!fc.StageManipulation.TryGetValue(stageType, out categories)) 
            {
                categories = new List<string>();
                fc.StageManipulation[stageType] = categories;
            }

            if (!string.IsNullOrEmpty(categoryCodes))
            {
                // Split keeps empty pieces, so "A::B" adds "A", an empty string and "B".
                categories.AddRange(categoryCodes.Split(':'));
            }
        }



        /// <summary>
        /// Reads "Page:Field1:Value1:Field2:Value2" into a CardOpenInfo, for example
        /// "Customer:No:1000" gives the page named Customer with one filter on No. Any unknown
        /// field or value that fails to convert makes the result null, and filters built before
        /// that point are discarded.
        /// </summary>
        private CardOpenInfo ParseCardOpen(string content)
        {
            string[] pars = content.Split(':');
            if (pars.Length == 0)
            {
                Trace.LogError("Invalid open params in fields control: " + content);
                return null;
            }
            CardOpenInfo col = new CardOpenInfo();
            // The page is looked up by name in the current session configuration; if no page
            // matches, the error is logged and the result is null.
            col.Page = SessionManager.Instance.Configuration.GetPageByName(pars[0]);
            if (col.Page == null)
            {
                Trace.LogError("Invalid page name in fields control: " + pars[0]);
                return null;
            }
            // The index moves by two each pass, so odd positions are field names and the following
            // even positions are their values.
            for(int i=1; i<pars.Length; i++, i++)
            {
                string fieldName = pars[i];
                string value = string.Empty;
                // A trailing field name with no value gets the empty string as its value.
                if (pars.Length > i+1)
                {
                    // Only values are unescaped; field names are used as written.
                    value = ResetEscapedDQ(ResetEscapedComma(pars[i+1]));
                }
                Field field = col.Page.GetFieldByName(fieldName);
                if (field == null)
                {
                    Trace.LogError("Invalid field name in fields control: " + fieldName);
                    col = null;
                    break;
                }
                try
                {
                    // The value is converted for the field by FieldValueFactory; any exception it
                    // throws is logged and the whole result becomes null.
                    col.Filters.Add(new FilterCriteria(field, Card.FieldValues.FieldValueFactory.CreateWithRealValue(field, value, true)));
                }
                catch(Exception ex)
                {
                    Trace.LogError(ex);
                    col = null;
                    break;
                }
            }
            return col;
        }

        public static string GetMessageBoxId(FCMessageBox msg)
        {
            return msg.Id.ToString();
        }

        public static string GetMessageBoxButtonId(FCMessageBoxButton button)
        {
            // The button id is the enum member name.
            return button.ToString();
        }

        /// <summary>
        /// Builds the reply to a message box, e.g. id "7" and button id "Ok" give "MI:7,MB:Ok".
        /// </summary>
        public static string GetMessageBoxResponse(string msgBoxId, string buttonId)
        {
            return string.Format("MI:{0},MB:{1}", msgBoxId, buttonId);
        }

        public static string GetMessageBoxResponse(FCMessageBox msg, FCMessageBoxButton button)
        {
            return GetMessageBoxResponse(GetMessageBoxId(msg), GetMessageBoxButtonId(button));
        }


        /// <summary>
        /// Replaces each "$$$" with a colon.
        /// </summary>
        private static string ResetEscapedDQ(string value)
        {
            return value.Replace("$$$", ":");
        }

        /// <summary>
        /// Replaces each "###" with a comma; callers apply it before ResetEscapedDQ, and since the
        /// two patterns do not overlap the order does not change the result.
        /// </summary>
        private static string ResetEscapedComma(string value)
        {
            return value.Replace("###", ",");
        }

        #region Remove

        public string RemoveRefreshCommands(string text)
        {
            return RemoveCommands(text, CMDS_WITH_SEP_REFRESH);
        }

        public string RemoveActionCommands(string text)
        {
            return RemoveCommands(text, CMDS_WITH_SEP_ACTION);
        }

        /// <summary>
        /// Rebuilds text without the items whose lowercased form starts with one of the given
        /// prefixes; kept items are copied unchanged, including their spaces. The prefix test runs
        /// on the untrimmed item, so " rp:" with a leading space does not match "rp:". text must
        /// not be null, since there is no null substitution here.
        /// </summary>
        public string RemoveCommands(string text, string[] cmdsWithSeparator)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (string item in text.Split(SEP_CMD.ToCharArray()))
            {
                bool toRemove = false;
                foreach (string cmd in cmdsWithSeparator)
                {
                    if (item.ToLower().StartsWith(cmd))
                    {
                        toRemove = true;
                        break;
                    }
                }
                if (!toRemove)
                {
                    // Commas are put back only between kept items, so "rp:,e:X,t:Hi" with the
                    // refresh prefixes becomes "e:X,t:Hi".
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(SEP_CMD);
                    }
                    sb.Append(item);
                }
            }
            return sb.ToString();
        }

        #endregion
    }
}
