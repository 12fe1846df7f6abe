/*
 * A text box read as a time of day: each read of TimeSpan parses the current text again and throws
 * on malformed input.
 */
using System;
using System.Windows.Controls;

namespace Things.Power.Client
{
    /// <summary>
    /// 时间输入框，文本如 "17:30" 即为一天中的时间
    /// </summary>
    public class TimeSpanPicker : TextBox
    {
        public TimeSpan TimeSpan
        {
            get { return TimeSpan.Parse(Text); }
        }
    }
}
