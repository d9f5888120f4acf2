// Stand-in for 1C:Enterprise's query language, written for this project: Запрос over the infobase
// in memory, for one source (Справочник.Х or Документ.Х КАК Псевдоним) with ВЫБРАТЬ [РАЗРЕШЕННЫЕ]
// [РАЗЛИЧНЫЕ] [ПЕРВЫЕ n] fields [КАК имя], ГДЕ with =, <>, <, >, <=, >=, В (…), ЕСТЬ [НЕ] NULL, И,
// ИЛИ, НЕ, brackets, &parameters, "strings", numbers, NULL, ИСТИНА, ЛОЖЬ, ДАТАВРЕМЯ(…), ЗНАЧЕНИЕ(…),
// and УПОРЯДОЧИТЬ ПО … [УБЫВ]. Other query text is a syntax error, as 1C reports one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace V8
{
    public class Query : Automation
    {
        Infobase infobase;
        string text = "";
        object tempTables;
        Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Query(Infobase infobase)
        {
            this.infobase = infobase;
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Текст", "Text")) return text;
            if (Is(name, "МенеджерВременныхТаблиц", "TempTablesManager")) return tempTables;
            return base.GetProperty(name);
        }

        protected override void SetProperty(string name, object value)
        {
            if (Is(name, "Текст", "Text")) text = (string)value;
            else if (Is(name, "МенеджерВременныхТаблиц", "TempTablesManager")) tempTables = value;
            else base.SetProperty(name, value);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "УстановитьПараметр", "SetParameter"))
            {
                parameters[(string)Arg(args, 0)] = Arg(args, 1);
                return null;
            }
            if (Is(name, "Выполнить", "Execute"))
                return new QueryParser(infobase, text, parameters).Execute();
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// Rows of named columns, as a query gives them.
    /// </summary>
    public class QueryResult : Automation
    {
        public List<string> ColumnNames;
        public List<object[]> Rows;

        public QueryResult(List<string> columns, List<object[]> rows)
        {
            ColumnNames = columns;
            Rows = rows;
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Колонки", "Columns")) return new Columns(ColumnNames);
            return base.GetProperty(name);
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Выбрать", "Choose", "Select")) return new Selection(ColumnNames, Rows);
            if (Is(name, "Выгрузить", "Unload")) return new ValueTable(ColumnNames, Rows.ToList());
            if (Is(name, "Пустой", "IsEmpty")) return Rows.Count == 0;
            return base.CallMethod(name, args);
        }
    }

    public class Columns : Automation
    {
        List<string> names;

        public Columns(List<string> names)
        {
            this.names = names;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Найти", "Find"))
            {
                string column = names.FirstOrDefault(n => string.Equals(n, (string)Arg(args, 0), StringComparison.OrdinalIgnoreCase));
                return column == null ? null : new Column(column);
            }
            if (Is(name, "Количество", "Count")) return names.Count;
            return base.CallMethod(name, args);
        }
    }

    public class Column : Automation
    {
        string name;

        public Column(string name)
        {
            this.name = name;
        }

        protected override object GetProperty(string name)
        {
            if (Is(name, "Имя", "Name")) return this.name;
            return base.GetProperty(name);
        }
    }

    /// <summary>
    /// A query's selection. Следующий moves to the next row. СледующийПоЗначениюПоля moves to the first
    /// row of the next run of rows that share the field's value; until the next such call, Следующий
    /// then walks that run's rows from its first and stops at its end. A NULL field reads as DBNull.
    /// </summary>
    public class Selection : Automation
    {
        List<string> columns;
        List<object[]> rows;
        int position = -1;
        int groupEnd = -1;
        bool grouped, firstInGroup;

        public Selection(List<string> columns, List<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        int ColumnIndex(string name)
        {
            int index = columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new COMException(string.Format("Поле объекта не обнаружено ({0})", name));
            return index;
        }

        protected override object GetProperty(string name)
        {
            int index = ColumnIndex(name);
            if (position < 0 || position >= rows.Count)
                throw new COMException("Выборка не позиционирована на записи");
            object value = rows[position][index];
            return value ?? DBNull.Value;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Следующий", "Next"))
            {
                if (firstInGroup)
                {
                    firstInGroup = false;
                    return true;
                }
                int last = grouped ? groupEnd : rows.Count - 1;
                if (position + 1 > last)
                    return false;
                position++;
                return true;
            }
            if (Is(name, "СледующийПоЗначениюПоля", "NextByFieldValue"))
            {
                int index = ColumnIndex((string)Arg(args, 0));
                int start = grouped ? groupEnd + 1 : position + 1;
                if (!grouped && position >= 0)
                {
                    start = position + 1;
                    while (start < rows.Count && Equals(rows[start][index], rows[position][index]))
                        start++;
                }
                if (start >= rows.Count)
                    return false;
                int end = start;
                while (end + 1 < rows.Count && Equals(rows[end + 1][index], rows[start][index]))
                    end++;
                grouped = true;
                groupEnd = end;
                position = start;
                firstInGroup = true;
                return true;
            }
            if (Is(name, "Количество", "Count")) return rows.Count;
            if (Is(name, "Сбросить", "Reset")) { position = -1; groupEnd = -1; grouped = firstInGroup = false; return null; }
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// An unloaded result: Свернуть keeps the named columns, one row per distinct combination.
    /// </summary>
    public class ValueTable : Automation
    {
        List<string> columns;
        List<object[]> rows;

        public ValueTable(List<string> columns, List<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        protected override object CallMethod(string name, object[] args)
        {
            if (Is(name, "Свернуть", "GroupBy"))
            {
                List<string> keep = ((string)Arg(args, 0)).Split(',').Select(c => c.Trim()).Where(c => c != "").ToList();
                List<int> indexes = keep.Select(c => columns.FindIndex(n => string.Equals(n, c, StringComparison.OrdinalIgnoreCase))).ToList();
                List<object[]> grouped = new List<object[]>();
                foreach (object[] row in rows)
                {
                    object[] key = indexes.Select(i => row[i]).ToArray();
                    if (!grouped.Any(g => g.SequenceEqual(key)))
                        grouped.Add(key);
                }
                columns = keep;
                rows = grouped;
                return null;
            }
            if (Is(name, "Количество", "Count")) return rows.Count;
            return base.CallMethod(name, args);
        }
    }

    /// <summary>
    /// Parses one query text and runs it against the infobase.
    /// </summary>
    class QueryParser
    {
        Infobase infobase;
        Dictionary<string, object> parameters;
        List<string> tokens = new List<string>();
        int pos;
        string alias;

        public QueryParser(Infobase infobase, string text, Dictionary<string, object> parameters)
        {
            this.infobase = infobase;
            this.parameters = parameters;
            Tokenize(text.Trim().TrimEnd(';'));
        }

        void Tokenize(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                int start = i;
                if (char.IsLetter(c) || c == '_' || c == '&')
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                }
                else if (c == '"')
                {
                    i++;
                    while (i < text.Length && !(text[i] == '"' && (i + 1 >= text.Length || text[i + 1] != '"')))
                        i += text[i] == '"' ? 2 : 1;
                    i++;
                }
                else if ((c == '<' || c == '>') && i + 1 < text.Length && (text[i + 1] == '=' || text[i + 1] == '>'))
                    i += 2;
                else
                    i++;
                tokens.Add(text.Substring(start, Math.Min(i, text.Length) - start));
            }
        }

        string Peek { get { return pos < tokens.Count ? tokens[pos] : ""; } }

        bool Accept(string word)
        {
            if (string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase))
            {
                pos++;
                return true;
            }
            return false;
        }

        void Expect(string word)
        {
            if (!Accept(word))
                throw Error();
        }

        Exception Error()
        {
            return new COMException(string.Format("Синтаксическая ошибка \"{0}\"", Peek));
        }

        string Identifier()
        {
            string token = Peek;
            if (token == "" || !(char.IsLetter(token[0]) || token[0] == '_'))
                throw Error();
            pos++;
            return token;
        }

        static readonly string[] Keywords = { "ИЗ", "ГДЕ", "КАК", "И", "ИЛИ", "НЕ", "УПОРЯДОЧИТЬ", "В", "ЕСТЬ", "ПО", "УБЫВ", "ВОЗР" };

        public QueryResult Execute()
        {
            Expect("ВЫБРАТЬ");
            Accept("РАЗРЕШЕННЫЕ");
            bool distinct = Accept("РАЗЛИЧНЫЕ");
            int top = -1;
            if (Accept("ПЕРВЫЕ"))
                top = int.Parse(tokens[pos++]);

            List<Func<Ref, object>> fields = new List<Func<Ref, object>>();
            List<string> names = new List<string>();
            do
            {
                int first = pos;
                Func<Ref, object> field = Expression();
                string name = null;
                if (Accept("КАК"))
                    name = Identifier();
                else if (pos - first >= 1 && char.IsLetter(tokens[pos - 1][0]))
                    name = tokens[pos - 1];
                fields.Add(field);
                names.Add(name ?? "Поле" + names.Count);
            } while (Accept(","));

            Expect("ИЗ");
            string kind = Identifier();
            Expect(".");
            string sourceName = Identifier();
            MetadataObject source = infobase.Find(kind, sourceName);
            if (source == null)
                throw new COMException(string.Format("Таблица не найдена \"{0}.{1}\"", kind, sourceName));
            alias = sourceName;
            if (Accept("КАК"))
                alias = Identifier();

            Func<Ref, object> where = null;
            if (Accept("ГДЕ"))
                where = Expression();
            List<Tuple<Func<Ref, object>, bool>> order = new List<Tuple<Func<Ref, object>, bool>>();
            if (Accept("УПОРЯДОЧИТЬ"))
            {
                Expect("ПО");
                do
                {
                    Func<Ref, object> key = Expression();
                    bool descending = Accept("УБЫВ");
                    if (!descending) Accept("ВОЗР");
                    order.Add(Tuple.Create(key, descending));
                } while (Accept(","));
            }
            if (pos < tokens.Count)
                throw Error();

            List<Ref> refs = infobase.RecordsOf(source).Select(r => new Ref(r)).Where(r => where == null || Truth(where(r))).ToList();
            foreach (Tuple<Func<Ref, object>, bool> key in Enumerable.Reverse(order))
            {
                List<Ref> sorted = refs.OrderBy(r => key.Item1(r), Comparer<object>.Create(Compare)).ToList();
                if (key.Item2) sorted.Reverse();
                refs = sorted;
            }
            List<object[]> rows = refs.Select(r => fields.Select(f => f(r)).ToArray()).ToList();
            if (distinct)
                rows = rows.Where((row, i) => !rows.Take(i).Any(other => other.SequenceEqual(row))).ToList();
            if (top >= 0)
                rows = rows.Take(top).ToList();
            return new QueryResult(names, rows);
        }

        Func<Ref, object> Expression()
        {
            Func<Ref, object> left = AndExpression();
            while (Accept("ИЛИ"))
            {
                Func<Ref, object> l = left, right = AndExpression();
                left = r => Truth(l(r)) || Truth(right(r));
            }
            return left;
        }

        Func<Ref, object> AndExpression()
        {
            Func<Ref, object> left = NotExpression();
            while (Accept("И"))
            {
                Func<Ref, object> l = left, right = NotExpression();
                left = r => Truth(l(r)) && Truth(right(r));
            }
            return left;
        }

        Func<Ref, object> NotExpression()
        {
            if (Accept("НЕ"))
            {
                Func<Ref, object> operand = NotExpression();
                return r => !Truth(operand(r));
            }
            return Comparison();
        }

        Func<Ref, object> Comparison()
        {
            Func<Ref, object> left = Primary();
            if (Accept("ЕСТЬ"))
            {
                bool not = Accept("НЕ");
                Expect("NULL");
                return r => (left(r) is DBNull || left(r) == null) != not;
            }
            if (Accept("В"))
            {
                Expect("(");
                List<Func<Ref, object>> items = new List<Func<Ref, object>>();
                do items.Add(Expression()); while (Accept(","));
                Expect(")");
                return r =>
                {
                    object value = left(r);
                    foreach (Func<Ref, object> item in items)
                    {
                        object list = item(r);
                        IEnumerable<object> values = list is ValueList ? ((ValueList)list).Values : new[] { list };
                        if (values.Any(v => Same(value, v)))
                            return true;
                    }
                    return false;
                };
            }
            string op = Peek;
            if (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=")
            {
                pos++;
                Func<Ref, object> right = Primary();
                switch (op)
                {
                    case "=": return r => Same(left(r), right(r));
                    case "<>": return r => !Same(left(r), right(r));
                    case "<": return r => Compare(left(r), right(r)) < 0;
                    case ">": return r => Compare(left(r), right(r)) > 0;
                    case "<=": return r => Compare(left(r), right(r)) <= 0;
                    default: return r => Compare(left(r), right(r)) >= 0;
                }
            }
            return left;
        }

        Func<Ref, object> Primary()
        {
            string token = Peek;
            if (token == "")
                throw Error();
            if (Accept("("))
            {
                Func<Ref, object> inner = Expression();
                Expect(")");
                return inner;
            }
            if (token[0] == '&')
            {
                pos++;
                string name = token.Substring(1);
                if (!parameters.ContainsKey(name))
                    throw new COMException(string.Format("Не установлено значение параметра \"{0}\"", name));
                object value = parameters[name];
                return r => value;
            }
            if (token[0] == '"')
            {
                pos++;
                string value = token.Substring(1, token.Length - 2).Replace("\"\"", "\"");
                return r => value;
            }
            if (char.IsDigit(token[0]))
            {
                pos++;
                decimal value = decimal.Parse(token, CultureInfo.InvariantCulture);
                return r => value;
            }
            if (Accept("NULL")) return r => DBNull.Value;
            if (Accept("ИСТИНА")) return r => true;
            if (Accept("ЛОЖЬ")) return r => false;
            if (Accept("ДАТАВРЕМЯ"))
            {
                Expect("(");
                List<int> parts = new List<int>();
                do parts.Add(int.Parse(tokens[pos++])); while (Accept(","));
                Expect(")");
                while (parts.Count < 6) parts.Add(0);
                DateTime value = new DateTime(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
                return r => value;
            }
            if (Accept("ЗНАЧЕНИЕ"))
            {
                Expect("(");
                List<string> path = new List<string> { Identifier() };
                while (Accept(".")) path.Add(Identifier());
                Expect(")");
                object value = PredefinedValue(path);
                return r => value;
            }
            if (Keywords.Any(k => string.Equals(k, token, StringComparison.OrdinalIgnoreCase)))
                throw Error();

            List<string> fields = new List<string> { Identifier() };
            while (Accept(".")) fields.Add(Identifier());
            if (string.Equals(fields[0], alias ?? "", StringComparison.OrdinalIgnoreCase) || alias == null)
                fields.RemoveAt(0);
            return r =>
            {
                object value = r;
                foreach (string field in fields)
                {
                    if (value is Ref) value = ((Ref)value).Get(field);
                    else return DBNull.Value;
                }
                return value ?? DBNull.Value;
            };
        }

        object PredefinedValue(List<string> path)
        {
            string kind = path[0];
            MetadataObject meta = infobase.Find(kind, path.Count > 1 ? path[1] : "");
            if (meta == null || path.Count < 3)
                throw new COMException(string.Format("Неверные параметры \"ЗНАЧЕНИЕ({0})\"", string.Join(".", path)));
            if (path[2] == "ПустаяСсылка")
                return meta.Kind == "Перечисление" ? null : new Ref(meta, null);
            if (meta.Kind == "Перечисление" && meta.EnumValues.Contains(path[2]))
                return new EnumValue(meta, path[2]);
            throw new COMException(string.Format("Неверные параметры \"ЗНАЧЕНИЕ({0})\"", string.Join(".", path)));
        }

        static bool Truth(object value)
        {
            return value is bool && (bool)value;
        }

        static bool IsNumber(object value)
        {
            return value is decimal || value is double || value is int || value is long || value is float;
        }

        static bool Same(object a, object b)
        {
            if (a == null || a is DBNull || b == null || b is DBNull)
                return false;
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDecimal(a) == Convert.ToDecimal(b);
            return a.Equals(b);
        }

        static int Compare(object a, object b)
        {
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            if (a is DateTime && b is DateTime)
                return ((DateTime)a).CompareTo((DateTime)b);
            if (a is string && b is string)
                return string.CompareOrdinal((string)a, (string)b);
            if (a is bool && b is bool)
                return ((bool)a).CompareTo((bool)b);
            return string.CompareOrdinal(Connection.Presentation(a), Connection.Presentation(b));
        }
    }
}
