/*
 * Runs a staged form workflow for one card: it tracks, per field and per stage, whether the field
 * is validated and how far its mandatory editing has got, and decides which stage the user is on.
 * Page configuration is parsed by the static methods, and SetWorkflowInfoToPage must have filled
 * the page's per-stage field lists before any instance counts as configured. At runtime the UI
 * calls Start, then reports edits, scans and cancels through UpdateCard, HandleSameValueScanned,
 * HandleSameValueEdited and HandleEditingCanceled. After each report the helper may advance the
 * stage (auto-next) and returns the next mandatory field to edit. Stage completion is computed by
 * temporarily switching _CurrentStage, so every visibility query reads that shared field.
 * GetStateInfo and the six-argument constructor save and restore the full state.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;

using AldeLin.Utils;

namespace AldeLin.Card
{
    public class WorkflowWizardHelper
    {
        /// <summary>
        /// True while the page has workflow stages and the current stage index is still inside the
        /// title array; moving to index Length (as Finish or auto-advance past the last stage do)
        /// ends the workflow.
        /// </summary>
        public bool IsInProgress
        {
            get
            {
                return IsConfigured && _CurrentStage <= (_Card.Page.WorkflowStageTitles.Length - 1);
            }
        }

        /// <summary>
        /// Progress of a mandatory field's editing at one stage: NotEdited lets GetFieldToEdit
        /// offer it, EditingInProgress marks the field currently offered, and EditingCanceled or
        /// Edited stop it from being offered again at that stage.
        /// </summary>
        public enum MandatoryFieldState
        {
            NotEdited = 0,
            EditingInProgress,
            EditingCanceled,
            Edited
        }
        /// <summary>
        /// Recorded state of one field at one stage; IsValidated is what stage completion checks,
        /// and MandatoryState is what GetFieldToEdit checks.
        /// </summary>
        public class FieldState
        {
            public bool IsMandatory { get; private set; }
            public bool IsValidated { get; set; }
            public MandatoryFieldState MandatoryState { get; set; }

            /// <summary>
            /// Creates a non-mandatory entry; MandatoryState keeps its default, NotEdited.
            /// </summary>
            public FieldState(bool isValidated)
            {
                IsMandatory = false;
                IsValidated = isValidated;
            }

            /// <summary>
            /// Chains to the two-argument constructor with isValidated false, so the entry is
            /// marked mandatory and not validated.
            /// </summary>
            public FieldState(MandatoryFieldState mandatoryState)
                : this(false, mandatoryState)
            {
            }

            public FieldState(bool isValidated, MandatoryFieldState mandatoryState)
            {
                IsMandatory = true;
                MandatoryState = mandatoryState;
                IsValidated = isValidated;
            }

            public FieldState(bool isMandatory, bool isValidated, MandatoryFieldState mandatoryState)
            {
                IsMandatory = isMandatory;
                MandatoryState = mandatoryState;
                IsValidated = isValidated;
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();

                sb.Append($" Man = {IsMandatory}");
                sb.AppendLine();

                sb.Append($" Val = {IsValidated}");
                sb.AppendLine();

                sb.Append($" ManSt = {MandatoryState.ToString()}");

                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps a field name to its stage-indexed states; a missing field or stage entry means
        /// "never recorded" and reads as not validated.
        /// </summary>
        private class FieldStates : Dictionary<string, Dictionary<uint, FieldState>>
        {
            public FieldStates()
            {
            }

            /// <summary>
            /// Adds each inner dictionary itself, so the restored helper shares those inner
            /// dictionaries with the caller.
            /// </summary>
            public FieldStates(IDictionary<string, Dictionary<uint, FieldState>> fieldStatesDict)
            {
                foreach (var kvp in fieldStatesDict)
                {
                    this.Add(kvp.Key, kvp.Value);
                }
            }

            /// <summary>
            /// Produces a debug listing of every field, each stage it has an entry for, and that
            /// entry's three flags.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();

                foreach (var kvp in this)
                {
                    sb.Append($"Field = {kvp.Key}");
                    sb.AppendLine();
                    foreach (var kvp2 in kvp.Value)
                    {
                        sb.Append($" Stage = {kvp2.Key}");
                        sb.AppendLine();
                        sb.Append(kvp2.Value);
                        sb.AppendLine();
                    }
                }

                return sb.ToString();
            }
        }

        private Card _Card;
        private ICardItemVisibility _CardItemVisibility;
        private FieldStates _FieldStates = new FieldStates();
        /// <summary>
        /// Index into the page's stage lists; equal to the stage count once the workflow is
        /// finished.
        /// </summary>
        private uint _CurrentStage;
        /// <summary>
        /// Number of Back clicks not yet undone by moving forward; only maintained in auto-next
        /// mode, where a positive value makes UpdateCard discard states from the current stage
        /// onward.
        /// </summary>
        private int _PreviousClickedCount;
        /// <summary>
        /// Stage that Restart last jumped to; -1 (never restarted) never equals a uint stage, so
        /// IsFinishVisible stays false until a restart happens.
        /// </summary>
        private int _StageRestarted = -1;

        /// <summary>
        /// Configured means a card is attached and its page has at least one stage in
        /// WorkflowFieldsOfStages.
        /// </summary>
        private bool IsConfigured
        {
            get { return _Card != null && _Card.Page.WorkflowFieldsOfStages != null && _Card.Page.WorkflowFieldsOfStages.Count > 0; }
        }

        public WorkflowWizardHelper(Card card, ICardItemVisibility cardItemVisibility)
        {
            _Card = card;
            _CardItemVisibility = cardItemVisibility;
        }

        /// <summary>
        /// Restores a saved state only when fieldStates is non-null; otherwise the helper starts
        /// fresh as with the two-argument constructor.
        /// </summary>
        public WorkflowWizardHelper(Card card, ICardItemVisibility cardItemVisibility, 
            Dictionary<string, Dictionary<uint, FieldState>> fieldStates, uint currentStage, int previousClickedCount, int stageRestarted)
            : this(card, cardItemVisibility)
        {
            if (fieldStates != null)
            {
                _FieldStates = new FieldStates(fieldStates);
                _CurrentStage = currentStage;
                _PreviousClickedCount = previousClickedCount;
                _StageRestarted = stageRestarted;
            }
        }

        /// <summary>
        /// Picks the initial stage only for a fresh helper: a restored state with Back clicks or a
        /// non-zero stage is left alone. In auto-next mode it skips every stage whose fields are
        /// already validated, e.g. stages 0 and 1 complete gives stage 2.
        /// </summary>
        public void Start()
        {
            if (!IsConfigured)
                return;

            if (_PreviousClickedCount > 0 || _CurrentStage > 0)
            {
                return;
            }

            _CurrentStage = IsAutoNextStageEnabled ? CalculateMaxAvailableStage() : 0;
        }

        /// <summary>
        /// Entry point after the user saves edits: each pair is a field and whether it was really
        /// modified, and at least one must be true or nothing changes. Returns true when any field
        /// state or the stage changed; fieldToEdit gets the next mandatory field to prompt for, or
        /// null.
        /// </summary>
        public bool UpdateCard(Card card, IList<KeyValuePair<Field, bool>> modifiedFields, out Field fieldToEdit)
        {
            fieldToEdit = null;

            if (!IsInProgress)
                return false;

            // The card is swapped before any state is computed, so filled/visibility checks below
            // read the new values.
            _Card = card;

            if (!modifiedFields.Any(mf => mf.Value))
                return false;

            // After Back clicks in auto-next mode, a new edit invalidates everything recorded from
            // this stage on, so later stages must be completed again.
            if (IsAutoNextStageEnabled && _PreviousClickedCount > 0)
            {
                ClearFieldStates();
                _PreviousClickedCount = 0;
            }

            // Both marking passes run before the result is combined, so barcode validation and
            // mandatory editing are each recorded even when the other reports a change.
            var setValidatedState = SignBarcodeFieldsAsValidated(_CurrentStage, modifiedFields);

            var setEditedState = SignMandatoryFieldsAsEdited(_CurrentStage, modifiedFields);
            
            var gotoNextStageIfPossibleResult = GotoNextStageIfPossible();
            fieldToEdit = GetFieldToEdit();

            if (!setValidatedState && !setEditedState)
                return gotoNextStageIfPossibleResult;

            return true;
        }

        /// <summary>
        /// Loads a different card into the same workflow: all recorded states are dropped and the
        /// stage is recomputed from the new card's values (only completed stages are skipped,
        /// regardless of auto-next mode).
        /// </summary>
        public void ReplaceCard(Card card)
        {
            if (!IsConfigured)
                return;

            _Card = card;
            _FieldStates.Clear();
            // Do it before calculating _CurrentStage
            _PreviousClickedCount = 0;
            _CurrentStage = CalculateMaxAvailableStage();
        }

        /// <summary>
        /// Handles a scan that produced the value the field already holds; it is treated as a
        /// modification of that field so scan-validated or mandatory fields still become validated.
        /// </summary>
        public bool HandleSameValueScanned(Field field, out Field fieldToEdit)
        {
            fieldToEdit = null;

            if (!IsInProgress)
                return false;

            if (!field.IsWorkflowScanningOnly && !field.IsWorkflowMandatory)
                return false;

            var setValidatedState = SignBarcodeFieldsAsValidated(_CurrentStage,
                new List<KeyValuePair<Field, bool>>()
                {
                    new KeyValuePair<Field, bool>(field, true)
                });

            var gotoNextStageIfPossibleResult = GotoNextStageIfPossible();
            fieldToEdit = GetFieldToEdit();

            if (!setValidatedState)
                return gotoNextStageIfPossibleResult;

            return true;
        }

        /// <summary>
        /// Returns the changed values whose field uses the given validation behavior; for behaviors
        /// other than ScanToValidate the card item must also hold a modified value. Outside the
        /// workflow nothing is returned.
        /// </summary>
        public IList<BarcodedValue> GetChangedScannedValues(IList<BarcodedValue> barcodedValues, ValidationBehavior validationBehavior)
        {
            if (!IsInProgress)
                return new BarcodedValue[0];

            var changedBarcodedValues = new List<BarcodedValue>();

            foreach (var barcodedValue in barcodedValues)
            {
                if (barcodedValue.Field.WorkflowValidationBehavior == validationBehavior && barcodedValue.Changed)
                {
                    // Only when a user select a record not from a list of matching records!!!
                    if (validationBehavior == ValidationBehavior.ScanToValidate || _Card.GetCardItemByField(barcodedValue.Field).ValueModified.HasValue)
                    {
                        changedBarcodedValues.Add(barcodedValue);
                    }
                }
            }

            return changedBarcodedValues;
        }

        /// <summary>
        /// True for fields that, in an active workflow, may only be edited by scanning (Scan or
        /// ScanWithChangeConfirm).
        /// </summary>
        public bool IsOnlyEditingWithScanEnabled(Field field)
        {
            if (!IsInProgress)
                return false;

            return (field.WorkflowValidationBehavior == ValidationBehavior.Scan || field.WorkflowValidationBehavior == ValidationBehavior.ScanWithChangeConfirm);
        }

        /// <summary>
        /// Handler for the Next button. In manual mode it moves exactly one stage; in auto-next
        /// mode it jumps to the first incomplete stage. Either way Restart may wrap past the last
        /// stage back to the configured restart stage.
        /// </summary>
        public void GoToNextStage()
        {
            var previousStage = _CurrentStage;
            if (IsAutoNextStageEnabled)
            {
                _CurrentStage = CalculateMaxAvailableStage();
                // We don't have to decrement _PreviousClickedCount by 1 because in this case the stage changes forward not back.
                // When the stage changes forward (after clicking onto Next button) we decrement _PreviousClickedCount
                // by the value of stage change. We move back in stage in one of two cases:
                //  1) when that stage is not valid anymore (see GotoNextStageIfPossible);
                //  2) when we are in manual next mode and user clicks on Back and then the Next button.
                _PreviousClickedCount -= (int)(_CurrentStage - previousStage);
            }
            else
            {
                _CurrentStage += 1;
            }

            Restart();
        }

        /// <summary>
        /// Handler for the Back button; in auto-next mode each click is counted so the next forward
        /// move or the next edit can account for it.
        /// </summary>
        public void GoToPreviousStage()
        {
            if (IsAutoNextStageEnabled)
            {
                _PreviousClickedCount += 1;
            }
            _CurrentStage -= 1;
        }

        /// <summary>
        /// Drops every field's entries for stages at or after the current one; the stage keys are
        /// collected first because an inner dictionary cannot be changed while it is being
        /// enumerated. E.g. at stage 1, entries for stages 1 and 2 go and stage 0 stays.
        /// </summary>
        private void ClearFieldStates()
        {
            List<uint> stagesToBeRemoved;

            foreach (var kvp in _FieldStates)
            {
                stagesToBeRemoved = new List<uint>();

                foreach (var kvpInner in kvp.Value)
                {
                    if (kvpInner.Key >= _CurrentStage)
                    {
                        stagesToBeRemoved.Add(kvpInner.Key);
                    }
                }

                while (stagesToBeRemoved.Count > 0)
                {
                    kvp.Value.Remove(stagesToBeRemoved[0]);
                    stagesToBeRemoved.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Outside the Portal platform any field may be opened for editing; on Portal only flow
        /// fields or flow field reports may.
        /// </summary>
        private bool CanRunFieldEditing(Field field)
        {
            if (MNPlatform.Inst.PlatformType != MNPlatformType.Portal)
            {
                return true;
            }

            var cardItem = _Card.GetCardItemByField(field);

            return (cardItem.IsFlowFieldReport || cardItem.IsFlowField);
        }

        /// <summary>
        /// Scans page fields in order and returns the first shown, unvalidated mandatory field that
        /// has not yet been edited or canceled at this stage, marking it EditingInProgress. A field
        /// already in progress but not on the toolbar is treated as an inconsistent state and
        /// throws. Returns null when nothing is left.
        /// </summary>
        private Field GetFieldToEdit()
        {
            if (!IsInProgress)
                return null;

            Dictionary<uint, FieldState> fieldStates;
            FieldState fieldState;

            foreach (var field in _Card.Page.Fields)
            {
                if (field.IsWorkflowMandatory)
                {
                    if (
                        IsDisplayOnToolbarInCurrentStage(field, ValidationBehavior.Mandatory)
                        ||
                        (
                            _CardItemVisibility.IsCardItemRowVisibleByConfig(field)
                            &&
                            _CardItemVisibility.IsCardItemEditable(field, true)
                        )
                      )
                    {
                        if (!IsFieldValidated(field))
                        {
                            // Creates the field's state dictionary on first touch so the new stage
                            // entry below can be stored.
                            if (!_FieldStates.TryGetValue(field.Name, out fieldStates))
                            {
                                fieldStates = new Dictionary<uint, FieldState>();
                                _FieldStates[field.Name] = fieldStates;
                            }

                            if (fieldStates.TryGetValue(_CurrentStage, out fieldState))
                            {
                                // Only NotEdited entries are offered; Edited and EditingCanceled
                                // entries are passed over so the user is not prompted twice at the
                                // same stage.
                                if (fieldState.MandatoryState == MandatoryFieldState.NotEdited)
                                {
                                    if (!CanRunFieldEditing(field))
                                    {
                                        continue;
                                    }

                                    fieldState.MandatoryState = MandatoryFieldState.EditingInProgress;
                                    return field;
                                }
                                else if (fieldState.MandatoryState == MandatoryFieldState.EditingInProgress)
                                {
                                    if (!IsDisplayOnToolbarInCurrentStage(field))
                                    {
                                        throw new System.Exception("Workflow: mandatory field editing is in progress: " + field.Name);
                                    }
                                }
                            }
                            else if (CanRunFieldEditing(field))
                            {
                                fieldStates[_CurrentStage] = new FieldState(MandatoryFieldState.EditingInProgress);
                                return field;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// For each truly modified mandatory field, overwrites its entry at the given stage with
        /// Edited, counting it as validated only when IsFieldFilled holds (a zero number is not
        /// filled). Returns true when any field was recorded.
        /// </summary>
        private bool SignMandatoryFieldsAsEdited(uint stage, IList<KeyValuePair<Field, bool>> modifiedFields)
        {
            var result = false;

            Field field;
            Dictionary<uint, FieldState> fieldStates;
            foreach (var modifiedField in modifiedFields)
            {
                if (modifiedField.Value)
                {
                    field = modifiedField.Key;

                    if (field.IsWorkflowMandatory)
                    {
                        if (!_FieldStates.TryGetValue(field.Name, out fieldStates))
                        {
                            fieldStates = new Dictionary<uint, FieldState>();
                            _FieldStates[field.Name] = fieldStates;
                        }
                        fieldStates[stage] = new FieldState(IsFieldFilled(field), MandatoryFieldState.Edited);

                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Records that the user closed the editor of the field currently offered; only an
        /// EditingInProgress entry at the current stage changes, so GetFieldToEdit will not offer
        /// it again at this stage.
        /// </summary>
        public void HandleEditingCanceled(Field field)
        {
            if (!IsInProgress)
                return;

            if (!field.IsWorkflowMandatory)
                return;

            Dictionary<uint, FieldState> fieldStates;
            if (!_FieldStates.TryGetValue(field.Name, out fieldStates))
                return;

            FieldState fieldState;
            if (!fieldStates.TryGetValue(_CurrentStage, out fieldState))
                return;

            if (fieldState.MandatoryState != MandatoryFieldState.EditingInProgress)
                return;

            fieldState.MandatoryState = MandatoryFieldState.EditingCanceled;
        }

        public bool HandleSameValueEdited(Field field)
        {
            Field fieldToEdit;
            return HandleSameValueEdited(field, out fieldToEdit);
        }

        /// <summary>
        /// Handles confirming a mandatory field without changing its value: the entry is rewritten
        /// as Edited and validated by its fill state, then the stage may advance. Returns true if
        /// the validated flag flipped or the stage changed.
        /// </summary>
        public bool HandleSameValueEdited(Field field, out Field fieldToEdit)
        {
            fieldToEdit = null;

            if (!IsInProgress)
                return false;

            if (!field.IsWorkflowMandatory)
                return false;

            Dictionary<uint, FieldState> fieldStates;
            if (!_FieldStates.TryGetValue(field.Name, out fieldStates))
            {
                fieldStates = new Dictionary<uint, FieldState>();
                _FieldStates[field.Name] = fieldStates;
            }

            FieldState fieldState;
            var isValidOld = false;
            var mandatoryStateOld = MandatoryFieldState.NotEdited;
            if (fieldStates.TryGetValue(_CurrentStage, out fieldState))
            {
                isValidOld = fieldState.IsValidated;
                mandatoryStateOld = fieldState.MandatoryState;
            }

            fieldState = new FieldState(IsFieldFilled(field), MandatoryFieldState.Edited);
            fieldStates[_CurrentStage] = fieldState;

            var gotoNextStageIfPossibleResult = GotoNextStageIfPossible();

            // If the field had already been edited or canceled here and the stage did not move, no
            // new field is offered, which avoids prompting in a loop; otherwise the next mandatory
            // field is looked up.
            if ((mandatoryStateOld == MandatoryFieldState.Edited || mandatoryStateOld == MandatoryFieldState.EditingCanceled) && !gotoNextStageIfPossibleResult)
                fieldToEdit = null;
            else
                fieldToEdit = GetFieldToEdit();

            if (isValidOld == fieldState.IsValidated)
                return gotoNextStageIfPossibleResult;

            return true;
        }

        /// <summary>
        /// In auto-next mode, moves to the first incomplete stage, which may be behind the current
        /// one if an earlier stage lost its validation; manual mode never moves here. The result is
        /// compared after Restart, so a wrap back to the starting stage reports no change.
        /// </summary>
        private bool GotoNextStageIfPossible()
        {
            var stageOld = _CurrentStage;
            if (IsAutoNextStageEnabled)
            {
                _CurrentStage = CalculateMaxAvailableStage();
            }

            if (stageOld != _CurrentStage)
                Restart();

            return (stageOld != _CurrentStage);
        }

        private bool IsBackNextVisible
        {
            get
            {
                return IsInProgress && _Card.Page.WorkflowBackNextVisible && _CurrentStage < _Card.Page.WorkflowStageTitles.Length;
            }
        }

        private bool IsAutoNextStageEnabled
        {
            get { return IsInProgress && _Card.Page.WorkflowAutoNextStage; }
        }

        public bool IsBackVisible
        {
            get
            {
                return IsBackNextVisible && _CurrentStage != 0;
            }
        }

        /// <summary>
        /// Next is offered only while the stage after the current one is reachable, i.e. every
        /// stage up to and including the current one is complete.
        /// </summary>
        public bool IsNextVisible
        {
            get
            {
                return IsBackNextVisible && _CurrentStage < CalculateMaxAvailableStage();
            }
        }

        /// <summary>
        /// Returns null outside the workflow or for an empty title, so callers can fall back to
        /// their own caption.
        /// </summary>
        public string Title
        {
            get
            {
                if (!IsInProgress)
                    return null;

                if (_Card.Page.WorkflowStageTitles == null || _Card.Page.WorkflowStageTitles.Length == 0)
                    return null;

                var title = _Card.Page.WorkflowStageTitles[_CurrentStage];
                if (string.IsNullOrEmpty(title))
                    return null;

                return title;
            }
        }

        public bool IsFieldVisible(Field field)
        {
            return IsFieldVisibleInStage(field, _CurrentStage, true);
        }

        /// <summary>
        /// Outside the workflow every field is visible. Within it, a field not listed for the stage
        /// is hidden; with withReadOnly true, Visible and ReadOnly both count, and with false only
        /// Visible does.
        /// </summary>
        private bool IsFieldVisibleInStage(Field field, uint stage, bool withReadOnly)
        {
            if (!IsInProgress)
                return true;

            var f_v = _Card.Page.WorkflowFieldsOfStages[(int)stage].FirstOrDefault(fv => fv.Field.Name == field.Name);

            if (f_v != null && !withReadOnly)
                return f_v.Visibility == WFFieldVisibility.Visible;
            
            return (f_v != null && f_v.Visibility != WFFieldVisibility.Hidden);
        }

        public bool IsFieldReadOnly(Field field)
        {
            if (!IsInProgress)
                return false;

            var f_v = _Card.Page.WorkflowFieldsOfStages[(int)_CurrentStage].FirstOrDefault(fv => fv.Field.Name == field.Name);
            return f_v != null && f_v.Visibility == WFFieldVisibility.ReadOnly;
        }

        public bool IsFieldValidated(Field field)
        {
            return IsFieldValidated(field, _CurrentStage);
        }

        /// <summary>
        /// Validation carries forward: an entry validated at any stage up to and including the
        /// given one counts, e.g. validated at stage 0 means validated when asked about stage 2,
        /// but not the reverse.
        /// </summary>
        private bool IsFieldValidated(Field field, uint stage)
        {
            Dictionary<uint, FieldState> fieldStates;
            if (!_FieldStates.TryGetValue(field.Name, out fieldStates))
                return false;

            return fieldStates.Any(v => (v.Value.IsValidated && v.Key <= stage));
        }

        /// <summary>
        /// A null value is never filled; non-numeric values are filled once present, while Decimal
        /// and Integer values must also be non-zero, e.g. an integer 0 counts as empty.
        /// </summary>
        public bool IsFieldFilled(Field field)
        {
            if (_Card.GetCardItemByField(field).ValueModified.IsNull)
                return false;

            if (field.Type != FieldType.Decimal && field.Type != FieldType.Integer)
                return true;

            if (field.Type == FieldType.Decimal)
                return ((FieldValues.DecimalFieldValue)_Card.GetCardItemByField(field).ValueModified).RealObject.Value != default(double);
            else
                return ((FieldValues.IntegerFieldValue)_Card.GetCardItemByField(field).ValueModified).RealObject.Value != default(int);
        }

        /// <summary>
        /// Checks only that the card item's modified value is present, without the zero test of the
        /// single-argument overload.
        /// </summary>
        public bool IsFieldFilled(Card card, Field field)
        {
            return _Card.GetCardItemByField(field).ValueModified.HasValue;
        }

        /// <summary>
        /// For scan-only or mandatory fields: an unfilled value removes the stage entry (reporting
        /// a change if the field had any entries), and a filled, truly modified value gets a
        /// non-mandatory validated entry. Filled but unmodified fields only get an empty
        /// dictionary.
        /// </summary>
        private bool SignBarcodeFieldsAsValidated(uint stage, IList<KeyValuePair<Field, bool>> modifiedFields)
        {
            var result = false;

            Field field;
            Dictionary<uint, FieldState> fieldStates;
            foreach (var modifiedField in modifiedFields)
            {
                field = modifiedField.Key;

                if (field.IsWorkflowScanningOnly || field.IsWorkflowMandatory)
                {
                    _FieldStates.TryGetValue(field.Name, out fieldStates);

                    if (!IsFieldFilled(field))
                    {
                        if (fieldStates != null)
                        {
                            result = true;
                            fieldStates.Remove(stage);
                        }

                        continue;
                    }

                    if (fieldStates == null)
                    {
                        fieldStates = new Dictionary<uint, FieldState>();
                        _FieldStates[field.Name] = fieldStates;
                    }

                    if (modifiedField.Value)
                    {
                        fieldStates[stage] = new FieldState(true);
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// With no behavior given, fields with Mandatory or MandatoryToValidate behavior qualify;
        /// otherwise the behavior must match exactly. The field must also be shown in the menu and
        /// visible (read-only included) in the current stage.
        /// </summary>
        public bool IsDisplayOnToolbarInCurrentStage(Field field, ValidationBehavior? behaviorToCheck = null)
        {
            var isItemToBeDisplayed = !behaviorToCheck.HasValue
                ? (field.WorkflowValidationBehavior == ValidationBehavior.Mandatory || field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate)
                : (field.WorkflowValidationBehavior == behaviorToCheck.Value);

            if (IsInProgress && field.IsDisplayInMenu && IsFieldVisible(field))
            {
                return isItemToBeDisplayed;
            }

            return false;
        }

        /// <summary>
        /// A stage is complete when every field shown for it with a validation behavior is
        /// validated at or before that stage. _CurrentStage is switched temporarily because the
        /// visibility checks read it, and the finally block restores it even if a check throws.
        /// </summary>
        private bool CheckStage(uint stage)
        {
            var stageOld = _CurrentStage;

            _CurrentStage = stage;
            try
            {
                foreach (var field in _Card.Page.Fields)
                {
                    if (
                        IsDisplayOnToolbarInCurrentStage(field)
                        ||
                        (
                            _CardItemVisibility.IsCardItemRowVisibleByConfig(field)
                            &&
                            _CardItemVisibility.IsCardItemEditable(field, true)
                        )
                       )
                    {
                        if (field.WorkflowValidationBehavior != ValidationBehavior.None && !IsFieldValidated(field, stage))
                        {
                            return false;
                        }
                    }
                }
            }
            finally
            {
                _CurrentStage = stageOld;
            }

            return true;
        }

        /// <summary>
        /// Forces a field's validated flag at the current stage, then tries to advance; returns
        /// true only when the stage changed.
        /// </summary>
        public bool SetFieldValidate(Field field, bool setToValidate)
        {
            return SetFieldValidate(field, setToValidate, true);
        }

        private bool SetFieldValidate(Field field, bool setToValidate, bool checkForNextStagePossible)
        {
            if (!IsInProgress)
                return false;

            Dictionary<uint, FieldState> fieldStates;
            _FieldStates.TryGetValue(field.Name, out fieldStates);
            if (fieldStates == null)
            {
                fieldStates = new Dictionary<uint, FieldState>();
                _FieldStates[field.Name] = fieldStates;
            }
            // Overwrites the stage entry: validating marks it Edited, un-validating resets it to
            // NotEdited so the field can be offered for editing again.
            fieldStates[_CurrentStage] = new FieldState(setToValidate, setToValidate ? MandatoryFieldState.Edited : MandatoryFieldState.NotEdited);

            return (checkForNextStagePossible && GotoNextStageIfPossible());
        }

        /// <summary>
        /// Validates or invalidates every field of the stage whose category code matches (first
        /// match), for fields with a validation behavior that are strictly Visible there. An
        /// unknown code does nothing.
        /// </summary>
        public void StageValidate(string stageCode, bool setToValidate)
        {
            if (!IsInProgress)
                return;

            uint newStage = 0;
            var stageFound = false;
            for(var stageOrdinal = 0u; stageOrdinal < _Card.Page.WorkflowStageCategoryCodes.Length; stageOrdinal++)
            {
                if (_Card.Page.WorkflowStageCategoryCodes[stageOrdinal] == stageCode)
                {
                    stageFound = true;
                    newStage = stageOrdinal;
                    break;
                }
            }
            if (!stageFound)
            {
                return;
            }

            var oldStage = _CurrentStage;
            _CurrentStage = newStage;

            var stageCompleted = false;

            var stageChanged = false;

            try
            {
                Dictionary<uint, FieldState> fieldStates;
                foreach (var field in _Card.Page.Fields)
                {
                    if (
                        IsDisplayOnToolbarInCurrentStage(field)
                        ||
                        (
                            _CardItemVisibility.IsCardItemRowVisibleByConfig(field, false)
                            &&
                            _CardItemVisibility.IsCardItemEditable(field, true)
                        )
                       )
                    {
                        if (field.WorkflowValidationBehavior != ValidationBehavior.None && IsFieldVisibleInStage(field, newStage, false))
                        {
                            // Already validated fields are left alone; each newly validated one
                            // sets stageCompleted so a stage advance is attempted afterwards.
                            if (setToValidate)
                            {
                                if (IsFieldValidated(field, newStage))
                                    continue;

                                SetFieldValidate(field, true, false);
                                stageCompleted = true;
                            }
                            else
                            {
                                // A field that is not validated only has an existing entry reset
                                // to NotEdited; fields without a state dictionary get none.
                                if (!IsFieldValidated(field, newStage))
                                {
                                    _FieldStates.TryGetValue(field.Name, out fieldStates);
                                    if (fieldStates != null)
                                    {
                                        fieldStates[newStage] = new FieldState(false, MandatoryFieldState.NotEdited);
                                    }
                                    continue;
                                }

                                SetFieldValidate(field, false, false);
                                stageCompleted = true;
                            }
                        }
                    }
                }

                if (stageCompleted)
                {
                    stageChanged = GotoNextStageIfPossible();
                }
            }
            finally
            {
                if (setToValidate)
                {
                    if (!stageChanged)
                    {
                        _CurrentStage = oldStage;
                    }
                }
                else
                {
                    CheckStage(_CurrentStage);
                }
            }
        }

        /// <summary>
        /// Moves to one past the last stage; since titles and stages must match in count,
        /// IsInProgress becomes false and every workflow query falls back to its non-workflow
        /// answer.
        /// </summary>
        public void Finish()
        {
            if (!IsInProgress)
                return;

            _CurrentStage = (uint)_Card.Page.WorkflowFieldsOfStages.Count;
        }

        /// <summary>
        /// Clears recorded states and returns to stage 0; Back-click count and the restart stage
        /// are kept.
        /// </summary>
        public void Reset()
        {
            if (!IsConfigured)
                return;

            _FieldStates.Clear();
            _CurrentStage = 0;
        }

        /// <summary>
        /// When the stage has run one past the last category code and a restart code is configured,
        /// jumps back to that code's stage and clears validation of every recorded entry from the
        /// last stage down to it. E.g. with 4 codes and the restart code at index 1, stage 4
        /// becomes 1 and entries for stages 3, 2 and 1 are replaced.
        /// </summary>
        private void Restart()
        {
            if (_Card.Page.WorkflowRestartFromCategoryCode != null && _CurrentStage == _Card.Page.WorkflowStageCategoryCodes.Count())
            {
                for (var i = 0; i < _Card.Page.WorkflowStageCategoryCodes.Count(); i++)
                {
                    if (_Card.Page.WorkflowStageCategoryCodes[i] == _Card.Page.WorkflowRestartFromCategoryCode)
                    {
                        _StageRestarted = i;
                        break;
                    }
                }

                _CurrentStage = (uint)_StageRestarted;

                for (var i = _Card.Page.WorkflowStageCategoryCodes.Count() - 1; i >= _CurrentStage; i--)
                {
                    Dictionary<uint, FieldState> fieldStates;
                    FieldState fieldState;
                    foreach (var field in _Card.Page.Fields)
                    {
                        if (_FieldStates.TryGetValue(field.Name, out fieldStates) && fieldStates.TryGetValue((uint)i, out fieldState))
                        {
                            fieldStates[(uint)i] = new FieldState(false);
                        }
                    }                
                }
            }
        }

        /// <summary>
        /// Finish is shown only after a restart has wrapped the workflow and the user is on that
        /// restart stage with Back/Next enabled.
        /// </summary>
        public bool IsFinishVisible
        {
            get
            {
                return IsInProgress && _StageRestarted == _CurrentStage && _Card.Page.WorkflowBackNextVisible;
            }
        }

        /// <summary>
        /// Counts consecutive complete stages from 0 and returns the first incomplete one. E.g.
        /// stages 0 and 1 complete and 2 not gives 2; all three of three complete gives 3, which
        /// ends the workflow.
        /// </summary>
        private uint CalculateMaxAvailableStage()
        {
            uint maxAvailableStage = 0;

            for (var stage = 0u; stage < (uint)_Card.Page.WorkflowFieldsOfStages.Count; stage++)
            {
                if (!CheckStage(stage))
                    break;

                maxAvailableStage = stage + 1;
            }

            return maxAvailableStage;
        }

        /// <summary>
        /// Builds the page's per-stage field lists from each field's stage visibility map. Pages
        /// without such fields are left untouched, so the helper stays unconfigured.
        /// </summary>
        public static void SetWorkflowInfoToPage(Page page)
        {
            var fieldsOfStages = new Dictionary<uint, List<WFFieldWithVisibility>>();

            var hasWorkflowFields = false;
            foreach (var field in page.Fields)
            {
                if (field.WorkflowVisibilityOFStages != null && field.WorkflowVisibilityOFStages.Count != 0)
                {
                    hasWorkflowFields = true;

                    foreach (var stageWithVisibility in field.WorkflowVisibilityOFStages)
                    {
                        List<WFFieldWithVisibility> fields;
                        if (!fieldsOfStages.TryGetValue(stageWithVisibility.Key, out fields))
                        {
                            fields = new List<WFFieldWithVisibility>();
                            fieldsOfStages[stageWithVisibility.Key] = fields;
                        }

                        fields.Add(new WFFieldWithVisibility(field, stageWithVisibility.Value));
                    }
                }
            }

            if (!hasWorkflowFields)
                return;

            // Every stage must contain at least one fully Visible (editable) field, otherwise it
            // could never be completed.
            if (fieldsOfStages.Count(v => v.Value.Any(r => r.Visibility == WFFieldVisibility.Visible)) != fieldsOfStages.Count)
                throw new System.Exception("Invalid Workflow configuration for Page = " + page.Name + ": there are stages without editable field.");

            if (page.WorkflowStageTitles.Length != fieldsOfStages.Count())
                throw new System.Exception("Invalid Workflow configuration for Page = " + page.Name + ": titles don't match to stages.");

            foreach (var field in page.Fields)
            {
                if (field.WorkflowValidationBehavior != ValidationBehavior.None)
                {
                    Trace.LogInfo("Workflow: Page = {0}, Field = {1}, validation behavior = {2}", page.Name, field.Name, field.WorkflowValidationBehavior.ToString());
                }
            }

            // Stages are ordered by key and stored by position, so list index, not the original
            // key, becomes the stage number used everywhere else.
            page.WorkflowFieldsOfStages = fieldsOfStages.OrderBy(v => v.Key).Select(v => v.Value).ToList();
        }

        /// <summary>
        /// Splits the page's stage category codes on "###"; their count must equal the number of
        /// titles, because Restart and StageValidate use a code's position as its stage index.
        /// Returns null when no codes are configured.
        /// </summary>
        public static string[] ParseCategoryCodes(AldeLin.Model.AldeLinConfiguration.AldeLinPage page)
        {
            string[] workflowStagesCategoryCodes = null;

            if (string.IsNullOrEmpty(page.WorkflowStageCodes))
                return workflowStagesCategoryCodes;

            Trace.LogInfo("Workflow: Page = {0}, Category Codes = {1}", page.Name, page.WorkflowStageCodes);

            workflowStagesCategoryCodes = page.WorkflowStageCodes.Split("###", false);

            if (workflowStagesCategoryCodes.Count() != page.WorkflowStageTitles.Split("###", false).Count())
                throw new System.Exception("Invalid Workflow configuration for Page = " + page.Name + ": the category codes and stage titles is not match.");

            return workflowStagesCategoryCodes;
        }

        /// <summary>
        /// Returns the "###"-separated stage titles, or null when none are configured.
        /// </summary>
        public static string[] ParseTitles(AldeLin.Model.AldeLinConfiguration.AldeLinPage page)
        {
            string[] titles = null;

            var wfTitles = page.WorkflowStageTitles;
            if (!string.IsNullOrEmpty(wfTitles))
            {
                Trace.LogInfo("Workflow: Page = {0}, titles = {1}", page.Name, wfTitles);

                titles = wfTitles.Split("###", false);
            }

            return titles;
        }

        /// <summary>
        /// Returns null when the field has no visibility spec and the page has no stages. With no
        /// spec the field is Visible in every titled stage; otherwise each comma-separated position
        /// is blank for Visible, "h" for Hidden or "r" for ReadOnly, case-insensitive. E.g. " ,h,R"
        /// gives stage 0 Visible, 1 Hidden, 2 ReadOnly; any other token throws.
        /// </summary>
        public static IDictionary<uint, WFFieldVisibility> ParseWorkflowVisibleInStages(AldeLin.Model.AldeLinConfiguration.AldeLinField field, string[] titles)
        {
            if (string.IsNullOrEmpty(field.WorkflowVisibleInStages) && (titles == null || titles.Length == 0))
                return null;

            Trace.LogInfo("Workflow: Page = {0}, Field = {1}, visibility = {2}, validation behavior = {3}", field.PageName, field.Name, field.WorkflowVisibleInStages ?? string.Empty, field.WorkflowValidationBehavior);

            var stages = new Dictionary<uint, WFFieldVisibility>();

            if (string.IsNullOrEmpty(field.WorkflowVisibleInStages))
            {
                for (uint stage = 0; stage < titles.Length; stage++)
                {
                    stages[stage] = WFFieldVisibility.Visible;
                }

                return stages;
            }

            var stagesString = field.WorkflowVisibleInStages.Split(',');

            for (uint stage = 0; stage < stagesString.Length; stage++)
            {
                var s = stagesString[stage].Trim();
                if (s.Length == 0)
                {
                    stages[stage] = WFFieldVisibility.Visible;
                    continue;
                }

                if (s.ToLower() == "h")
                {
                    stages[stage] = WFFieldVisibility.Hidden;
                    continue;
                }

                if (s.ToLower() == "r")
                {
                    stages[stage] = WFFieldVisibility.ReadOnly;
                    continue;
                }

                throw new System.Exception("Invalid configuration: Page = " + field.PageName + ", Field = " + field.Name + "\nWorkflowVisibleInStages contains invalid value: " + field.WorkflowVisibleInStages);
            }

            return stages;
        }

        /// <summary>
        /// Hands out the live state dictionary rather than a copy, so the values pair with the
        /// six-argument constructor to persist and restore the workflow.
        /// </summary>
        public void GetStateInfo(out Dictionary<string, Dictionary<uint, FieldState>> fieldStates, out uint currentStage, out int previousClickedCount, out int stageRestarted)
        {
            fieldStates = _FieldStates;
            currentStage = _CurrentStage;
            previousClickedCount = _PreviousClickedCount;
            stageRestarted = _StageRestarted;
        }

        /// <summary>
        /// Drops the visibility service reference; methods that query field visibility or
        /// editability use it and need it set.
        /// </summary>
        public void Destroy()
        {
            _CardItemVisibility = null;
        }
    }
}
