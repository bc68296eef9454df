/*
 * Holds a template for the client as two typed tables, the template row and its fields, both added
 * in the constructor. Name casts with (string), so a DBNull name throws, while Properties uses
 * "as" and gives null; Properties can also be written back.
 */
using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
    /// <summary>The client's view of a template (typed DataSet, written by hand).</summary>
    public class CTemplateDataset : DataSet
    {
        public CTemplateDataset()
        {
            DataSetName = "CTemplateDataset";
            Tables.Add(Template);
            Tables.Add(Fields);
        }

        public TemplateDataTable Template { get; } = new TemplateDataTable();
        public FieldsDataTable Fields { get; } = new FieldsDataTable();

        public class TemplateDataTable : TypedTable<TemplateRow>
        {
            /// <summary>
            /// TemplateRow has no TemplateID getter, so read that column through the row indexer by
            /// name.
            /// </summary>
            public TemplateDataTable() : base("Template", "TemplateID:System.Int64", "Name", "IsFavorite:System.Boolean") { }
        }

        public class TemplateRow : DataRow
        {
            public TemplateRow(DataRowBuilder builder) : base(builder) { }
            public string Name { get { return (string)this["Name"]; } }
            public bool IsFavorite { get { return (bool)this["IsFavorite"]; } }
        }

        public class FieldsDataTable : TypedTable<FieldsRow>
        {
            public FieldsDataTable() : base("Fields", "FieldID:System.Int64", "Properties") { }
        }

        public class FieldsRow : DataRow
        {
            public FieldsRow(DataRowBuilder builder) : base(builder) { }
            public string Properties { get { return this["Properties"] as string; } set { this["Properties"] = value; } }
        }
    }

    /// <summary>A lookup between template fields (none are built by the service).</summary>
    public class FieldLookupRelation
    {
    }
}
