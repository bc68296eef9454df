using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.DocPreview
{
    public enum PreviewHost { Client, Notification }

    /// <summary>
    /// Renders a document's client data set as HTML. The page holds the markers &lt;!--HEADER--&gt; and
    /// &lt;!--FOOTER--&gt;, custom fields as rows with id "field_&lt;FieldID&gt;", and links as "selrania://item/&lt;id&gt;".
    /// </summary>
    public class CDocPreview
    {
        public PreviewHost Host { get; set; }
        public long UserID { get; set; }
        public bool ShowAttachmentLink { get; set; } = true;
        public ushort TopLatestActivities { get; set; } = ushort.MaxValue;
        public ushort TopAdditionalDetails { get; set; } = ushort.MaxValue;
        public ushort TopUserStatus { get; set; } = ushort.MaxValue;
        public bool ShowMoreLink { get; set; } = true;

        public string GetHtml(CDocDataSet ds, bool forPrint)
        {
            // PrimaryDoc throws if the data set has no Docs row.
            CDocDataSet.DocsRow doc = ds.PrimaryDoc;
            StringBuilder html = Page(doc);
            html.Append("<table>");
            // The enum name is looked up as a resource key; a missing key gives null, which leaves
            // the cell empty.
            Row(html, null, "Type", Shared.Resources.Enums.DocTypeEnum.ResourceManager.GetString(((DocTypeEnum)doc.DocType).ToString()));
            Row(html, null, "Status", Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(((StatusEnum)doc.Status).ToString()));
            if (!doc.IsRecipientsNull()) Row(html, null, "Recipients", doc.Recipients);
            if (!doc.IsParticipantsNull()) Row(html, null, "Participants", doc.Participants);
            // The Viewers row is skipped when its string is empty, whereas Recipients and
            // Participants are shown whenever they are not null.
            if (!doc.IsViewersNull() && doc.Viewers.Length > 0) Row(html, null, "Viewers", doc.Viewers);
            if (!doc.IsDueDateNull()) Row(html, null, "Due date", doc.DueDate.ToString("d"));
            // Take caps the number of fields; the ushort.MaxValue default allows up to 65535.
            foreach (CDocDataSet.CustomFieldsRow field in ds.CustomFields.Take(TopAdditionalDetails))
            {
                Row(html, "field_" + field.FieldID, field.FieldName, field.FieldDisplayString);
            }
            html.Append("</table>");
            html.Append("<div>").Append(doc.DescriptionHTML).Append("</div>");
            // Reverse reads the Activities table from its last row back, so TopLatestActivities =
            // 3 over 10 rows shows rows 10, 9 and 8.
            List<CDocDataSet.ActivitiesRow> activities = ds.Activities.Reverse().Take(TopLatestActivities).ToList();
            if (activities.Count > 0)
            {
                html.Append("<ul>");
                activities.ForEach(a => html.Append("<li>").Append(WebUtility.HtmlEncode(a["Text"] as string)).Append("</li>"));
                html.Append("</ul>");
            }
            if (ShowAttachmentLink)
            {
                foreach (CDocDataSet.AttachmentsRow attachment in ds.Attachments)
                {
                    html.AppendFormat("<div><a href=\"selrania://attachment/{0}\">{1}</a></div>", attachment.AttachID, WebUtility.HtmlEncode(attachment.Name));
                }
            }
            if (ShowMoreLink) html.AppendFormat("<div><a href=\"selrania://item/{0}\">More...</a></div>", doc.DocID);
            // The footer marker and the closing div pair with the header marker and the div opened
            // in Page.
            return html.Append("<!--FOOTER--></div></body></html>").ToString();
        }

        /// <summary>The thin preview: subject and a link only.</summary>
        public static string HostPreviewThin(CDocDataSet ds, bool hasWebAccess, long userID, PreviewHost host)
        {
            StringBuilder html = Page(ds.PrimaryDoc);
            if (hasWebAccess) html.AppendFormat("<div><a href=\"selrania://item/{0}\">Open</a></div>", ds.PrimaryDoc.DocID);
            return html.Append("<!--FOOTER--></div></body></html>").ToString();
        }

        private static StringBuilder Page(CDocDataSet.DocsRow doc)
        {
            // Text direction comes from the thread's current UI culture, not from the document.
            string dir = System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft ? "rtl" : "ltr";
            return new StringBuilder("<html><head><meta charset=\"utf-8\" /></head><body><div dir=\"" + dir + "\"><!--HEADER-->")
                .AppendFormat("<h3>{0}</h3>", WebUtility.HtmlEncode(doc["Subject"] as string));
        }

        private static void Row(StringBuilder html, string id, string name, string value)
        {
            // The id attribute is written only for custom-field rows, in the exact form <tr
            // id="field_N"> that HideFields searches for.
            html.AppendFormat("<tr{0}><td style=\"font-weight:bold\">{1}</td><td>{2}</td></tr>", id == null ? "" : " id=\"" + id + "\"", WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(value));
        }
    }

    public static class CDocPreviewManipulator
    {
        /// <summary>Points the preview's links at the web access URL.</summary>
        public static string ConvertToWebPreview(string html, string url, string target)
        {
            return html.Replace("href=\"selrania://", "target=\"" + target + "\" href=\"" + url.TrimEnd('/') + "/");
        }
    }

    public static class PreviewRulesHelper
    {
        /// <summary>Hides the rows of the given custom fields.</summary>
        public static string HideFields(string html, List<string> fieldIDs, bool hide)
        {
            foreach (string id in fieldIDs)
            {
                // The match includes the closing quote and >, so id "1" does not touch field_12.
                // With hide false the tag is replaced by itself, and a row that is already hidden
                // no longer matches.
                html = html.Replace("<tr id=\"field_" + id + "\">", "<tr id=\"field_" + id + "\"" + (hide ? " style=\"display:none\"" : "") + ">");
            }
            return html;
        }
    }
}
