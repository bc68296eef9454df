using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Common.Entities
{
    public class CacheWrapper<T>
    {
        public Dictionary<long, T> AccountCache { get; } = new Dictionary<long, T>();

        /// <summary>
        /// The lock is released while load runs, so two callers missing the same id can both load
        /// it, and the later store wins. With reload true, the cached value is skipped but the
        /// fresh one still replaces it.
        /// </summary>
        internal T Get(long id, bool reload, Func<long, T> load)
        {
            T item;
            lock (AccountCache)
            {
                if (!reload && AccountCache.TryGetValue(id, out item)) return item;
            }
            item = load(id);
            lock (AccountCache)
            {
                // Null results are not stored, so an id with no row is queried again on every
                // call.
                if (item != null) AccountCache[id] = item;
            }
            return item;
        }
    }

    /// <summary>Documents read from the database (reload = read again).</summary>
    public static class DocCache
    {
        public static CacheWrapper<Doc> Wrapper { get; } = new CacheWrapper<Doc>();

        public static Doc GetDoc(long id) { return GetDoc(id, false); }

        public static Doc GetDoc(long id, bool reload) { return Wrapper.Get(id, reload, Load); }

        private static Doc Load(long id)
        {
            DataTable table = Db.Query("select * from docs where doc_id = @p0", id);
            if (table.Rows.Count == 0) return null;
            DataRow row = table.Rows[0];
            DocTypeEnum type = (DocTypeEnum)(int)row["doc_type"];
            // Task and Meeting get their own subclasses; every other type is a plain Doc.
            Doc doc = type == DocTypeEnum.Task ? new Task() : type == DocTypeEnum.Meeting ? new Meeting() : new Doc();
            doc.EntityID = id;
            doc.DocType = type;
            doc.Subject = row["subject"] as string ?? string.Empty;
            doc.DescriptionHtml = row["description_html"] as string ?? string.Empty;
            doc.Status = (StatusEnum)(int)row["status"];
            doc.Priority = (PriorityEnum)(int)row["priority"];
            doc.MailOptionKey = (SendMailEnum)(int)row["mail_option"];
            doc.CustomTemplateID = (long)row["custom_template_id"];
            doc.CreatedBy = (long)row["created_by"];
            doc.CreateByDelegate = row["create_by_delegate"] as long? ?? 0;
            // A missing modifier or sender falls back to the creator.
            doc.ModifiedBy = row["modified_by"] as long? ?? doc.CreatedBy;
            doc.From = row["from_principal"] as long? ?? doc.CreatedBy;
            doc.Timestamp = (long)row["timestamp"];
            doc.DelegatePrivacy = (DelegatePrivacyEnum)(int)row["delegate_privacy"];
            doc.IsDraft = (bool)row["is_draft"];
            doc.CreatedOn = row["created_on"] as DateTime?;
            doc.DueDate = row["due_date"] as DateTime?;
            doc.ParentDocIDs = row["parent_ids"] as long[] ?? new long[0];
            // Children are read at load time, so a cached document's child list only changes after
            // a reload.
            doc.ChildDocIDs = Db.Query("select doc_id from docs where @p0 = any(parent_ids) order by doc_id", id).Rows.Cast<DataRow>().Select(r => (long)r[0]).ToArray();
            foreach (DataRow r in Db.Query("select * from doc_rights where doc_id = @p0 order by principal_id", id).Rows)
            {
                doc.DocAccessRights.Add(new DocRight { PrincipalID = (long)r["principal_id"], AccessRight = (DocRightsEnum)(int)r["access_right"], UserStatus = (StatusEnum)(int)r["user_status"], FolderID = (long)r["folder_id"] });
            }
            foreach (DataRow r in Db.Query("select * from doc_custom_fields where doc_id = @p0 order by field_id", id).Rows)
            {
                doc.DocCustomFields.Add(new DocCustomField { FieldID = (long)r["field_id"], PrincipalID = (long)r["principal_id"], StringValue = r["string_value"] as string, FieldName = (string)r["field_name"], FieldDisplayString = r["field_display_string"] as string, FieldUsage = (int)r["field_usage"], FieldDataType = (int)r["field_data_type"] });
            }
            foreach (DataRow r in Db.Query("select attach_id, name, attach_type from attachments where doc_id = @p0 order by attach_id", id).Rows)
            {
                doc.Attachments.Add(new Attachment { EntityID = (long)r["attach_id"], Name = (string)r["name"], AttachType = (AttachmentTypeEnum)(int)r["attach_type"] });
            }
            return doc;
        }
    }

    public static class TemplateCache
    {
        public static CacheWrapper<Template> Wrapper { get; } = new CacheWrapper<Template>();

        public static Template GetTemplate(long id) { return GetTemplate(id, false); }

        public static Template GetTemplate(long id, bool reload) { return Wrapper.Get(id, reload, Load); }

        private static Template Load(long id)
        {
            DataTable table = Db.Query("select * from templates where template_id = @p0", id);
            if (table.Rows.Count == 0) return null;
            DataRow row = table.Rows[0];
            Template template = new Template
            {
                EntityID = id,
                Name = (string)row["name"],
                DocType = (DocTypeEnum)(int)row["doc_type"],
                CreatedBy = (long)row["created_by"],
                IsCorrespondence = (bool)row["is_correspondence"],
                StateMachineID = (int)row["state_machine_id"],
                Timestamp = (long)row["timestamp"]
            };
            // field_id breaks ties between fields in the same position, so the order is stable.
            foreach (DataRow r in Db.Query("select * from template_fields where template_id = @p0 order by position, field_id", id).Rows)
            {
                template.Fields.Add(new TemplateField { FieldID = (long)r["field_id"], Enabled = (bool)r["enabled"], Required = (bool)r["required"], Usage = (FieldUsageEnum)(int)r["usage"] });
            }
            return template;
        }
    }

    public static class PrincipalCache
    {
        /// <summary>
        /// This is not cached: every call queries the principal and its delegates again.
        /// </summary>
        public static Principal GetPrincipal(long id)
        {
            return Load(id, true);
        }

        private static Principal Load(long id, bool withDelegates)
        {
            DataTable table = Db.Query("select * from principals where principal_id = @p0", id);
            if (table.Rows.Count == 0) return null;
            DataRow row = table.Rows[0];
            // Groups get a plain Principal without the user-only fields; every other type becomes
            // a User.
            Principal principal = (PrincipalTypeEnum)(int)row["principal_type"] == PrincipalTypeEnum.Group ? new Principal() : new User
            {
                UserType = (UserTypesEnum)(int)row["user_type"],
                HasWebAccess = (bool)row["has_web_access"],
                WebClient = (bool)row["is_web_client"],
                Authentication = (AuthenticationType)(int)row["authentication"]
            };
            principal.EntityID = id;
            principal.PrincipalType = (PrincipalTypeEnum)(int)row["principal_type"];
            principal.PrincipalName = row["name"] as string;
            principal.EmailPrimary = row["email"] as string;
            principal.JobTitle = row["job_title"] as string;
            principal.NotificationEmailAddress = row["notification_email"] as string;
            // An empty interface column falls back to en-US.
            principal.Interface = row["interface"] as string ?? "en-US";
            principal.MailboxURI = row["mailbox_uri"] as string;
            principal.MailNickname = row["mail_nickname"] as string;
            principal.ExchangeAddress = row["exchange_address"] as string;
            principal.WorkOffline = (bool)row["work_offline"];
            // When withDelegates is false, the @p1 condition is false and no rows come back, so
            // delegates are loaded one level deep and never recurse.
            DataTable delegates = Db.Query("select delegate_id, notification_email from delegates where principal_id = @p0 and @p1 order by delegate_id", id, withDelegates);
            foreach (DataRow r in delegates.Rows)
            {
                Principal delegateUser = Load((long)r["delegate_id"], false);
                if (delegateUser == null) continue;
                principal.Delegates.Add(delegateUser);
                principal.DelegateNotificationEmailAddresses[delegateUser.EntityID] = r["notification_email"] as string;
            }
            return principal;
        }

        public static List<Principal> GetPrincipals(long[] ids)
        {
            // Ids with no row are dropped, and the input order is kept. Duplicate ids are loaded
            // and returned once per occurrence.
            return ids.Select(GetPrincipal).Where(p => p != null).ToList();
        }
    }

    /// <summary>An in-memory cache whose items expire after the given minutes (counted from the last read when sliding).</summary>
    public static class EntityBaseCache<T> where T : class
    {
        /// <summary>
        /// Item2 is the expiry time and Item3 the sliding length in minutes; 0 means the expiry is
        /// fixed.
        /// </summary>
        private static readonly Dictionary<string, Tuple<T, DateTime, int>> items = new Dictionary<string, Tuple<T, DateTime, int>>();

        public static T GetItem(string key)
        {
            lock (items)
            {
                Tuple<T, DateTime, int> item;
                if (items.TryGetValue(key, out item) && item.Item2 > DateTime.Now)
                {
                    // A sliding item saved for 10 minutes and read at minute 8 now expires at
                    // minute 18.
                    if (item.Item3 > 0) items[key] = Tuple.Create(item.Item1, DateTime.Now.AddMinutes(item.Item3), item.Item3);
                    return item.Item1;
                }
                // This also drops expired entries. Removing a key that is absent is a no-op.
                items.Remove(key);
                return null;
            }
        }

        public static void SaveItem(string key, T item, int minutes, bool sliding)
        {
            lock (items)
            {
                // Saving again under the same key replaces both the item and its expiry.
                items[key] = Tuple.Create(item, DateTime.Now.AddMinutes(minutes), sliding ? minutes : 0);
            }
        }
    }
}

namespace SelraNia.Common.Entities.Objects
{
    public class ExternalUser
    {
        public long PrincipalID { get; set; }
    }
}
