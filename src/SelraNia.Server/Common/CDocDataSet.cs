/*
 * Holds one document as the client sees it, in six typed tables: document, users, custom fields,
 * attachments, attachment permissions and activities. Each table spells out its columns as
 * "Name:Type" strings for TypedTable, and each row class reads its columns by name. Value-type
 * getters cast directly and throw on DBNull, so callers test the matching Is...Null method first,
 * while string getters use "as" and give null. PrimaryDoc is the first Docs row, and IsDraft reads
 * it only when a row exists.
 */
using System;
using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
    /// <summary>The client's view of one document (typed DataSet, written by hand).</summary>
    public class CDocDataSet : DataSet
    {
        /// <summary>
        /// The property initializers run before this body, so every table already exists when it is
        /// added here.
        /// </summary>
        public CDocDataSet()
        {
            DataSetName = "CDocDataSet";
            Tables.Add(Docs);
            Tables.Add(Users);
            Tables.Add(CustomFields);
            Tables.Add(Attachments);
            Tables.Add(AttachmentPermissions);
            Tables.Add(Activities);
        }

        public DocsDataTable Docs { get; } = new DocsDataTable();
        public UsersDataTable Users { get; } = new UsersDataTable();
        public CustomFieldsDataTable CustomFields { get; } = new CustomFieldsDataTable();
        public AttachmentsDataTable Attachments { get; } = new AttachmentsDataTable();
        public AttachmentPermissionsDataTable AttachmentPermissions { get; } = new AttachmentPermissionsDataTable();
        public ActivitiesDataTable Activities { get; } = new ActivitiesDataTable();

        /// <summary>
        /// Docs[0] throws when the Docs table has no rows, so check Docs.Count or use IsDraft's
        /// guard before reading it.
        /// </summary>
        public DocsRow PrimaryDoc { get { return Docs[0]; } }
        /// <summary>
        /// With an empty Docs table this returns false instead of throwing, because &amp;&amp;
        /// stops before PrimaryDoc is read.
        /// </summary>
        public bool IsDraft { get { return Docs.Count > 0 && PrimaryDoc.IsDraft; } }

        /// <summary>Whether the ThinClient server setting turns the thin client on.</summary>
        public bool IsServerThinClient(string thinClientSetting)
        {
            bool on;
            // TryParse accepts "true" in any letter case and sets on. Null, empty, "1" or "yes"
            // fail to parse and give false, so only a parsed true turns the thin client on.
            return bool.TryParse(thinClientSetting, out on) && on;
        }

        public class DocsDataTable : TypedTable<DocsRow>
        {
            /// <summary>
            /// A spec with no type after a colon, such as "Subject" or "Recipients", becomes a
            /// string column. That means the people columns here hold text, not ID arrays.
            /// </summary>
            public DocsDataTable() : base("Docs", "DocID:System.Int64", "DocType:System.Int32", "Subject", "DescriptionHTML", "Status:System.Int32", "UserStatus:System.Int32", "Priority:System.Int32", "CustomTemplateID:System.Int64", "CustomTemplateName", "CreatedBy:System.Int64", "CreateByDelegate:System.Int64", "ModifiedBy:System.Int64", "FromUser:System.Int64", "CreatedOn:System.DateTime", "PublishedDate:System.DateTime", "StartDate:System.DateTime", "ModifiedOn:System.DateTime", "DeletionDate:System.DateTime", "StatusDate:System.DateTime", "OriginalDueDate:System.DateTime", "DueDate:System.DateTime", "EndDate:System.DateTime", "DecidedOn:System.DateTime", "AppearsIn", "Recipients", "Viewers", "DecidedBy", "Participants", "Absents", "Agenda", "ScratchPad", "MinutedBy:System.Int64", "CanAddActivity:System.Boolean", "CanReject:System.Boolean", "CanComplete:System.Boolean", "IsDraft:System.Boolean") { }
        }

        /// <summary>
        /// Most getters cast the boxed value, and a DBNull value makes that cast throw
        /// InvalidCastException, which is why most columns have a paired Is...Null test. DocID,
        /// Priority, CustomTemplateID, the Can... flags and IsDraft have no test and are read as if
        /// they always hold a value.
        /// </summary>
        public class DocsRow : DataRow
        {
            public DocsRow(DataRowBuilder builder) : base(builder) { }
            public long DocID { get { return (long)this["DocID"]; } }
            public int DocType { get { return (int)this["DocType"]; } }
            public bool IsDocTypeNull() { return IsNull("DocType"); }
            public string Subject { get { return this["Subject"] as string; } }
            public string DescriptionHTML { get { return this["DescriptionHTML"] as string; } set { this["DescriptionHTML"] = value; } }
            public int Status { get { return (int)this["Status"]; } }
            public bool IsStatusNull() { return IsNull("Status"); }
            public int UserStatus { get { return (int)this["UserStatus"]; } }
            public bool IsUserStatusNull() { return IsNull("UserStatus"); }
            public int Priority { get { return (int)this["Priority"]; } }
            public long CustomTemplateID { get { return (long)this["CustomTemplateID"]; } }
            public string CustomTemplateName { get { return this["CustomTemplateName"] as string; } }
            public bool IsCustomTemplateNameNull() { return IsNull("CustomTemplateName"); }
            public long CreatedBy { get { return (long)this["CreatedBy"]; } }
            public bool IsCreatedByNull() { return IsNull("CreatedBy"); }
            /// <summary>
            /// Unlike the other ID getters, a DBNull here fails the "as long?" test and yields 0,
            /// so this never throws. IsCreateByDelegateNull still tells DBNull apart from a stored
            /// 0.
            /// </summary>
            public long CreateByDelegate { get { return this["CreateByDelegate"] as long? ?? 0; } }
            public bool IsCreateByDelegateNull() { return IsNull("CreateByDelegate"); }
            public long ModifiedBy { get { return (long)this["ModifiedBy"]; } }
            public bool IsModifiedByNull() { return IsNull("ModifiedBy"); }
            public long FromUser { get { return (long)this["FromUser"]; } }
            public bool IsFromUserNull() { return IsNull("FromUser"); }
            public DateTime CreatedOn { get { return (DateTime)this["CreatedOn"]; } }
            public bool IsCreatedOnNull() { return IsNull("CreatedOn"); }
            public DateTime PublishedDate { get { return (DateTime)this["PublishedDate"]; } }
            public bool IsPublishedDateNull() { return IsNull("PublishedDate"); }
            public DateTime StartDate { get { return (DateTime)this["StartDate"]; } }
            public bool IsStartDateNull() { return IsNull("StartDate"); }
            public DateTime ModifiedOn { get { return (DateTime)this["ModifiedOn"]; } }
            public bool IsModifiedOnNull() { return IsNull("ModifiedOn"); }
            public DateTime DeletionDate { get { return (DateTime)this["DeletionDate"]; } }
            public bool IsDeletionDateNull() { return IsNull("DeletionDate"); }
            public DateTime StatusDate { get { return (DateTime)this["StatusDate"]; } }
            public bool IsStatusDateNull() { return IsNull("StatusDate"); }
            public DateTime OriginalDueDate { get { return (DateTime)this["OriginalDueDate"]; } }
            public bool IsOriginalDueDateNull() { return IsNull("OriginalDueDate"); }
            public DateTime DueDate { get { return (DateTime)this["DueDate"]; } }
            public bool IsDueDateNull() { return IsNull("DueDate"); }
            public DateTime EndDate { get { return (DateTime)this["EndDate"]; } }
            public bool IsEndDateNull() { return IsNull("EndDate"); }
            public DateTime DecidedOn { get { return (DateTime)this["DecidedOn"]; } }
            public bool IsDecidedOnNull() { return IsNull("DecidedOn"); }
            public string AppearsIn { get { return this["AppearsIn"] as string; } }
            public bool IsAppearsInNull() { return IsNull("AppearsIn"); }
            public string Recipients { get { return this["Recipients"] as string; } }
            public bool IsRecipientsNull() { return IsNull("Recipients"); }
            public string Viewers { get { return this["Viewers"] as string; } }
            public bool IsViewersNull() { return IsNull("Viewers"); }
            public string DecidedBy { get { return this["DecidedBy"] as string; } }
            public bool IsDecidedByNull() { return IsNull("DecidedBy"); }
            public string Participants { get { return this["Participants"] as string; } }
            public bool IsParticipantsNull() { return IsNull("Participants"); }
            public string Absents { get { return this["Absents"] as string; } }
            public bool IsAbsentsNull() { return IsNull("Absents"); }
            public string Agenda { get { return this["Agenda"] as string; } }
            public bool IsAgendaNull() { return IsNull("Agenda"); }
            public string ScratchPad { get { return this["ScratchPad"] as string; } }
            public bool IsScratchPadNull() { return IsNull("ScratchPad"); }
            public long MinutedBy { get { return (long)this["MinutedBy"]; } }
            public bool IsMinutedByNull() { return IsNull("MinutedBy"); }
            public bool CanAddActivity { get { return (bool)this["CanAddActivity"]; } }
            public bool CanReject { get { return (bool)this["CanReject"]; } }
            public bool CanComplete { get { return (bool)this["CanComplete"]; } }
            public bool IsDraft { get { return (bool)this["IsDraft"]; } }
        }

        public class UsersDataTable : TypedTable<UsersRow>
        {
            public UsersDataTable() : base("Users", "PrincipalID:System.Int64", "PrincipalName", "JobTitle")
            {
                // Making PrincipalID the primary key is what lets Rows.Find work. It also makes
                // adding a second row with the same PrincipalID throw a ConstraintException.
                PrimaryKey = new[] { Columns[0] };
            }

            public UsersRow FindByPrincipalID(long principalID)
            {
                // Rows.Find returns null when no row has this PrincipalID, so callers must check
                // the result before using it.
                return (UsersRow)Rows.Find(principalID);
            }
        }

        public class UsersRow : DataRow
        {
            public UsersRow(DataRowBuilder builder) : base(builder) { }
            public long PrincipalID { get { return (long)this["PrincipalID"]; } }
            public string PrincipalName { get { return this["PrincipalName"] as string; } }
            public string JobTitle { get { return this["JobTitle"] as string; } }
        }

        public class CustomFieldsDataTable : TypedTable<CustomFieldsRow>
        {
            /// <summary>
            /// One row per field value. Reading a numeric or date value column that holds DBNull
            /// throws, because its getter casts.
            /// </summary>
            public CustomFieldsDataTable() : base("CustomFields", "DocID:System.Int64", "FieldID:System.Int64", "PrincipalID:System.Int64", "StringValue", "IntValue:System.Int32", "FloatValue:System.Double", "DateValue:System.DateTime", "FieldName", "FieldDisplayString", "FieldUsage:System.Int32", "FieldDataType:System.Int32") { }
        }

        public class CustomFieldsRow : DataRow
        {
            public CustomFieldsRow(DataRowBuilder builder) : base(builder) { }
            public long DocID { get { return (long)this["DocID"]; } }
            /// <summary>
            /// FieldID can be changed after loading, and the preview builds its "field_" row id
            /// from this value.
            /// </summary>
            public long FieldID { get { return (long)this["FieldID"]; } set { this["FieldID"] = value; } }
            public long PrincipalID { get { return (long)this["PrincipalID"]; } }
            public string StringValue { get { return this["StringValue"] as string; } }
            public int IntValue { get { return (int)this["IntValue"]; } }
            public double FloatValue { get { return (double)this["FloatValue"]; } }
            public DateTime DateValue { get { return (DateTime)this["DateValue"]; } }
            public string FieldName { get { return this["FieldName"] as string; } }
            public string FieldDisplayString { get { return this["FieldDisplayString"] as string; } }
            public int FieldUsage { get { return (int)this["FieldUsage"]; } }
            public int FieldDataType { get { return (int)this["FieldDataType"]; } }
        }

        public class AttachmentsDataTable : TypedTable<AttachmentsRow>
        {
            public AttachmentsDataTable() : base("Attachments", "AttachID:System.Int64", "Name", "AttachType:System.Int32") { }
        }

        public class AttachmentsRow : DataRow
        {
            public AttachmentsRow(DataRowBuilder builder) : base(builder) { }
            public long AttachID { get { return (long)this["AttachID"]; } }
            public string Name { get { return this["Name"] as string; } }
            public int AttachType { get { return (int)this["AttachType"]; } }
        }

        public class AttachmentPermissionsDataTable : TypedTable<AttachmentPermissionsRow>
        {
            /// <summary>
            /// No primary key is set, so the same attachment and principal pair can appear more
            /// than once.
            /// </summary>
            public AttachmentPermissionsDataTable() : base("AttachmentPermissions", "AttachID:System.Int64", "PrincipalID:System.Int64") { }
        }

        public class AttachmentPermissionsRow : DataRow
        {
            public AttachmentPermissionsRow(DataRowBuilder builder) : base(builder) { }
            public long AttachID { get { return (long)this["AttachID"]; } }
            public long PrincipalID { get { return (long)this["PrincipalID"]; } }
        }

        public class ActivitiesDataTable : TypedTable<ActivitiesRow>
        {
            /// <summary>
            /// The preview reads these rows from the last one back, so table order decides which
            /// activities count as latest.
            /// </summary>
            public ActivitiesDataTable() : base("Activities", "ActivityID:System.Int64", "TransactionID:System.Int64", "PrincipalID:System.Int64", "Text") { }
        }

        public class ActivitiesRow : DataRow
        {
            public ActivitiesRow(DataRowBuilder builder) : base(builder) { }
            public long ActivityID { get { return (long)this["ActivityID"]; } }
            public long TransactionID { get { return (long)this["TransactionID"]; } }
            /// <summary>
            /// TransactionID is the only Activities column with a null test; the other getters here
            /// throw on DBNull.
            /// </summary>
            public bool IsTransactionIDNull() { return IsNull("TransactionID"); }
            public long PrincipalID { get { return (long)this["PrincipalID"]; } }
            public string Text { get { return this["Text"] as string; } }
        }
    }
}
