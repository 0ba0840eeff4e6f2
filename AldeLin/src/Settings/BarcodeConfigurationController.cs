/*
 * Runs a step-by-step wizard that learns how a barcode scanner delivers its data, either as
 * keyboard events or over a serial link, and produces prefix, postfix, timing and
 * character-translation settings. In keyboard mode OnKeyEventOccured records raw key events into
 * _KeyEventDataList during the scan steps. Each continue click, or the arrival of the learned
 * postfix, sends control into OnContinueClicked for the step-specific check. The number scan
 * locates a known pattern with FindBestMatch, and DetectPrefixPostfix then splits the surrounding
 * events into prefix and postfix; the later lower-case, upper-case, special and custom scans
 * mainly add translations and widen the timing maximum. Timing and translations stay in the
 * temporary fields until FinishWizard publishes them and prints a summary, while serial mode
 * simply cuts the scanned text around the number pattern.
 */
using AldeLin.Barcode;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Common.ViewModelController;

namespace AldeLin.Settings
{
    /// <summary>
    /// Holds the wizard's state, which GoToStep changes; its public properties carry the learned
    /// settings once the Finished step is reached.
    /// </summary>
    public class BarcodeConfigurationController : AldeLin.ViewModelController.ControllerBase
    {
        private IBarcodeConfigurationView _View;
        /// <summary>
        /// Text rebuilt from the recorded KeyPress events by FindBestMatch or the custom step;
        /// DetectPrefixPostfix requires it to contain the text box content and writes it back into
        /// the text box after a failure.
        /// </summary>
        private string _BarcodeFromKeyPressedEvents = null;
        /// <summary>
        /// Last event seen by OnKeyEventOccured, used to drop a KeyDown or KeyUp that equals it.
        /// </summary>
        private MNKeyEventData _PreviousKeyboardEvent = null;
        /// <summary>
        /// Fixed in the constructor; it selects the serial step path and the serial summary in
        /// FinishWizard.
        /// </summary>
        private bool _IsSerial;

        /// <summary>
        /// Current wizard step; it is written at the end of GoToStep, so it keeps the old value if
        /// the view throws while switching.
        /// </summary>
        public BarcodeConfigStep BarcodeConfigStep { get; private set; }
		/// <summary>
		/// Key events before the scanned pattern, found by DetectPrefixPostfix; it is an empty list
		/// when no prefix exists and shortcuts are disabled.
		/// </summary>
		public List<MNKeyEventData> BarcodePrefix { get; private set; }
		/// <summary>
		/// Key events after the pattern's last key release; once it is set, OnKeyEventOccured
		/// compares the tail of each recording with it.
		/// </summary>
		public List<MNKeyEventData> BarcodePostfix { get; private set; }
		public SerialSettings SerialSettings { get; private set; }
		/// <summary>
		/// Text before and after the number pattern in the serial scan.
		/// </summary>
		public string BarcodePrefixSerial { get; private set; }
		public string BarcodePostfixSerial { get; private set; }
		/// <summary>
		/// Published by FinishWizard, which overwrites the value DetectPrefixPostfix computes with
		/// _BarcodeMaxTimeDeltaTemp.
		/// </summary>
		public long BarcodeMaxTimeDelta { get; private set; }
		/// <summary>
		/// Published by FinishWizard as the same dictionary instance as _BarcodeTranslationsTemp,
		/// mapping a scanned character code to the expected one.
		/// </summary>
		public Dictionary<int, int> BarcodeTranslations { get; private set; }

        /// <summary>
        /// Raw events of the current scan in arrival order; it is cleared by ClearBarcode,
        /// including after a pause longer than one second.
        /// </summary>
        List<MNKeyEventData> _KeyEventDataList = new List<MNKeyEventData>();
		/// <summary>
		/// Translations gathered across all steps; it is never cleared, so a mapping learned in one
		/// step must agree with every later step.
		/// </summary>
		Dictionary<int, int> _BarcodeTranslationsTemp = new Dictionary<int, int>();
		/// <summary>
		/// Running maximum of gaps between events in milliseconds; it starts at 100, so
		/// GetMaxTimeDelta never returns less than 100.
		/// </summary>
		long _BarcodeMaxTimeDeltaTemp = 100;

