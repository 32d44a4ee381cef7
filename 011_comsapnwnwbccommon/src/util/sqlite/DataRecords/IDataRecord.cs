using System;

namespace com.sap.nw.nwbc.util.sqlite.DataRecords
{
    /// <summary>
    /// A record of a database table.
    /// </summary>
    public interface IDataRecord
    {
        /// <summary>Unique id within its table.</summary>
        long Id { get; }

        /// <summary>Time of the last change.</summary>
        DateTime Timestamp { get; }
    }
}
