/*
 * Server logic. DistributionEventArgs describes a queue entry and can be copied shallow or deep.
 * ServerSetup gives Db its connection string, and AdminLogic packs alert details as JSON. The
 * other classes log feature usage and read Exchange, attachment, document and template data
 * through Db. INotificationPlugin is the contract that decides whether a notification is allowed.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Server.Logic
{
    /// <summary>One distribution queue entry: what happened to which entity, for whom.</summary>
    public class DistributionEventArgs : EventArgs
    {
        public long EntityID { get; set; }
        public long PrincipalID { get; set; }
        public DistributionEntityTypeEnum EntityType { get; set; }
        public DistributionEventTypeEnum EventType { get; set; }
        public StatusEnum PreviousStatus { get; set; }
        public string ExtendedProperties { get; set; }
        public long EventTimestamp { get; set; }
        public DistributionModeEnum Mode { get; set; }
        /// <summary>
        /// Starts as a one-element array holding 0, not as null or empty.
        /// </summary>
        public long[] PrincipalsToSend { get; set; } = new long[] { 0 };
        public long CustomFieldToSend { get; set; }

        public DistributionEventArgs Copy(bool deep)
        {
            // MemberwiseClone copies every property, but the shallow copy shares the
            // PrincipalsToSend array with the original.
            DistributionEventArgs copy = (DistributionEventArgs)MemberwiseClone();
            if (deep && PrincipalsToSend != null)
            {
                // Cloning the array means that changing recipients on the copy leaves the original
                // untouched.
                copy.PrincipalsToSend = (long[])PrincipalsToSend.Clone();
            }
            return copy;
        }
    }

    /// <summary>Reads the connection string and sets up the server's globals.</summary>
    public static class ServerSetup
    {
        public static void Setup()
        {
            // ConnectionStrings returns null for a missing "SelraNia" entry, so a missing entry
            // makes this line throw before any Db use.
            Db.ConnectionString = ConfigurationManager.ConnectionStrings["SelraNia"].ConnectionString;
        }
    }

    public static class AdminLogic
    {
        /// <summary>An Alert queue entry carrying the details (JSON, read back by ArgsFormatter.Deserialze).</summary>
        public static DistributionEventArgs CreateEmailEventArgs(AlertDetails details)
        {
            // The other properties keep their defaults, such as EntityID 0 and PrincipalsToSend
            // holding just 0.
            return new DistributionEventArgs
            {
                EntityType = DistributionEntityTypeEnum.Alert,
                EventType = DistributionEventTypeEnum.Create,
                ExtendedProperties = JsonConvert.SerializeObject(details)
            };
        }
    }

    public class FeatureLogic
    {
        public static FeatureLogic Instance { get; } = new FeatureLogic();

        public void LogFeatureUsage(FeatureCode code, long entityID, string details)
        {
            // The feature code is stored as its integer value.
            Db.Execute("insert into feature_usage (feature_code, entity_id, details) values (@p0, @p1, @p2)", (int)code, entityID, details);
        }
    }

    public class ExchangeDetails
    {
        public bool FormsBasedAuth { get; set; }
    }

    public static class ExchangeLogic
    {
        public static ExchangeDetails GetExchangeDetails(string address)
        {
            // A null address is looked up as the empty string.
            object value = Db.Scalar("select forms_based_auth from exchange_servers where address = @p0", address ?? string.Empty);
            // Only a stored boolean true gives true; no row, NULL or any other value gives false.
            return new ExchangeDetails { FormsBasedAuth = value is bool && (bool)value };
        }
    }

    public class DocLogic
    {
        public byte[] GetAttachmentData(long attachID)
        {
            object data = Db.Scalar("select data from attachments where attach_id = @p0", attachID);
            // A missing row or a NULL column gives null.
            return data as byte[];
        }

        /// <summary>IDs of the documents that carry one of the references.</summary>
        public EntityIDDataSet DocIDsByReferences(string[] references)
        {
            // The cast makes the whole array one @p0 parameter instead of spreading it over
            // params, so Npgsql sends it as a text array for any().
            return EntityIDDataSet.From(Db.Query("select doc_id from docs where reference = any(@p0) order by doc_id", (object)references));
        }
    }

    public class TemplateLogic
    {
        /// <summary>The templates the thread session's principal has as favourite.</summary>
        public EntityNameDataSet GetFavoriteTemplates()
        {
            // The favourites belong to the principal of the thread session.
            DataTable table = Db.Query("select f.template_id, t.name from template_favorites f join templates t on t.template_id = f.template_id where f.principal_id = @p0",
                SelraNia.Common.CommonSessionInfo.Current.PrincipalID);
            EntityNameDataSet result = new EntityNameDataSet();
            foreach (DataRow row in table.Rows)
            {
                result.List.Rows.Add(row[0], row[1]);
            }
            return result;
        }
    }
}

namespace SelraNia.Server.Interfaces
{
    using SelraNia.Common.Plugins.Service;
    using SelraNia.Server.Logic;

    /// <summary>Decides whether a notification may be sent; loaded by path by the distribution service.</summary>
    public interface INotificationPlugin : IDisposable
    {
        bool IsNotificationAllowed(DistributionEventArgs args, NotificationType type, bool forDelegate, bool disableMeetingNotifications);
    }

    public static class APIManager
    {
        public static string AssemblyName { get; set; }
    }
}

namespace SelraNia.Common.Plugins.Service
{
    public enum NotificationType { Event, Status, Reminder }
}
