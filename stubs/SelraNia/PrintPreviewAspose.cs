// Stand-in for SelraNia's Aspose print preview (Aspose is not used by this project): it renders the
// template's e-mail-template attachment, taken as HTML text, with the document's bookmarks filled in.
using System.Text;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Shared.Web.Common.Helpers
{
    public class PrintPreviewAspose
    {
        private readonly long docID;
        private readonly AttachmentTypeEnum attachmentType;
        private readonly string links;

        public PrintPreviewAspose(long principalID, long docID, string linkFormat, string replyEmail, AttachmentTypeEnum attachmentType, object options, string links, bool isServerThick)
        {
            this.docID = docID;
            this.attachmentType = attachmentType;
            this.links = links;
        }

        public string GetOutputHtml()
        {
            Doc doc = DocCache.GetDoc(docID);
            Entities.Attachment template = TemplateModal.Modal.GetAttachment(doc.CreatedBy, doc.CustomTemplateID, null, (int)doc.DocType, attachmentType);
            string text = template == null ? string.Empty : Encoding.UTF8.GetString(template.Data);
            text = CNumeratorHelper.Instance.ReplaceBookmarkValues(text, DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.Default), null);
            string dir = System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft ? "rtl" : "ltr";
            return "<html><body><div dir=\"" + dir + "\">" + text + links + "</div></body></html>";
        }
    }
}