		/// <summary>
		/// Hooks the continue handler before entering the first step, and tells the view which mode
		/// it shows.
		/// </summary>
		public BarcodeConfigurationController(IBarcodeConfigurationView view, bool isSerial)
            : base(view)
        {
            _View = view;
            _View.SetBarcodeScannedContinueClicked(OnContinueClicked);
			_IsSerial = isSerial;
			_View.IsSerial = _IsSerial;
			// With the still empty recording, GetMaxTimeDelta inside GoToStep returns the initial
			// 100.
			GoToStep((isSerial ? BarcodeConfigStep.InitSerial : BarcodeConfigStep.ScanBarcodeNumbers), true);
		}

        /// <summary>
        /// Folds the gaps of the current recording into the running maximum, optionally clears the
        /// recording, updates label, text box and button, and only then stores the new step.
        /// </summary>
        private void GoToStep(BarcodeConfigStep step, bool clearBarcode)
        {
            // Must run before ClearBarcode, otherwise the timings of the scan just accepted would
            // be lost.
            _BarcodeMaxTimeDeltaTemp = GetMaxTimeDelta();
            if (clearBarcode)
            {
                ClearBarcode();
            }
            switch (step)
            {
                case BarcodeConfigStep.InitSerial:
					break;
				case BarcodeConfigStep.ScanSerial:
					_View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_NUMBERS;
					break;
				case BarcodeConfigStep.ScanBarcodeNumbers:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_NUMBERS;
                    break;
                case BarcodeConfigStep.ScanBarcodeLowerCase:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_LOWERCASE;
                    break;
                case BarcodeConfigStep.ScanBarcodeUpperCase:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_UPPERCASE;
                    break;
                case BarcodeConfigStep.ScanBarcodeSpecial:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_SPECIAL;
                    break;
                case BarcodeConfigStep.ScanBarcodeCustom:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_SCAN_CUSTOM;
                    break;
                case BarcodeConfigStep.CorrectBarcodeCustom:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_PLEASE_CORRECT_CUSTOM;
                    break;
                case BarcodeConfigStep.Finished:
                    _View.LabelText = Strings.SETTINGS_BARCODE_CONFIG_FINISHED;
                    break;
            }
            _View.SetBarcodeConfigStep(step);
            // Only the correction step lets the user type, so the corrected text can be compared
            // with the recorded keys.
            _View.IsBarcodeTextboxReadonly = (step != BarcodeConfigStep.CorrectBarcodeCustom);
            _View.IsBarcodeTextboxFocused = true;
            // Special and custom scans accept an empty recording, so their button offers to skip.
            _View.ButtonText = (step == BarcodeConfigStep.ScanBarcodeCustom || step == BarcodeConfigStep.ScanBarcodeSpecial ? Strings.SETTINGS_BARCODE_CONFIG_SKIP : Strings.SETTINGS_BARCODE_CONFIG_CONTINUE);
            BarcodeConfigStep = step;
        }

