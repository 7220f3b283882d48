// Part of the SQL Server stand-in: T-SQL tokens, statement boundaries, and the rewriting of
// T-SQL into SQLite's dialect.
using System.Text;

namespace SqlServerStandIn;

public enum TokenKind { Word, Quoted, String, Number, Variable, Op }

public record Token(TokenKind Kind, string Text)
{
    public bool Is(string word) => (Kind == TokenKind.Word || Kind == TokenKind.Op) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.Quoted;
    public override string ToString() => Text;
}

public class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

public static class TSql
{
    public static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "SET", "PRINT", "IF", "BEGIN", "END", "ELSE",
        "EXEC", "EXECUTE", "BACKUP", "GRANT", "REVOKE", "DENY", "KILL", "DECLARE", "USE", "COMMIT", "ROLLBACK", "SAVE",
        "WHILE", "RETURN", "TRUNCATE"
    };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }
            int start = i;
            if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= sql.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    if (sql[i] == '\'')
                    {
                        if (At(sql, i + 1) == '\'') { sb.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                tokens.Add(new Token(TokenKind.String, sb.ToString()));
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                // The identifier ends at the first closing character, so ]] or "" inside a quoted
                // name is not read as an escaped quote, as it is in SQL Server.
                int end = sql.IndexOf(close, i + 1);
                if (end < 0) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sql[(i + 1)..] + "'.");
                tokens.Add(new Token(TokenKind.Quoted, sql[(i + 1)..end]));
                i = end + 1;
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                tokens.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, sql[start..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                // Only digits and dots make a number, so 1e5 splits into the number 1 and the word
                // e5, where SQL Server reads a single float literal.
                tokens.Add(new Token(TokenKind.Number, sql[start..i]));
            }
            else
            {
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                string op = two is "<=" or ">=" or "<>" or "!=" ? two : c.ToString();
                i += op.Length;
                tokens.Add(new Token(TokenKind.Op, op));
            }
        }
        return tokens;
    }

    private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

    /// <summary>
    /// Where the statement starting at start ends: at the next statement word on its own level,
    /// with the exceptions that belong to the statement (UPDATE ... SET, INSERT ... SELECT, ...).
    /// </summary>
    public static int StatementEnd(List<Token> t, int start)
    {
        string first = t[start].Text.ToUpperInvariant();
        bool sawSet = false, sawValues = false;
        int depth = 0, caseDepth = 0, i = start + 1;
        if (first == "BEGIN" || first == "COMMIT" || first == "ROLLBACK" || first == "SAVE")
        {
            if (i < t.Count && (t[i].Is("TRAN") || t[i].Is("TRANSACTION"))) i++;
            if (i < t.Count && !t[i].Is(";") && (t[i].Kind != TokenKind.Word || !StatementWords.Contains(t[i].Text))) i++;
            return i;
        }
        for (; i < t.Count; i++)
        {
            Token k = t[i];
            if (k.Is("(")) { depth++; continue; }
            if (k.Is(")")) { depth--; continue; }
            if (depth > 0) continue;
            if (k.Is(";")) break;
            if (k.Is("CASE")) { caseDepth++; continue; }
            if (k.Is("END") && caseDepth > 0) { caseDepth--; continue; }
            if (caseDepth > 0 || k.Kind != TokenKind.Word) continue;
            if (k.Is("VALUES")) sawValues = true;
            if (!StatementWords.Contains(k.Text)) continue;
            if (k.Is("SET") && ((first == "UPDATE" && !sawSet) || first == "ALTER")) { sawSet = true; continue; }
            if (k.Is("SELECT") && ((first == "INSERT" && !sawValues) || t[i - 1].Is("UNION") || t[i - 1].Is("ALL") || t[i - 1].Is("AS"))) continue;
            if (k.Is("DROP") && first == "ALTER") continue;
            break;
        }
        return i;
    }

    /// <summary>The end of an IF's condition: the first statement word on its own level.</summary>
    public static int ConditionEnd(List<Token> t, int start)
    {
        int depth = 0, i = start;
        for (; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")")) depth--;
            else if (depth == 0 && t[i].Kind == TokenKind.Word && StatementWords.Contains(t[i].Text)) break;
        }
        return i;
    }

    /// <summary>Splits tokens at commas on their own level.</summary>
    public static List<List<Token>> SplitCommas(List<Token> t)
    {
        var parts = new List<List<Token>> { new() };
        int depth = 0;
        foreach (Token k in t)
        {
            if (k.Is("(")) depth++;
            if (k.Is(")")) depth--;
            if (depth == 0 && k.Is(",")) parts.Add(new List<Token>());
            else parts[^1].Add(k);
        }
        return parts;
    }

    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}

/// <summary>Turns T-SQL into SQLite SQL for one session.</summary>
public class Rewriter
{
    private static readonly HashSet<string> CatalogTables = new(StringComparer.OrdinalIgnoreCase)
        { "databases", "backupset", "sysdevices", "server_permissions", "server_principals" };

    private readonly Session session;

    public Rewriter(Session session) { this.session = session; }

