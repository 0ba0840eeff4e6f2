/*
 * Turns keyboard events from a scanner that types like a keyboard into barcode strings.
 * HandleKeyEvent passes each event through checkTimingSimple, which resets all buffers after too
 * long a gap, and then drops a KeyDown or KeyUp equal to the previous event. What remains drives
 * two states: while WaitingForPrefix, AddToPrefix keeps a sliding window that PrefixFound compares
 * with the configured prefix, and in Scanning events pile up until PostfixFound sees the postfix
 * at the tail. The KeyPress characters are then translated, stripped of the postfix and sent to
 * OnTagRead before Reset. Prefix, postfix, translations and the time limit are read from
 * BarcodeSettingsManager on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Common.ViewModelController;
using AldeLin.Settings;
using AldeLin.Utils;

namespace AldeLin.Barcode
{
    public class BarcodeReaderKeyboardBase : BarcodeReaderBase
    {
        /// <summary>
        /// WaitingForPrefix is the enum's default value, so a new instance starts there until Reset
        /// picks the state from the prefix setting.
        /// </summary>
        public enum BarcodeReadState
        {
            WaitingForPrefix,
            Scanning
        }

        /// <summary>
        /// Time of the last event in milliseconds; starting at 0 makes the first delta the whole
        /// event time, so the first non-KeyUp event fails the timing check unless
        /// BarcodeMaxTimeDelta exceeds it.
        /// </summary>
        protected long _LastTime;
        /// <summary>
        /// Holds at most as many events as the configured prefix, the newest last.
        /// </summary>
        protected List<MNKeyEventData> _CollectedPrefix = new List<MNKeyEventData>();
        protected MNKeyEventData _PreviousKeyboardEvent;
        protected List<MNKeyEventData> _ScannedBarcode = new List<MNKeyEventData>();
        protected BarcodeReadState _BarcodeReadState;

        public BarcodeReaderKeyboardBase()
        {
            this._LastTime = 0;
        }

        /// <summary>
        /// Returns true when the event completes the prefix or yields a barcode, and false
        /// otherwise, including for dropped repeats.
        /// </summary>
        public virtual bool HandleKeyEvent(MNKeyEventData keyEventData)
        {
            Trace.LogDebug("BarcodeReaderKeyboardBase::HandleKeyEvent: Key = " + (char)keyEventData.KeyCode + ", KeyCode = " + keyEventData.KeyCode + ", EventType = " + keyEventData.EventType + ", Time = " + keyEventData.Time.ToString("HH:mm:ss.fff"));

            if (!this.checkTimingSimple(keyEventData))
            {
                Trace.LogDebug("BarcodeReaderKeyboardBase::HandleKeyEvent: Timing problem -> clear barcode buffer");
                this.Reset();
            }
            if (keyEventData.EventType == MNKeyEventType.KeyDown || keyEventData.EventType == MNKeyEventType.KeyUp)
            {
                // Only the current event's type is tested; Reset clears the previous event, so the
                // first event after a reset is never dropped here.
                if (this._PreviousKeyboardEvent != null && keyEventData.Equals(this._PreviousKeyboardEvent))
                {
                    Trace.LogDebug("BarcodeReaderKeyboardBase::HandleKeyEvent: repeating key event found -> IGNORED");
                    return false;
                }
            }
            this._PreviousKeyboardEvent = keyEventData;
            if (this._BarcodeReadState == BarcodeReadState.WaitingForPrefix)
            {
                AddToPrefix(keyEventData);
                if (PrefixFound())
                {
                    _BarcodeReadState = BarcodeReadState.Scanning;
                    Trace.LogDebug("BarcodeReaderKeyboardBase::HandleKeyEvent: prefix found");
                    return true;
                }
                else
                {
                    Trace.LogDebug("BarcodeReaderKeyboardBase::HandleKeyEvent: waiting for prefix");
                    return false;
                }
            }
            else
            {
                // BarcodeReadState.Scanning
                this._ScannedBarcode.Add(keyEventData);

                if (this.PostfixFound())
                {
                    // Prefix KeyPress characters go only into original, while scanned KeyPress
                    // characters go into original untranslated and into sb translated, skipping
                    // translations to 0 and the postfix positions; with 10 scanned events and a
                    // 2-event postfix, only indices 0 to 7 can reach sb.
                    StringBuilder sb = new StringBuilder();
                    StringBuilder original = new StringBuilder();
                    for (int i = 0; i < this._CollectedPrefix.Count; i++)
                    {
                        if (this._CollectedPrefix[i].EventType == MNKeyEventType.KeyPress)
                        {
                            char ch = (char)this._CollectedPrefix[i].KeyCode;
                            original.Append(ch);
                        }
                    }
                    for (int j = 0; j < this._ScannedBarcode.Count; j++)
                    {
                        if (this._ScannedBarcode[j].EventType == MNKeyEventType.KeyPress)
                        {
                            char ch = (char)this._ScannedBarcode[j].KeyCode;
                            original.Append(ch);
                            char chTranslated = ch;
                            // translate barcode characters if needed
                            if (BarcodeSettingsManager.Instance.Settings.BarcodeTranslations.ContainsKey(this._ScannedBarcode[j].KeyCode))
                            {
                                chTranslated = (char)BarcodeSettingsManager.Instance.Settings.BarcodeTranslations[this._ScannedBarcode[j].KeyCode];
                            }
                            if (chTranslated != 0 && j < (this._ScannedBarcode.Count - BarcodeSettingsManager.Instance.Settings.BarcodePostfix.Count))
                            {
                                sb.Append(chTranslated);
                            }
                        }
                    }
                    // If nothing survives, for example when only non-KeyPress events were scanned,
                    // the buffers are kept and scanning continues.
                    if (sb.Length > 0)
                    {
                        Trace.LogDebug("BarcodeReaderKeyboardBase::SendBarcode: barcode: " + sb + " - original: " + original);
                        OnTagRead(sb.ToString(), null, original.ToString());
                        this.Reset();
                        return true;
                    }
                }
                return false;
            }
        }
		
        protected void AddToPrefix(MNKeyEventData keyEventData)
        {
            if (BarcodeSettingsManager.Instance.Settings.BarcodePrefix.Count == 0)
            {
                return;
            }
            // Dropping the oldest event before adding keeps the last N events: with prefix [A,B],
            // events X, A, B leave the windows [X], [X,A], then [A,B], which matches.
            while (this._CollectedPrefix.Count == BarcodeSettingsManager.Instance.Settings.BarcodePrefix.Count)
            {
                this._CollectedPrefix.RemoveAt(0);
            }
            this._CollectedPrefix.Add(keyEventData);
        }

        /// <summary>
        /// With no prefix configured scanning starts at once; otherwise events must first match the
        /// prefix again.
        /// </summary>
        public virtual void Reset()
        {
            if (BarcodeSettingsManager.Instance.Settings.BarcodePrefix.Count > 0)
            {
                this._BarcodeReadState = BarcodeReadState.WaitingForPrefix;
            }
            else
            {
                this._BarcodeReadState = BarcodeReadState.Scanning;
            }
            this._CollectedPrefix.Clear();
            this._ScannedBarcode.Clear();
            this._PreviousKeyboardEvent = null;
        }

        public static bool KeyEventListsAreEqual(List<MNKeyEventData> list1, List<MNKeyEventData> list2)
        {
            if (list1.Count != list2.Count)
            {
                return false;
            }
            bool flag = true;
            for (int i = 0; i < list1.Count; i++)
            {
                if (!list1[i].Equals(list2[i]))
                {
                    flag = false;
                    break;
                }
            }
            return flag;
        }

        protected bool PrefixFound()
        {
            // Requires both a prefix and a postfix; with either empty this never matches, and with
            // an empty prefix Reset starts in Scanning instead.
            if (BarcodeSettingsManager.Instance.Settings.BarcodePrefix.Count == 0 || BarcodeSettingsManager.Instance.Settings.BarcodePostfix.Count == 0)
            {
                return false;
            }
            return KeyEventListsAreEqual(BarcodeSettingsManager.Instance.Settings.BarcodePrefix, this._CollectedPrefix);
        }

        protected bool PostfixFound()
        {
            List<MNKeyEventData> postfix = BarcodeSettingsManager.Instance.Settings.BarcodePostfix;
            if (this._ScannedBarcode.Count < postfix.Count)
            {
                return false;
            }
            // An empty postfix compares as an empty range, so it matches after every event.
            List<MNKeyEventData> range = this._ScannedBarcode.GetRange(this._ScannedBarcode.Count - postfix.Count, postfix.Count);
            return KeyEventListsAreEqual(postfix, range);
        }

        /// <summary>
        /// Returns false when the gap since the last event is not below BarcodeMaxTimeDelta;
        /// _LastTime is updated before the KeyUp check, so KeyUp events always pass but still move
        /// the reference time.
        /// </summary>
        protected bool checkTimingSimple(MNKeyEventData keyEventData)
        {
            long num = GetkeyEventDataMSec(keyEventData);
            long num2 = num - this._LastTime;
            this._LastTime = num;
            Trace.LogDebug("BarcodeReaderHID::checkTimingSimple: timeDelta = " + num2 + ", maxTimeDelta = " + BarcodeSettingsManager.Instance.Settings.BarcodeMaxTimeDelta);
            if (keyEventData.EventType == MNKeyEventType.KeyUp)
            {
                return true;
            }
            return (num2 < BarcodeSettingsManager.Instance.Settings.BarcodeMaxTimeDelta);
        }

        /// <summary>
        /// DateTime ticks are 100 nanoseconds, so 10,000 ticks make a millisecond: 15,000,000 ticks
        /// give 1500.
        /// </summary>
        protected static long GetkeyEventDataMSec(MNKeyEventData keyEventData)
        {
            return (keyEventData.Time.Ticks / 10000L);
        }
    }
}
