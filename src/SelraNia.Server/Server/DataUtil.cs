/*
 * Builds client data sets for the principal of the thread session. ConvertToClientDocDataSet
 * writes one Docs row, with action flags that depend on whether the document is open and on its
 * type. It then adds the users the document refers to, its custom fields and attachments, this
 * principal's attachment permissions and the activities. GetClientTemplateDataSet builds one data
 * set per template, holding a favourite flag and the template's field rows. Principals and
 * templates come from caches, and the other rows come from Db queries, each of which opens its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
    /// <summary>Builds the client data sets for the thread session's principal.</summary>
    public static class DataUtil
    {
        public static CDocDataSet ConvertToClientDocDataSet(Doc doc, ClientDataSetOptions options)
        {
            long principalID = CommonSessionInfo.Current.PrincipalID;
            CDocDataSet ds = new CDocDataSet();
            // A CustomTemplateID of 0 or less means no template, so CustomTemplateName is left
            // unset.
            Template template = doc.CustomTemplateID > 0 ? TemplateCache.GetTemplate(doc.CustomTemplateID) : null;
            bool open = doc.IsOpen;
            // Looks up the IDs through PrincipalCache and joins their names with ", ", so two
            // principals give something like "Ann, Bob".
            Func<long[], string> names = ids => string.Join(", ", PrincipalCache.GetPrincipals(ids).Select(p => p.PrincipalName));
            CDocDataSet.DocsRow row = (CDocDataSet.DocsRow)ds.Docs.NewRow();
            row["DocID"] = doc.EntityID;
            row["DocType"] = (int)doc.DocType;
            row["Subject"] = doc.Subject;
            row["DescriptionHTML"] = doc.DescriptionHtml;
            row["Status"] = (int)doc.Status;
            row["UserStatus"] = (int)doc.UserStatus(principalID);
            row["Priority"] = (int)doc.Priority;
            row["CustomTemplateID"] = doc.CustomTemplateID;
            if (template != null) row["CustomTemplateName"] = template.Name;
            row["CreatedBy"] = doc.CreatedBy;
            // A delegate ID of 0 is taken as no delegate, and the column keeps its empty value.
            if (doc.CreateByDelegate != 0) row["CreateByDelegate"] = doc.CreateByDelegate;
            row["ModifiedBy"] = doc.ModifiedBy;
            row["FromUser"] = doc.From;
            if (doc.CreatedOn.HasValue) row["CreatedOn"] = doc.CreatedOn.Value;
            if (doc.DueDate.HasValue) row["DueDate"] = doc.DueDate.Value;
            string recipients = names(doc.Recipients), viewers = names(doc.Viewers);
            // Meetings put the list in Participants and other types put it in Recipients, so one
            // of the two columns is always left unset.
            if (doc.DocType == DocTypeEnum.Meeting) row["Participants"] = recipients; else row["Recipients"] = recipients;
            row["Viewers"] = viewers;
            // Any open document accepts activities, but only open tasks can be rejected or
            // completed.
            row["CanAddActivity"] = open;
            row["CanReject"] = open && doc.DocType == DocTypeEnum.Task;
            row["CanComplete"] = open && doc.DocType == DocTypeEnum.Task;
            row["IsDraft"] = doc.IsDraft;
            ds.Docs.Rows.Add(row);

            // Duplicates are removed before the lookup, so a creator who is also the modifier and
            // the sender gives a single Users row.
            List<long> users = new List<long> { doc.CreatedBy, doc.ModifiedBy, doc.From, doc.CreateByDelegate };
            users.AddRange(doc.DocAccessRights.Select(r => r.PrincipalID));
            foreach (Principal p in PrincipalCache.GetPrincipals(users.Distinct().ToArray()))
            {
                ds.Users.Rows.Add(p.EntityID, p.PrincipalName, p.JobTitle);
            }
            foreach (DocCustomField f in doc.DocCustomFields)
            {
                // Rows.Add is positional, so the values must follow the CustomFields column order,
                // and the three nulls fill columns not set here. When FieldDisplayString is null
                // the raw StringValue is shown instead.
                ds.CustomFields.Rows.Add(doc.EntityID, f.FieldID, f.PrincipalID, f.StringValue, null, null, null, f.FieldName, f.FieldDisplayString ?? f.StringValue, f.FieldUsage, f.FieldDataType);
            }
            foreach (Attachment a in doc.Attachments)
            {
                ds.Attachments.Rows.Add(a.EntityID, a.Name, (int)a.AttachType);
            }
            // Only the current principal's permissions are loaded, and only for attachments of
            // this document.
            foreach (DataRow r in Db.Query("select p.attach_id, p.principal_id from attachment_permissions p join attachments a on a.attach_id = p.attach_id where a.doc_id = @p0 and p.principal_id = @p1", doc.EntityID, principalID).Rows)
            {
                ds.AttachmentPermissions.Rows.Add(r[0], r[1]);
            }
            // ItemArray is copied by position, so the select list must match the Activities column
            // order. Rows are ordered by activity_id.
            foreach (DataRow r in Db.Query("select activity_id, transaction_id, principal_id, text from activities where doc_id = @p0 order by activity_id", doc.EntityID).Rows)
            {
                ds.Activities.Rows.Add(r.ItemArray);
            }
            return ds;
        }

        /// <summary>
        /// Returns one data set per template, in the same order as the input list.
        /// </summary>
        public static CTemplateDataset[] GetClientTemplateDataSet(List<Template> templates, ref FieldLookupRelation[] relations)
        {
            relations = new FieldLookupRelation[0];
            long principalID = CommonSessionInfo.Current.PrincipalID;
            CTemplateDataset[] result = new CTemplateDataset[templates.Count];
            for (int i = 0; i < templates.Count; i++)
            {
                Template template = templates[i];
                result[i] = new CTemplateDataset();
                // Scalar returns null when no row matches, so any favourite row for this principal
                // makes the flag true.
                bool favorite = Db.Scalar("select 1 from template_favorites where template_id = @p0 and principal_id = @p1", template.EntityID, principalID) != null;
                result[i].Template.Rows.Add(template.EntityID, template.Name, favorite);
                // Fields are sorted by position, and field_id breaks ties so the order stays
                // stable.
                foreach (DataRow r in Db.Query("select field_id, properties from template_fields where template_id = @p0 order by position, field_id", template.EntityID).Rows)
                {
                    result[i].Fields.Rows.Add(r.ItemArray);
                }
            }
            return result;
        }
    }
}
