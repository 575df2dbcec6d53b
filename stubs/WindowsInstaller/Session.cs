/*
 * Stand-in for Windows Installer (msi.dll) and the part of Microsoft.Deployment.WindowsInstaller
 * that the custom actions call: not the real library. The host (examples/RunCustomAction or a
 * test) makes a Session with a log writer and, where the action reads tables, a Database.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    public enum InstallMessage
    {
        Info = 0x04000000
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly TextWriter log;
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session(TextWriter log, Database database = null)
        {
            this.log = log;
            Database = database;
        }

        public Database Database { get; private set; }

        public string this[string property]
        {
            get
            {
                // "%NAME" reads the environment variable NAME, as the installer does.
                if (property.StartsWith("%"))
                    return Environment.GetEnvironmentVariable(property.Substring(1)) ?? "";

                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                string old;
                if (properties.TryGetValue(property, out old))
                    Log("PROPERTY CHANGE: Modifying " + property + " property. Its current value is '" + old +
                        "'. Its new value: '" + value + "'.");
                else
                    Log("PROPERTY CHANGE: Adding " + property + " property. Its value is '" + value + "'.");
                properties[property] = value;
            }
        }

        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string msg)
        {
            log.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public void Message(InstallMessage messageType, Record record)
        {
            // A record without a template is written field by field: "1: a 2: b".
            var fields = new List<string>();
            for (var i = 1; i <= record.FieldCount; i++)
                fields.Add(i + ": " + record.GetString(i));
            Log(string.Join(" ", fields));
        }
    }

    /// <summary>
    /// KEY=VALUE pairs separated by ";", where ";;" stands for a ";" inside a value.
    /// </summary>
    public class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData(string data)
        {
            var pair = "";
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i] == ';' && i + 1 < data.Length && data[i + 1] == ';')
                {
                    pair += ';';
                    i++;
                }
                else if (data[i] == ';')
                {
                    Add(pair);
                    pair = "";
                }
                else
                {
                    pair += data[i];
                }
            }
            Add(pair);
        }

        private void Add(string pair)
        {
            var equals = pair.IndexOf('=');
            if (equals > 0)
                this[pair.Substring(0, equals)] = pair.Substring(equals + 1);
        }
    }

    public class Record
    {
        private readonly object[] fields;

        public Record(params object[] fields)
        {
            this.fields = fields;
        }

        public int FieldCount
        {
            get { return fields.Length; }
        }

        public string GetString(int field)
        {
            return Convert.ToString(fields[field - 1]);
        }
    }
}
