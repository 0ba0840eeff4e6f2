/*
 * Generates and runs JavaScript for a card edit from script templates. MergeScriptTemplates splits
 * the global template at its DoWork function into two files and inserts the template of each
 * listed page with a positive TemplateVersion just before that point. InitEngine loads the part
 * without DoWork into a JS engine and reads the schema version lines that decide which Init, Set
 * and InitIdentifiers call forms are generated. Execute builds one script that declares and
 * initializes instances for the card, its hierarchy and its offline parents, replays the
 * change-log items on the root instance "rec", splices this into the DoWork template, runs it and
 * parses the XML that DoWork returns. Engine, template time and versions persist between Execute
 * calls, while the instance table and script builders are rebuilt on every call.
 */
namespace AldeLin.Offline {
    using AldeLin.Card;
    using AldeLin.Card.FieldValues;
    using AldeLin.ListAndCard;
    using AldeLin.Login;
    using AldeLin.Model.Configuration;
    using AldeLin.Resources.Strings;
    using AldeLin.Utils;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    
    /// <summary>
    /// The per-run fields (_ProgressView, _ParentHierarchyItem, _InstancesByName, _InstancesScript,
    /// _ParentContainerScript) are overwritten at the start of each Execute, so two Execute calls
    /// on one executor must not overlap.
    /// </summary>
    public class JavaScriptExecutor {
        
        /// <summary>
        /// ReadVersions looks for this text in each template line; the page name is whatever lies
        /// between column 2 and the marker. For a line "// Item JavaScript Schema Version: 3" this
        /// yields page "Item" with version 3. The leading space means the global version line also
        /// contains this marker.
        /// </summary>
        private const string CLASS_VERSION_LINE_ID = " JavaScript Schema Version: ";
        
        /// <summary>
        /// The number after this marker becomes _GlobalVersion; a value above 1 turns on
        /// ChangeLogIdCapable.
        /// </summary>
        private const string GLOBAL_VERSION_LINE_ID = "Global JavaScript Schema Version: ";
        
        /// <summary>
        /// Instance variable names are this prefix plus the card's tag name, as built by
        /// GetInstanceName.
        /// </summary>
        private const string CARD_INST_PREFIX = "card";
        
        /// <summary>
        /// Init functions are called as Init, Init2 or Init3 followed by the field name, depending
        /// on the page's class version (see GetInitFunctionName).
        /// </summary>
        private const string INIT_FUNCTION_PREFIX = "Init";
        
        /// <summary>
        /// For class version 3 and up, hierarchy init calls end with this postfix for lookup items
        /// and with DrillDown otherwise, e.g. Init3CustomerLookup(...).
        /// </summary>
        private const string INIT_LOOKUP_FUNCTION_POSTFIX = "Lookup";
        
        private const string INIT_DRILLDOWN_FUNCTION_POSTFIX = "DrillDown";
        
        /// <summary>
        /// Used only to read a parent's field in the InitParentContainer call, e.g.
        /// cardA.InitParentContainer(cardB.GetLines()).
        /// </summary>
        private const string GET_FUNCTION_PREFIX = "Get";
        
        private const string SET_FUNCTION_PREFIX = "Set";
        
        /// <summary>
        /// Appended to the field name of Set and Init calls for class versions below 3 when the
        /// field has a relation not marked SkipForJavaScript, giving e.g. SetCustomerValue(...).
        /// </summary>
        private const string SETVALUE_FUNCTION_POSTFIX = "Value";
        
        /// <summary>
        /// Emitted as OnValidate plus the field name, with no arguments, for updates made before an
        /// insert.
        /// </summary>
        private const string VALIDATE_FUNCTION_PREFIX = "OnValidate";
        
        private const string ON_INSERT_FUNCTION_NAME = "OnInsert";
        
        private const string INSERT_FUNCTION_NAME = "Insert";
        
        private const string ON_DELETE_FUNCTION_NAME = "OnDelete";
        
        private const string DELETE_FUNCTION_NAME = "Delete";
        
        private const string ON_BUTTON_PRESSED_FUNCTION_NAME = "OnPressed";
        
        private const string ON_OPEN_FUNCTION_NAME = "OnOpen";
        
        private const string ON_CLOSE_FUNCTION_NAME = "OnClose";
        
        /// <summary>
        /// Emitted as a bare JavaScript identifier for empty or minimum date, date-time and time
        /// values, so the template script must define a variable with this name.
        /// </summary>
        private const string MIN_DATE = "minDate";
        
        /// <summary>
        /// Class versions of 3 and up call this name with a "3" suffix and one extra parent-key
        /// argument.
        /// </summary>
        private const string INIT_IDENTIFIERS_FUNCTION_NAME = "InitIdentifiers";
        
        private const string INIT_PARENT_FUNCTION_NAME = "InitParent";
        
        private const string INIT_PARENT_CONTAINER_FUNCTION_NAME = "InitParentContainer";
        
        /// <summary>
        /// After the instance and modify scripts are spliced in, every occurrence of the root
        /// card's generated instance name in the DoWork text is replaced by this name; the modify
        /// script already addresses the root through it.
        /// </summary>
        private const string ROOT_INSTANCE_NAME = "rec";
        
        /// <summary>
        /// The engine always calls this global name; only the copy saved for debugging renames it
        /// per round.
        /// </summary>
        private const string WORK_FUNCTION = "DoWork";
        
        /// <summary>
        /// MergeScriptTemplates splits the global template at the first line containing this text.
        /// </summary>
        private const string WORK_LINE_PART = "function DoWork()";
        
        /// <summary>
        /// Assigned the change-log item Id before each logged change, only when ChangeLogIdCapable.
        /// </summary>
        private const string CHANGE_LOG_ID_VARIABLE_NAME = "nextChangeLogId";
        
        /// <summary>
        /// Execute replaces this marker in the DoWork template with the global resets, the instance
        /// script and the modify script.
        /// </summary>
        private const string WORK_FUNCTION_REPLACE = "// DO NOT REMOVE: here comes the method to execute";
        
        private const string WORK_INSTANCE_REPLACE = "// DO NOT REMOVE: here comes the instantiation";
        
        /// <summary>
        /// The JS flag is reset to false with the globals and set to true at the start of the
        /// modify script, so instance initialization runs with recording off and the replayed
        /// changes run with it on.
        /// </summary>
        private const string RECORD_CHANGE_LOG = "recordChangeLog";
        
        /// <summary>
        /// Written to the temp directory on Win8 only; HandleJavaScriptError reads it back to build
        /// the debug page.
        /// </summary>
        private const string GENERATED_TEMPLATE_NAME = "GeneratedTemplate.js";
        
        private const string DEBUG_HTML_FILE_NAME = "JSDebug.html";
        
        /// <summary>
        /// {0} receives the whole generated template file and {1} one button block per round; the
        /// text has no other braces, so string.Format needs no escaping here.
        /// </summary>
        private const string DEBUG_HTML = @"
<!DOCTYPE html>
<html lang=""en"" xmlns=""http://www.w3.org/1999/xhtml"">
	<head>
		<meta charset=""utf-8"" />
		<title>AldeLin JavaScript debugging</title>
		<script type=""text/javascript"">
{0}
		</script>
	</head>
	<body>
		{1}
		<hr/>
		<textarea id=""text"" style=""width:100%;height:100%"" rows=""100""></textarea>
	</body>
</html>";
        
