/*
 * Builds hand-written typed DataSets on one base. TypedTable turns "Name:Type" strings into
 * columns and makes the table create and enumerate rows of its own row class. EntityIDDataSet
 * holds a list of entity IDs, which From copies from the first column of any DataTable, and
 * EntityNameDataSet pairs an ID with a name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace SelraNia.Common.DataSets
{
    /// <summary>A DataTable whose rows are of type TRow (a hand-written typed table).</summary>
    public class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        public TypedTable(string name, params string[] columns) : base(name)
        {
            foreach (string column in columns)
            {
                string[] parts = column.Split(':');
                // "DocID:System.Int64" splits into "DocID" and "System.Int64", which gives a long
                // column. "Subject" has no colon, so it becomes a string column.
                Columns.Add(parts[0], parts.Length > 1 ? Type.GetType(parts[1]) : typeof(string));
            }
        }

        public int Count { get { return Rows.Count; } }
        public TRow this[int index] { get { return (TRow)Rows[index]; } }

        protected override Type GetRowType() { return typeof(TRow); }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            // Every TRow needs a public constructor that takes a DataRowBuilder, or creating a row
            // throws here.
            return (DataRow)Activator.CreateInstance(typeof(TRow), builder);
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            // The cast holds because NewRowFromBuilder makes every row of this table a TRow.
            foreach (DataRow row in Rows) yield return (TRow)row;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class EntityIDDataSet : DataSet
    {
        public EntityIDDataSet()
        {
            Tables.Add(IDS);
        }

        public IDSDataTable IDS { get; } = new IDSDataTable();

        public class IDSDataTable : TypedTable<IDSRow>
        {
            public IDSDataTable() : base("IDS", "EntityID:System.Int64") { }
        }

        public class IDSRow : DataRow
        {
            public IDSRow(DataRowBuilder builder) : base(builder) { }
            public long EntityID { get { return (long)this["EntityID"]; } }
        }

        internal static EntityIDDataSet From(DataTable ids)
        {
            EntityIDDataSet result = new EntityIDDataSet();
            // Only column 0 of each source row is copied into EntityID, so a value that cannot
            // convert to long throws.
            foreach (DataRow row in ids.Rows) result.IDS.Rows.Add(row[0]);
            return result;
        }
    }

    public class EntityNameDataSet : DataSet
    {
        public EntityNameDataSet()
        {
            Tables.Add(List);
        }

        public ListDataTable List { get; } = new ListDataTable();

        public class ListDataTable : TypedTable<ListRow>
        {
            public ListDataTable() : base("List", "EntityID:System.Int64", "Name") { }
        }

        public class ListRow : DataRow
        {
            public ListRow(DataRowBuilder builder) : base(builder) { }
            public long EntityID { get { return (long)this["EntityID"]; } }
        }
    }
}
