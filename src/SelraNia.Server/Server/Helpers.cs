/*
 * Text and link helpers. Bookmarks are filled from a client document data set, web access URLs
 * come from server settings, and edit links, e-mail header links and the licensed domain setting
 * are built here. Each method works only on its arguments or on settings, so no state is shared
 * between them.
 */
using System.Data;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Resources;

namespace SelraNia.Server.Common.Helpers
{
    /// <summary>Fills bookmarks ([ID], [Subject], [&lt;custom field name&gt;]) with the document's values.</summary>
    public class CNumeratorHelper
    {
        public static CNumeratorHelper Instance { get; } = new CNumeratorHelper();

        public string ReplaceBookmarkValues(string text, CDocDataSet ds, object options)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Replacement is literal and case-sensitive. For example, "[ID]: [Subject]" with DocID
            // 42 and subject Budget becomes "42: Budget", and a null subject removes the bookmark.
            text = text.Replace("[ID]", ds.PrimaryDoc.DocID.ToString()).Replace("[Subject]", ds.PrimaryDoc["Subject"] as string);
            foreach (CDocDataSet.CustomFieldsRow field in ds.CustomFields)
            {
                // Each custom field replaces its bracketed name, in table order. A null display
                // string removes the bookmark.
                text = text.Replace("[" + field.FieldName + "]", field.FieldDisplayString);
            }
            return text;
        }
    }

    public static class PathHelper
    {
        public static string GetWebAccessUrl()
        {
            return SettingsModal.Modal.GetServerSettings("WebAccessUrl", "http://localhost/SelraNia");
        }

        public static string GetWebAccessUrlCustom()
        {
            // Passes the regular web access URL as the second argument of the custom setting
            // lookup.
            return SettingsModal.Modal.GetServerSettings("WebAccessUrlCustom", GetWebAccessUrl());
        }

        public static string CreateEditItemRef(long principalID, long docID, DocTypeEnum docType, string url, string returnUrl)
        {
            return string.Format("{0}/Item/Edit?id={1}&type={2}", url.TrimEnd('/'), docID, docType);
        }
    }

    public static class MessageHelper
    {
        /// <summary>The link that opens the document in SelraNia for the account.</summary>
        public static string CreateRegularEmailHeader(long accountID, long docID)
        {
            return string.Format(ServerStrings.RegularMailHeader, string.Format("selrania://item/{0}?account={1}", docID, accountID));
        }
    }
}

namespace SelraNia.Server.Common.StaticFields
{
    using SelraNia.Common.Config;

    public static class StaticFields
    {
        public static class AdminStaticFields
        {
            public static class License
            {
                /// <summary>The licensed login domains, comma separated (server setting LicenseDomainName).</summary>
                public static string DomainName
                {
                    get { return GlobalSettings.ServerSettings["SelraNia.Server"].AsString("LicenseDomainName", string.Empty); }
                }
            }
        }
    }
}
