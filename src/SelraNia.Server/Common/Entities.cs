/*
 * Holds the data objects for principals, users, attachments, document rights, custom fields and
 * templates. Principal, User, Attachment and Template derive from Entity, which carries the ID,
 * creator and timestamp; the rights and field types stand alone. Principal builds its display
 * address from EmailPrimary and PrincipalName on each read and keeps notification addresses keyed
 * by delegate ID. The list properties start empty, so callers can add to them without a null
 * check.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
    public abstract class Entity
    {
        public long EntityID { get; set; }
        public long CreatedBy { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// Copies the arguments into a new list, so later changes to the array do not reach it; a
        /// call with no arguments gives an empty list.
        /// </summary>
        public static List<T> CreateList<T>(params T[] items)
        {
            return new List<T>(items);
        }
    }

    public class Principal : Entity
    {
        public PrincipalTypeEnum PrincipalType { get; set; }
        public string PrincipalName { get; set; }
        public string EmailPrimary { get; set; }
        public string NotificationEmailAddress { get; set; }
        public string Interface { get; set; }
        public string MailboxURI { get; set; }
        public string MailNickname { get; set; }
        public string ExchangeAddress { get; set; }
        public bool WorkOffline { get; set; }
        internal string JobTitle { get; set; }
        public List<Principal> Delegates { get; set; } = new List<Principal>();
        /// <summary>
        /// Get-only, so the map can be filled but never replaced; a delegate with no entry reads as
        /// null through GetDelegateNotificationEmailAddress.
        /// </summary>
        internal Dictionary<long, string> DelegateNotificationEmailAddresses { get; } = new Dictionary<long, string>();

        /// <summary>
        /// Recomputed on every read, so it follows later changes to EmailPrimary or PrincipalName.
        /// </summary>
        public string PrettyEmailAddress { get { return CreatePrettyEmailAddress(EmailPrimary, PrincipalName); } }

        public bool IsGroup()
        {
            return PrincipalType == PrincipalTypeEnum.Group;
        }

        /// <summary>The address the principal set for notifications to this delegate, or null.</summary>
        public string GetDelegateNotificationEmailAddress(long delegateID)
        {
            string address;
            return DelegateNotificationEmailAddresses.TryGetValue(delegateID, out address) ? address : null;
        }

        public static string CreatePrettyEmailAddress(string email, string name)
        {
            // With no name, the bare address comes back; otherwise the name is quoted before the
            // angle-bracketed address, so name N and address E give "N" <E>.
            return string.IsNullOrEmpty(name) ? email : string.Format("\"{0}\" <{1}>", name, email);
        }
    }

    public class User : Principal
    {
        public UserTypesEnum UserType { get; set; }
        public bool HasWebAccess { get; set; }
        public AuthenticationType Authentication { get; set; }
        internal bool WebClient { get; set; }

        public bool IsWebClient()
        {
            return WebClient;
        }
    }

    public class Attachment : Entity
    {
        public string Name { get; set; }
        public AttachmentTypeEnum AttachType { get; set; }
    }

    public class DocRight
    {
        public long PrincipalID { get; set; }
        public DocRightsEnum AccessRight { get; set; }
        internal StatusEnum UserStatus { get; set; }
        internal long FolderID { get; set; }
    }

    public class DocCustomField
    {
        public long FieldID { get; set; }
        public long PrincipalID { get; set; }
        public string StringValue { get; set; }
        internal string FieldName { get; set; }
        internal string FieldDisplayString { get; set; }
        internal int FieldUsage { get; set; }
        internal int FieldDataType { get; set; }
    }

    public class DocCustomFieldCollection : List<DocCustomField>
    {
    }

    public class TemplateField
    {
        public long FieldID { get; set; }
        public bool Enabled { get; set; }
        public bool Required { get; set; }
        public FieldUsageEnum Usage { get; set; }
    }

    public class Template : Entity
    {
        public string Name { get; set; }
        public DocTypeEnum DocType { get; set; }
        public bool IsCorrespondence { get; set; }
        public int StateMachineID { get; set; }
        /// <summary>
        /// Starts as an empty list, which is how a template with no fields is represented.
        /// </summary>
        public List<TemplateField> Fields { get; set; } = new List<TemplateField>();
    }
}
