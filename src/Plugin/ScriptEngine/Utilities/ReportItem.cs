/*
 * Records one report entry: its kind, the object it concerns, a message, an optional exception and
 * a timestamp. CompareTo compares the other item's time with this one's, so sorting a list of
 * entries puts the newest first.
 */
namespace Plugin.ScriptEngine.Utilities
{
    using System;
    using ScriptEngineInterface;

    public class ReportItem : IComparable<ReportItem>
    {
        public ReportItemType Type
        {
            get;
            set;
        }

        public IReportable ReportableObject
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public Exception Exception
        {
            get;
            set;
        }

        public DateTime Timestamp
        {
            get;
            set;
        }
        #region IComparable<ReportItem> Members

        public int CompareTo(ReportItem other)
        {
            return other.Timestamp.CompareTo(this.Timestamp);
        }

        #endregion
    }
}
