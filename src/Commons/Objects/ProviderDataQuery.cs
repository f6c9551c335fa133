using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A cursor over the rows of a WMI query or of a list of dictionaries. MoveNext goes to the
    /// next row, and the Read methods convert a column of the current row.
    /// </summary>
    public class ProviderDataQuery
    {
        private readonly ManagementObjectCollection.ManagementObjectEnumerator _wmiObjects;
        private readonly IEnumerator<Dictionary<string, object>> _rows;

        /// <summary>
        /// Runs a WMI query, such as "SELECT * FROM Win32_Process".
        /// </summary>
        public ProviderDataQuery(string wmiQuery)
        {
            _wmiObjects = new ManagementObjectSearcher(wmiQuery).Get().GetEnumerator();
        }

        public ProviderDataQuery(List<Dictionary<string, object>> rows)
        {
            _rows = rows.GetEnumerator();
        }

        public bool MoveNext()
        {
            return _wmiObjects != null ? _wmiObjects.MoveNext() : _rows.MoveNext();
        }

        public int ReadInt(string column)
        {
            return Convert.ToInt32(Read(column), CultureInfo.InvariantCulture);
        }

        public uint ReadUint(string column)
        {
            return Convert.ToUInt32(Read(column), CultureInfo.InvariantCulture);
        }

        public double ReadDouble(string column)
        {
            return Convert.ToDouble(Read(column), CultureInfo.InvariantCulture);
        }

        public bool ReadBool(string column)
        {
            return Convert.ToBoolean(Read(column), CultureInfo.InvariantCulture);
        }

        public DateTime ReadDateTime(string column)
        {
            return Convert.ToDateTime(Read(column), CultureInfo.InvariantCulture);
        }

        public string ReadString(string column)
        {
            return Convert.ToString(Read(column), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calls a method of the current WMI object, such as GetOwner, and returns its result.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return ((ManagementObject)_wmiObjects.Current).InvokeMethod(methodName, args);
        }

        private object Read(string column)
        {
            return _wmiObjects != null ? _wmiObjects.Current[column] : _rows.Current[column];
        }
    }
}
