// Stand-in for SQL Server: runs the T-SQL that MagicFolder sends, and its schema, on SQLite.
// It takes exactly what the project sends: batches of statements, IF [NOT] EXISTS(...) with or
// without BEGIN ... END and ELSE, TOP n, the dbo. prefix, GETDATE(), SCOPE_IDENTITY(),
// IDENTITY(1,1) columns and @parameters matched regardless of case. Nothing beyond that.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RalvavanStubs;

enum ColumnType { BigInt, Float, NVarChar, DateTime }

/// <summary>What one statement gives back: a result set, or the count of rows it changed.</summary>
sealed class StatementResult
{
    public string[]? Columns;
    public ColumnType[]? Types;
    public List<object?[]> Rows = new();
    public long RowCount;
}

/// <summary>An error of the T-SQL itself, sent to the client as SQL Server's error token.</summary>
sealed class TSqlException(string message) : Exception(message);

sealed class TSqlRunner(SqliteConnection conn)
{
    enum Kind { Word, Param, Text, Punct }
    record struct Token(string Text, Kind Kind)
    {
        public string Up => Text.ToUpperInvariant();
    }
    abstract record Stmt;
    record PlainStmt(List<Token> Tokens) : Stmt;
    record BlockStmt(List<Stmt> Body) : Stmt;
    record IfStmt(bool Not, List<Token> Condition, Stmt Then, Stmt? Else) : Stmt;

    // Words that start a new statement when they stand outside parentheses.
    static readonly HashSet<string> Starters = new() { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "CREATE" };
    /// <summary>
    /// GETDATE() becomes local time as text with milliseconds. It reaches the client as DateTime
    /// only through a column whose declared type contains DATE; SELECT GETDATE() on its own has no
    /// declared type and goes out as nvarchar, not datetime.
    /// </summary>
    const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

    SqliteTransaction? tran;

    public void Begin() => tran = conn.BeginTransaction();
    public void Commit() { tran?.Commit(); tran = null; }
    public void Rollback() { tran?.Rollback(); tran = null; }

    /// <summary>Runs a batch, handing each statement's result on; stops at the first error.</summary>
    public void Run(string sql, IReadOnlyDictionary<string, object?> parameters, Action<StatementResult> onResult)
    {
        List<Token> tokens = Tokenize(sql);
        var statements = new List<Stmt>();
        int pos = 0;
        // The whole batch is parsed before any of it runs, as SQL Server does.
        while (ParseStatement(tokens, ref pos) is Stmt st) statements.Add(st);
        foreach (Stmt st in statements) Execute(st, parameters, onResult);
    }