        /// <summary>
        /// Validates the current scan for the active step and then moves on or repeats; it runs
        /// from the view's button and also from OnKeyEventOccured when the learned postfix arrives.
        /// </summary>
        private void OnContinueClicked()
        {
            switch (BarcodeConfigStep)
			{
				case BarcodeConfigStep.InitSerial:
					// An exception while switching to ScanSerial is logged and shown; because
					// GoToStep stores the step last, a throw from the view leaves the wizard in
					// InitSerial.
					try
					{
						GoToStep(BarcodeConfigStep.ScanSerial, true);
					}
					catch (Exception ex)
					{
						Trace.LogError(ex);
						MNPlatform.Inst.MessageBoxHelper.Show(Strings.ERROR_TITLE, "Can not open Serial port!", null);
					}
					break;

				case BarcodeConfigStep.ScanSerial:
					string serialIdentifier = " 1234567890 ";
					var indexOfIdentifier = _View.BarcodeText.IndexOf(serialIdentifier);
					var indexOfLastIdentifier = _View.BarcodeText.LastIndexOf(serialIdentifier);
					// The pattern must occur exactly once; comparing the first and last index
					// rejects both a missing and a repeated pattern, and the wizard then returns
					// to InitSerial.
					if (indexOfIdentifier == -1 || indexOfIdentifier != indexOfLastIdentifier)
					{
						MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_SCANNED_BARCODE_DOES_NOT_MATCH, // Das eingescannte Barcode entspricht nicht dem vorgegebenen Muster. Bitte wiederholen.
																   () => SetFocusToTextbox(), this);
						GoToStep(BarcodeConfigStep.InitSerial, true);
					}
					else
					{
						// Example: "AB 1234567890 CD" has the pattern at index 2, giving prefix
						// "AB" and postfix "CD".
						BarcodePrefixSerial = _View.BarcodeText.Substring(0, indexOfIdentifier);
						BarcodePostfixSerial = _View.BarcodeText.Substring(indexOfIdentifier + serialIdentifier.Length);
						// Serial port settings are taken from the view at the moment of a valid
						// scan.
						SerialSettings = _View.SerialSettings;
						FinishWizard();
					}
					break;

				case BarcodeConfigStep.ScanBarcodeNumbers:
                    // The two spaces must line up, and with both matched the ratio is at least 2
                    // of 12, about 0.167, so 0.15 accepts a scan whose digits all differ and
                    // records them as translations.
                    if (FindBestMatch(" 1234567890 ", 0.15, false))
                    {
                        // On failure the number scan is repeated with a fresh recording.
                        if (DetectPrefixPostfix())
                        {
                            GoToStep(BarcodeConfigStep.ScanBarcodeLowerCase, true);
                        }
                        else
                        {
                            GoToStep(BarcodeConfigStep.ScanBarcodeNumbers, true);
                        }
                    }
                    break;

                case BarcodeConfigStep.ScanBarcodeLowerCase:
                    // A ratio of 0.6 over 26 letters needs at least 16 correct characters, since
                    // 15 of 26 is about 0.58.
                    if (FindBestMatch("abcdefghijklmnopqrstuvwxyz", 0.6, false))
                    {
                        GoToStep(BarcodeConfigStep.ScanBarcodeUpperCase, true);
                    }
                    break;

                case BarcodeConfigStep.ScanBarcodeUpperCase:
                    if (FindBestMatch("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 0.6, false))
                    {
                        GoToStep(BarcodeConfigStep.ScanBarcodeSpecial, true);
                    }
                    break;

                case BarcodeConfigStep.ScanBarcodeSpecial:
                    // Ratio 0 with skipping allowed: an empty recording passes, and any scan long
                    // enough with a space at the pattern's space position is accepted.
                    if (FindBestMatch("#<>&@?='\" +-*/,.%;:{}()", 0, true))
                    {
                        GoToStep(BarcodeConfigStep.ScanBarcodeCustom, true);
                    }
                    break;

                case BarcodeConfigStep.ScanBarcodeCustom:
                    // An empty custom scan ends the wizard; otherwise the step changes without
                    // clearing, so the recording survives for the comparison in the correction
                    // step.
                    _BarcodeFromKeyPressedEvents = GetStringFromKeyPressEvents(_KeyEventDataList, true);
                    if (string.IsNullOrEmpty(_BarcodeFromKeyPressedEvents))
                    {
                        FinishWizard();
                    }
                    else
                    {
                        GoToStep(BarcodeConfigStep.CorrectBarcodeCustom, false);
                    }
                    break;

                case BarcodeConfigStep.CorrectBarcodeCustom:
                    // The text the user corrected becomes the expected string and is matched
                    // against the recorded keys of the custom scan; OnKeyEventOccured records
                    // nothing in this step, so the typing does not alter the recording.
                    if (FindBestMatch(_View.BarcodeText, 0, true))
                    {
                        FinishWizard();
                    }
                    break;
            }
            // Refocuses after every branch, including failed ones that showed a message.
            _View.IsBarcodeTextboxFocused = true;
        }

        /// <summary>
        /// Enters Finished without clearing, so GoToStep still folds the last recording into the
        /// timing maximum, then publishes the temporary values and appends a summary to the label.
        /// </summary>
        private void FinishWizard()
        {
            GoToStep(BarcodeConfigStep.Finished, false);
            BarcodeMaxTimeDelta = _BarcodeMaxTimeDeltaTemp;
            BarcodeTranslations = _BarcodeTranslationsTemp;
            _View.LabelText += "\n";
			if (!_IsSerial)
			{
				// The setting strings are made readable: the markers "0,", "1," and "2," become
				// KD, KU and KP, and semicolons become commas.
				_View.LabelText += "\nPrefix = " + BarcodeSettingsManager.GetSettingStringOfKeyEventDataList(BarcodePrefix).Replace("0,", "KD ").Replace("1,", "KU ").Replace("2,", "KP ").Replace(";", ", ");
				_View.LabelText += "\nPostfix = " + BarcodeSettingsManager.GetSettingStringOfKeyEventDataList(BarcodePostfix).Replace("0,", "KD ").Replace("1,", "KU ").Replace("2,", "KP ").Replace(";", ", ");
				_View.LabelText += "\nMax. Delta = " + BarcodeMaxTimeDelta;
				// Each translation pair is shown as key->value.
				_View.LabelText += "\nTranslations = " + BarcodeSettingsManager.GetSettingStringOfBarcodeTranslations(BarcodeTranslations).Replace(",", "->").Replace(";", ", ");
			}
			else
			{
				_View.LabelText += "\nPrefix = '" + this.BarcodePrefixSerial + "'";
				_View.LabelText += "\nPostfix = '" + this.BarcodePostfixSerial + "'";
			}
        }

        /// <summary>
        /// Splits the number-scan recording into prefix, pattern and postfix at event level, using
        /// the matched text that FindBestMatch left in the text box. On success it sets
        /// BarcodePrefix, BarcodePostfix and BarcodeMaxTimeDelta; on failure it shows a message,
        /// puts the full scanned text back into the text box and returns false.
        /// </summary>
        private bool DetectPrefixPostfix()
        {
            if (string.IsNullOrEmpty(_View.BarcodeText) || !_BarcodeFromKeyPressedEvents.Contains(_View.BarcodeText))
            {
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_INVALID_BARCODE_STRING, null, this);
                _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                return false;
            }
            // Finde die erste KeyPress, die klappt
            int indexFirstMatch = -1;
            for (int i = 0; i < _KeyEventDataList.Count; ++i)
            {
                var maybeFirstMatch = _KeyEventDataList[i];
                if (maybeFirstMatch.EventType == MNKeyEventType.KeyPress)
                {
                    // Control characters are kept here, so the rebuilt string lines up one-to-one
                    // with the KeyPress events from index i onward.
                    string str = GetStringFromKeyPressEvents(_KeyEventDataList.GetRange(i, _KeyEventDataList.Count - i), false);
                    if (str.StartsWith(_View.BarcodeText))
                    {
                        indexFirstMatch = i;
                        break;
                    }
                }
            }
            // finde ende des teiles des barcodes
            int charToMatchToGetIndex = 0;
            int indexLastMatch = int.MaxValue;
            // Counts KeyPress events from the first match; the one that completes the pattern
            // length marks the last matched character, e.g. the 12th KeyPress for the number
            // pattern.
            for (int i = indexFirstMatch; i < _KeyEventDataList.Count; i++)
            {
                var currentKeyEvent = _KeyEventDataList[i];

                if (currentKeyEvent.EventType == MNKeyEventType.KeyPress)
                {
                    charToMatchToGetIndex++;

                    if (charToMatchToGetIndex == _View.BarcodeText.Length)
                    {
                        indexLastMatch = i;
                        break;
                    }
                }
            }

			int prefixLength = -1;
			// Walks back over the KeyDown events that belong to the first matched character; the
			// first other event ends the prefix, and its index, not a length, is stored. Example:
			// KD x, KP x, KU x, KD space, KP space with the match at 4 give index 2, so the prefix
			// is events 0 to 2.
			for (int i = indexFirstMatch - 1; i >= 0; i--)
			{
				if (_KeyEventDataList[i].EventType != MNKeyEventType.KeyDown)
				{
					prefixLength = i;
					break;
				}
			}

            // A missing prefix is rejected only while shortcuts are enabled; otherwise an empty
            // prefix is accepted.
            if (prefixLength == -1 && IsShortcutEnabled)
            {
				MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NO_PREFIX, null, this); // Kein Präfix gefunden! Bitte versuchen Sie es erneut. Achten Sie ggf. auf Shortcuts im Barcode.
                _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                return false;
            }
            else
            {
				if (prefixLength != -1)
				{
					BarcodePrefix = _KeyEventDataList.GetRange(0, prefixLength + 1);
				}
                else
                {
                    BarcodePrefix = new List<MNKeyEventData>();
                }
                // Suche letztes KeyDown vor Match
                int lastKeyDownBeforeFirstMatch = -1;
                // Finds the KeyDown of the last matched character by searching back from the last
                // matched KeyPress; its release marks where the postfix starts.
                for (int i = indexLastMatch - 1; i >= prefixLength + 1; i--)
                {
                    var maybeLastKeyDownBeforeFirstMatch = _KeyEventDataList[i];

                    if (maybeLastKeyDownBeforeFirstMatch.EventType == MNKeyEventType.KeyDown)
                    {
                        lastKeyDownBeforeFirstMatch = i;
                        break;
                    }
                }
                // Suche erstes KeyUp nach Match mit selben KeyCode
                int indexFirstKeyUp = -1;

                // Without such a KeyDown the postfix starts right after the last matched KeyPress.
                if (lastKeyDownBeforeFirstMatch == -1)
                {
                    indexFirstKeyUp = indexLastMatch + 1;
                }

                // Scans past the pattern for the KeyUp with the same key code; the event after it
                // is the first postfix event.
                for (int i = indexLastMatch + 1; i < _KeyEventDataList.Count; i++)
                {
                    var maybeFirstKeyUp = _KeyEventDataList[i];

                    if (lastKeyDownBeforeFirstMatch != -1 &&
                        maybeFirstKeyUp.KeyCode == _KeyEventDataList[lastKeyDownBeforeFirstMatch].KeyCode && 
                        maybeFirstKeyUp.EventType == MNKeyEventType.KeyUp)
                    {
                        indexFirstKeyUp = i + 1;
                        break;
                    }
					else if (maybeFirstKeyUp.EventType == MNKeyEventType.KeyPress)
                    {
                        // KeyPress events met before that release are mapped to 0 in the
                        // translations.
                        _BarcodeTranslationsTemp[maybeFirstKeyUp.KeyCode] = 0;
                    }
                }

                // Prüfe auf ungültigkeit/vorhandensein von Postfix
                if (indexFirstKeyUp == -1 || indexFirstKeyUp >= _KeyEventDataList.Count)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NO_POSTFIX, null, this);
                    _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                    return false;
                }