    public string Rewrite(List<Token> input)
    {
        List<Token> t = MoveTop(MoveAliases(input));
        var sb = new StringBuilder();
        for (int i = 0; i < t.Count; i++)
        {
            Token k = t[i];
            Token next = i + 1 < t.Count ? t[i + 1] : null;
            string text;
            if (k.IsName && next != null && next.Is(".") && IsSchema(k.Text))
            {
                bool catalog = !k.Is("dbo") && !k.Text.Equals(session.Login, StringComparison.OrdinalIgnoreCase);
                i += 2;
                while (i + 1 < t.Count && t[i].IsName && t[i + 1].Is(".") && IsSchema(t[i].Text)) i += 2;
                if (i >= t.Count) break;
                if (k.Is("INFORMATION_SCHEMA")) text = "information_schema_" + t[i].Text.ToLowerInvariant();
                else if (catalog && CatalogTables.Contains(t[i].Text)) text = "srv." + t[i].Text;
                else text = "\"" + t[i].Text + "\"";
            }
            else if (k.Kind == TokenKind.Quoted) text = "\"" + k.Text + "\"";
            else if (k.Kind == TokenKind.String) text = TSql.Quote(k.Text);
            else if (k.Kind == TokenKind.Variable && k.Text.StartsWith("@@")) text = session.GlobalVariable(k.Text);
            else if (k.Is("SYSTEM_USER")) text = TSql.Quote(session.Login);
            else if (k.Is("GETDATE") && next != null && next.Is("(")) { text = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"; i += 2; }
            else if (k.Is("DB_NAME") && next != null && next.Is("(") && i + 2 < t.Count && t[i + 2].Is(")")) { text = TSql.Quote(session.Database); i += 2; }
            else if (k.Is("SERVERPROPERTY") && i + 3 < t.Count && t[i + 2].Kind == TokenKind.String)
            {
                // Every property other than ProductVersion gives NULL, while SQL Server answers
                // many others, such as Edition or ServerName.
                text = t[i + 2].Text.Equals("ProductVersion", StringComparison.OrdinalIgnoreCase) ? TSql.Quote(session.Server.ProductVersion) : "NULL";
                i += 3;
            }
            else if (k.Is("OBJECT_ID") && i + 3 < t.Count && t[i + 2].Kind == TokenKind.String)
            {
                string name = t[i + 2].Text.Split('.')[^1].Trim('[', ']');
                // The id is the table or view's rowid in sqlite_master, matched on the last dotted
                // part of the name alone, so any schema or database in the name is ignored, unlike
                // SQL Server.
                text = "(SELECT rowid FROM main.sqlite_master WHERE type IN ('table','view') AND name = " + TSql.Quote(name) + " COLLATE NOCASE)";
                i += 3;
            }
            else if (k.Is("ISNULL") && next != null && next.Is("(")) text = "ifnull";
            else if (k.Is("+") && ((i > 0 && t[i - 1].Kind == TokenKind.String) || next?.Kind == TokenKind.String)) text = "||";
            else if (k.Is("CLUSTERED") || k.Is("NONCLUSTERED")) continue;
            else text = k.Text;
            sb.Append(text).Append(' ');
        }
        return sb.ToString();
    }

    private bool IsSchema(string name) =>
        name.Equals("dbo", StringComparison.OrdinalIgnoreCase) || name.Equals(session.Login, StringComparison.OrdinalIgnoreCase)
        || name.Equals("sys", StringComparison.OrdinalIgnoreCase) || name.Equals("msdb", StringComparison.OrdinalIgnoreCase)
        || name.Equals("master", StringComparison.OrdinalIgnoreCase) || name.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)
        || name.Equals(session.Database, StringComparison.OrdinalIgnoreCase);

    /// <summary>SELECT alias = expr becomes SELECT expr AS alias.</summary>
    private static List<Token> MoveAliases(List<Token> t)
    {
        if (t.Count == 0 || !t[0].Is("SELECT")) return t;
        int from = 1, depth = 0;
        while (from < t.Count && !(depth == 0 && t[from].Is("FROM")))
        {
            if (t[from].Is("(")) depth++;
            if (t[from].Is(")")) depth--;
            from++;
        }
        var result = new List<Token> { t[0] };
        var items = TSql.SplitCommas(t.GetRange(1, from - 1));
        for (int n = 0; n < items.Count; n++)
        {
            var item = items[n];
            if (n > 0) result.Add(new Token(TokenKind.Op, ","));
            if (item.Count > 2 && item[0].IsName && item[1].Is("="))
            {
                result.AddRange(item.Skip(2));
                result.Add(new Token(TokenKind.Word, "AS"));
                result.Add(new Token(TokenKind.Quoted, item[0].Text));
            }
            else result.AddRange(item);
        }
        result.AddRange(t.Skip(from));
        return result;
    }

    /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of that SELECT's level.</summary>
    private static List<Token> MoveTop(List<Token> input)
    {
        var t = new List<Token>(input);
        for (int i = 0; i + 2 < t.Count; i++)
        {
            if (!t[i].Is("SELECT") || !t[i + 1].Is("TOP")) continue;
            int len = t[i + 2].Is("(") ? 4 : 2;
            Token n = t[i + 2].Is("(") ? t[i + 3] : t[i + 2];
            t.RemoveRange(i + 1, len);
            int depth = 0, end = i + 1;
            for (; end < t.Count; end++)
            {
                if (t[end].Is("(")) depth++;
                if (t[end].Is(")") && --depth < 0) break;
            }
            t.InsertRange(end, new[] { new Token(TokenKind.Word, "LIMIT"), n });
        }
        return t;
    }
}
