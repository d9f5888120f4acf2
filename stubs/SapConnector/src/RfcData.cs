// Stand-in replacement for SAP's .NET Connector 3.0, written for this project: functions,
// structures and tables as containers of named values. The values are those the caller set and
// the system answered (strings, numbers, structures, tables); a structure or table that is asked
// for before it has a value starts empty.
using System;
using System.Collections;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    public interface IRfcStructure
    {
        void SetValue(string name, object value);
        object GetValue(string name);
        string GetString(string name);
        int GetInt(string name);
        IRfcStructure GetStructure(string name);
    }

    public interface IRfcTable
    {
        int RowCount { get; }
        int CurrentIndex { get; set; }
        IRfcStructure CurrentRow { get; }
        void Insert(IRfcStructure row);
    }

    public interface IRfcFunction
    {
        void SetValue(string name, object value);
        IRfcStructure GetStructure(string name);
        IRfcTable GetTable(string name);
        char GetChar(string name);
        void Invoke(RfcDestination destination);
    }

    public class RfcContainer
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();

        public void SetValue(string name, object value)
        {
            Values[name] = value;
        }

        public object GetValue(string name)
        {
            object value;
            if (!Values.TryGetValue(name, out value))
                throw new RfcInvalidParameterException(string.Format("element {0} unknown", name));
            return value;
        }

        public string GetString(string name)
        {
            return Convert.ToString(GetValue(name));
        }

        public int GetInt(string name)
        {
            return Convert.ToInt32(GetValue(name));
        }

        public char GetChar(string name)
        {
            string value = GetString(name);
            return value.Length > 0 ? value[0] : ' ';
        }

        public IRfcStructure GetStructure(string name)
        {
            if (!Values.ContainsKey(name))
                Values[name] = new RfcStructure();
            return (IRfcStructure)Values[name];
        }

        public IRfcTable GetTable(string name)
        {
            if (!Values.ContainsKey(name))
                Values[name] = new RfcTable();
            return (IRfcTable)Values[name];
        }

        /// <summary>The values as JSON: structures become objects, tables arrays.</summary>
        internal static object ToWire(object value)
        {
            if (value is RfcContainer)
            {
                var fields = new Dictionary<string, object>();
                foreach (var field in ((RfcContainer)value).Values)
                    fields[field.Key] = ToWire(field.Value);
                return fields;
            }
            if (value is RfcTable)
            {
                var rows = new List<object>();
                foreach (RfcStructure row in ((RfcTable)value).Rows)
                    rows.Add(ToWire(row));
                return rows;
            }
            return value;
        }

        internal static object FromWire(object value)
        {
            if (value is Dictionary<string, object>)
            {
                var structure = new RfcStructure();
                foreach (var field in (Dictionary<string, object>)value)
                    structure.Values[field.Key] = FromWire(field.Value);
                return structure;
            }
            if (value is IList)
            {
                var table = new RfcTable();
                foreach (object row in (IList)value)
                    table.Rows.Add((RfcStructure)FromWire(row));
                return table;
            }
            return value;
        }
    }

    public class RfcStructure : RfcContainer, IRfcStructure
    {
    }

    public class RfcTable : IRfcTable
    {
        internal List<RfcStructure> Rows = new List<RfcStructure>();

        public int RowCount
        {
            get { return Rows.Count; }
        }

        public int CurrentIndex { get; set; } = -1;

        public IRfcStructure CurrentRow
        {
            get { return Rows[CurrentIndex]; }
        }

        /// <summary>
        /// Puts the row after the current one and makes it the current row, so that rows inserted
        /// one after another keep their order.
        /// </summary>
        public void Insert(IRfcStructure row)
        {
            Rows.Insert(CurrentIndex + 1, (RfcStructure)row);
            CurrentIndex++;
        }
    }

    public class RfcFunction : RfcContainer, IRfcFunction
    {
        private readonly string _Name;

        internal RfcFunction(string name)
        {
            _Name = name;
        }

        /// <summary>
        /// Sends the parameters to the system, which runs the function module; its exporting,
        /// changing and table parameters replace those of the same name.
        /// </summary>
        public void Invoke(RfcDestination destination)
        {
            var parameters = (Dictionary<string, object>)ToWire(this);
            foreach (var parameter in destination.Call(_Name, parameters))
                Values[parameter.Key] = FromWire(parameter.Value);
        }
    }
}