        /// <summary>
        /// Formatted once per round with the round number; braces around the handler body are
        /// doubled because the text goes through AppendFormat. Each button clears the text area and
        /// shows the result of DoWork{round}().
        /// </summary>
        private const string DEBUG_HTML_BODY_PART = @"
		<button id=""button{0}"">Run round {0}</button>
		<script type=""text/javascript"">
			document.getElementById(""button{0}"").onclick = function () 
			{{
				document.getElementById(""text"").value = """";
				document.getElementById(""text"").value = DoWork{0}();
			}}
		</script>";
        
        /// <summary>
        /// Indentation put in front of every generated statement so the spliced code lines up
        /// inside DoWork.
        /// </summary>
        private const string DOWORK_TABS = "\t\t";
        
        /// <summary>
        /// Execute checks exception messages for these three prefixes; the rest of the message is
        /// the affected object that goes into the matching localized message.
        /// </summary>
        private const string ERROR_PREFIX_MISSING_RELATION = "MISSING RELATION - ";
        
        private const string ERROR_PREFIX_NOT_ACCESSIBLE_RELATION = "NOT ACCESSIBLE RELATION - ";
        
        private const string ERROR_PREFIX_NOT_AVAILABLE = "NOT AVAILABLE - ";
        
        /// <summary>
        /// Set by each Execute and handed to every CardHierarchyBuilder it creates.
        /// </summary>
        private IProgressView _ProgressView;
        
        /// <summary>
        /// One entry per generated instance name; when a card is reached more than once, the entry
        /// with the lowest level wins, and the Script and HierarchyScript blocks are later written
        /// in the dictionary's enumeration order.
        /// </summary>
        private Dictionary<string, GeneratedInstance> _InstancesByName = new Dictionary<string, GeneratedInstance>();
        
        /// <summary>
        /// Collects the "var x = new Page();" declarations during AddCardInstances, then receives
        /// every instance's Script, every HierarchyScript and finally the parent-container calls.
        /// </summary>
        private StringBuilder _InstancesScript;
        
        /// <summary>
        /// Kept apart so all InitParentContainer calls are written after every instance has been
        /// declared and initialized.
        /// </summary>
        private StringBuilder _ParentContainerScript;
        
        /// <summary>
        /// File time of the loaded global template; MinValue means no template is loaded, which
        /// forces InitEngine to reload on its next call.
        /// </summary>
        private DateTime _TemplateTime = DateTime.MinValue;
        
        /// <summary>
        /// Page name to class version; pages without a version line count as version 1 in
        /// GetClassVersion.
        /// </summary>
        private Dictionary<string, int> _ClassVersion = new Dictionary<string, int>();
        
        private int _GlobalVersion = 1;
        
        private ChangeLogHierarchyItem _ParentHierarchyItem;
        
        /// <summary>
        /// Null when the connection mode is Offline, when no page has a template, or after
        /// DestroyEngine.
        /// </summary>
        private IJSEngine _Engine;
        
        public bool IsEngineInitialized {
            get {
                return !(this._Engine == null);
            }
        }
        
        /// <summary>
        /// True only when the template declared a global version of 2 or higher; then every logged
        /// change first sets nextChangeLogId.
        /// </summary>
        public bool ChangeLogIdCapable {
            get {
                return (this._GlobalVersion > 1);
            }
        }
        
        /// <summary>
        /// Creates the engine and loads the global template without DoWork, unless the mode is
        /// Offline or no page has a template, in which case the engine is dropped. A second call
        /// with an unchanged template file time keeps the current engine. Any failure while
        /// creating or loading is wrapped in LoginException during login and rethrown otherwise.
        /// </summary>
        public void InitEngine(IEnumerable<Page> pages, CurrentConnectionMode connMode, bool isLogin) {
            Trace.LogInfo("JavaScriptExecutor::InitEngine: called");
            string globalTemplateWithoutDoWorkPath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateWithoutDoWorkFilePath();
            // Dropping the engine here also resets _TemplateTime, so a later call in another mode
            // reloads the template.
            if (((connMode == CurrentConnectionMode.Offline) 
                        || pages.All(((Func<Page, bool>)(p => (p.HasTemplate == false))))) == true) {
                Trace.LogInfo("JavaScriptExecutor::InitEngine: _Engine = null");
                this._Engine = null;
                this._TemplateTime = DateTime.MinValue;
                return;
            }
            DateTime newTemplateTime = MNPlatform.Inst.SystemFileHelper.GetFileTime(globalTemplateWithoutDoWorkPath);
            // DestroyEngine resets _TemplateTime to MinValue, so after it this comparison fails
            // and a fresh engine is built.
            if ((this._TemplateTime == newTemplateTime) == true) {
                Trace.LogInfo("JavaScriptExecutor::InitEngine: template not changed");
                return;
            }
            try {
                this._Engine = MNPlatform.Inst.CreateJSEngine();
                // The time is stored before the template is read, so a failing ReadVersions or
                // Execute below still leaves this time recorded.
                this._TemplateTime = newTemplateTime;
                if (MNPlatform.Inst.SystemFileHelper.IsFileExists(globalTemplateWithoutDoWorkPath) == true) {
                    // Versions are read before the template runs so that every later
                    // GetClassVersion and ChangeLogIdCapable check matches the loaded code.
                    this.ReadVersions(globalTemplateWithoutDoWorkPath);
                    this._Engine.Execute(MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(globalTemplateWithoutDoWorkPath));
                    Trace.LogInfo("JavaScriptExecutor::InitEngine: engine created");
                }
                else {
                    Trace.LogInfo("JavaScriptExecutor::InitEngine: no template file");
                }
            }
            catch (Exception ex) {
                if (isLogin == true) {
                    throw new LoginException(true, ex, SessionManager.Instance.LoginConfiguration);
                }
                else {
                    // Outside login the original exception object is thrown again unchanged in
                    // type.
                    throw ex;
                }
            }
        }
        
        /// <summary>
        /// Leaves _GlobalVersion untouched; it is reset only when ReadVersions runs on the next
        /// load.
        /// </summary>
        public void DestroyEngine() {
            Trace.LogInfo("JavaScriptExecutor::DestroyEngine: called");
            if (this._Engine == null) {
                return;
            }
            this._Engine = null;
            // Resetting the time forces the next InitEngine to rebuild the engine even if the file
            // did not change.
            this._TemplateTime = DateTime.MinValue;
            this._ClassVersion.Clear();
        }
        
        /// <summary>
        /// Scans the template line by line. The first line holding the global marker sets
        /// _GlobalVersion; every other line holding the class marker maps a page name to a version.
        /// int.Parse throws on a non-numeric tail, and that exception reaches InitEngine's catch.
        /// </summary>
        private void ReadVersions(string templatePath) {
            // Cleared first so versions of pages dropped from the template do not survive a
            // reload.
            this._ClassVersion.Clear();
            this._GlobalVersion = 1;
            bool globalVersionFound = false;
            using (StreamReader reader = new StreamReader(MNPlatform.Inst.SystemFileHelper.OpenFile(templatePath, MNFileAccess.Read), System.Text.Encoding.UTF8)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    int versionIndex;
                    if (globalVersionFound == false) {
                        // The global line must be tested first and skipped with continue, because
                        // it also contains the class marker and would otherwise be stored as a
                        // page version.
                        versionIndex = line.IndexOf(GLOBAL_VERSION_LINE_ID);
                        if ((versionIndex >= 0) == true) {
                            this._GlobalVersion = int.Parse(line.Substring((versionIndex + GLOBAL_VERSION_LINE_ID.Length)).Trim());
                            globalVersionFound = true;
                            continue;
                        }
                    }
                    versionIndex = line.IndexOf(CLASS_VERSION_LINE_ID);
                    if ((versionIndex != -1) == true) {
                        // Skips the first two characters (the comment slashes) and trims the rest,
                        // e.g. "// Item JavaScript Schema Version: 2" gives "Item".
                        string pageName = line.Substring(2, (versionIndex - 2)).Trim();
                        int version = int.Parse(line.Substring((versionIndex + CLASS_VERSION_LINE_ID.Length)).Trim());
                // A later line for the same page overwrites an earlier one.
                this._ClassVersion[pageName] = version;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs one round of script for a card. It rebuilds the instance script, builds the modify
        /// script (which also stamps ProcessedIndex on each change-log item), splices both into the
        /// DoWork template, runs it and parses the returned XML. Items whose index is not past
        /// skipIndex are reapplied without events or validation. Any failure surfaces as a
        /// JavaScriptException carrying executionRound; on success the result holds the script's
        /// change logs with empty date values filled in, the processed index reported by the script
        /// and the index reached by the modify script.
        /// </summary>
        public JSExecutionResult Execute(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, IList<JSChangeLogItem> changeLogItems, int executionRound, CardCache cardCache, int? skipIndex, IProgressView progressView) {
            Trace.LogInfo("JavaScript: execution started\n");
            this._ProgressView = progressView;
            this._ParentHierarchyItem = parentHierarchyItem;
            Card cardWithHierarchy = null;
            string rootInstanceName;
            // The card counts as being created when any change-log item is an Insert; this is
            // passed to InitIdentifiers for the root as its negated fifth argument.
            this.CreateInstances(parentCards, card, cardCache, changeLogItems.Any((cli) => cli.Type == JSChangeLogItemTypeEnum.Insert), out cardWithHierarchy, out rootInstanceName);
            Trace.LogInfo("JavaScript: instances created\n");
            int newMaxProcessedIndex;
            // newMaxProcessedIndex is the number of processedIndex steps the modify script takes;
            // see CreateRootModifyScript for a worked example.
            string jsRootModify = this.CreateRootModifyScript(cardWithHierarchy, changeLogItems, skipIndex, out newMaxProcessedIndex);
            Trace.LogInfo("JavaScript: modifications:\n");
            Trace.LogInfo(jsRootModify);
            // Read only to build the debug copy written below; the engine already holds this part
            // from InitEngine.
            StringBuilder globalScriptTemplateWithoutDoWork = new StringBuilder(MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateWithoutDoWorkFilePath()));
            StringBuilder doWorkTemplate = new StringBuilder(MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateDoWorkFilePath()));
            Trace.LogInfo("JavaScript: real execution started");
            string resultXml;
            JavaScriptExecutionResultXml result;
            try {
                // These globals are reset at the start of every DoWork, so change logs and
                // generated card ids from an earlier round do not carry over; nextCardId starts at
                // -1.
                StringBuilder globalVarsSb = new StringBuilder();
                globalVarsSb.AppendLine("changeLogs = [];");
                globalVarsSb.AppendLine("		nextCardId = -1;");
                globalVarsSb.AppendLine("		recordChangeLog = false;");
                doWorkTemplate.Replace(WORK_FUNCTION_REPLACE, globalVarsSb + _InstancesScript.ToString() + "\n" + jsRootModify);
                // Plain text replacement over the whole DoWork text, so every occurrence of the
                // root instance name, not only the spliced lines, becomes "rec".
                doWorkTemplate.Replace(rootInstanceName, ROOT_INSTANCE_NAME);
                string roundFunctionName = (WORK_FUNCTION + executionRound);
                // Only the saved copy is renamed to DoWork0, DoWork1 and so on; the engine runs
                // the text with the plain DoWork name.
                string executionCode = doWorkTemplate.ToString().Replace("function DoWork", ("function " + roundFunctionName));
                // Round 0 starts a new sequence, so earlier generated .js files in the temp
                // directory are removed.
                if (executionRound == 0) {
                    MNPlatform.Inst.SystemFileHelper.DeleteFiles(MNPlatform.Inst.FileHelper.GetTempDirectory(), "*.js");
                }
                   // Saving generated script only on WINRT - No StreamWriter in WP8!!
                if (MNPlatform.Inst.PlatformType == MNPlatformType.Win8) {
                    // Round 0 writes the template without DoWork followed by DoWork0; later rounds
                    // append their renamed DoWork, matching the buttons built by GetDebugHtml.
                    string path = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), GENERATED_TEMPLATE_NAME);
                    if (executionRound == 0) {
                        StringBuilder sb = globalScriptTemplateWithoutDoWork.AppendLine(executionCode);
                        MNPlatform.Inst.SystemFileHelper.Write(path, System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
                    }
                    else {
                        using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile(path, MNFileAccess.WriteAppend)) {
                            var sw = new StreamWriter(stream, System.Text.Encoding.UTF8);
                            sw.WriteLine(executionCode);
                            sw.Flush();
                        }
                    }
                }
                // Defines DoWork in the engine, replacing any definition from an earlier round.
                this._Engine.Execute(doWorkTemplate.ToString());
                Trace.LogInfo("JavaScript: template execution finished");
                
                // DoWork returns its result as an XML string.
                resultXml = this._Engine.CallGlobalFunction(WORK_FUNCTION);
                Trace.LogInfo("JavaScript: real execution finished");
                result = JavaScriptExecutionResultXml.ReadFrom(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(resultXml)));
                // Thrown inside the try, so it passes through the catch below, which wraps its
                // message in a new JavaScriptException with the same round.
                if (result.Error != null) {
                    Trace.LogInfo("JavaScript: execution finished with error: {0}\n", result.Error);
                    throw new JavaScriptException(result.Error, executionRound);
                }
                JavaScriptExecutor.LogResult(result);
            }
            catch (Exception ex) {
                // Messages with a known prefix become localized text; e.g. "MISSING RELATION -
                // Customer" gives affectedObject "Customer" formatted into
                // ERROR_JS_MISSING_RELATION. Other messages are passed on as they are.
                string affectedObject = null;
                string templateMessage = null;
                if (ex.Message.StartsWith(JavaScriptExecutor.ERROR_PREFIX_MISSING_RELATION)) {
                    affectedObject = ex.Message.Substring(JavaScriptExecutor.ERROR_PREFIX_MISSING_RELATION.Length);
                    templateMessage = Strings.ERROR_JS_MISSING_RELATION;
                }
                else if (ex.Message.StartsWith(JavaScriptExecutor.ERROR_PREFIX_NOT_ACCESSIBLE_RELATION)) {
                    affectedObject = ex.Message.Substring(JavaScriptExecutor.ERROR_PREFIX_NOT_ACCESSIBLE_RELATION.Length);
                    templateMessage = Strings.ERROR_JS_NOT_ACCESSIBLE_RELATION;
                }
                else if (ex.Message.StartsWith(JavaScriptExecutor.ERROR_PREFIX_NOT_AVAILABLE)) {
                    affectedObject = ex.Message.Substring(JavaScriptExecutor.ERROR_PREFIX_NOT_AVAILABLE.Length);
                    templateMessage = Strings.ERROR_JS_NOT_AVAILABLE;
                }
                if (affectedObject != null) {
                    throw new JavaScriptException(string.Format(templateMessage, affectedObject), executionRound);
                }
                throw new JavaScriptException(ex.Message, executionRound);
            }
            Trace.LogInfo("JavaScript: execution finished\n");
            return new JSExecutionResult {
                        ChangeLogItems = JavaScriptExecutor.HandleEmptyValues(result.ChangeLogs.Items),
                        ProcessedIndex = result.ChangeLogs.ProcessedIndex,
                        MaxProcessedIndex = newMaxProcessedIndex};
        }

        /// <summary>
        /// Builds the chain of levels: level 0 is the card with hierarchy built two deep, and each
        /// offline parent in parentCards becomes the next level with its hierarchy built one deep.
        /// The first online parent is linked to the previous level but ends the walk, so it gets no
        /// instance and later parents are ignored. Levels are emitted outermost first at level 1,
        /// then the root at level 0 so its entry replaces any deeper one.
        /// </summary>
        private void CreateInstances(IList<Card> parentCards, Card card, CardCache cardCache, bool isCreation, out Card cardWithHierarchy, out string rootInstanceName) {
            this._InstancesScript = new StringBuilder();
            this._ParentContainerScript = new StringBuilder();
            this._InstancesByName.Clear();
            // Build(2) gives the edited card two levels of related cards; offline parents below
            // get Build(1).
            cardWithHierarchy = new CardHierarchyBuilder(_ProgressView, card, this._ParentHierarchyItem, cardCache).Build(2);
            var jsLevel = new List<CardAndParent>{new CardAndParent { Card = cardWithHierarchy }};
            if (parentCards != null) {
                foreach (Card parentCard in parentCards) {
                    CardAndParent cap = jsLevel.Last();
                    // Finds the hierarchy item linking the current level's card to its parent; its
                    // field name selects the parent's CardItem passed to InitIdentifiers and
                    // InitParentContainer.
                    ChangeLogHierarchyItem parentChangeLogHierarchyItem = HierarchyItemHelper.FindParentCardHierarchyItem(cap.Card, this._ParentHierarchyItem);
                    Card fullParentCard;
                    // Only offline parents are rebuilt with their hierarchy; an online parent is
                    // used as given.
                    if (parentCard.Page.IsOffline == true) {
                        fullParentCard = new CardHierarchyBuilder(_ProgressView, parentCard, parentChangeLogHierarchyItem, cardCache).Build(1);
                    }
                    else {
                        fullParentCard = parentCard;
                    }
                    CardItem parentCardItem = null;
                    if (parentChangeLogHierarchyItem != null) {
                        parentCardItem = fullParentCard.GetCardItemByField(parentChangeLogHierarchyItem.FieldName);
                    }
                    cap.ParentCard = fullParentCard;
                    cap.ParentCardItem = parentCardItem;
                    // Example: with parents [offline A, online B, C] the levels are root (parent
                    // A) and A (parent B); B has no instance of its own and C is never visited.
                    if (fullParentCard.Page.IsOffline == false) {
                        break;
                    }
                    jsLevel.Add(new CardAndParent {Card = fullParentCard});
                }
            }
            // Walks from the outermost level down to 1; each gets level 1, and only the root below
            // gets level 0 and thus InitParent.
            for (int i = (jsLevel.Count - 1); (i >= 1); i = (i - 1)) {
                CardAndParent cap = jsLevel[i];
                this.AddCardInstances(cap.Card, cap.ParentCard, cap.ParentCardItem, false, 1);
            }
            CardAndParent cap2 = jsLevel.First();
            // The root is added last with level 0, isRoot true and the creation flag, so it
            // replaces any entry created for it while walking the parents' hierarchies.
            rootInstanceName = this.AddCardInstances(cap2.Card, cap2.ParentCard, cap2.ParentCardItem, false, 0, true, isCreation);
            // Emission order after the declarations: every instance's field inits, then every
            // hierarchy link init, then the parent-container calls.
            this._InstancesScript.AppendLine();
            foreach (GeneratedInstance gi in this._InstancesByName.Values) {
                if (gi.Script.Length > 0) {
                    this._InstancesScript.AppendLine(gi.Script.ToString());
                }
            }
            foreach (GeneratedInstance gi in this._InstancesByName.Values) {
                if (gi.HierarchyScript.Length > 0) {
                    this._InstancesScript.AppendLine(gi.HierarchyScript.ToString());
                }
            }
            this._InstancesScript.AppendLine(DOWORK_TABS + _ParentContainerScript.ToString());
        }
        
        /// <summary>
        /// The caller owns the returned reader and must dispose it; the two methods below follow
        /// the same rule.
        /// </summary>
        private static StreamReader LoadGlobalTemplateWithoutDoWork() {
            string path = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateWithoutDoWorkFilePath();
            return new StreamReader(MNPlatform.Inst.SystemFileHelper.OpenFile(path, MNFileAccess.Read), System.Text.Encoding.UTF8);
        }
        
        private static StreamReader LoadGlobalTemplateDoWork() {
            string path = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateDoWorkFilePath();
            return new StreamReader(MNPlatform.Inst.SystemFileHelper.OpenFile(path, MNFileAccess.Read), System.Text.Encoding.UTF8);
        }
        
        /// <summary>
        /// Logs the page name before rethrowing the original exception, so MergeScriptTemplates
        /// fails with the page identified in the trace.
        /// </summary>
        private static StreamReader LoadPageTemplate(Page page) {
            try {
                string path = MNPlatform.Inst.FileHelper.GetScriptTemplatePath(page);
                return new StreamReader(MNPlatform.Inst.SystemFileHelper.OpenFile(path, MNFileAccess.Read), System.Text.Encoding.UTF8);
            }
            catch (Exception) {
                Trace.LogError(("Could not load page template:" + page.Name));
                throw ;
            }
        }
        
        /// <summary>
        /// Non-root, non-creation form used for parent levels and for hierarchy children.
        /// </summary>
        private string AddCardInstances(Card card, Card parentCard, CardItem parentCardItem, bool initParentContainer, int level) {
            return this.AddCardInstances(card, parentCard, parentCardItem, initParentContainer, level, false, false);
        }
        
        /// <summary>
        /// Registers one instance for the card and recursively for the cards of its hierarchy items
        /// at level + 1, then emits its InitIdentifiers, InitParent, InitParentContainer and field
        /// init calls. A name already registered at the same or a lower level is returned at once;
        /// one registered deeper is replaced without a second declaration. For a version 2 card
        /// with id 12 under parent page "Order" field "Lines" id 5, the call is
        /// cardX.InitIdentifiers(12, "Order", "Lines", 5, true, false).
        /// </summary>
        private string AddCardInstances(Card card, Card parentCard, CardItem parentCardItem, bool initParentContainer, int level, bool isRoot, bool isCreation) {
            string instanceName = GetInstanceName(card);
            bool updateIfExists = false;
            if (this._InstancesByName.ContainsKey(instanceName) == true) {
                // An existing entry at the same or a lower level wins; this also stops the
                // recursion when a card's hierarchy leads back to a card already being processed.
                if ((this._InstancesByName[instanceName].Level <= level) == true) {
                    return instanceName;
                }
                // A deeper entry is dropped and rebuilt at this level, keeping its existing var
                // declaration.
                updateIfExists = true;
                this._InstancesByName.Remove(instanceName);
            }
            // The entry is stored before the children are visited, so a cycle back to this card
            // returns early instead of recursing forever.
            GeneratedInstance gi = new GeneratedInstance(level);
            this._InstancesByName[instanceName] = gi;
            foreach (var hierItem in card.Items.Where(it => it is HierarchyCardItem).Cast<HierarchyCardItem>()) {
                if ((hierItem.Cards != null) == true) {
                    foreach (var hierCard in hierItem.Cards) {
                        // Only cards of a list item get initParentContainer true; original and
                        // modified lookup cards do not.
                        this.AddCardInstances(hierCard, card, hierItem, true, (level + 1));
                    }
                }
                if ((hierItem.OriginalCard != null) == true) {
                    this.AddCardInstances(hierItem.OriginalCard, card, hierItem, false, (level + 1));
                }
                if ((hierItem.ModifiedCard != null) == true) {
                    this.AddCardInstances(hierItem.ModifiedCard, card, hierItem, false, (level + 1));
                }
            }
            // Children were visited above, so their declarations come before this card's in
            // _InstancesScript.
            if (updateIfExists == false) {
                this._InstancesScript.AppendFormat("{0}var {1} = new {2}();\n", JavaScriptExecutor.DOWORK_TABS, instanceName, card.Page.Name);
            }
            // A card id that is null becomes 0, as does the parent id when there is no parent; the
            // fifth argument is true unless the root is being created.
            if ((this.GetClassVersion(card.Page) < 3) == true) {
                gi.Script.AppendFormat("{0}{1}.{2}({3}, \"{4}\", \"{5}\", {6}, {7}, {8});\n", DOWORK_TABS, instanceName, INIT_IDENTIFIERS_FUNCTION_NAME, GetCardId(card.OfflineCardId), ((parentCard != null) ? parentCard.Page.Name : ""), ((parentCardItem != null) ? parentCardItem.Field.Name : ""), ((parentCard != null) ? GetCardId(parentCard.OfflineCardId) : 0), JavaScriptExecutor.BoolToJSBool((isCreation == false)), JavaScriptExecutor.BoolToJSBool(isRoot));
            }
            else {
                // Version 3 adds the parent card's Key as a quoted string, or an empty string when
                // there is no parent or key.
                gi.Script.AppendFormat("{0}{1}.{2}({3}, \"{4}\", \"{5}\", {6}, {7}, {8}, \"{9}\");\n", DOWORK_TABS, instanceName, INIT_IDENTIFIERS_FUNCTION_NAME + "3", GetCardId(card.OfflineCardId), ((parentCard != null) ? parentCard.Page.Name : ""), ((parentCardItem != null) ? parentCardItem.Field.Name : ""), ((parentCard != null) ? GetCardId(parentCard.OfflineCardId) : 0), JavaScriptExecutor.BoolToJSBool((isCreation == false)), JavaScriptExecutor.BoolToJSBool(isRoot), ((parentCard == null) || (parentCard.Key == null)) ? string.Empty : parentCard.Key);
            }
            if ((parentCard != null) == true) {
                string parentInstanceName = GetInstanceName(parentCard);
                // Only the level 0 card is linked to its parent; an online parent has no instance,
                // so null is passed, and version 3 also passes true for that online case.
                if ((level == 0) == true) {
                    if ((this.GetClassVersion(card.Page) < 3) == true) {
                        gi.Script.AppendFormat("{0}{1}.{2}({3});\n", DOWORK_TABS, instanceName, INIT_PARENT_FUNCTION_NAME, ((parentCard.Page.IsOffline == true) ? parentInstanceName : "null"));
                    }
                    else {
                        gi.Script.AppendFormat("{0}{1}.{2}({3}, {4});\n", DOWORK_TABS, instanceName, INIT_PARENT_FUNCTION_NAME + "3", ((parentCard.Page.IsOffline == true) ? parentInstanceName : "null"), JavaScriptExecutor.BoolToJSBool((parentCard.Page.IsOffline == false)));
                    }
                }
                if (((initParentContainer == true) 
                            && (parentCardItem != null)) == true) {
                    HierarchyType parentHierType = CardHierarchyBuilder.GetHierarchyType(parentCardItem);
                    // Only flow-field list or card hierarchies get a container link; the parent's
                    // getter for the linking field supplies the container.
                    if (((parentHierType == HierarchyType.FlowFieldList) 
                                || (parentHierType == HierarchyType.FlowFieldCard)) == true) {
                        this._ParentContainerScript.AppendFormat("{0}{1}.{2}({3}.{4}{5}());\n", DOWORK_TABS, instanceName, INIT_PARENT_CONTAINER_FUNCTION_NAME, parentInstanceName, GET_FUNCTION_PREFIX, parentCardItem.Field.Name);
                    }
                }
            }
            IList<Field> scriptableFields = GetScriptableFields(card.Page);
            // Keeps items in card order but only those whose field passes GetScriptableFields.
            IList<CardItem> cardItems = card.Items.Where(it => scriptableFields.Contains(it.Field)).ToList();
            for (int i = 0; (i < cardItems.Count); i = (i + 1)) {
                CardItem item = cardItems[i];
                // Hierarchy items write their link init into HierarchyScript; a false result
                // (non-hierarchy items, lists and drill-downs) also gets a plain value init in
                // Script, so only lookups skip it.
                if (this.InitHierarchyCardItems(gi.HierarchyScript, card.Page, item, instanceName) == false) {
                    this.InitCardItem(gi.Script, card.Page, item, instanceName);
                }
            }
            return instanceName;
        }
        
        private static string GetInstanceName(Card card) {
            return string.Format("{0}{1}", CARD_INST_PREFIX, TagNameHelper.GetCardTagNameByCard(card));
        }
        
        private static string GetFieldPropertyName(CardItem item) {
            return item.Field.Name;
        }
        
        /// <summary>
        /// Turns one value of an item into a JavaScript literal. From version 3 a null value is
        /// "null" for every type; below that, empty Boolean gives false and empty numbers give 0.
        /// Text, Code and Option values are escaped (backslashes, then new lines, then double
        /// quotes) and quoted. Empty or minimum dates, date-times and times give minDate. Any other
        /// field type returns null, which AppendFormat prints as empty text.
        /// </summary>
        private string GetCardItemParamValue(Page page, CardItem item, CardItemValueType valueType) {
            IFieldValue value = item.GetValue(valueType);
            if (((this.GetClassVersion(page) >= 3) 
                        && value.IsNull) == true) {
                return "null";
            }
            if ((((item.Field.Type == FieldType.Text) 
                        || (item.Field.Type == FieldType.Code)) 
                        || (item.Field.Type == FieldType.Option)) == true) {
                return string.Format("\"{0}\"", StringHelper.ReplaceDoubleQuoteWithDoubleEscaped(StringHelper.ReplaceNewLineWithEscaped(StringHelper.ReplaceBackslashWithDoubleEscaped(value.GetReal()))));
            }
            else if ((item.Field.Type == FieldType.Boolean) == true) {
                if ((value.HasValue == false) == true) {
                    return JavaScriptExecutor.BoolToJSBool(false);
                }
                
                return JavaScriptExecutor.BoolToJSBool(((BooleanFieldValue)value).RealObject.Value);
            }
            else if ((((item.Field.Type == FieldType.Integer) 
                        || (item.Field.Type == FieldType.Decimal)) == true)) {
                if ((value.HasValue == false) == true) {
                    return "0";
                }
                
                return value.GetReal();
            }
            else if ((item.Field.Type == FieldType.Date) == true) {
                if (((value.HasValue == false) 
                            || value.IsMinValue) == true) {
                    return MIN_DATE;
                }
                
                var dateValue = ((DateFieldValue)value).CalculatedValue.Value;
                // JavaScript months count from 0, so month 3 day 15 of year Y becomes new Date(Y,
                // 2, 15).
                return string.Format("new Date({0}, {1}, {2})", dateValue.Year, (dateValue.Month - 1), dateValue.Day);
            }
            else if ((item.Field.Type == FieldType.DateTime) == true) {
                if (((value.HasValue == false) 
                            || value.IsMinValue) == true) {
                    return MIN_DATE;
                }
                
                // The date-time is passed as a string for the JavaScript Date constructor to
                // parse.
                return string.Format("new Date(\"{0}\")", ((DateTimeFieldValue)value).GetCalculatedReal());
            }
            else if ((item.Field.Type == FieldType.Time) == true) {
                if (((value.HasValue == false) 
                            || value.IsMinValue) == true) {
                    return MIN_DATE;
                }
                
                var timeValue = ((TimeFieldValue)value).CalculatedDateTimeValue.Value;
                // Only the time parts are meaningful; 14:05:30 becomes new Date(2000, 1, 1, 14, 5,
                // 30) on a fixed placeholder date.
                return string.Format("new Date(2000, 1, 1, {0}, {1}, {2})", timeValue.Hour, timeValue.Minute, timeValue.Second);
            }
            
            return null;
        }
        
        /// <summary>
        /// Skips fields shown in the menu, and values that are minimum in both the original and
        /// modified state; otherwise emits an Init call with the original value (and, from version
        /// 2, the modified value).
        /// </summary>
        private void InitCardItem(StringBuilder js, Page page, CardItem item, string instanceName) {
            if (item.Field.IsDisplayInMenu == true) {
                return;
            }
            if ((item.GetValue(CardItemValueType.Original).IsMinValue 
                        && item.GetValue(CardItemValueType.Modified).IsMinValue) == true) {
                return;
            }
            this.SetOrInitCardItem(js, page, item, CardItemValueType.Original, instanceName, true, false);
        }
        
        private void SetCardItem(StringBuilder js, Page page, CardItem item, CardItemValueType itemValueType, string instanceName, bool validate) {
            this.SetOrInitCardItem(js, page, item, itemValueType, instanceName, false, validate);
        }
        
        /// <summary>
        /// Computes the requested value and always the modified value too, since version 2 and
        /// higher Init calls take both; below version 3 a field with a relation not marked
        /// SkipForJavaScript gets the Value postfix on its name.
        /// </summary>
        private void SetOrInitCardItem(StringBuilder js, Page page, CardItem item, CardItemValueType itemValueType, string instanceName, bool init, bool validate) {
            string value = this.GetCardItemParamValue(page, item, itemValueType);
            string modifiedValue = this.GetCardItemParamValue(page, item, CardItemValueType.Modified);
            string fieldName = GetFieldPropertyName(item);
            if ((this.GetClassVersion(page) < 3) == true) {
                if ((item.Field.Relations.Where(r => r.Value.SkipForJavaScript == false).Count() > 0) == true) {
                    fieldName = (fieldName + SETVALUE_FUNCTION_POSTFIX);
                }
            }
            this.SetOrInitCardItem(js, page, fieldName, value, modifiedValue, instanceName, init, validate);
        }
        
        /// <summary>
        /// Arguments depend on the mode: a Set gets the value and the validate flag, e.g.
        /// rec.SetName("B", false); a version 1 Init gets only the value; a higher version Init
        /// gets value and modified value, e.g. cardX.Init2Name("A", "B").
        /// </summary>
        private void SetOrInitCardItem(StringBuilder js, Page page, string fieldName, string value, string modifiedValue, string instanceName, bool init, bool validate) {
            if ((init == false) == true) {
                value = (value + (", " + JavaScriptExecutor.BoolToJSBool(validate)));
            }
            string functionPrefix;
            if ((init == true) == true) {
                int classVersion = this.GetClassVersion(page);
                functionPrefix = JavaScriptExecutor.GetInitFunctionName(classVersion, false);
                if ((classVersion > 1) == true) {
                    value = (value + (", " + modifiedValue));
                }
            }
            else {
                functionPrefix = SET_FUNCTION_PREFIX;
            }
            js.AppendFormat("{0}{1}.{2}{3}({4});\n", DOWORK_TABS, instanceName, functionPrefix, fieldName, value);
        }
        
        /// <summary>
        /// Pages without a version line, or no loaded template at all, count as version 1.
        /// </summary>
        private int GetClassVersion(Page page) {
            int classVersion;
            if (_ClassVersion.TryGetValue(page.Name, out classVersion) == false) {
                return 1;
            }
            return classVersion;
        }
        
        /// <summary>
        /// Version 1 gives Init; version 2 gives Init2 except for drill-downs, which keep Init; any
        /// other value, including 0, gives Init3.
        /// </summary>
        private static string GetInitFunctionName(int version, bool isDrillDown) {
            if (version == 1) {
                return INIT_FUNCTION_PREFIX;
            }
            if (version == 2) {
                if ((isDrillDown == true) == true) {
                    return INIT_FUNCTION_PREFIX;
                }
                return (INIT_FUNCTION_PREFIX + 2);
            }
            return (INIT_FUNCTION_PREFIX + 3);
        }

        /// <summary>
        /// Below version 3 hierarchy init calls have no postfix.
        /// </summary>
        private static string GetHierarchyInitFunctionNamePostfix(int version, CardItem item) {
            if (version < 3) {
                return string.Empty;
            }
            if (item.IsLookup) {
                return INIT_LOOKUP_FUNCTION_POSTFIX;
            }
            return INIT_DRILLDOWN_FUNCTION_POSTFIX;
        }
        
        private static void ValidateCardItem(StringBuilder js, CardItem item, string instanceName) {
            js.AppendFormat("{0}{1}.{2}{3}();\n", DOWORK_TABS, instanceName, VALIDATE_FUNCTION_PREFIX, GetFieldPropertyName(item));
        }
        
        private bool InitHierarchyCardItems(StringBuilder js, Page page, CardItem item, string instanceName) {
            return this.SetOrInitHierarchyCardItems(js, page, item, CardItemValueType.Original, instanceName, true, false);
        }
        
        private bool SetHierarchyCardItems(StringBuilder js, Page page, CardItem item, CardItemValueType itemValueType, string instanceName, bool validate) {
            return this.SetOrInitHierarchyCardItems(js, page, item, itemValueType, instanceName, false, validate);
        }
        
        /// <summary>
        /// Emits the call that links an instance to the cards of a hierarchy item and returns
        /// whether the caller should skip the plain value call. A list item always gets an Init
        /// call with all its card instances, e.g. cardX.Init3LinesDrillDown([cardA, cardB], false),
        /// even on the Set path, and returns false. Otherwise the original or modified card is
        /// passed as an instance (lookup) or a one-element array (drill-down); the result is true
        /// only for lookups. Non-hierarchy items write nothing and return false.
        /// </summary>
        private bool SetOrInitHierarchyCardItems(StringBuilder js, Page page, CardItem item, CardItemValueType itemValueType, string instanceName, bool init, bool validate) {
            if ((item is HierarchyCardItem) == false) {
                return false;
            }
            HierarchyCardItem hierItem = (HierarchyCardItem)item;
            int classVersion = this.GetClassVersion(page);
            // The second argument is true for drill-downs, so version 2 drill-downs use Init while
            // version 2 lookups use Init2.
            string functionPrefix = JavaScriptExecutor.GetInitFunctionName(classVersion, (item.IsLookup == false));
            string functionPostfix = GetHierarchyInitFunctionNamePostfix(classVersion, item);
            if ((hierItem.Cards != null) == true) {
                js.AppendFormat("{0}{1}.{2}{3}{4}([", DOWORK_TABS, instanceName, functionPrefix, GetFieldPropertyName(item), functionPostfix);
                for (int i = 0; (i < hierItem.Cards.Count); i = (i + 1)) {
                    Card card = hierItem.Cards[i];
                    js.Append(GetInstanceName(card));
                    if ((i < (hierItem.Cards.Count - 1)) == true) {
                        js.Append(", ");
                    }
                }
                js.Append("]");
                // Version 3 appends whether the related page is online.
                AppendNotAccessibleParam(classVersion, item, js);
                js.Append(");\n");
                return false;
            }
            // Any value type other than Original or Modified leaves the target null, so a lookup
            // gets null and a drill-down an empty array.
            Card targetCard = null;
            if ((itemValueType == CardItemValueType.Original) == true) {
                targetCard = hierItem.OriginalCard;
            }
            else if ((itemValueType == CardItemValueType.Modified) == true) {
                targetCard = hierItem.ModifiedCard;
            }
            StringBuilder cardParam = new StringBuilder();
            if ((item.IsLookup == true) == true) {
                if ((targetCard == null) == true) {
                    cardParam.Append("null");
                }
                else {
                    cardParam.Append(GetInstanceName(targetCard));
                }
            }
            else {
                if ((targetCard == null) == true) {
                    cardParam.Append("[]");
                }
                else {
                    cardParam.AppendFormat("[{0}]", GetInstanceName(targetCard));
                }
            }
            // Init adds the item's own value; version 2 and up lookups also get the modified
            // value, e.g. cardX.Init2Customer(cardY, "C1", "C2").
            if ((init == true) == true) {
                cardParam.AppendFormat(", {0}", GetCardItemParamValue(page, item, itemValueType));
                if (((item.IsLookup == true) 
                            && (classVersion > 1)) == true) {
                    cardParam.AppendFormat(", {0}", GetCardItemParamValue(page, item, CardItemValueType.Modified));
                }
                AppendNotAccessibleParam(classVersion, item, cardParam);
            }
            else {
                // Set calls drop the postfix and take the validate flag, e.g.
                // rec.SetCustomer(cardY, true); the instance named there is the ModifiedCard's,
                // registered by AddCardInstances.
                functionPostfix = string.Empty;
                functionPrefix = SET_FUNCTION_PREFIX;
                cardParam.AppendFormat(", {0}", BoolToJSBool(validate));
            }
            
            js.AppendFormat("{0}{1}.{2}{3}{4}({5});\n", DOWORK_TABS, instanceName, functionPrefix, GetFieldPropertyName(item), functionPostfix, cardParam);
            return item.IsLookup;
        }
        
        /// <summary>
        /// From version 3 adds true when the item's related page is online and false when it is
        /// offline.
        /// </summary>
        private static void AppendNotAccessibleParam(int version, CardItem item, StringBuilder js) {
            if (version < 3) {
                return;
            }
            js.AppendFormat(", {0}", BoolToJSBool(item.Relation.RelatedPage.IsOffline == false));
        }
        
        /// <summary>
        /// Keeps fields of the scalar types that GetCardItemParamValue can convert, except flow
        /// fields shown in the menu without relations and fields listed as blob size fields.
        /// </summary>
        private static IList<Field> GetScriptableFields(Page page)
        {
            var ret = new List<Field>();
            // Matched by name, so a blob size field is excluded even when the Field objects
            // differ.
            var blobFields = page.GetBlobSizeFields();
            foreach (Field field in page.Fields)
            {
                if ((field.Type == FieldType.Text)
                    || (field.Type == FieldType.Code)
                    || (field.Type == FieldType.Option)
                    || ((field.Type == FieldType.Boolean)
                    || (field.Type == FieldType.Integer)
                    || (field.Type == FieldType.Decimal)
                    || (field.Type == FieldType.Date)
                    || (field.Type == FieldType.DateTime)
                    || (field.Type == FieldType.Time)))
                {
                    //calculated field
                    if (!field.IsDisplayInMenu || field.Class != FieldClass.FlowField || field.Relations.Count != 0)
                    {
                        if (!blobFields.Any(f => f.Name == field.Name))
                        {
                            ret.Add(field);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the statements that replay change-log items on rec, stamping each item's
        /// ProcessedIndex and updating processedIndex after each. Updates before the first Insert
        /// are applied without validation, then Insert and OnInsert run, then those updates are
        /// validated; every item after the Insert is processed in order. Example: [U, I, U, Button]
        /// with no skipIndex stamps -1, 0, 1, 2 and leaves 3 as newMaxProcessedIndex. With
        /// skipIndex 2 the later update is set without validation and only the button fires.
        /// </summary>
        private string CreateRootModifyScript(Card card, IList<JSChangeLogItem> changeLogItems, int? skipIndex, out int newMaxProcessedIndex) {
            StringBuilder jsChange = new StringBuilder();
            int processIndex = -1;
            JSChangeLogItem insertLogItem = changeLogItems.Where(i => i.Type == JSChangeLogItemTypeEnum.Insert).FirstOrDefault();
            // The Insert's position decides which items are replayed before it and where the main
            // loop starts; with no Insert it is -1 and the loop starts at the first item.
            int insertIndex = ((changeLogItems == null) || (insertLogItem == null)) ? -1 : changeLogItems.IndexOf(insertLogItem);
            // Recording is switched on before any replayed change so every one of them is logged
            // by the script.
            JavaScriptExecutor.TurnOnRecordChangeLog(jsChange, true);
            if ((insertLogItem != null) == true) {
                // Only Update items before the Insert are replayed; other types placed before it
                // are not processed.
                IEnumerable<JSChangeLogItem> beforeInsertItems = changeLogItems.Take(insertIndex).Where(i => i.Type == JSChangeLogItemTypeEnum.Update);
                if ((beforeInsertItems.Count() > 0) == true) {
                    foreach (JSChangeLogItem updateItem in beforeInsertItems) {
                        updateItem.ProcessedIndex = processIndex;
                        this.AppendChangeLogId(jsChange, updateItem);
                        CardItem ci = card.GetCardItemByField(updateItem.FieldName);
                        // Values are set with validate false because the record does not exist
                        // yet; validation runs after OnInsert below.
                        if (this.SetHierarchyCardItems(jsChange, card.Page, ci, CardItemValueType.Modified, ROOT_INSTANCE_NAME, false) == false) {
                            this.SetCardItem(jsChange, card.Page, ci, CardItemValueType.Modified, ROOT_INSTANCE_NAME, false);
                        }
                        JavaScriptExecutor.SetProcessedIndex(jsChange, (processIndex = (processIndex + 1)));
                    }
                }
                // The Insert is stamped with the index reached after the earlier updates, then
                // counted.
                insertLogItem.ProcessedIndex = processIndex;
                processIndex = (processIndex + 1);
                this.AppendChangeLogId(jsChange, insertLogItem);
                JavaScriptExecutor.CallInsert(jsChange, ROOT_INSTANCE_NAME);
                // OnInsert and the deferred validations run only when the Insert's index is past
                // skipIndex.
                if (IsModificationRunNeeded(skipIndex, processIndex) == true) {
                    JavaScriptExecutor.CallEvent(jsChange, ROOT_INSTANCE_NAME, ON_INSERT_FUNCTION_NAME);
                    foreach (JSChangeLogItem validateItem in beforeInsertItems.Where(i => i.Validate)) {
                        CardItem ci = card.GetCardItemByField(validateItem.FieldName);
                        JavaScriptExecutor.ValidateCardItem(jsChange, ci, ROOT_INSTANCE_NAME);
                    }
                }
                JavaScriptExecutor.SetProcessedIndex(jsChange, processIndex);
            }
            // Skip(insertIndex + 1) starts at the first item when there is no Insert and right
            // after the Insert otherwise.
            foreach (JSChangeLogItem updateItem in changeLogItems.Skip((insertIndex + 1))) {
                updateItem.ProcessedIndex = processIndex;
                processIndex = (processIndex + 1);
                // Events and validation run only for flagged items of these types whose index is
                // past skipIndex; with skipIndex 2 the item reaching index 2 gives 2 > 2, false.
                bool validate = (((((updateItem.Validate == true) 
                            && ((updateItem.Type == JSChangeLogItemTypeEnum.Update) 
                            || ((updateItem.Type == JSChangeLogItemTypeEnum.Delete) 
                            || ((updateItem.Type == JSChangeLogItemTypeEnum.ButtonPressed) 
                            || ((updateItem.Type == JSChangeLogItemTypeEnum.OnOpen) 
                            || (updateItem.Type == JSChangeLogItemTypeEnum.OnClose))))))) 
                            && JavaScriptExecutor.IsModificationRunNeeded(skipIndex, processIndex)) == true);
                // An Update always sets its value, even when validate is false; the other types
                // emit nothing unless validate is true.
                if ((updateItem.Type == JSChangeLogItemTypeEnum.Update) == true) {
                    this.AppendChangeLogId(jsChange, updateItem);
                    CardItem ci = card.GetCardItemByField(updateItem.FieldName);
                    if (this.SetHierarchyCardItems(jsChange, card.Page, ci, CardItemValueType.Modified, ROOT_INSTANCE_NAME, validate) == false) {
                        this.SetCardItem(jsChange, card.Page, ci, CardItemValueType.Modified, ROOT_INSTANCE_NAME, validate);
                    }
                }
                else if ((validate == true) == true) {
                    if ((updateItem.Type == JSChangeLogItemTypeEnum.Delete) == true) {
                        this.AppendChangeLogId(jsChange, updateItem);
                        JavaScriptExecutor.CallDelete(jsChange, ROOT_INSTANCE_NAME);
                        JavaScriptExecutor.CallEvent(jsChange, ROOT_INSTANCE_NAME, ON_DELETE_FUNCTION_NAME);
                    }
                    else if ((updateItem.Type == JSChangeLogItemTypeEnum.ButtonPressed) == true) {
                        JavaScriptExecutor.CallEvent(jsChange, ROOT_INSTANCE_NAME, ON_BUTTON_PRESSED_FUNCTION_NAME, updateItem.FieldName);
                    }
                    else if ((updateItem.Type == JSChangeLogItemTypeEnum.OnOpen) == true) {
                        JavaScriptExecutor.CallEvent(jsChange, ROOT_INSTANCE_NAME, ON_OPEN_FUNCTION_NAME);
                    }
                    else if ((updateItem.Type == JSChangeLogItemTypeEnum.OnClose) == true) {
                        JavaScriptExecutor.CallEvent(jsChange, ROOT_INSTANCE_NAME, ON_CLOSE_FUNCTION_NAME);
                    }
                }
                // Emitted after every item, so the script's processedIndex reflects the last item
                // it reached.
                JavaScriptExecutor.SetProcessedIndex(jsChange, processIndex);
            }
            newMaxProcessedIndex = processIndex;
            return jsChange.ToString();
        }
        
        private void AppendChangeLogId(StringBuilder jsChange, JSChangeLogItem updateItem) {
            if (this.ChangeLogIdCapable == false) {
                return;
            }
            // Writes e.g. nextChangeLogId = "42"; with the Id quoted as a string.
            jsChange.AppendFormat("{0}{1} = \"{2}\";", DOWORK_TABS, CHANGE_LOG_ID_VARIABLE_NAME, updateItem.Id);
            jsChange.AppendLine();
        }
        
        /// <summary>
        /// No skipIndex means every item runs; otherwise only indexes strictly greater than
        /// skipIndex do.
        /// </summary>
        private static bool IsModificationRunNeeded(int? skipIndex, int currentIndex) {
            if ((skipIndex == null) == true) {
                return true;
            }
            
            return (currentIndex > skipIndex);
        }
        
        private static void CallEvent(StringBuilder js, string instanceName, string functionName) {
            JavaScriptExecutor.CallEvent(js, instanceName, functionName, string.Empty);
        }
        
        /// <summary>
        /// A null field name becomes empty text, giving e.g. rec.OnOpen() or, for a button,
        /// rec.OnPressedPost().
        /// </summary>
        private static void CallEvent(StringBuilder js, string instanceName, string functionName, string fieldName) {
            js.AppendFormat("{0}{1}.{2}{3}();\n", DOWORK_TABS, instanceName, functionName, (fieldName ?? string.Empty));
        }
        
        private static void CallInsert(StringBuilder js, string instanceName) {
            js.AppendFormat("{0}{1}.{2}({3});\n", DOWORK_TABS, instanceName, INSERT_FUNCTION_NAME, JavaScriptExecutor.BoolToJSBool(true));
        }
        
        private static void CallDelete(StringBuilder js, string instanceName) {
            js.AppendFormat("{0}{1}.{2}({3});\n", DOWORK_TABS, instanceName, DELETE_FUNCTION_NAME, JavaScriptExecutor.BoolToJSBool(true));
        }
        
        private static string BoolToJSBool(bool value) {
            if ((value == false) == true) {
                return "false";
            }
            return "true";
        }
        
        /// <summary>
        /// A missing card id is sent to the script as 0.
        /// </summary>
        private static int GetCardId(OfflineCardId cardId) {
            if (cardId != null) {
                return cardId.Value;
            }
            return 0;
        }
        
        private static void TurnOnRecordChangeLog(StringBuilder js, bool on) {
            js.AppendFormat("{0}{1} = {2};\n", DOWORK_TABS, RECORD_CHANGE_LOG, JavaScriptExecutor.BoolToJSBool(on));
        }
        
        private static void SetProcessedIndex(StringBuilder js, int index) {
            js.AppendFormat("{0}processedIndex = {1};\n", DOWORK_TABS, index);
        }
        
        /// <summary>
        /// Logs updates, deletes and inserts one line each; items of other types are skipped.
        /// </summary>
        private static void LogResult(JavaScriptExecutionResultXml resultXml) {
            if ((((resultXml.ChangeLogs.Items == null) 
                        || (resultXml.ChangeLogs.Items.Count() == 0)) == true) == true) {
                Trace.LogInfo("No changes");
                return;
            }
            foreach (JSChangeLogItem item in resultXml.ChangeLogs.Items) {
                switch (item.Type) {
                    case (JSChangeLogItemTypeEnum.Update): {
                            Trace.LogInfo("{0}.{1} ({2}): \'{3}\' -> \'{4}\'", item.PageName, item.FieldName, item.OfflineCardId.ToString(), item.OriginalValue, item.NewValue);
                            break;
                        }
                    case (JSChangeLogItemTypeEnum.Delete): {
                            Trace.LogInfo("{0} ({1}): Deleted", item.PageName, item.OfflineCardId.ToString());
                            break;
                        }
                    case (JSChangeLogItemTypeEnum.Insert): {
                            Trace.LogInfo("{0} ({1}): Created", item.PageName, item.OfflineCardId.ToString());
                            break;
                        }
                    default: {
                            continue;
                        }
                }
            }
            Trace.LogInfo("Processed index = {0}", resultXml.ChangeLogs.ProcessedIndex.ToString());
        }
        
        /// <summary>
        /// Adds one button per round from 0 to executionRoundCount inclusive, matching the DoWork0
        /// to DoWorkN functions saved by Execute; a count of 2 gives three buttons.
        /// </summary>
        private static string GetDebugHtml(string localTemplatePath, int executionRoundCount) {
            StringBuilder body = new StringBuilder();
            for (int i = 0; (i <= executionRoundCount); i = (i + 1)) {
                body.AppendFormat(DEBUG_HTML_BODY_PART, i.ToString());
            }
            return string.Format(DEBUG_HTML, MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(localTemplatePath), body.ToString());
        }
        
        /// <summary>
        /// Shows the error with only OK on non-Win8 platforms; on Win8 a second Debug button builds
        /// an HTML page from the generated template file and opens it.
        /// </summary>
        public static void HandleJavaScriptError(JavaScriptException ex) {
            MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithButtons(Strings.ERROR_TITLE, ex.Message, MNPlatform.Inst.PlatformType == MNPlatformType.Win8 ? new Utils.Modal.ModalDialogButton[] { new Utils.Modal.ModalDialogButtonText(Strings.OK_BUTTON_TEXT), new Utils.Modal.ModalDialogButtonText("Debug") } : new Utils.Modal.ModalDialogButton[] { new Utils.Modal.ModalDialogButtonText(Strings.OK_BUTTON_TEXT) }, (index, isChecked) => {
                // Button 0 is OK; only the Debug button, present on Win8 only, continues.
                if (index == 0) {
                    return;
                }
                string destPath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), DEBUG_HTML_FILE_NAME);
                // Deleted first so the Write below creates a fresh file.
                MNPlatform.Inst.SystemFileHelper.DeleteFile(destPath);
                string localTemplatePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), GENERATED_TEMPLATE_NAME);
                string debugHtml = JavaScriptExecutor.GetDebugHtml(localTemplatePath, ex.ExecutionRoundCount);
                MNPlatform.Inst.SystemFileHelper.Write(destPath, System.Text.Encoding.UTF8.GetBytes(debugHtml));
                MNPlatform.Inst.ExtraActionHelper.ShowHtml(destPath, true);
            });
        }
        
        /// <summary>
        /// Splits the global template into the part before the first line containing "function
        /// DoWork()" and the part from that line on. The page templates are inserted at the end of
        /// the first part. Example: lines [A, B, "function DoWork() {", C] give [A, B, page
        /// templates] and ["function DoWork() {", C]. Without such a line every line goes to the
        /// first file, no page templates are added and the DoWork file stays empty.
        /// </summary>
        public static void MergeScriptTemplates(IList<Page> pages) {
            string globalScriptTemplatePath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplatePath();
            string globalScriptTemplateWithoutDoWorkPath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateWithoutDoWorkFilePath();
            string globalScriptTemplateDoWorkPath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateDoWorkFilePath();
            // Existing output files are removed before being opened as new files.
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(globalScriptTemplateWithoutDoWorkPath) == true) {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(globalScriptTemplateWithoutDoWorkPath);
            }
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(globalScriptTemplateDoWorkPath) == true) {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(globalScriptTemplateDoWorkPath);
            }
            using (StreamWriter writer = new StreamWriter(MNPlatform.Inst.SystemFileHelper.OpenFile(globalScriptTemplateWithoutDoWorkPath, MNFileAccess.WriteNew), System.Text.Encoding.UTF8))
            using (StreamWriter writerDoWork = new StreamWriter(MNPlatform.Inst.SystemFileHelper.OpenFile(globalScriptTemplateDoWorkPath, MNFileAccess.WriteNew), System.Text.Encoding.UTF8))
            using (StreamReader reader = new StreamReader(MNPlatform.Inst.SystemFileHelper.OpenFile(globalScriptTemplatePath, MNFileAccess.Read), System.Text.Encoding.UTF8))
            {
                string line;
                bool doWorkReached = false;
                while ((line = reader.ReadLine()) != null) {
                    // Once the DoWork line is found, every remaining line, that line included,
                    // falls through to the DoWork writer.
                    if ((doWorkReached == false)) {
                        if ((line.Contains(JavaScriptExecutor.WORK_LINE_PART) == true) == true) {
                            doWorkReached = true;
                            // Page templates are copied in list order, only for pages with
                            // TemplateVersion above 0.
                            foreach (Page page in pages.Where(p => p.TemplateVersion > 0))
                            {
                                using (StreamReader templateReader = JavaScriptExecutor.LoadPageTemplate(page)) {
                                    string templateLine;
                                    while ((templateLine = templateReader.ReadLine()) != null) {
                                        writer.WriteLine(templateLine);
                                    }
                                }
                            }
                        }
                        else {
                            writer.WriteLine(line);
                            continue;
                        }
                    }
                    writerDoWork.WriteLine(line);
                }
            }
        }
        
        /// <summary>
        /// Returns an empty array for a null list. An empty NewValue on a date, time or date-time
        /// field is replaced by the text form of that field type's minimum value; other fields and
        /// non-empty values are left as they are.
        /// </summary>
        private static IList<JSChangeLogItem> HandleEmptyValues(JSChangeLogItem[] items) {
            var retItems = (items == null) ? new JSChangeLogItem[] {} : items;
            foreach (var ci in retItems) {
                var page = SessionManager.Instance.Configuration.GetPageByName(ci.PageName);
                var field = page.GetFieldByName(ci.FieldName);
                if (ci.NewValue == string.Empty) {
                    if ((field.IsTime || field.IsDateTime || field.IsDate) == true) {
                        IFieldValue fieldValue = FieldValueFactory.Create(field);
                        fieldValue.SetToMinValue();
                        ci.NewValue = fieldValue.GetReal();
                   } 
                }
            }
            return retItems;
        }
        
        /// <summary>
        /// Generated script for one instance: Level decides which entry wins when a card is reached
        /// more than once, Script holds its identifier and field inits, HierarchyScript its
        /// hierarchy link inits.
        /// </summary>
        private class GeneratedInstance {
            
            public int Level {
                get;
                private set;
            }
            
            public StringBuilder Script {
                get;
                private set;
            }
            
            public StringBuilder HierarchyScript {
                get;
                private set;
            }
            
            public GeneratedInstance(int level) {
                this.Level = level;
                this.Script = new StringBuilder();
                this.HierarchyScript = new StringBuilder();
            }
        }
        
        /// <summary>
        /// One level of the parent chain in CreateInstances: the card, its parent card and the
        /// parent item linking them; ParentCard stays null when no further parent exists.
        /// </summary>
        private class CardAndParent {
            
            public Card Card {
                get;
                set;
            }

            public Card ParentCard {
                get;
                set;
            }
            
            public CardItem ParentCardItem {
                get;
                set;
            }
        }
    }
}
