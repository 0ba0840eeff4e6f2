/*
 * Date and/or time picker seeded with optional values and current/clear callbacks; both values
 * read back as nullable.
 */
using System;

namespace AldeLin.Card.ModifyControl
{
    public interface IDateTimePickerControlView : IViewBase
    {
        void Init(bool showDate, bool showTime, DateTime? date, DateTime? time, Action current, Action clear);
        DateTime? TimeValue { get; }
        DateTime? DateValue { get; }
    }
}
