/*
 * Formats a DateTime for display as a day label: "Today" or "Yesterday" for the current or
 * previous local date, otherwise a long date. DateTimeString adds a 12-hour time after the label.
 */
using System;

namespace SocialCam
{
    public static class DateTimeExtenstions
    {
        public static string DateString(this DateTime dt)
        {
            string _dtString = "";
            var _now = DateTime.Now;
            // && binds tighter than ||, so this admits any date in the current month or exactly
            // yesterday. The second test keeps "Yesterday" across a month boundary: with now March
            // 1 and dt the last day of February, i = 1.
            if (dt.Year == _now.Year && dt.Month == _now.Month || dt.Date == _now.Date.AddDays(-1))
            {
                var i = (_now.Date - dt.Date).Days;
                if (i == 0)
                {
                    _dtString = " Today ";
                }
                else if (i == 1)
                {
                    _dtString = " Yesterday ";
                }
                else
                {
                    // Earlier days of this month, and future dates (negative i), fall back to the
                    // long format.
                    _dtString = dt.ToString("dddd, MMMM d, yyyy");
                }
            }
            else
            {
                _dtString = dt.ToString("dddd, MMMM d, yyyy");
            }
            return _dtString;
        }
        public static string DateTimeString(this DateTime dt)
        {
            string _dtString = "";
            var _now = DateTime.Now;
            if (dt.Year == _now.Year && dt.Month == _now.Month || dt.Date == _now.Date.AddDays(-1))
            {
                var i = (_now.Date - dt.Date).Days;
                if (i == 0)
                {
                    _dtString = "Today";
                }
                else if (i == 1)
                {
                    _dtString = "Yesterday";
                }
                else
                {
                    _dtString = dt.ToString("dddd, MMMM d, yyyy");
                }
            }
            else
            {
                _dtString = dt.ToString("dddd, MMMM d, yyyy");
            }
            // Appends a 12-hour time with its AM/PM designator, e.g. "Today 03:05 PM".
            _dtString = string.Format("{0} {1}", _dtString, dt.ToString("hh:mm tt"));
            return _dtString;
        }
    }
}
