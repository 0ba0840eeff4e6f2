/*
 * Keeps a set of six configuration documents (pages, fields, relations, conditions, operations,
 * filters) and turns them into a linked graph of configuration pages. The documents come either
 * from the SOAP service through DownloadAndParse or from the local XML copies through Load.
 * Downloaded documents go through SaveAndAssemble, which writes them to the current config
 * directory before assembling. Assemble rebuilds the shared _Pages and _Fields state in a fixed
 * order: pages, fields, fields attached to pages, operations, filters, relations, and finally the
 * mode-dependent pruning in InitObjects. The source records are matched to the generated objects
 * by list position or by page and field name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Utils;
using AldeLin.WebService.Parser;

namespace AldeLin
{
  public class SchemaHandler
  {
    /// <summary>
    /// Page objects keyed by page name, rebuilt on every Assemble call; InitObjects later removes
    /// inactive non-report pages, so the dictionary returned by Assemble can hold fewer pages than
    /// were parsed.
    /// </summary>
    private Dictionary<string, Model.Configuration.Page> _Pages;

    /// <summary>
    /// Every generated field across all pages, in the same order as the source field records,
    /// rebuilt on every Assemble call.
    /// </summary>
    private List<Model.Configuration.Field> _Fields;

    #region Files handling

    /// <summary>
    /// Returns true only when all six XML files are present in the current config directory; the
    /// &amp;&amp; chain stops checking at the first missing file.
    /// </summary>
    public bool DoesExist()
    {
      return MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Pages.xml")) &&
             MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Fields.xml")) &&
             MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Relations.xml")) &&
             MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Conditions.xml")) &&
             MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Operations.xml")) &&
             MNPlatform.Inst.SystemFileHelper.IsFileExists(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),"Filters.xml"));
    }

    /// <summary>
    /// Fetches the six configuration sets for queryId one after another and parses each, returning
    /// both the parsed records and the XDocument that SaveAndAssemble later writes to disk. The two
    /// kinds of output must be passed on together so that the saved files match what is assembled.
    /// </summary>
    public void DownloadAndParse(string queryId,
                                    out XDocument pagesXDoc, out XDocument fieldsXDoc, out XDocument relationsXDoc, out XDocument conditionsXDoc, out XDocument operationsXDoc, out XDocument filtersXDoc,
                                    out List<AldeLinPage> pages, out List<AldeLinField> fields, out List<AldeLinRelation> relations, out List<AldeLinCondition> conditions, out List<AldeLinOperation> operations, out List<AldeLinFilter> filters)
    {
      // Each service reader is disposed as soon as its parser returns, so only one response is
      // open at a time.
      using (var pagesReader = SessionManager.Instance.SOAPCaller.GetPages(queryId))
      {
        pages = PageParser.Parse(pagesReader, out pagesXDoc);
      }

      using (var fieldsReader = SessionManager.Instance.SOAPCaller.GetFields(queryId))
      {
        fields = FieldParser.Parse(fieldsReader, out fieldsXDoc);
      }

      using (var relationsReader = SessionManager.Instance.SOAPCaller.GetRelations(queryId))
      {
        relations = RelationParser.Parse(relationsReader, out relationsXDoc);
      }

      using (var conditionsReader = SessionManager.Instance.SOAPCaller.GetConditions(queryId))
      {
        conditions = ConditionParser.Parse(conditionsReader, out conditionsXDoc);
      }

      using (var operationsReader = SessionManager.Instance.SOAPCaller.GetOperations(queryId))
      {
        operations = OperationParser.Parse(operationsReader, out operationsXDoc);
      }

      using (var filterReader = SessionManager.Instance.SOAPCaller.GetFilters(queryId))
      {
        filters = FilterParser.Parse(filterReader, out filtersXDoc);
      }
    }

    /// <summary>
    /// The files are written before assembly runs, so if assembly throws on a bad configuration the
    /// new files are still on disk and a later Load will read them.
    /// </summary>
    public List<Model.Configuration.Page> SaveAndAssemble
    (
      XDocument pagesXDoc, XDocument fieldsXDoc, XDocument relationsXDoc,
      XDocument conditionsXDoc, XDocument operationsXDoc, XDocument filtersXDoc,
      List<AldeLinPage> pages, List<AldeLinField> fields,
      List<AldeLinRelation> relations, List<AldeLinCondition> conditions, List<AldeLinOperation> operations,
      List<AldeLinFilter> filters, CurrentConnectionMode mode)
    {
      // Save pages, fields, relations, conditions, operations and filters to local xml file
      Save(pagesXDoc, fieldsXDoc, relationsXDoc, conditionsXDoc, operationsXDoc, filtersXDoc);

      // Creates a list of pages that contains all necessary pages, fields, relations, conditions and operations
      return Assemble(pages, fields, relations, conditions, operations, filters, mode);
    }

    /// <summary>
    /// Removes the six local XML files that Save writes and Load reads.
    /// </summary>
    public void Delete()
    {
      Delete("Pages");
      Delete("Fields");
      Delete("Relations");
      Delete("Conditions");
      Delete("Operations");
      Delete("Filters");
    }

    /// <summary>
    /// Builds the same "&lt;name&gt;.xml" path in the current config directory that Load and
    /// SaveXDoc use, so the three methods always refer to the same file.
    /// </summary>
    private void Delete(string name)
    {
      MNPlatform.Inst.SystemFileHelper.DeleteFile(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), name + ".xml"));
    }
    #endregion

    /// <summary>
    /// Rebuilds the page graph from the locally saved XML files rather than from the service,
    /// logging how long parsing and assembly each take. DoesExist checks the same six files.
    /// </summary>
    public List<Model.Configuration.Page> Load(CurrentConnectionMode mode)
    {
      var t0 = DateTime.Now;
      List<AldeLinPage> aldeLinPages;
      List<AldeLinField> aldeLinFields;
      List<AldeLinRelation> aldeLinRelations;
      List<AldeLinCondition> aldeLinConditions;
      List<AldeLinOperation> aldeLinOperations;
      List<AldeLinFilter> aldeLinFilters; 

      // The nested usings open all six files before any parsing begins and close them together
      // once the last parser returns.
      using (StreamReader pagesReader = Load("Pages"))
      {
        using (StreamReader fieldsReader = Load("Fields"))
        {
          using (StreamReader relationsReader = Load("Relations"))
          {
            using (StreamReader conditionsReader = Load("Conditions"))
            {
              using (StreamReader operationsReader = Load("Operations"))
              {
                using (StreamReader filterReader = Load("Filters"))
                {
                  aldeLinPages = PageParser.Parse(pagesReader);
                  aldeLinFields = FieldParser.Parse(fieldsReader);
                  aldeLinRelations = RelationParser.Parse(relationsReader);
                  aldeLinConditions = ConditionParser.Parse(conditionsReader);
                  aldeLinOperations = OperationParser.Parse(operationsReader);
                  aldeLinFilters = FilterParser.Parse(filterReader);
                }
              }
            }
          }
        }
      }
      var t1 = DateTime.Now;
      // Subtracting two DateTime values gives a TimeSpan, so the log shows elapsed time, for
      // example 00:00:00.1250000 for 125 ms.
      Trace.LogInfo("Config loading = " + (t1 - t0));
      var result = Assemble(aldeLinPages, aldeLinFields, aldeLinRelations, aldeLinConditions, aldeLinOperations, aldeLinFilters, mode);
      var t2 = DateTime.Now;
      Trace.LogInfo("Config assembly = " + (t2 - t1));
      return result;
    }

    /// <summary>
    /// Returns a UTF-8 reader over "&lt;name&gt;.xml"; the caller owns the reader and must dispose
    /// it.
    /// </summary>
    private StreamReader Load(string name)
    {
      var filePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), name + ".xml");
      return MNPlatform.Inst.SystemFileHelper.GetFileUTF8StreamReader(filePath);
    }

    /// <summary>
    /// Parses only Pages.xml and wraps each record in a bare Page that has no fields, relations or
    /// workflow data, keeping those that report IsOffline.
    /// </summary>
    public IEnumerable<Model.Configuration.Page> LoadOfflinePages()
    {
      IList<AldeLinPage> aldeLinPages = new List<AldeLinPage>();
      using (var pagesReader = Load("Pages"))
      {
        aldeLinPages = PageParser.Parse(pagesReader);
      }
      // Select and Where are lazy, so each enumeration of the result builds new Page objects from
      // the already parsed list; the file is closed by then.
      return aldeLinPages.Select(p => new Model.Configuration.Page(p)).Where(p => p.IsOffline);
    }

    /// <summary>
    /// Writes the six documents in a fixed order and logs the total time taken; if one write
    /// throws, the files written before it remain on disk.
    /// </summary>
    private void Save(XDocument pagesXDoc, XDocument fieldsXDoc, XDocument relationsXDoc, XDocument conditionsXDoc,
            XDocument operationsXDoc, XDocument filtersXDoc)
    {
      var t0 = DateTime.Now;
      SaveXDoc(pagesXDoc, "Pages");
      SaveXDoc(fieldsXDoc, "Fields");
      SaveXDoc(relationsXDoc, "Relations");
      SaveXDoc(conditionsXDoc, "Conditions");
      SaveXDoc(operationsXDoc, "Operations");
      SaveXDoc(filtersXDoc, "Filters");
      var t1 = DateTime.Now;
      Trace.LogInfo("Config saving = " + (t1 - t0));
    }

    /// <summary>
    /// Writes one document to "&lt;name&gt;.xml" in the current config directory, using the same
    /// path rule as Delete and Load.
    /// </summary>
    private static void SaveXDoc(XDocument xDoc, string name)
    {
      using (var outStream = MNPlatform.Inst.SystemFileHelper.OpenFile(MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), name + ".xml"), MNFileAccess.WriteNew))
      {
        // The writer is disposed before the stream, so its buffered text is flushed before the
        // file is closed.
        using (var writer = new StreamWriter(outStream))
        {
          xDoc.Save(writer);
        }
      }
    }

    /// <summary>
    /// The order of the steps matters. Pages must exist before fields can be attached to them.
    /// Fields must be attached before operations, filters and relations are added, because those
    /// look fields up through page.GetFieldByName. Relations resolve fields on other pages, so
    /// every page needs its fields first. InitObjects runs last because it reads the finished
    /// relations and removes pages.
    /// </summary>
    private List<Model.Configuration.Page> Assemble(
        List<AldeLinPage> aldeLinPages,
        List<AldeLinField> aldeLinFields,
        List<AldeLinRelation> aldeLinRelations,
        List<AldeLinCondition> aldeLinConditions,
        List<AldeLinOperation> aldeLinOperations,
        List<AldeLinFilter> aldeLinFilters, CurrentConnectionMode mode)
    {
      GeneratePages(aldeLinPages);
      GenerateFields(aldeLinFields);
      AddFieldsToPage(aldeLinPages, aldeLinFields);
      // Both steps resolve fields through the page, so they depend on AddFieldsToPage having run.
      AddOperationsToPage(aldeLinOperations);
      AddFiltersToPage(aldeLinFilters);
        int i = 0;
        // Fields are matched to their source records by position, so _Fields and aldeLinFields
        // must stay the same length and order. GenerateFields adds exactly one field per source
        // record to keep this true.
        foreach (var field in _Fields)
        {
            var aldeLinField = aldeLinFields[i++];
            AddRelationsToField(field, aldeLinField, aldeLinRelations, aldeLinConditions, aldeLinOperations, aldeLinFilters);
            AddOperationsToFields(field, aldeLinField, aldeLinOperations);
        }
      // Pruning runs here, so the returned list holds only active pages and report pages.
      InitObjects(mode);
      return _Pages.Values.ToList();
    }

    /// <summary>
    /// Creates one Page per source record and parses its workflow stage titles and category codes,
    /// which AddFieldsToPage later uses to work out stage visibility for each field.
    /// </summary>
    private void GeneratePages(List<AldeLinPage> aldeLinPages)
    {
      _Pages = new Dictionary<string, Model.Configuration.Page>();

      foreach (var aldeLinPage in aldeLinPages)
      {
        var page = new Model.Configuration.Page(aldeLinPage);
        page.WorkflowStageTitles = WorkflowWizardHelper.ParseTitles(aldeLinPage);
        page.WorkflowStageCategoryCodes = WorkflowWizardHelper.ParseCategoryCodes(aldeLinPage);
        // Uses the indexer rather than Add, so a repeated page name does not throw; the later
        // record replaces the earlier page under that name.
        _Pages[aldeLinPage.Name] = page;
      }
    }

    /// <summary>
    /// Converts every source field record into a Field, in input order, with exactly one Field
    /// added per record; any parse failure other than the mobile type aborts the whole assembly.
    /// </summary>
    private void GenerateFields(List<AldeLinField> aldeLinFields)
    {
      _Fields = new List<Model.Configuration.Field>();
      foreach (var aldeLinField in aldeLinFields)
      {
        var options = new List<Model.Configuration.Option>();
        // Captions and values are split on commas and paired by position. For example, captions
        // "Red,Green" and values "R,G" give Index 0 Red/R and Index 1 Green/G. OptionValues must
        // be present whenever captions are.
        if (!string.IsNullOrEmpty(aldeLinField.OptionCaptions))
        {
          string[] optionCaptions = aldeLinField.OptionCaptions.Split(',');
          string[] optionValues = aldeLinField.OptionValues.Split(',');
          // Counts must match exactly, so "A,B" against "1" throws and stops the assembly, naming
          // the page and field.
          if (optionCaptions.Length != optionValues.Length)
          {
            throw new Exception("Invalid configuration: Page = " + aldeLinField.PageName + ", Field = " + aldeLinField.Name + "\nOption captions don't match to values");
          }
          for (var i = 0; i < optionCaptions.Length; i++)
          {
            options.Add(new Model.Configuration.Option { Index = i, Caption = optionCaptions[i], Value = optionValues[i] });
          }
        }
        // An empty behavior name means None; otherwise the name must match a ValidationBehavior
        // member, ignoring case, or Enum.Parse throws ArgumentException.
        var validationBehavior = string.IsNullOrEmpty(aldeLinField.WorkflowValidationBehavior) ? Model.Configuration.ValidationBehavior.None : (Model.Configuration.ValidationBehavior)Enum.Parse(typeof(Model.Configuration.ValidationBehavior), aldeLinField.WorkflowValidationBehavior, true);
        // The value must hold two colon-separated parts within the short range. For example, "2:5"
        // gives FirstDecimalPlace 2 and SecondDecimalPlace 5, and an empty value gives -1 and -1.
        var decimalPlaces = string.IsNullOrEmpty(aldeLinField.DecimalPlaces) ? new[] { "-1", "-1" } : aldeLinField.DecimalPlaces.Split(':');
        var min = Convert.ToInt16(decimalPlaces[0]);
        var max = Convert.ToInt16(decimalPlaces[1]);
        // For the type, class and filter names, underscores are removed and case is ignored before
        // the enum is matched, and an unknown name throws. The flags read through .Value and No
        // must be present, while the fields using ?? fall back to zero, false or an empty string.
        var field = new Model.Configuration.Field
        {
          Name = aldeLinField.Name,
          Type = (Model.Configuration.FieldType)Enum.Parse(typeof(Model.Configuration.FieldType), aldeLinField.TypeName.Replace("_", ""), true),
          LocalizedName = aldeLinField.LocalizedName,
          Options = options,
          Class = (Model.Configuration.FieldClass)Enum.Parse(typeof(Model.Configuration.FieldClass), aldeLinField.ClassName.Replace("_", ""), true),
          FilterType = (Model.Configuration.FilterType)Enum.Parse(typeof(Model.Configuration.FilterType), aldeLinField.FilterTypeName.Replace("_", ""), true),
          IsKeyField = aldeLinField.IsKeyField.Value,
          IsDisplayInMenu = aldeLinField.IsDisplayInMenu.Value,
          IsEditable = aldeLinField.IsEditable.Value,
          IsVisible = aldeLinField.IsVisible.Value,
          FunctionName = aldeLinField.FunctionName,
          IsRequiredForInsert = aldeLinField.IsRequiredForInsert.Value,
          CategoryLocalizedName = aldeLinField.CategoryLocalizedName,
          Category = aldeLinField.Category,
          No = aldeLinField.No.Value,
          AllRelations = new Dictionary<int, Model.Configuration.Relation>(),
          MenuPictureVersion = aldeLinField.MenuPictureVersion ?? 0,
          DataLength = aldeLinField.DataLength ?? 0,
          RegEx = aldeLinField.RegEx,
          RegExResultIndexes = aldeLinField.RegExResultIndexes ?? "",
          UploadOperationResult = aldeLinField.UploadOperationResult ?? false,
          JSOnValidateDefined = aldeLinField.JSOnValidateDefined ?? false,
          JSOnPressedDefined = aldeLinField.JSOnPressedDefined ?? false,
          WorkflowValidationBehavior = validationBehavior,
          WorkflowVisibleInStagesText = aldeLinField.WorkflowVisibleInStages,
          QuantityIncrement = aldeLinField.QuantityIncrement ?? 0.0,
          FirstDecimalPlace = min,
          SecondDecimalPlace = max,
        };
        // The raw text is kept even when parsing it fails below, so the original name stays
        // available.
        field.MobileTypeText = aldeLinField.MobileTypeName;
        // Only the mobile type is forgiving: an unrecognised name is logged and becomes Unknown
        // instead of stopping the assembly.
        try
        {
          field.MobileType = (Model.Configuration.MobileType)Enum.Parse(typeof(Model.Configuration.MobileType), aldeLinField.MobileTypeName.Replace("_", ""),
                true);
          // When the platform does not support cacheable images, a CacheableImage field is treated
          // as a plain Image.
          if (!MNPlatform.Inst.PlatformBehavior.CacheableImagesEnabled && field.MobileType == Model.Configuration.MobileType.CacheableImage)
          {                          
              field.MobileType = Model.Configuration.MobileType.Image;
          }
        }
        catch (ArgumentException e)
        {
          Trace.LogError(e);
          field.MobileType = Model.Configuration.MobileType.Unknown;
        }

        _Fields.Add(field);
      }
    }

    /// <summary>
    /// Attaches every field to its page by matching the field record's PageName. It also links each
    /// page to its related page, sets the last-modified field and applies the page's workflow info
    /// once its fields are in place.
    /// </summary>
    private void AddFieldsToPage(List<AldeLinPage> aldeLinPages, List<AldeLinField> aldeLinFields)
    {
      var i = 0;
      // Pairs each page with the source record by position, so this relies on _Pages enumerating
      // in the same order as aldeLinPages. That holds only while GeneratePages inserts each name
      // once and nothing is removed; a duplicate page name shifts every later page onto the wrong
      // source record.
      foreach (var page in _Pages.Values)
      {
        var aldeLinPage = aldeLinPages[i++];
        try
        {
          // A named related page that is missing from the configuration is reported with both page
          // names instead of a bare KeyNotFoundException; an empty name leaves RelatedPage null.
          page.RelatedPage = string.IsNullOrEmpty(aldeLinPage.RelatedPageName) ? null : _Pages[aldeLinPage.RelatedPageName];
        }
        catch (KeyNotFoundException)
        {
          throw new Exception(string.Format("Related Page {0} of page {1} was not found in the configuration.", aldeLinPage.RelatedPageName, aldeLinPage.Name));
        }
        var j = 0;
        // Every field is scanned for every page, and fields keep their input order within a page.
        foreach (var field in _Fields)
        {
          var aldeLinField = aldeLinFields[j++];
          if (aldeLinField.PageName == page.Name)
          {
            // Index is read before AddField, so it counts from 0 in the order fields join the
            // page; the third field of a page gets Index 2.
            field.Index = page.Fields.Count;
            page.AddField(field);
            // Stage visibility is parsed against the stage titles set on the page in
            // GeneratePages.
            field.WorkflowVisibilityOFStages = WorkflowWizardHelper.ParseWorkflowVisibleInStages(aldeLinField, page.WorkflowStageTitles);
          }
        }
        
        // Resolved only after all of this page's fields have been added, so the named field can be
        // found.
        page.LastModifiedField = page.GetFieldByName(aldeLinPage.LastModifiedFieldName);
        WorkflowWizardHelper.SetWorkflowInfoToPage(page);
      }
    }

    /// <summary>
    /// Operations with an empty FieldName belong to the page itself, so the page serves as both
    /// source and destination; an unknown PageName throws KeyNotFoundException.
    /// </summary>
    private void AddOperationsToPage(List<AldeLinOperation> aldeLinOperations)
    {
      foreach (var aldeLinOperation in aldeLinOperations)
      {
        if (string.IsNullOrEmpty(aldeLinOperation.FieldName))
        {
          var page = _Pages[aldeLinOperation.PageName];
          page.Operations.Add(CreateOperationFromAldeLinOperation(aldeLinOperation, page, page));
        }
      }
    }

    /// <summary>
    /// Only filters whose RelationNo is exactly 0 become page filters. A null or non-zero
    /// RelationNo is skipped here, and AddFiltersToRelation handles those that match a relation.
    /// </summary>
    private void AddFiltersToPage(List<AldeLinFilter> aldeLinFilters)
    {
      foreach (var aldeLinFilter in aldeLinFilters)
      {
        if (aldeLinFilter.RelationNo != 0 || aldeLinFilter.RelationNo == null)
          continue;
        var page = _Pages[aldeLinFilter.PageName];
        page.Filters.Add(CreateFilterFromAldeLinFilter(page, aldeLinFilter));
      }
    }

    /// <summary>
    /// Builds a Relation for each relation record whose page and field names match this field. It
    /// then scans every filter, condition and operation record for ones carrying the same page,
    /// field and relation number.
    /// </summary>
    private void AddRelationsToField(Model.Configuration.Field field, AldeLinField aldeLinField, List<AldeLinRelation> aldeLinRelations,
                                List<AldeLinCondition> aldeLinConditions, List<AldeLinOperation> aldeLinOperations, List<AldeLinFilter> aldeLinFilters)
    {
      foreach (var aldeLinRelation in aldeLinRelations)
      {
        if (aldeLinRelation.PageName != aldeLinField.PageName || aldeLinRelation.FieldName != aldeLinField.Name)
          continue;
        Model.Configuration.Page relatedPage;
        try
        {
          // A missing related page is rethrown with the related page, field and page names so the
          // bad record can be found.
          relatedPage = _Pages[aldeLinRelation.RelatedPageName];
        }
        catch (KeyNotFoundException)
        {
          throw new Exception(string.Format("Related Page {0} on field {1} of page {2} was not found in the configuration.", aldeLinRelation.RelatedPageName, aldeLinRelation.FieldName, aldeLinRelation.PageName));
        }
        Model.Configuration.Field relatedPgCodeField = null;
        Model.Configuration.Field relatedPgDescField = null;
        if (relatedPage != null)
        {                 
          relatedPgCodeField = relatedPage.GetFieldByName(aldeLinRelation.RelatedPageCodeField);
          relatedPgDescField = relatedPage.GetFieldByName(aldeLinRelation.RelatedPageDescField);
        }

        // RelationNo must be present, because .Value throws on null; a missing SkipForJavaScript
        // counts as false.
        var actualRelation = new Model.Configuration.Relation
        {
          No = aldeLinRelation.RelationNo.Value,
          RelatedPage = relatedPage,
          RelatedPgCodeField = relatedPgCodeField,
          RelatedPgDescField = relatedPgDescField,
          SkipForJavaScript = aldeLinRelation.SkipForJavaScript ?? false,
          Conditions = new List<Model.Configuration.Condition>(),
          Operations = new List<Model.Configuration.Operation>(),
          Filters = new List<Model.Configuration.Filter>()
        };

        // Each full list is scanned once per relation, so the cost grows with relations times the
        // number of records.
        foreach (var aldeLinFilter in aldeLinFilters)
        {
          AddFiltersToRelation(aldeLinRelation, actualRelation, aldeLinFilter, relatedPage);
        }

        foreach (var aldeLinCondition in aldeLinConditions)
        {
          AddConditionsToRelation(aldeLinRelation, actualRelation, aldeLinCondition);
        }

        foreach (var aldeLinOperation in aldeLinOperations)
        {
          AddOperationsToRelation(aldeLinRelation, actualRelation, aldeLinOperation);
        }

        // Relations are stored by number, so two records with the same number on one field leave
        // only the later one.
        field.AllRelations[actualRelation.No] = actualRelation;
      }
    }

    /// <summary>
    /// Searches the generated fields of all pages and returns the first one with the given name, or
    /// null when none matches; it does not look at which page a field belongs to.
    /// </summary>
    private Model.Configuration.Field GetFieldByName(string name)
    {
      foreach (var field in _Fields)
      {
        if (field.Name == name)
        {
          return field;
        }
      }
      return null;
    }

    /// <summary>
    /// Adds the operation only when its page, field and relation number all equal the relation's.
    /// </summary>
    private void AddOperationsToRelation(AldeLinRelation aldeLinRelation,
                                         Model.Configuration.Relation actualRelation,
                                         AldeLinOperation aldeLinOperation)
    {
      if (aldeLinOperation.PageName == aldeLinRelation.PageName
          && aldeLinOperation.FieldName == aldeLinRelation.FieldName
          && aldeLinOperation.RelationNo == aldeLinRelation.RelationNo)
      {

        // The destination field is resolved on the related page and the source field on the page
        // that owns the relation.
        var pageDest = _Pages[aldeLinRelation.RelatedPageName];
        var pageSource = _Pages[aldeLinRelation.PageName];
        actualRelation.Operations.Add(CreateOperationFromAldeLinOperation(aldeLinOperation, pageDest, pageSource));
      }
    }

    /// <summary>
    /// Operation type and filter type are converted to text, stripped of underscores and matched to
    /// the enums ignoring case; an unknown name throws ArgumentException.
    /// </summary>
    private static Model.Configuration.Operation CreateOperationFromAldeLinOperation(AldeLinOperation aldeLinOperation, Model.Configuration.Page pageDest, Model.Configuration.Page pageSource)
    {
      return new Model.Configuration.Operation
      {
        Type = (Model.Configuration.OperationType)Enum.Parse(typeof(Model.Configuration.OperationType), aldeLinOperation.OperationType.ToString().Replace("_", ""), true),
        SourceField = pageSource.GetFieldByName(aldeLinOperation.SourceFieldName),
        DestField = pageDest.GetFieldByName(aldeLinOperation.DestFieldName),
        Value = aldeLinOperation.FilterValue,
        FilterType = (Model.Configuration.FilterType)Enum.Parse(typeof(Model.Configuration.FilterType), aldeLinOperation.FilterType.ToString().Replace("_", ""), true),
      };
    }

    /// <summary>
    /// Builds a page-level filter with only a source field; a null ComparisonType means Equal.
    /// Unlike the relation filters, the filter value is copied as it is, even when null.
    /// </summary>
    private static Model.Configuration.Filter CreateFilterFromAldeLinFilter(Model.Configuration.Page page, AldeLinFilter aldeLinFilter)
    {
      return new Model.Configuration.Filter
      {
        SourceField = page.GetFieldByName(aldeLinFilter.SourceFieldName),
        Value = aldeLinFilter.FilterValue,
        Type = (Model.Configuration.FilterType)Enum.Parse(typeof(Model.Configuration.FilterType), aldeLinFilter.FilterType.ToString().Replace("_", ""), true),
        ComparisonType = aldeLinFilter.ComparisonType == null ? Model.Configuration.ComparisonType.Equal : (Model.Configuration.ComparisonType)Enum.Parse(typeof(Model.Configuration.ComparisonType), aldeLinFilter.ComparisonType, true),
      };
    }

    /// <summary>
    /// Matches a condition to a relation by page, field and relation number, resolving its source
    /// field on the owning page; a null filter value becomes an empty string.
    /// </summary>
    private void AddConditionsToRelation(AldeLinRelation aldeLinRelation, Model.Configuration.Relation actualRelation, AldeLinCondition aldeLinCondition)
    {
      if (aldeLinCondition.PageName == aldeLinRelation.PageName
          && aldeLinCondition.FieldName == aldeLinRelation.FieldName
          && aldeLinCondition.RelationNo == aldeLinRelation.RelationNo)
      {
        var page = _Pages[aldeLinRelation.PageName];
        actualRelation.Conditions.Add(
          new Model.Configuration.Condition
          {
            SourceField = page.GetFieldByName(aldeLinCondition.SourceFieldName),
            FilterValue = aldeLinCondition.FilterValue ?? "",
            FilterType = (Model.Configuration.FilterType)Enum.Parse(typeof(Model.Configuration.FilterType), aldeLinCondition.FilterType.ToString().Replace("_", ""), true),
          });
      }
    }

    /// <summary>
    /// Matches a filter to a relation by page, field and relation number, resolving the destination
    /// field on the related page and the source field on the owning page. A null value becomes ""
    /// and a null ComparisonType becomes Equal.
    /// </summary>
    private void AddFiltersToRelation(AldeLinRelation aldeLinRelation, Model.Configuration.Relation actualRelation, AldeLinFilter aldeLinFilter, Model.Configuration.Page relatedPage)
    {
      if (aldeLinFilter.PageName == aldeLinRelation.PageName
          && aldeLinFilter.FieldName == aldeLinRelation.FieldName
          && aldeLinFilter.RelationNo == aldeLinRelation.RelationNo)
      {
        var page = _Pages[aldeLinRelation.PageName];
        var destField = relatedPage.GetFieldByName(aldeLinFilter.DestFieldName);
        var sourceField = page.GetFieldByName(aldeLinFilter.SourceFieldName);
        actualRelation.Filters.Add(
          new Model.Configuration.Filter
          {
            SourceField = sourceField,
            DestField = destField,
            Value = aldeLinFilter.FilterValue ?? "",
            Type = (Model.Configuration.FilterType)Enum.Parse(typeof(Model.Configuration.FilterType), aldeLinFilter.FilterType.ToString().Replace("_", ""), true),
            ComparisonType = aldeLinFilter.ComparisonType == null ? Model.Configuration.ComparisonType.Equal : (Model.Configuration.ComparisonType)Enum.Parse(typeof(Model.Configuration.ComparisonType), aldeLinFilter.ComparisonType, true),
          });
      }
    }

    /// <summary>
    /// Adjusts relations and field visibility for the connection mode, then marks pages reachable
    /// from menu pages as active and drops the inactive pages that are not reports.
    /// </summary>
    private void InitObjects(CurrentConnectionMode mode)
    {
      foreach (var page in _Pages.Values)
      {
          // Key pages skip every step below, including the menu activation, so they stay only if
          // an active page reaches them or their Type is Report.
          if (page.IsAldeLinKeyPage) // don't validate tables like: 'Session'
          {
              page.OfflineUsedInOnline = true;
              continue;
          }
          // In offline mode, report pages also skip the menu activation below.
          if (page.IsReportPage && mode == CurrentConnectionMode.Offline)
              continue;

          // Applies in every mode except Online; it clears FunctionName on function fields that
          // define a JavaScript OnPressed handler and still have relations.
          if (page.IsOffline && mode != CurrentConnectionMode.Online)
          {
              // validate scripts which execute functions on the enabled Page, but that page has no relation/fields
              foreach (var field in page.Fields)
              {
                  if (field.Relations.Count > 0 && field.IsFunction && field.JSOnPressedDefined)  // if he defines onpressed -> no need for relation
                  {
                      field.FunctionName = null;
                  }
              }
          }

          // In offline mode each relation of an offline page is checked, and a field whose menu
          // entry can no longer work is hidden.
          if (page.IsOffline && mode == CurrentConnectionMode.Offline)
          {
              foreach (var field in page.Fields)
              {
                  var flowField = false;
                  foreach (var relation in field.AllRelations)
                  {
                      // A relation is disabled if its target page is not offline, its target is a
                      // report page, or the field is a function without a JavaScript OnPressed
                      // handler.
                      if (!relation.Value.RelatedPage.IsOffline || relation.Value.RelatedPage.IsReportPage || (field.IsFunction && !field.JSOnPressedDefined))
                      {
                          relation.Value.Disabled = true;
                      }
                      if (Model.Configuration.Field.IsFlowField(relation.Value))     // Flow Fields are not supported in offline mode
                      {
                          flowField = true;
                      }
                  }
                  // && binds before ||, so a field is hidden when it has a disabled relation and
                  // an empty Relations collection, or when it is a PDF or Excel function with no
                  // flow-field relation; either way it is hidden only if it is shown in the menu.
                  if (field.AllRelations.Values.Where(r => r.Disabled).Count() > 0 && field.Relations.Count == 0
                      || (field.IsFunction && !flowField && (field.IsPDF || field.IsExcel)))
                  {
                      if (field.IsDisplayInMenu)
                      {
                          field.IsVisible = false;
                      }
                  }
              }
          }

          // Online-only adjustments for pages that are not offline; the marking of offline targets
          // after the mode check runs in every mode.
          if (!page.IsOffline)
          {
              foreach (var field in page.Fields)
              {
                  if (mode == CurrentConnectionMode.Online)
                  {
                      foreach (var r in field.AllRelations)     // Relation pointing offline page should be disabled while online
                      {
                          if (r.Value.RelatedPage.IsOffline && r.Value.IsFlowField)     // Flow Fields are not supported in offline mode
                          {
                              r.Value.Disabled = true;
                          }
                      }
                      // The same && before || grouping applies: the field is hidden for a disabled
                      // relation with no remaining Relations, or for any HTMLTemplate field, and
                      // only if it is shown in the menu.
                      if (field.DisabledRelations.Count() > 0 && field.Relations.Count == 0
                          || field.MobileType == Model.Configuration.MobileType.HTMLTemplate)  // Letter Template columns cannot be freely browsed
                      {
                          if (field.IsDisplayInMenu)
                          {
                              field.IsVisible = false;
                          }
                      }
                  }
                  // Any offline page reached from a non-offline page's relation is flagged
                  // OfflineUsedInOnline.
                  foreach (var r in field.Relations.Values)
                  {
                      if (r.RelatedPage.IsOffline)
                      {
                          r.RelatedPage.OfflineUsedInOnline = true;
                      }
                  }
              }

          }             
          // Menu pages are the roots of activation; every page they reach through RelatedPage or
          // relations is marked active too.
          if (page.DisplayInMenu)
          {
              MarkPageAsActivePage(page);
          }
      }

      // Names are collected first and removed in a second loop, because removing from a Dictionary
      // while enumerating its Values throws InvalidOperationException.
      var pagesToRemove = new List<string>();
      foreach (var page in _Pages.Values)
      {
        if (!page.IsActive && page.Type != Model.Configuration.PageType.Report)
        {
          pagesToRemove.Add(page.Name);
        }
      }
      foreach (var page in pagesToRemove)
      {
        _Pages.Remove(page);
      }
    }

    /// <summary>
    /// Marks a page active and recursively marks its related page and the targets of its fields'
    /// Relations.
    /// </summary>
    private void MarkPageAsActivePage(Model.Configuration.Page page)
    {
      if (page.IsActive)
      {
        return;
      }
      // IsActive is set before recursing, so a cycle such as A to B to A stops at the early return
      // instead of looping forever.
      page.IsActive = true;

      if (page.RelatedPage != null)
      {
        MarkPageAsActivePage(page.RelatedPage);
      }

      foreach (var field in page.Fields)
      {
        foreach (var relation in field.Relations.Values)
        {
          // Relations pointing back to the same page, by name, are not followed.
          if (relation.RelatedPage.Name != page.Name)
            MarkPageAsActivePage(relation.RelatedPage);
        }
      }
    }

    /// <summary>
    /// Adds to a field the operations that name its page and field with RelationNo 0. A null
    /// RelationNo does not equal 0, so such operations are not added here, and the page serves as
    /// both source and destination.
    /// </summary>
    private void AddOperationsToFields(Model.Configuration.Field field, AldeLinField aldeLinField, List<AldeLinOperation> aldeLinOperations)
    {
        foreach (var aldeLinOperation in aldeLinOperations)
        {
            if (aldeLinOperation.PageName == aldeLinField.PageName
                && aldeLinOperation.FieldName == aldeLinField.Name
                && aldeLinOperation.RelationNo == 0)
            {
                var page = _Pages[aldeLinOperation.PageName];
                var operation = CreateOperationFromAldeLinOperation(aldeLinOperation, page, page);
                field.Operations.Add(operation);
            }
        }
    }
    
  }
}