    static List<Token> Tokenize(string s)
    {
        var list = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            if (c == '\'')
            {
                for (i++; i < s.Length; i++)
                {
                    if (s[i] != '\'') continue;
                    if (i + 1 < s.Length && s[i + 1] == '\'') { i++; continue; }
                    break;
                }
                if (i >= s.Length) throw new TSqlException("Unclosed quotation mark after the character string.");
                list.Add(new Token(s[start..++i], Kind.Text));
                continue;
            }
            if (c == '[')
            {
                int end = s.IndexOf(']', i);
                if (end < 0) throw new TSqlException("Unclosed bracket.");
                // A bracketed name ends at its first ']' here, so "]]" is not read as an escaped
                // ']' as SQL Server reads it.
                list.Add(new Token("\"" + s[(i + 1)..end] + "\"", Kind.Word));
                i = end + 1;
                continue;
            }
            if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
            {
                for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#'); i++) { }
                if (c == '@') list.Add(new Token(s[start..i].ToLowerInvariant(), Kind.Param));
                else list.Add(new Token(s[start..i], Kind.Word));
                continue;
            }
            if (i + 1 < s.Length && (s.Substring(i, 2) is "<>" or "<=" or ">=" or "!="))
            {
                list.Add(new Token(s.Substring(i, 2), Kind.Punct));
                i += 2;
                continue;
            }
            list.Add(new Token(c.ToString(), Kind.Punct));
            i++;
        }
        return list;
    }

    static Stmt? ParseStatement(List<Token> t, ref int pos)
    {
        while (pos < t.Count && t[pos].Text == ";") pos++;
        if (pos >= t.Count) return null;
        switch (t[pos].Up)
        {
            case "IF":
            {
                pos++;
                bool not = pos < t.Count && t[pos].Up == "NOT";
                if (not) pos++;
                // Only IF [NOT] EXISTS(...) parses here, whereas SQL Server takes any boolean
                // condition after IF, such as a comparison.
                if (pos >= t.Count || t[pos].Up != "EXISTS") throw new TSqlException("Incorrect syntax near 'IF': only IF [NOT] EXISTS(...) is supported.");
                pos++;
                List<Token> condition = ReadParentheses(t, ref pos);
                Stmt then = ParseStatement(t, ref pos) ?? throw new TSqlException("Incorrect syntax near 'IF'.");
                while (pos < t.Count && t[pos].Text == ";") pos++;
                Stmt? otherwise = null;
                if (pos < t.Count && t[pos].Up == "ELSE")
                {
                    pos++;
                    otherwise = ParseStatement(t, ref pos) ?? throw new TSqlException("Incorrect syntax near 'ELSE'.");
                }
                return new IfStmt(not, condition, then, otherwise);
            }
            case "BEGIN":
            {
                pos++;
                var body = new List<Stmt>();
                while (true)
                {
                    while (pos < t.Count && t[pos].Text == ";") pos++;
                    if (pos >= t.Count) throw new TSqlException("Incorrect syntax: BEGIN without END.");
                    if (t[pos].Up == "END") { pos++; break; }
                    body.Add(ParseStatement(t, ref pos)!);
                }
                return new BlockStmt(body);
            }
            case "ELSE":
            case "END":
                throw new TSqlException("Incorrect syntax near '" + t[pos].Text + "'.");
        }
        int start = pos++, depth = 0;
        for (; pos < t.Count; pos++)
        {
            Token x = t[pos];
            if (x.Text == "(") depth++;
            else if (x.Text == ")") depth--;
            else if (depth == 0 && (x.Text == ";" || x.Kind == Kind.Word && Starters.Contains(x.Up))) break;
        }
        return new PlainStmt(t.GetRange(start, pos - start));
    }

    // Reads "( ... )" and returns what stands inside.
    static List<Token> ReadParentheses(List<Token> t, ref int pos)
    {
        if (pos >= t.Count || t[pos].Text != "(") throw new TSqlException("Incorrect syntax: '(' expected.");
        int start = pos + 1, depth = 0;
        for (; pos < t.Count; pos++)
        {
            if (t[pos].Text == "(") depth++;
            else if (t[pos].Text == ")" && --depth == 0) return t.GetRange(start, pos++ - start);
        }
        throw new TSqlException("Incorrect syntax: ')' expected.");
    }

    void Execute(Stmt st, IReadOnlyDictionary<string, object?> parameters, Action<StatementResult> onResult)
    {
        switch (st)
        {
            case BlockStmt block:
                foreach (Stmt s in block.Body) Execute(s, parameters, onResult);
                break;
            case IfStmt ifStmt:
            {
                using SqliteCommand cmd = Command("SELECT EXISTS(" + Translate(ifStmt.Condition) + ")", ifStmt.Condition, parameters);
                bool exists = (long)cmd.ExecuteScalar()! != 0;
                if (exists != ifStmt.Not) Execute(ifStmt.Then, parameters, onResult);
                else if (ifStmt.Else != null) Execute(ifStmt.Else, parameters, onResult);
                break;
            }
            case PlainStmt plain:
            {
                using SqliteCommand cmd = Command(Translate(plain.Tokens), plain.Tokens, parameters);
                var result = new StatementResult();
                if (plain.Tokens[0].Up != "SELECT")
                {
                    result.RowCount = cmd.ExecuteNonQuery();
                    onResult(result);
                    break;
                }
                using SqliteDataReader r = cmd.ExecuteReader();
                int n = r.FieldCount;
                result.Columns = new string[n];
                result.Types = new ColumnType[n];
                var declared = new string?[n];
                for (int i = 0; i < n; i++) result.Columns[i] = r.GetName(i);
                while (r.Read())
                {
                    var row = new object?[n];
                    for (int i = 0; i < n; i++)
                    {
                        if (result.Rows.Count == 0) declared[i] = r.GetDataTypeName(i);
                        row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    }
                    result.Rows.Add(row);
                }
                for (int i = 0; i < n; i++)
                {
                    object? first = result.Rows.Select(row => row[i]).FirstOrDefault(v => v != null);
                    // Column types come from the values, not from the table. A declared type
                    // containing DATE gives DateTime; otherwise the first non-null value picks
                    // BigInt, Float or NVarChar. So an int column is reported as bigint and an
                    // all-null column as nvarchar, unlike SQL Server, which reports each column's
                    // declared type.
                    result.Types[i] = declared[i]?.ToUpperInvariant().Contains("DATE") == true ? ColumnType.DateTime
                        : first is long ? ColumnType.BigInt
                        : first is double ? ColumnType.Float
                        : ColumnType.NVarChar;
                    if (result.Types[i] == ColumnType.DateTime)
                        foreach (object?[] row in result.Rows)
                            if (row[i] is string s) row[i] = DateTime.Parse(s, CultureInfo.InvariantCulture);
                }
                result.RowCount = result.Rows.Count;
                onResult(result);
                break;
            }
        }
    }

    SqliteCommand Command(string sql, List<Token> tokens, IReadOnlyDictionary<string, object?> parameters)
    {
        SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tran;
        foreach (Token x in tokens)
        {
            if (x.Kind != Kind.Param || cmd.Parameters.Contains(x.Text)) continue;
            if (!parameters.TryGetValue(x.Text, out object? value)) throw new TSqlException("Must declare the scalar variable \"" + x.Text + "\".");
            cmd.Parameters.AddWithValue(x.Text, value ?? DBNull.Value);
        }
        return cmd;
    }

    // T-SQL tokens to SQLite text.
    static string Translate(List<Token> t)
    {
        var output = new List<string>();
        string? limit = null;
        int depth = 0;
        for (int k = 0; k < t.Count; k++)
        {
            Token x = t[k];
            string next = k + 1 < t.Count ? t[k + 1].Text : "";
            string call = next + (k + 2 < t.Count ? t[k + 2].Text : "");
            if (x.Kind != Kind.Word)
            {
                if (x.Text == "(") depth++;
                if (x.Text == ")") depth--;
                output.Add(x.Text);
            }
            else if (x.Up == "DBO" && next == ".")
            {
                k++;
            }
            else if (x.Up == "TOP" && k > 0 && t[k - 1].Up is "SELECT" or "ALL" or "DISTINCT")
            {
                // SELECT TOP n becomes LIMIT n at the end of the statement; inside a subquery
                // (only EXISTS(...) takes one here) the row count does not matter.
                if (depth == 0) limit = next;
                k++;
            }
            else if (x.Up == "GETDATE" && call == "()")
            {
                output.Add(Now);
                k += 2;
            }
            else if (x.Up == "SCOPE_IDENTITY" && call == "()")
            {
                output.Add("last_insert_rowid()");
                k += 2;
            }
            else if (x.Up == "IDENTITY" && next == "(")
            {
                // "BIGINT IDENTITY(1,1) [PRIMARY KEY]" becomes SQLite's own identity column.
                output.RemoveAt(output.Count - 1);
                k++;
                ReadParentheses(t, ref k);
                if (k + 1 < t.Count && t[k].Up == "PRIMARY" && t[k + 1].Up == "KEY") k += 2;
                k--;
                output.Add("INTEGER PRIMARY KEY AUTOINCREMENT");
            }
            else
            {
                output.Add(x.Text);
            }
        }
        if (limit != null) output.Add("LIMIT " + limit);
        return string.Join(" ", output);
    }
}
