// Stand-in for the COSystemLib framework (not to be had here): rewrites the T-SQL batches that the library
// builds into MariaDB SQL, for the constructs the library uses (SET XACT_ABORT among them), and no others.
// A batch is split into statements (T-SQL needs no ';'), each statement is rewritten, and the whole runs as
// one BEGIN NOT ATOMIC ... END when it has IF, otherwise as ';'-joined statements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace COSystemLib
{
    internal class TSqlAdapter
    {
        enum K { Word, Var, Num, Str, Name, Punct, Raw, Group }

        class Node
        {
            public K Kind;
            public string Text;
            public List<Node> Kids;
            public Node(K kind, string text, List<Node> kids = null) { Kind = kind; Text = text; Kids = kids; }
            public bool Is(string word) { return Kind == K.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase); }
            public bool IsP(string p) { return Kind == K.Punct && Text == p; }
        }

        static readonly string[] Starts = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "EXEC", "EXECUTE", "IF", "BEGIN", "COMMIT", "END", "WITH" };

        readonly Func<string, IList<string>> procParameters;
        readonly HashSet<string> tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool compound;

        TSqlAdapter(Func<string, IList<string>> procParameters) { this.procParameters = procParameters; }

        public static string Translate(string sql, Func<string, IList<string>> procParameters)
        {
            return new TSqlAdapter(procParameters).Batch(sql);
        }

        string Batch(string sql)
        {
            int i = 0;
            List<Node> nodes = Tree(Tokens(sql), ref i);
            i = 0;
            string body = string.Join(";\n", Block(nodes, ref i, false));
            return compound ? "BEGIN NOT ATOMIC\n" + body + ";\nEND" : body;
        }

        // ---------- 词法与括号树 ----------
        static List<Node> Tokens(string s)
        {
            List<Node> list = new List<Node>();
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int j = i + 1;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && j < s.Length && s[j] == '-') { while (j < s.Length && s[j] != '\n') j++; i = j; continue; }
                K kind = K.Punct;
                if (c == '\'')
                {
                    kind = K.Str;
                    for (; j < s.Length; j++)
                        if (s[j] == '\'') { if (j + 1 < s.Length && s[j + 1] == '\'') j++; else { j++; break; } }
                }
                else if (c == '[') { kind = K.Name; j = Math.Max(s.IndexOf(']', i) + 1, i + 2); }
                else if (c == '@') { kind = K.Var; while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@')) j++; }
                else if (char.IsDigit(c)) { kind = K.Num; while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++; }
                else if (char.IsLetter(c) || c == '_' || c == '#') { kind = K.Word; while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#')) j++; }
                else if (j < s.Length && "<>!:".IndexOf(c) >= 0 && "=>".IndexOf(s[j]) >= 0) j++;
                list.Add(new Node(kind, kind == K.Name ? "`" + s.Substring(i + 1, j - i - 2) + "`" : s.Substring(i, j - i)));
                i = j;
            }
            return list;
        }

        static List<Node> Tree(List<Node> toks, ref int i)
        {
            List<Node> list = new List<Node>();
            while (i < toks.Count)
            {
                Node t = toks[i++];
                if (t.IsP(")")) break;
                if (t.IsP("(")) t = new Node(K.Group, null, Tree(toks, ref i));
                // WITH(NOLOCK) / WITH(ROWLOCK) 去掉
                if (t.Kind == K.Group && list.Count > 0 && list[list.Count - 1].Is("WITH") && t.Kids.Count == 1 && (t.Kids[0].Is("NOLOCK") || t.Kids[0].Is("ROWLOCK")))
                { list.RemoveAt(list.Count - 1); continue; }
                list.Add(t);
            }
            return list;
        }

        // ---------- 语句拆分 ----------
        bool Word(List<Node> n, int i, params string[] words)
        {
            return i < n.Count && words.Any(w => n[i].Is(w));
        }

        List<string> Block(List<Node> n, ref int i, bool inBlock)
        {
            List<string> stmts = new List<string>();
            while (i < n.Count)
            {
                if (n[i].IsP(";")) { i++; continue; }
                if (inBlock && Word(n, i, "END")) { i++; break; }
                if (Word(n, i, "BEGIN") && Word(n, i + 1, "TRAN", "TRANSACTION")) { i += 2; stmts.Add("START TRANSACTION"); }
                else if (Word(n, i, "COMMIT")) { i += Word(n, i + 1, "TRAN", "TRANSACTION") ? 2 : 1; stmts.Add("COMMIT"); }
                else if (Word(n, i, "SET") && Word(n, i + 1, "XACT_ABORT")) i += 3; // MariaDB 出错即停且不提交，本如 XACT_ABORT ON
                else if (Word(n, i, "BEGIN")) { i++; stmts.AddRange(Block(n, ref i, true)); }
                else if (Word(n, i, "IF"))
                {
                    compound = true;
                    List<Node> cond = new List<Node>();
                    for (i++; i < n.Count && !Word(n, i, Starts); i++) cond.Add(n[i]);
                    List<string> body;
                    if (Word(n, i, "BEGIN") && !Word(n, i + 1, "TRAN", "TRANSACTION")) { i++; body = Block(n, ref i, true); }
                    else body = new List<string> { Rewrite(Statement(n, ref i)) };
                    stmts.Add("IF " + Render(Expr(cond, false)) + " THEN\n" + string.Join(";\n", body) + ";\nEND IF");
                }
                else stmts.Add(Rewrite(Statement(n, ref i)));
            }
            return stmts;
        }

        List<Node> Statement(List<Node> n, ref int i)
        {
            List<Node> s = new List<Node> { n[i++] };
            string first = s[0].Kind == K.Word ? s[0].Text.ToUpperInvariant() : "";
            bool seenSelect = false, seenSet = false;
            int cases = 0;
            for (; i < n.Count; i++)
            {
                Node t = n[i];
                if (t.IsP(";")) { i++; break; }
                if (t.Is("CASE")) cases++;
                else if (t.Is("END") && cases > 0) cases--;
                else if (t.Is("VALUES")) seenSelect = true;
                else if (t.Kind == K.Word && cases == 0 && Starts.Contains(t.Text.ToUpperInvariant()))
                {
                    Node prev = s[s.Count - 1];
                    if (t.Is("SELECT") && (prev.Is("UNION") || prev.Is("ALL") || ((first == "INSERT" || first == "WITH") && !seenSelect)))
                        seenSelect = true;
                    else if (t.Is("SET") && first == "UPDATE" && !seenSet)
                        seenSet = true;
                    else if (t.Is("INSERT") && first == "WITH" && !seenSelect)
                        first = "INSERT";
                    else break;
                }
                s.Add(t);
            }
            return s;
        }

        // ---------- 语句改写 ----------
        static List<List<Node>> SplitCommas(List<Node> n, int from, int to)
        {
            List<List<Node>> parts = new List<List<Node>> { new List<Node>() };
            for (int i = from; i < to; i++)
                if (n[i].IsP(",")) parts.Add(new List<Node>());
                else parts[parts.Count - 1].Add(n[i]);
            return parts;
        }

        int IndexOf(List<Node> n, int from, params string[] words)
        {
            for (int i = from; i < n.Count; i++) if (Word(n, i, words)) return i;
            return n.Count;
        }

        string Rewrite(List<Node> s)
        {
            if (s[0].Is("DECLARE"))
            {
                List<string> sets = new List<string>();
                string sql = "";
                foreach (List<Node> d in SplitCommas(s, 1, s.Count))
                {
                    if (d.Count > 2 && d[1].Is("TABLE"))
                    {
                        tables.Add(d[0].Text.Substring(1));
                        string name = Render(new List<Node> { d[0] });
                        sql += "DROP TEMPORARY TABLE IF EXISTS " + name + ";\nCREATE TEMPORARY TABLE " + name + Render(d.Skip(2).ToList()) + ";\n";
                    }
                    else sets.Add(d[0].Text + "=NULL");
                }
                return sql + (sets.Count > 0 ? "SET " + string.Join(", ", sets) : "DO 0");
            }
            s = Expr(s, false);
            if (s[0].Is("SELECT") && s.Count > 2 && s[1].Kind == K.Var && s[2].IsP("="))
            {
                int from = IndexOf(s, 1, "FROM");
                List<List<Node>> items = SplitCommas(s, 1, from);
                if (from == s.Count)
                    return "SET " + string.Join(", ", items.Select(Render));
                return "SELECT " + string.Join(", ", items.Select(x => Render(x.Skip(2).ToList()))) + " INTO " +
                       string.Join(", ", items.Select(x => x[0].Text)) + " " + Render(s.Skip(from).ToList());
            }
            if (s[0].Is("UPDATE"))
            {
                int set = IndexOf(s, 1, "SET"), where = IndexOf(s, set, "WHERE");
                List<List<Node>> items = SplitCommas(s, set + 1, where);
                return Render(s.Take(set + 1).ToList()) + " " + string.Join(", ", items.Select(x =>
                    x[0].Kind == K.Var && x[1].IsP("=") ? Render(x.Skip(2).ToList()) + "=(" + x[0].Text + ":=" + Render(x.Skip(2).ToList()) + ")" : Render(x)))
                    + " " + Render(s.Skip(where).ToList());
            }
            if (s[0].Is("DELETE") && !Word(s, 1, "FROM"))
                s.Insert(1, new Node(K.Word, "FROM"));
            if (s[0].Is("WITH"))
            {
                s.Insert(1, new Node(K.Word, "RECURSIVE"));
                // WITH … INSERT INTO t SELECT → INSERT INTO t WITH RECURSIVE … SELECT
                int insert = IndexOf(s, 1, "INSERT"), select = IndexOf(s, insert, "SELECT");
                if (insert < s.Count)
                    s = s.GetRange(insert, select - insert).Concat(s.Take(insert)).Concat(s.Skip(select)).ToList();
            }
            if (s[0].Is("EXEC") || s[0].Is("EXECUTE"))
            {
                string name = s[1].Text;
                Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (List<Node> a in SplitCommas(s, 2, s.Count))
                    args[a[0].Text.TrimStart('@')] = Render(a.Skip(2).ToList());
                return "CALL " + name + "(" + string.Join(", ", procParameters(name).Select(p => args.ContainsKey(p) ? args[p] : "NULL")) + ")";
            }
            return Render(s);
        }

        // ---------- 表达式改写 ----------
        List<Node> Expr(List<Node> n, bool inExists)
        {
            List<Node> r = new List<Node>();
            string limit = null;
            for (int i = 0; i < n.Count; i++)
            {
                Node t = n[i];
                Node next = i + 1 < n.Count ? n[i + 1] : null;
                if (t.Kind == K.Group)
                    r.Add(new Node(K.Group, null, Expr(t.Kids, r.Count > 0 && r[r.Count - 1].Is("EXISTS"))));
                else if (t.Is("TOP") && next != null && next.Kind == K.Num)
                {
                    if (!inExists) limit = " LIMIT " + next.Text;
                    i++;
                }
                else if (t.Kind == K.Var && t.Text.Equals("@@rowcount", StringComparison.OrdinalIgnoreCase))
                    r.Add(new Node(K.Raw, "ROW_COUNT()"));
                else if (t.Is("dbo") && next != null && next.IsP(".") && i + 3 < n.Count && n[i + 2].Is("f_splitstr"))
                {
                    r.Add(new Node(K.Raw, SplitStr(n[i + 3].Kids)));
                    i += 3;
                }
                else if (t.Kind == K.Word && next != null && next.Kind == K.Group)
                {
                    List<Node> args = Expr(next.Kids, t.Is("EXISTS"));
                    r.Add(Function(t.Text.ToUpperInvariant(), args) ?? t);
                    if (r[r.Count - 1] == t) r.Add(new Node(K.Group, null, args));
                    i++;
                }
                else r.Add(t);
            }
            r = Concat(r);
            if (limit != null) r.Add(new Node(K.Raw, limit));
            return r;
        }

        Node Function(string name, List<Node> args)
        {
            switch (name)
            {
                case "ISNULL": return new Node(K.Raw, "IFNULL(" + Render(args) + ")");
                case "GETDATE": return new Node(K.Raw, "NOW()");
                case "SCOPE_IDENTITY": return new Node(K.Raw, "LAST_INSERT_ID()");
                case "DATEDIFF": return new Node(K.Raw, "TIMESTAMPDIFF(" + Render(args) + ")");
                case "CONVERT":
                    List<List<Node>> a = SplitCommas(args, 0, args.Count);
                    string x = Render(a[1]);
                    if (a[0][0].Is("float")) return new Node(K.Raw, "CAST(" + x + " AS DOUBLE)");
                    if (a.Count > 2) return new Node(K.Raw, "LEFT(DATE_FORMAT(" + x + ",'%Y-%m-%d %H:%i:%s')," + Render(a[0][1].Kids) + ")");
                    return new Node(K.Raw, "CAST(" + x + " AS CHAR)");
            }
            return null;
        }

        // dbo.f_splitstr('1,2',',') → JSON_TABLE，列 F1
        static string SplitStr(List<Node> args)
        {
            Func<Node, string> value = t => t.Text.Substring(1, t.Text.Length - 2).Replace("''", "'");
            string[] items = value(args[0]).Split(new[] { value(args[2]) }, StringSplitOptions.None);
            string json = "[" + string.Join(",", items.Select(s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")) + "]";
            return "JSON_TABLE('" + json.Replace("'", "''") + "','$[*]' COLUMNS(F1 VARCHAR(100) PATH '$'))";
        }

        // a+'x'+b → CONCAT(a,'x',b)
        List<Node> Concat(List<Node> n)
        {
            List<Node> r = new List<Node>();
            for (int i = 0; i < n.Count;)
            {
                int end = Operand(n, i);
                if (end == i) { r.Add(n[i++]); continue; }
                List<List<Node>> parts = new List<List<Node>> { n.GetRange(i, end - i) };
                while (end < n.Count && n[end].IsP("+") && Operand(n, end + 1) > end + 1)
                {
                    int e = Operand(n, end + 1);
                    parts.Add(n.GetRange(end + 1, e - end - 1));
                    end = e;
                }
                if (parts.Count > 1 && parts.Any(p => p.Count == 1 && p[0].Kind == K.Str))
                    r.Add(new Node(K.Raw, "CONCAT(" + string.Join(",", parts.Select(Render)) + ")"));
                else
                    r.AddRange(n.GetRange(i, end - i));
                i = end;
            }
            return r;
        }

        static readonly string[] Keywords = { "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "LIKE", "IN", "ON", "AS", "CASE", "WHEN", "THEN", "ELSE", "END", "IS", "NULL", "BY", "SET", "EXISTS", "DISTINCT", "UNION", "ALL", "JOIN", "LEFT", "INNER", "VALUES", "INTO" };

        static int Operand(List<Node> n, int i)
        {
            if (i >= n.Count) return i;
            Node t = n[i];
            if (t.Kind == K.Str || t.Kind == K.Num || t.Kind == K.Var || t.Kind == K.Raw || t.Kind == K.Group || t.Kind == K.Name) return i + 1;
            if (t.Kind != K.Word || Keywords.Contains(t.Text.ToUpperInvariant())) return i;
            i++;
            while (i + 1 < n.Count && n[i].IsP(".") && n[i + 1].Kind == K.Word) i += 2;
            return i < n.Count && n[i].Kind == K.Group ? i + 1 : i;
        }

        // ---------- 输出 ----------
        string Render(List<Node> n)
        {
            StringBuilder sb = new StringBuilder();
            Node prev = null;
            foreach (Node t in n)
            {
                bool tight = prev == null || prev.IsP(".") || prev.IsP("(") || t.IsP(".") || t.IsP(",") || t.IsP(")")
                             || (t.Kind == K.Group && prev.Kind == K.Word);
                if (!tight) sb.Append(' ');
                if (t.Kind == K.Group) sb.Append("(").Append(Render(t.Kids)).Append(")");
                else if (t.Kind == K.Var && tables.Contains(t.Text.Substring(1))) sb.Append("tmp_" + t.Text.Substring(1));
                else sb.Append(t.Text);
                prev = t;
            }
            return sb.ToString();
        }
    }
}
