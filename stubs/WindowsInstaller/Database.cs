/*
 * Stand-in for an installer package's database: a folder of tables in Windows Installer's .idt
 * export format (tab-separated column names, column types, table name with key columns, then
 * rows), queried with SELECT columns FROM table WHERE column = 'value'.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Database
    {
        private readonly string folder;

        public Database(string folder)
        {
            this.folder = folder;
        }

        public View OpenView(string sql)
        {
            return new View(folder, sql);
        }
    }

    public class View
    {
        /// <summary>
        /// Only SELECT columns FROM table WHERE column = 'value' is accepted here, unlike Windows
        /// Installer SQL, which also allows queries without WHERE, joins, ORDER BY and ?
        /// parameters.
        /// </summary>
        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+`?(?<table>\w+)`?\s+WHERE\s+`?(?<column>\w+)`?\s*=\s*'(?<value>[^']*)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string folder;
        private readonly Match query;
        private string[][] rows = new string[0][];
        private int[] columns;
        private int next;

        internal View(string folder, string sql)
        {
            this.folder = folder;
            query = Select.Match(sql);
            if (!query.Success)
                throw new InvalidOperationException("Unsupported query: " + sql);
        }

        public void Execute()
        {
            var lines = File.ReadAllLines(Path.Combine(folder, query.Groups["table"].Value + ".idt"));
            var names = lines[0].Split('\t');
            var where = Array.IndexOf(names, query.Groups["column"].Value);
            columns = query.Groups["columns"].Value.Split(',')
                .Select(c => Array.IndexOf(names, c.Trim().Trim('`')))
                .ToArray();
            if (where < 0 || columns.Contains(-1))
                throw new InvalidOperationException("Unknown column in: " + query.Value);

            rows = lines.Skip(3)
                .Where(l => l.Length > 0)
                .Select(l => l.Split('\t'))
                .Where(r => r.Length > where && r[where] == query.Groups["value"].Value)
                .ToArray();
            next = 0;
        }

        public Record Fetch()
        {
            if (next >= rows.Length)
                return null;
            var row = rows[next++];
            return new Record(columns.Select(c => (object)(c < row.Length ? row[c] : "")).ToArray());
        }
    }
}
