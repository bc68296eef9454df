/*
 * Plain data classes for the web client: principals with delegates, items with templates,
 * attachments, full templates with fields, relations and defaults, and a scheduler trigger row.
 * Lists and nested objects are created at construction, so callers can add to them without
 * checking for null.
 */
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
    public class PrincipalItem
    {
        public long ID { get; set; }
        public long SubDomainID { get; set; }
        public bool IsVirtual { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// Starts as an empty list, so a principal with no delegates has an empty list, not null.
        /// </summary>
        public List<DelegateItem> MyDelegates { get; set; } = new List<DelegateItem>();
    }

    public class DelegateItem
    {
        public long ID { get; set; }
    }

    /// <summary>A document as the web client sees it.</summary>
    public class Item
    {
        public long ID { get; set; }
        /// <summary>
        /// A new Item already has an ItemTemplate, whose ID defaults to 0.
        /// </summary>
        public ItemTemplate Template { get; set; } = new ItemTemplate();
    }

    public class ItemTemplate
    {
        public long ID { get; set; }
    }

    /// <summary>A template attachment (e.g. the e-mail template).</summary>
    public class Attachment
    {
        public long ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds the attachment's raw content bytes.
        /// </summary>
        public byte[] Data { get; set; }
    }
}

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    public class FullTemplate
    {
        public long ID { get; set; }
        public bool DisableSubItemsNotifications { get; set; }
        /// <summary>
        /// Fields, relations and defaults are separate lists, linked by field IDs.
        /// </summary>
        public List<Field> Fields { get; set; } = new List<Field>();
        public List<FieldsRelation> FieldRelations { get; set; } = new List<FieldsRelation>();
        public List<FieldDefaults> FieldDefaults { get; set; } = new List<FieldDefaults>();
    }

    public class Field
    {
        public long FieldID { get; set; }
        public int DataType { get; set; }
        public string Extra { get; set; }
    }

    public class FieldsRelation
    {
        public long FieldID { get; set; }
        public int Usage { get; set; }
    }

    public class FieldDefaults
    {
        /// <summary>
        /// Names the custom field by ID, and Value is that field's default as a string.
        /// </summary>
        public long CustomFieldID { get; set; }
        public string Value { get; set; }
    }
}

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
    /// <summary>A Quartz trigger of a scheduled report (row of QRTZ_TRIGGERS).</summary>
    public class QRTZ_SR_TRIGGER
    {
        public string SCHED_NAME { get; set; }
        public string TRIGGER_NAME { get; set; }
        public string TRIGGER_GROUP { get; set; }
    }
}
