// Stand-in for SQL Server: maps the T-SQL forms that the library sends to SQLite.
// IF EXISTS (q) BEGIN a END ELSE BEGIN b END is split by Split; the rest is rewritten by Map.
using System.Text;
using System.Text.RegularExpressions;

namespace Telvenor.Data;

public static class TSqlMapper
{
    static readonly Regex IfExists = new(@"^\s*if\s+exists\s*\(", RegexOptions.IgnoreCase);
    static readonly Regex BeginEnd = new(@"^\s*begin\b(?<a>.*?)\bend\s*(else\s+begin\b(?<b>.*?)\bend\s*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Top = new(@"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);

    /// <summary>For IF EXISTS (q) BEGIN a END ELSE BEGIN b END gives q, a and b; null for other text.</summary>
    public static (string Query, string Then, string Else)? Split(string sql)
    {
        var m = IfExists.Match(sql);
        if (!m.Success) return null;
        int close = Closing(sql, m.Length - 1);
        var rest = BeginEnd.Match(sql[(close + 1)..]);
        if (!rest.Success) throw new NotSupportedException("Unsupported IF EXISTS form: " + sql);
        return (sql[m.Length..close], rest.Groups["a"].Value, rest.Groups["b"].Success ? rest.Groups["b"].Value : null);
    }

    public static string Map(string sql)
    {
        sql = sql.Trim().TrimEnd(';');
        sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bconvert\s*\(\s*bit\s*,\s*([^()]*?)\s*\)", "$1", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bconvert\s*\(\s*date\s*,\s*getdate\s*\(\s*\)\s*\)", "datetime('now','localtime','start of day')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
        Match top;
        while ((top = Top.Match(sql)).Success)
        {
            // The select ends at the parenthesis that closes the one it stands in, or at the end.
            int depth = 0, end = sql.Length;
            for (int i = top.Index; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && depth-- == 0) { end = i; break; }
            }
            var select = new StringBuilder(sql[..end]).Append(" LIMIT ").Append(top.Groups[1].Value).Append(' ');
            sql = select.Remove(top.Index, top.Length).Insert(top.Index, "select ").Append(sql[end..]).ToString();
        }
        return sql;
    }

    static int Closing(string sql, int open)
    {
        int depth = 0;
        for (int i = open; i < sql.Length; i++)
        {
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && --depth == 0) return i;
        }
        throw new NotSupportedException("Unbalanced parentheses: " + sql);
    }
}
