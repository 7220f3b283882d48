// Stand-in for the outside library ScriptEngineInterface that the plug-in is built against:
// the reportable base class, the executable and executer interfaces and the event types,
// with only the members the plug-in calls.
using System;
using System.Data.SqlClient;

namespace ScriptEngineInterface
{
    public enum TaskStatus
    {
        NotInitialized,
        NonInteractive
    }

    public class ReportableEventArgs : EventArgs
    {
        public ReportableEventArgs(string message, Exception errorException, IReportable reportableObject)
        {
            Message = message;
            ErrorException = errorException;
            ReportableObject = reportableObject;
        }

        public string Message { get; private set; }
        public Exception ErrorException { get; private set; }
        public IReportable ReportableObject { get; private set; }
    }

    public delegate void ReportableEventHandler(object sender, ReportableEventArgs e);

    public interface IReportable
    {
        event ReportableEventHandler Info;
        event ReportableEventHandler Warn;
        event ReportableEventHandler Error;
        event ReportableEventHandler Debug;
        event ReportableEventHandler ItemStarted;
        event ReportableEventHandler ItemFinished;
        event ReportableEventHandler ProgressUpdate;
        string Name { get; }
        TaskStatus Status { get; set; }
        float Progress { get; set; }
    }

    /// <summary>The script engine an update item runs for.</summary>
    public interface IScriptEngine
    {
    }

    public interface ISqlExecuter
    {
        SqlConnection SqlConnection { get; }
        void ExecSQL(string sql, int timeout);
    }

    public interface ITransactedSqlExecuter : ISqlExecuter
    {
        SqlTransaction SqlTransaction { get; }
        void SaveTransaction(string name);
        void RollbackTransaction(string name);
    }

    /// <summary>An update item: a script file or a class in an update assembly.</summary>
    public interface ISqlExecutable : IReportable
    {
        Version Version { get; }
        void Execute(IScriptEngine scriptEngine, ITransactedSqlExecuter sqlExecuter);
    }

    /// <summary>
    /// Raises the reportable events with the formatted message and itself as the reporting object.
    /// </summary>
    public abstract class Reportable : IReportable, IDisposable
    {
        public virtual event ReportableEventHandler Info;
        public virtual event ReportableEventHandler Warn;
        public virtual event ReportableEventHandler Error;
        public virtual event ReportableEventHandler Debug;
        public virtual event ReportableEventHandler ItemStarted;
        public virtual event ReportableEventHandler ItemFinished;
        public virtual event ReportableEventHandler ProgressUpdate;

        public virtual string Name { get { return GetType().Name; } }
        public TaskStatus Status { get; set; }
        public float Progress { get; set; }

        public virtual void Dispose()
        {
            Info = Warn = Error = Debug = ItemStarted = ItemFinished = ProgressUpdate = null;
        }

        private void Raise(ReportableEventHandler handler, Exception e, string format, object[] args)
        {
            if (handler != null)
                handler(this, new ReportableEventArgs(args != null && args.Length > 0 ? string.Format(format, args) : format, e, this));
        }

        protected void OnInfo(string format, params object[] args) { Raise(Info, null, format, args); }
        protected void OnInfo(string format, Exception e, params object[] args) { Raise(Info, e, format, args); }
        protected void OnWarn(string format, params object[] args) { Raise(Warn, null, format, args); }
        protected void OnWarn(string format, Exception e, params object[] args) { Raise(Warn, e, format, args); }
        protected void OnError(string format, params object[] args) { Raise(Error, null, format, args); }
        protected void OnError(string format, Exception e, params object[] args) { Raise(Error, e, format, args); }
        protected void OnDebug(string format, params object[] args) { Raise(Debug, null, format, args); }
        protected void OnItemStarted() { Raise(ItemStarted, null, Name, null); }
        protected void OnItemFinished() { Raise(ItemFinished, null, Name, null); }

        protected void OnProgressUpdate(float progress)
        {
            Progress = progress;
            Raise(ProgressUpdate, null, Name, null);
        }
    }
}

namespace ScriptEngineInterface.Scriptengine
{
    /// <summary>Marks an assembly as holding update items for the script engine.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class CydemexPSScriptDLL : Attribute
    {
    }
}