                // The first character of the prefix is checked against the shortcuts as an
                // upper-case character code.
                var keyEvent = BarcodePrefix.FirstOrDefault(k => k.EventType == MNKeyEventType.KeyPress);
                if (keyEvent != null)
                {
                    int keyChar = Char.ToUpper((char)(keyEvent.KeyCode));
                    if (SessionManager.Instance.ShortcutSettingsManager.GetGlobal(keyChar) != null && IsShortcutEnabled)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_SHORTCUT_GLOBAL_ALREADY_EXISTS, null, this); // Shortcut ist bereits belegt. Scan wiederholen.
                        _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                        return false;
                    }
                    else
                    {
                        bool answer = false;
                        // With shortcuts enabled, the scan is rejected when
                        // CheckAndDeleteLocalShortcutsIfNeeded returns true and the callback that
                        // sets answer has not run by then.
                        if (this.IsShortcutEnabled && SessionManager.Instance.ShortcutSettingsManager.CheckAndDeleteLocalShortcutsIfNeeded(keyChar, () => answer = true) && !answer)
                        {
                            _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                            return false;
                        }
                    }
                }

                // Candidate postfix: every event from the first postfix event to the end of the
                // recording.
                var eventListToCheck = _KeyEventDataList.GetRange(indexFirstKeyUp, _KeyEventDataList.Count - indexFirstKeyUp);

                // Looks for the candidate earlier in the recording; each window ends at i, and
                // since i stops before the last index, the real tail is never compared. An earlier
                // copy would make the tail check in OnKeyEventOccured fire in the middle of a
                // barcode. Example: 10 events and a 3-event candidate give window starts 0 through
                // 6.
                for (int i = 0; i < _KeyEventDataList.Count - 1; i++)
                {
                    if (i >= eventListToCheck.Count - 1)
                    {
                        if (_KeyEventDataList.GetRange(i - eventListToCheck.Count + 1, eventListToCheck.Count).SequenceEqual(eventListToCheck))
                        {
                            MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NO_POSTFIX, null, this);
                            _View.BarcodeText = _BarcodeFromKeyPressedEvents;
                            return false;
                        }
                    }
                }

                BarcodePostfix = eventListToCheck;
                // Twice the largest gap, at least 100 ms; FinishWizard later replaces this with
                // the running maximum.
                BarcodeMaxTimeDelta = Math.Max(GetMaxTimeDelta() * 2, 100);
            }
            return true;
        }

        /// <summary>
        /// Returns the largest absolute gap in milliseconds between neighbouring recorded events,
        /// or the running maximum if that is larger. The loop stops at Count - 2, so the gap to the
        /// last event is not counted. Example: times 0, 10, 30, 100 ms give gaps 10 and 20, so the
        /// result is the larger of 20 and the running maximum.
        /// </summary>
        private long GetMaxTimeDelta()
        {
            long tmpMaxTimeDelta = 0;

            for (int i = 1; i < _KeyEventDataList.Count - 1; i++)
            {
                long timeDelta = (long)Math.Abs((_KeyEventDataList[i].Time - _KeyEventDataList[i - 1].Time).TotalMilliseconds);

                if (timeDelta > tmpMaxTimeDelta)
                {
                    tmpMaxTimeDelta = timeDelta;
                }
            }

            return Math.Max(tmpMaxTimeDelta, _BarcodeMaxTimeDeltaTemp);
        }

        /// <summary>
        /// Records key events during the keyboard scan steps, shows the typed text on each KeyPress
        /// and continues automatically when the recording ends with the learned postfix; it always
        /// returns false.
        /// </summary>
        protected override bool OnKeyEventOccured(MNKeyEventData keyEventData)
        {
			Trace.LogDebug("BarcodeConfigurationController::HandleKeyEvent: Key = " + (char)keyEventData.KeyCode + ", KeyCode = " + keyEventData.KeyCode + ", type = " + keyEventData.EventType);

            if (keyEventData.EventType == MNKeyEventType.KeyDown || keyEventData.EventType == MNKeyEventType.KeyUp) // KeyDown == 0
            {
                // Only a KeyDown or KeyUp equal to the previous event is dropped; KeyPress events
                // always pass.
                if (_PreviousKeyboardEvent != null && keyEventData.Equals(_PreviousKeyboardEvent))
                {
                    return false;
                }
            }
            _PreviousKeyboardEvent = keyEventData;

			// The serial, correction and finished steps ignore key events entirely.
			if (BarcodeConfigStep != BarcodeConfigStep.CorrectBarcodeCustom && BarcodeConfigStep != BarcodeConfigStep.Finished && BarcodeConfigStep != BarcodeConfigStep.InitSerial && BarcodeConfigStep != BarcodeConfigStep.ScanSerial)
			{

				// if last keyboard event is more than 1 second old, reset
				if (_KeyEventDataList.Count > 0)
				{
					// The gap is measured against the last recorded event, so after a long pause
					// the new event starts a fresh recording.
					if ((keyEventData.Time - _KeyEventDataList.Last().Time) > new TimeSpan(0, 0, 1))
					{
						ClearBarcode();
					}
				}

				_KeyEventDataList.Add(keyEventData);

				if (keyEventData.EventType == MNKeyEventType.KeyPress)
				{
					_View.BarcodeText = GetStringFromKeyPressEvents(_KeyEventDataList, true);
				}

				// BarcodePostfix is still unset during the number scan, so the tail comparison
				// starts with the lower-case step.
				if (BarcodeConfigStep != BarcodeConfigStep.ScanBarcodeNumbers)
				{
					// The recording must be strictly longer than the postfix, so the postfix alone
					// does not count as a scan.
					if (_KeyEventDataList.Count > BarcodePostfix.Count &&
								BarcodeReaderKeyboardBase.KeyEventListsAreEqual(_KeyEventDataList.GetRange(_KeyEventDataList.Count - BarcodePostfix.Count, BarcodePostfix.Count), BarcodePostfix))
					{
						OnContinueClicked();
					}
				}
			}
			
            return false;
        }

        /// <summary>
        /// Concatenates the characters of KeyPress events in order; KeyDown and KeyUp events add
        /// nothing.
        /// </summary>
        private string GetStringFromKeyPressEvents(List<MNKeyEventData> list, bool checkIsControl)
        {
            string barcode = string.Empty;
            foreach (var keyEvent in list)
            {
                if (keyEvent.EventType == MNKeyEventType.KeyPress)
                {
                    char c = (char)keyEvent.KeyCode;
                    if (!checkIsControl || !char.IsControl(c)) // do not add backspace (for corrections) and other control symbols
                    {
                        barcode += c;
                    }
                }
            }
            return barcode;
        }

        public override bool HasTextInput
        {
            get
            {
                return true;
            }
        }

        private void SetFocusToTextbox()
        {
            _View.IsBarcodeTextboxFocused = true;
        }

        /// <summary>
        /// Checks the recording against an expected string by sliding it over every offset of the
        /// scanned text and keeping the best offset whose spaces line up. On success it adds the
        /// mismatches as translations and shows the matched slice; any failure shows a message and
        /// restarts the current step, or the custom scan when correcting.
        /// </summary>
        private bool FindBestMatch(string expected, double minMatchRatio, bool canSkipStep)
        {
            _BarcodeFromKeyPressedEvents = GetStringFromKeyPressEvents(_KeyEventDataList, true);

            if (string.IsNullOrEmpty(_BarcodeFromKeyPressedEvents))
            {
                if (canSkipStep)
                {
                    // step can be skipped!
                    return true;
                }
                else
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_NO_BARCODE_SCANNED, SetFocusToTextbox, this);
                    // From the correction step it falls back to the custom scan, since the cleared
                    // recording can no longer be corrected.
                    GoToStep((BarcodeConfigStep == BarcodeConfigStep.CorrectBarcodeCustom ? BarcodeConfigStep.ScanBarcodeCustom : BarcodeConfigStep), true);
                    return false;
                }
            }
            else
            {
                // check length of barcode
                if (_BarcodeFromKeyPressedEvents.Length < expected.Length)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_SCANNED_BARCODE_TOO_SHORT, SetFocusToTextbox, this); //Das eingescannte Barcode ist zu kurz. Bitte wiederholen.
                    GoToStep((BarcodeConfigStep == BarcodeConfigStep.CorrectBarcodeCustom ? BarcodeConfigStep.ScanBarcodeCustom : BarcodeConfigStep), true);
                    return false;
                }
                else
                {
                    // compare scanned barcode with expected translation
                    List<KeyValuePair<int, int>> foundTranslations = new List<KeyValuePair<int, int>>();
                    int offsetFound = 0;
                    double highestMatchRatio = -1;

                    // Offsets run up to the scanned length minus the expected length, so
                    // CompareStrings never reads past the scan; 14 scanned and 12 expected
                    // characters give offsets 0, 1 and 2.
                    for (int offset = 0; offset <= _BarcodeFromKeyPressedEvents.Length - expected.Length; offset++)
                    {
                        double matchRatio = 0;
                        bool allSpacesFound;
                        var translations = CompareStrings(expected, _BarcodeFromKeyPressedEvents, offset, out matchRatio, out allSpacesFound);
                        if (allSpacesFound)
                        {
                            // Offset 0 is taken whenever its spaces line up; a later offset
                            // replaces the best only with a strictly higher ratio, so ties keep
                            // the earlier offset.
                            if (offset == 0 || matchRatio > highestMatchRatio)
                            {
                                foundTranslations = translations;
                                offsetFound = offset;
                                highestMatchRatio = matchRatio;
                            }
                        }
                    }

                    // If no offset had aligned spaces the ratio stays at -1, which fails even a
                    // threshold of 0.
                    if (highestMatchRatio < minMatchRatio)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.SETTINGS_BARCODE_CONFIG_SCANNED_BARCODE_DOES_NOT_MATCH, // Das eingescannte Barcode entspricht nicht dem vorgegebenen Muster. Bitte wiederholen.
                                                                   SetFocusToTextbox, this);
                        GoToStep((BarcodeConfigStep == BarcodeConfigStep.CorrectBarcodeCustom ? BarcodeConfigStep.ScanBarcodeCustom : BarcodeConfigStep), true);
                        return false;
                    }
                    else
                    {
                        // foundTranslations are potential translations -> resolve conflicts and copy them to _BarcodeTranslationsTemp
                        foreach (var foundTranslation in foundTranslations)
                        {
                            // A scanned character already mapped to a different target, for
                            // example in an earlier step, is a conflict.
                            if (_BarcodeTranslationsTemp.ContainsKey(foundTranslation.Key) == true &&
                                _BarcodeTranslationsTemp[foundTranslation.Key] != foundTranslation.Value)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(string.Format(Strings.SETTINGS_BARCODE_CONFIG_MULTIPLE_TRANSLATIONS_FOUND, (char)foundTranslation.Key, (char)_BarcodeTranslationsTemp[foundTranslation.Key], (char)foundTranslation.Value), SetFocusToTextbox, this);
                                GoToStep((BarcodeConfigStep == BarcodeConfigStep.CorrectBarcodeCustom ? BarcodeConfigStep.ScanBarcodeCustom : BarcodeConfigStep), true);
                                return false;
                            }
                            else
                            {
                                // The same scanned character mapped to two targets within this
                                // scan is also rejected.
                                var conflictingTranslations = foundTranslations.Where(kv => kv.Key == foundTranslation.Key && kv.Value != foundTranslation.Value).ToList();

                                if (conflictingTranslations.Count > 0)
                                {
									MNPlatform.Inst.MessageBoxHelper.ShowError(string.Format(Strings.SETTINGS_BARCODE_CONFIG_MULTIPLE_TRANSLATIONS_FOUND, (char)foundTranslation.Key, (char)conflictingTranslations[0].Value, (char)foundTranslation.Value), SetFocusToTextbox, this);
									GoToStep((BarcodeConfigStep == BarcodeConfigStep.CorrectBarcodeCustom ? BarcodeConfigStep.ScanBarcodeCustom : BarcodeConfigStep), true);
                                    return false;
                                }
                                else
                                {
                                    _BarcodeTranslationsTemp[foundTranslation.Key] = foundTranslation.Value;
                                }
                            }
                        }

                        // The text box shows the raw scanned slice at the best offset;
                        // DetectPrefixPostfix searches for exactly this text.
                        _View.BarcodeText = _BarcodeFromKeyPressedEvents.Substring(offsetFound, expected.Length);
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Resets the recording and the text box; translations and the timing maximum are kept.
        /// </summary>
        private void ClearBarcode()
        {
			_KeyEventDataList.Clear();
            _View.BarcodeText = "";
        }

        /// <summary>
        /// Compares expected with the scanned slice at offset, which the caller keeps in range.
        /// Each differing non-space character yields the pair (scanned, expected), while a
        /// differing space rejects the offset with ratio 0. Example: "abc" against "xabd" at offset
        /// 1 matches a and b, yields (d, c) and a ratio of 2/3.
        /// </summary>
        private List<KeyValuePair<int, int>> CompareStrings(string expected, string scanned, int offset, out double matchRatio, out bool allSpacesFound)
        {
            int correctCharactersCount = 0;
            allSpacesFound = true;
            var translations = new List<KeyValuePair<int, int>>();

            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i] != scanned[i + offset])
                {
                    if (expected[i] == ' ')
                    {
                        Trace.LogDebug("BarcodeConfigurationController::CompareStrings -> space expected, but other found: " + scanned[i + offset]);
                        allSpacesFound = false;
                        matchRatio = 0;
                        return translations;
                    }
                    else
                    {
                        Trace.LogDebug("BarcodeConfigurationController::CompareStrings -> translation found: " + scanned[i + offset] + " -> " + expected[i]);
                        translations.Add(new KeyValuePair<int, int>(scanned[i + offset], expected[i]));
                    }
                }
                else
                {
                    correctCharactersCount++;
                }
            }

            matchRatio = ((double)correctCharactersCount / (double)expected.Length);

            return translations;
        }
    }
}
