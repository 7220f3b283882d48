// Stand-in for the outside library DatadefinitionExport: imports a data definition package,
// T-SQL statements separated by lines holding GO, running each through the executer.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ScriptEngineInterface;

namespace DatadefinitionExport
{
    public class DataDefinitionFunctions
    {
        private readonly ISqlExecuter executer;

        public DataDefinitionFunctions(ISqlExecuter executer)
        {
            this.executer = executer;
        }

        /// <summary>The plain package format has no parts that the two flags could leave out.</summary>
        public void ImportPackage(Stream package, bool definitions, bool data)
        {
            string text = new StreamReader(package, Encoding.UTF8).ReadToEnd();
            foreach (string statement in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (statement.Trim().Length > 0)
                    executer.ExecSQL(statement.Trim(), 0);
            }
        }
    }
}
