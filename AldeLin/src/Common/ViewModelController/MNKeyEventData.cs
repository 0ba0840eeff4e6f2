using System;

namespace AldeLin.Common.ViewModelController
{
    public class MNKeyEventData
    {
        public MNKeyEventType EventType { get; private set; }
        public int KeyCode { get; private set; }
        public DateTime Time { get; private set; }

        public MNKeyEventData(MNKeyEventType eventType, int keyCode, DateTime time)
        {
            EventType = eventType;
            KeyCode = keyCode;
            Time = time;
        }

        /// <summary>
        /// EventType es KeyCode alapján
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            MNKeyEventData item = obj as MNKeyEventData;
            if (item == null)
            {
                return false;
            }
            // Key codes that differ only by letter case compare as equal, e.g. 'a' (97) and 'A'
            // (65).
            return this.EventType == item.EventType && (this.KeyCode == item.KeyCode || char.ToUpper((char)KeyCode) == char.ToUpper((char)item.KeyCode));
        }

        public override int GetHashCode()
        {
            // The hash uses the upper-cased key code, so two keys that Equals treats as the same, such as
            // 'a' and 'A', hash alike and match as dictionary or set keys.
            return (EventType.ToString() + ((int)char.ToUpper((char)KeyCode)).ToString()).GetHashCode();
        }
    }
}
