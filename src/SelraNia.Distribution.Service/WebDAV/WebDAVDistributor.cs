/*
 * Sends document, template, alert and reminder events to users as mail items, either as WebDAV
 * message and email objects written to mailbox-server folders or as SMTP mail. Initialize reads
 * all settings once, builds the URI masks and the SMTP client, and can start one background
 * worker. Distribute routes each event by entity type to a method that resolves recipients,
 * applies permission and notification-plugin checks, builds a WdeMessage or WdeEmail, and passes
 * it to ProceedWebDAVObject. That call either sends at once or queues the object for the worker,
 * which drains the queue under a lock and sleeps on a ManualResetEvent; Finish wakes and stops the
 * worker. Repeat mails are held back by keys saved in EntityBaseCache and, on the SMTP path, by a
 * per-document, per-user send-time dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Xml;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Types;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Validation;
using SelraNia.Common.Utilities;
using SelraNia.Common.Utilities.Compressors;
using SelraNia.Common.Helpers;
using SelraNia.Common.Plugins.Service;
using SelraNia.Common.EmailGateway;
using SelraNia.Common.Meeting;
using SelraNia.Common.DocPreview;
using SelraNia.Server;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Interfaces;
using SelraNia.Server.Logic;
using SelraNia.Server.License;
using SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Resources;
using WebDAVEx;
using Template = SelraNia.Common.Entities.Template;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;

namespace SelraNia.Distribution.Service.WebDAV
{
    /// <summary>
    /// Implements IDistributor. All state is instance fields set by Initialize, except
    /// externalUsersDic, which is static and so shared by every instance in the process.
    /// </summary>
    class WebDAVDistributor : IDistributor
    {
        #region Methods

        #region IDistributor

        /// <summary>
        /// Must run before any other instance member, because every other method reads the fields
        /// set here. It throws when the mailbox protocol is empty or is not http or https, or when
        /// the mailbox address is empty, so a bad configuration stops startup rather than the first
        /// send.
        /// </summary>
        public void Initialize(DistributionService service)
        {
            this.service = service;
            // Every setting falls back to the default given as the second argument when the key is
            // absent, so an empty configuration gives a working set of flags.
            thinClient = ConfigReader.GetValue("ThinClient", false);
            distributeTemplates = ConfigReader.GetValue("DistributeTemplates", true);
            distributeAttachments = ConfigReader.GetValue("DistributeAttachments", true);
            distributeAttachmentsExchangeUsers = ConfigReader.GetValue("DistributeAttachmentsExchangeUsers", false);
            distributeToDelegates = ConfigReader.GetValue("DistributeToDelegates", true);
            useCompression = ConfigReader.GetValue("UseCompression", true);
            disableMeetingNotifications = ConfigReader.GetValue("DisableMeetingNotifications", false);
            richMeetingPreview = ConfigReader.GetValue("RichMeetingPreview", false);
            removeExtraActivities = ConfigReader.GetValue("RemoveExtraActivities", true);
            // The integer setting is cast to ushort, so in the default unchecked context a value
            // outside 0 to 65535 wraps modulo 65536; for example, 70000 becomes 4464.
            maxNotificationsActivities = (ushort)ConfigReader.GetValue("MaxNotificationsActivities", 5);
            showCustomFieldsInNotifications = (ushort)ConfigReader.GetValue("ShowCustomFieldsInNotifications", 1);
            SubjectPrefix = ConfigReader.GetValue("SubjectPrefix", "");
            SubjectSuffix = ConfigReader.GetValue("SubjectSuffix", "");
            MailSuffix = ConfigReader.GetValue("MailSuffix", "");
            string wdeUserName = ConfigReader.GetValue("wdeUserName", "");
            // An empty user name builds the session without an explicit credential. Any other
            // value builds a NetworkCredential from the configured user name and password.
            if (wdeUserName == string.Empty)
            {
                wdeSession = new WdeSession(service.EventLog);
            }
            else
            {
                wdeSession = new WdeSession(new NetworkCredential(wdeUserName, ConfigReader.GetValue("wdePassword", "")), service.EventLog);
            }
            //SMTP Settings
            useSmtp = ConfigReader.GetValue("UseSmtp", false);
            smtpHost = ConfigReader.GetValue("SmtpHost", "0.0.0.0");
            smtpPort = ConfigReader.GetValue("SmtpPort", 25);
            smtpEnableSsl = ConfigReader.GetValue("SmtpEnableSsl", false);
            smtpUseDefaultCredentials = ConfigReader.GetValue("SmtpUseDefaultCredentials", false);
            smtpClientUsername = ConfigReader.GetValue("SmtpClientUsername");
            smtpClientPassword = ConfigReader.GetValue("SmtpClientPassword");
            // Enum.Parse matches the configured text against the member names of SmtpSenderOptions
            // and throws if none matches, which aborts Initialize. When the key is missing, the
            // default is the name of None.
            smtpSenderOptions = (SmtpSenderOptions)Enum.Parse(typeof(SmtpSenderOptions), ConfigReader.GetValue("SmtpSenderOptions", SmtpSenderOptions.None.ToString()));
            smtpSenderEmailAddress = ConfigReader.GetValue("SmtpSenderEmailAddress");
            smtpSenderDisplayName = ConfigReader.GetValue("SmtpSenderDisplayName");

            // The SMTP client exists only when UseSmtp is on. ProceedWebDAVObjectSync only uses it
            // on that same branch, so it is never touched while null.
            if (useSmtp)
            {
                smtpClient = new SmtpClient(smtpHost, smtpPort);
                smtpClient.EnableSsl = smtpEnableSsl;

                // Default credentials take precedence. Explicit credentials are attached only when
                // both the user name and the password are non-empty; otherwise the client sends
                // with no credentials set.
                if (smtpUseDefaultCredentials)
                {
                    smtpClient.UseDefaultCredentials = true;
                }
                else
                {
                    if (!String.IsNullOrEmpty(smtpClientUsername) && !String.IsNullOrEmpty(smtpClientPassword))
                    {
                        smtpClient.Credentials = new NetworkCredential(smtpClientUsername, smtpClientPassword);
                    }
                }
            }

            // The default of -1 is passed as is to CommonValidator.ValidateSubjectLimit each time
            // an SMTP message is built.
            smtpSubjectLimit = ConfigReader.GetValue("SmtpSubjectLimit", -1);

            //Exchange settings
            exchangeProtocol = ConfigReader.GetValue("wdeExchangeProtocol", string.Empty).ToLower();
            // The protocol was lower-cased as it was read, so a value such as HTTPS passes. An
            // empty value and anything other than http or https both throw.
            if (exchangeProtocol == string.Empty)
            {
                throw new Exception("Exchange protocol isn't provided.");
            }

            if (exchangeProtocol != "http" && exchangeProtocol != "https")
            {
                throw new Exception("Current protocol isn't supported.");
            }

            useDBMailboxURI = ConfigReader.GetValue("wdeUseDBMailboxURI", true);
            exchangeAddress = ConfigReader.GetValue("wdeExchangeAddress", string.Empty);

            // An empty address throws here, before it can be built into exchangeUri and every mask
            // derived from it.
            if (exchangeAddress == string.Empty)
            {
                throw new Exception("Exchange Address isn't provided.");
            }

            exchangeAlias = ConfigReader.GetValue("wdeExchangeAlias", "Exchange");
            exchangeUri = string.Format("{0}://{1}/{2}", exchangeProtocol, exchangeAddress, exchangeAlias);

            useMailNickname = ConfigReader.GetValue("wdeUseMailNickname", false);
            formsBasedAuth = ConfigReader.GetValue("wdeFormsBasedAuth", false);
            createFolder = ConfigReader.GetValue("wdeCreateFolder", true);
            folderName = ConfigReader.GetValue("wdeFolderName", "SelraNia");
            // In string.Format, doubled braces become literal placeholders for a later fill.
            // folderUriMask becomes exchangeUri + "/{0}/" + folderName, and GetFolderAddress fills
            // {0} with a primary email address.
            folderUriMask = string.Format("{0}/{{0}}/{1}", exchangeUri, folderName);
            // Becomes "{0}/" + folderName + "/{1}.eml". GetMessageAddress fills it with a
            // principal's mailbox URI and a fresh reference when mailbox URIs come from the
            // database.
            dbMessageUriMask = string.Format("{{0}}/{0}/{{1}}.{1}", folderName, MESSAGE_EXTENSION);
            // folderUriMask is inserted as an argument, so its own {0} survives as text. The
            // result is exchangeUri/{0}/folderName/{1}.eml, which GetMessageAddress fills with a
            // nickname or primary email and a reference.
            iniMessageUriMask = string.Format("{0}/{{1}}.{1}", folderUriMask, MESSAGE_EXTENSION);
            saveInSentItems = ConfigReader.GetValue("wdeSaveInSentItems", false);
            emailEncoding = ConfigReader.GetValue("wdeEmailEncoding", string.Empty);
            emailSubjectFormat = ConfigReader.GetValue("wdeEmailSubjectFormat", string.Empty);
            notificationSubjectFormat = ConfigReader.GetValue("wdeNotificationSubjectFormat", string.Empty);
            reminderSubjectFormat = ConfigReader.GetValue("wdeReminderSubjectFormat", string.Empty);
            // The drafts and outbox settings are relative paths. Each is prefixed with exchangeUri
            // only when it is set, so an unset value stays empty.
            emailDraftsUri = ConfigReader.GetValue("wdeEmailDraftsUri", string.Empty);

            if (!string.IsNullOrEmpty(emailDraftsUri))
            {
                emailDraftsUri = string.Format("{0}/{1}", exchangeUri, emailDraftsUri);
            }

            // Becomes the drafts URI + "/{0}.eml", which is filled with a reference for every item
            // that is not addressed to a user's mailbox folder. When no drafts path is configured,
            // the mask is just "/{0}.eml".
            draftsFolderUriMask = string.Format("{0}/{{0}}.{1}", emailDraftsUri, MESSAGE_EXTENSION);
            emailOutboxUri = ConfigReader.GetValue("wdeEmailOutboxUri", string.Empty);

            if (!string.IsNullOrEmpty(emailOutboxUri))
            {
                emailOutboxUri = string.Format("{0}/{1}", exchangeUri, emailOutboxUri);
            }

            // Only the WebDAV path writes to the drafts folder. It is created at startup when the
            // session reports that it does not exist.
            if (!useSmtp)
            {
                WdeFolder folder = new WdeFolder(emailDraftsUri);
                folder.FormsBasedAuth = formsBasedAuth;
                if (!wdeSession.Exists(folder))
                {
                    wdeSession.CreateFolder(folder);
                }
            }

            internalActionPage = ConfigReader.GetValue("internalActionPage");
            externalReplyName = ConfigReader.GetValue("externalReplyName", string.Empty);
            externalReplyEmail = ConfigReader.GetValue("externalReplyEmail", string.Empty);
            // ExternalReplyEmailExists is true when any external reply address is configured.
            // Every later external-reply-link decision checks it first.
            ExternalReplyEmailExists = externalReplyEmail.Length > 0;
            // A read failure in this block is only logged. Any field from the failing read onward
            // keeps its default value: null for the strings and false for externalUseReplyTo.
            try
            {
                externalUseReplyTo = ConfigReader.GetValue("externalUseReplyTo", false);
                externalLinkFormat = ConfigReader.GetValue("externalLinkFormat", string.Empty);
                externalLinksSeparator = ConfigReader.GetValue("externalLinksSeparator", string.Empty);
                externalLinksFormat = ConfigReader.GetValue("externalLinksFormat", string.Empty);
                externalSubjectFormat = ConfigReader.GetValue("externalSubjectFormat", string.Empty);
                externalFooter = ConfigReader.GetValue("externalFooter", string.Empty);
            }
            catch (Exception e)
            {
                Log.GetLog().Error("Fialed to read External PB settings", e);
            }

            sendDocumentOnPublishingOnly = ConfigReader.GetValue("SendDocumentOnPublishingOnly", false);
            attachDocumentToNotification = ConfigReader.GetValue("AttachDocumentToNotification", false);
            sendAttachmentsWithNotifications = ConfigReader.GetValue("SendAttachmentsWithNotifications", false);
            workAsynchronously = ConfigReader.GetValue("wdeWorkAsynchronously", true);

            // In asynchronous mode, the queue and the event must exist before the worker starts,
            // because DoAsyncWork locks and waits on them at once. The event starts unsignaled,
            // and the thread takes the assembly name for easier identification in logs.
            if (workAsynchronously)
            {
                wdeQueue = new Queue<IWdeObject>();
                wdeReset = new ManualResetEvent(false);
                wdeReset.Reset();
                wdeThread = new Thread(new ParameterizedThreadStart(DoAsyncWork));
                wdeThread.Name = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                wdeThread.Start(null);
            }

            // The eight custom subject formats below are chosen by GetCustomNotificationFormat
            // according to the status transition. They are used only when this flag is on, which
            // is the default.
            useCustomNotificationSubjectFormat = ConfigReader.GetValue("UseCustomNotificationSubjectFormat", true);
            customNotificationSubjectFormatTaskNew = ConfigReader.GetValue("CustomNotificationSubjectFormatTaskNew", string.Empty);
            customNotificationSubjectFormatTaskInProgress = ConfigReader.GetValue("CustomNotificationSubjectFormatTaskInProgress", string.Empty);
            customNotificationSubjectFormatTaskComplete = ConfigReader.GetValue("CustomNotificationSubjectFormatTaskComplete", string.Empty);
            customNotificationSubjectFormatTaskUpdate = ConfigReader.GetValue("CustomNotificationSubjectFormatTaskUpdate", string.Empty);
            customNotificationSubjectFormatMeetingNew = ConfigReader.GetValue("CustomNotificationSubjectFormatMeetingNew", string.Empty);
            customNotificationSubjectFormatMeetingInProgress = ConfigReader.GetValue("CustomNotificationSubjectFormatMeetingInProgress", string.Empty);
            customNotificationSubjectFormatMeetingComplete = ConfigReader.GetValue("CustomNotificationSubjectFormatMeetingComplete", string.Empty);
            customNotificationSubjectFormatMeetingUpdate = ConfigReader.GetValue("CustomNotificationSubjectFormatMeetingUpdate", string.Empty);

            // ThinClientServer is passed to CDocDataSet.IsServerThinClient together with the
            // thinClient flag. Together they decide whether item details and attachments are left
            // out.
            ThinClientServer = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("ThinClient", "");
        }

        /// <summary>
        /// Loads external users from UserCommands only when the static dictionary is empty, so a
        /// refresh needs EmptyExternalUsersDic first. Dictionary.Add throws if two users share a
        /// PrincipalID.
        /// </summary>
        public static void FillExternalUsersDic()
        {
            if (externalUsersDic.Count == 0)
            {
                List<ExternalUser> allExternalUsers = UserCommands.GetExternalUsers();
                allExternalUsers.ForEach(u =>
                    {
                        externalUsersDic.Add(u.PrincipalID, u);
                    }
                );
            }
        }

        /// <summary>
        /// Clears the shared cache so that the next FillExternalUsersDic call reloads it. Until
        /// then, IsExternalReplyLicenseOk does not match any external user.
        /// </summary>
        public static void EmptyExternalUsersDic()
        {
            externalUsersDic.Clear();
        }

        /// <summary>
        /// Dispatches on entity type. Status reminders and custom reminders share
        /// DistributeReminder. Any other type throws NotSupportedException carrying the type name,
        /// so the caller sees the failure instead of a false result.
        /// </summary>
        public bool Distribute(DistributionEventArgs args)
        {
            bool result;

            switch (args.EntityType)
            {
                case DistributionEntityTypeEnum.Doc:
                    result = DistributeDocument(args);
                    break;

                case DistributionEntityTypeEnum.Template:
                    result = DistributeTemplate(args);
                    break;

                case DistributionEntityTypeEnum.Alert: 
                    result = DistributeAlert(args);
                    break;

                case DistributionEntityTypeEnum.StatusReminder:
                case DistributionEntityTypeEnum.CustomReminder:
                    result = DistributeReminder(args);
                    break;

                default:
                    throw new NotSupportedException(args.EntityType.ToString());
            }

            return result;
        }

        /// <summary>
        /// Sends a free-form mail through the same pipeline as notifications. Because the item is
        /// not flagged as a notification, ProceedWebDAVObject may append MailSuffix to the subject.
        /// Any exception is logged and turned into false.
        /// </summary>
        public bool SendMail(string from, string to, string subject, string body)
        {
            bool result = true;

            try
            {
                // GetMessageAddress with a null principal and abItem false never looks at the
                // principal. It gives the drafts address on the WebDAV path, or the placeholder
                // URI under SMTP.
                WdeEmail email = new WdeEmail(GetMessageAddress(null, false));

                // Under SMTP the caller's address is the real From. On the WebDAV path From is
                // left blank and the caller goes into ReplyTo, so replies still reach them.
                if (useSmtp)
                {
                    email.From = from;
                }
                else
                {
                    email.From = string.Empty;
                    email.ReplyTo = from;
                }
                
                // Splits on commas without dropping empty entries. For example, "a,,b" yields
                // three To entries, the middle one empty.
                email.To.AddRange(to.Split(new char[] { ',' }));
                email.Subject = subject;
                email.Body = body;
                email.Charset = emailEncoding;
                email.FormsBasedAuth = formsBasedAuth;
                email.SubmissionUri = emailOutboxUri;

                result = ProceedWebDAVObject(email);
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Failed to send mail.", DistributionLogLevel.Error, e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// In asynchronous mode, sets the event so that a waiting worker wakes, waits up to
        /// TIME_TO_WAIT_THREADS (10 seconds) for it, then aborts it. The worker loop has no exit of
        /// its own, so the Abort is what ends it.
        /// </summary>
        public void Finish()
        {
            if (workAsynchronously)
            {
                wdeReset.Set();
                wdeThread.Join(TIME_TO_WAIT_THREADS);
                wdeThread.Abort();
            }
        }

        #endregion
        #region Private

        /// <summary>
        /// Top-level document handler. It seeds the processed-delegate list with the acting
        /// principal, so the recursive overload never handles that principal again as its own
        /// delegate.
        /// </summary>
        private bool DistributeDocument(DistributionEventArgs args)
        {
            service.WriteLogEntry(string.Format("Distributing document {0} of type {1} to user {2}", args.EntityID, args.EventType, args.PrincipalID), DistributionLogLevel.Debug);

            // With SMTP, delete events succeed without any work, since nothing is written to a
            // mailbox folder that could be removed.
            if (args.EventType == DistributionEventTypeEnum.Delete && useSmtp)
            {
                return true;
            }

            // A missing document is the only case that returns false before anything is sent.
            Doc document = DocCache.GetDoc(args.EntityID, true);

            if (document == null)
            {
                return false;
            }

            bool result = false;
            CDocDataSet cDocDS = null;
            List<long> delegateUsersAllreadyProccesed = new List<long> { args.PrincipalID };
            // cDocDS starts null and is passed by ref, so the first conversion inside the
            // recursion is reused for every delegate handled under this event.
            result = this.DistributeDocument(args, args.PrincipalID, new List<long>(), ref cDocDS, delegateUsersAllreadyProccesed);

            try
            {
                // Both calls return true on every path that does not throw, so the combined result
                // is false only when the document is missing. A delegate-notification exception is
                // logged and leaves the result unchanged.
                result &= SendDelegateNotifications(args);
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Failed to send delegate notification.", DistributionLogLevel.Error, e);
            }
 
            return result;
        }

        /// <summary>
        /// Sends status-change mails to each delegate of the acting principal. The session is
        /// switched to each delegate acting for that principal, so permissions, culture and links
        /// are evaluated for the delegate.
        /// </summary>
        private bool SendDelegateNotifications(DistributionEventArgs args)
        {
            Doc doc = DocCache.GetDoc(args.EntityID);
            Principal from = PrincipalCache.GetPrincipal(args.PrincipalID);
            CDocDataSet cDocDS = null;

            try
            {
                SetThreadSession(args.PrincipalID, from);
                // A conversion failure leaves cDocDS null. CanDistribute then builds its own
                // dataset through the ref parameter, so later reads such as cDocDS.PrimaryDoc run
                // only after it is filled.
                cDocDS = SelraNia.Server.Data.DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.Default);
            }
            catch (Exception ex)
            {
                SelraNia.Common.Logging.Log.GetLog().Error("Distribution failed to convert doc to CdocDataSet: " + args.EntityID, ex);
                cDocDS = null;
            }

            foreach (Principal delegateUser in from.Delegates)
            {
                SetThreadSession(args.PrincipalID, delegateUser);

                bool forceNotify;
                if (this.CanDistribute(args, delegateUser, delegateUser.EntityID, ref cDocDS, out forceNotify))
                {
                    // True whenever the document carries any mail option other than None. The name
                    // does not imply that anything changed.
                    bool isMailOptionKeyChanged = doc.MailOptionKey != SendMailEnum.None;

                    // Passes forDelegate true so the plugins can apply delegate-specific rules. At
                    // least one plugin must allow the Status notification.
                    bool isNotificationAllowed = isMailOptionKeyChanged &&
                        IsNotificationAllowed(args, NotificationType.Status, true);

                    if (isNotificationAllowed)
                    {
                        Principal modifiedBy = PrincipalCache.GetPrincipal(cDocDS.PrimaryDoc.ModifiedBy);
                        WdeMessage message = CreateMessage(args, modifiedBy, delegateUser, cDocDS);
                        // GetCustomNotificationFormat throws NotSupportedException for document
                        // types other than Task and Meeting. That exception escapes this loop and
                        // is caught and logged by the top-level DistributeDocument.
                        string format = useCustomNotificationSubjectFormat ? GetCustomNotificationFormat(doc, args.PreviousStatus) : notificationSubjectFormat;
                        // Uses the delegator's ID as accountID, so the header links generated
                        // inside CreateEmail point at the delegator's account rather than the
                        // delegate's.
                        WdeEmail email = this.CreateEmail(delegateUser, cDocDS, message, format, from.EntityID, args.EventType);

                        // A delegate-specific notification address set by the delegator replaces
                        // the default To list, paired with the delegate's display name.
                        string delegateNotificationEmailAddress = from.GetDelegateNotificationEmailAddress(delegateUser.EntityID);

                        if (!string.IsNullOrEmpty(delegateNotificationEmailAddress))
                        {
                            email.To.Clear();
                            email.To.Add(Principal.CreatePrettyEmailAddress(delegateNotificationEmailAddress, delegateUser.PrincipalName));
                        }

                        // Applies the subject prefix and suffix here. Null is then passed as the
                        // dataset to sendMailWithAditionalData, whose own AddMailPrefixSuffix call
                        // returns the subject unchanged for null, so the prefix is not added
                        // twice.
                        email.Subject = AddMailPrefixSuffix(cDocDS, email.Subject);

                        bool isDraft = (cDocDS != null) ? cDocDS.IsDraft : false;
                        if (isDraft)
                        {
                            Log.DistributionLog.Error("Canceled notification due to draft status 1 !");
                        }
                        else
                        {
                            // Create and Update map to the same key word, so a create followed by
                            // an update within the cache lifetime produces a single mail per
                            // delegate.
                            string eventType = (args.EventType == DistributionEventTypeEnum.Create || args.EventType == DistributionEventTypeEnum.Update) ? "UPDATE" : args.EventType.ToString();
                            // The duplicate key is
                            // entityID_actingPrincipalID_delegateID_eventWord. For example, doc
                            // 42, principal 7, delegate 9 and an update give "42_7_9_UPDATE".
                            DistributionEventArgs duplicateArgs = EntityBaseCache<DistributionEventArgs>.GetItem(args.EntityID + "_" + args.PrincipalID + "_" + delegateUser.EntityID + "_" + eventType);
                            if (duplicateArgs == null)
                            {
                                sendMailWithAditionalData(email, doc, null, from, args.EventType);
                                // The key is stored only after sending. The meaning of the value 3
                                // is defined by EntityBaseCache, not here.
                                EntityBaseCache<DistributionEventArgs>.SaveItem(args.EntityID + "_" + args.PrincipalID + "_" + delegateUser.EntityID + "_" + eventType, args, 3, false);
                            }
                            else
                            {
                                Log.GetLog().Info("Notification " + args.EntityID + "_" + args.PrincipalID + "_" + delegateUser.EntityID + "_" + eventType + " canceled due to suspicion of duplication");
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Recursive worker. principalID is the user being served now, while args.PrincipalID is
        /// the user whose event started the run. notifiedUsers, cDocDS and the processed-delegate
        /// list are shared across every level of the recursion.
        /// </summary>
        private bool DistributeDocument(DistributionEventArgs args, long principalID, List<long> notifiedUsers, ref CDocDataSet cDocDS, List<long> delegateUsersAllreadyProccesed)
        {
            Doc document = DocCache.GetDoc(args.EntityID);
            // For documents, GetAllPrincipals returns a list holding only principalID, so the loop
            // below runs once per call.
            List<Principal> principals = GetAllPrincipals(document, args, principalID);
            // Mails built here show the document creator as the sender, whoever made the change.
            Principal from = PrincipalCache.GetPrincipal(document.CreatedBy);
            Log.GetLog().Debug("Distribute Document " + args.EntityID + " from " + from.PrettyEmailAddress + " " + document.CreatedBy);
            ABMailType type = GetABMailType(args.EventType, document.DocType);

            int cnt = 0;

            // The dataset is converted only once, under a session for principalID, and reused, so
            // later recipients and delegates share the first user's view and any edits made to it
            // later in this method.
            if (cDocDS == null)
            {
                try
                {
                    Principal principalForSession = PrincipalCache.GetPrincipal(principalID);
                    SetThreadSession(args.PrincipalID, principalForSession);
                    cDocDS = SelraNia.Server.Data.DataUtil.ConvertToClientDocDataSet(document, ClientDataSetOptions.Default);
                }
                catch (Exception ex)
                {
                    SelraNia.Common.Logging.Log.GetLog().Error("Distribution failed to convert doc to CdocDataSet: " + args.EntityID, ex);
                    cDocDS = null;
                }
            }


            foreach (Principal recipient in principals)
            {
                // Delegates are expanded only when serving the acting principal itself and the
                // feature is on. A delegate ID already in the processed list is skipped, which
                // also stops cycles such as A delegating to B while B delegates to A.
                if (distributeToDelegates && principalID == args.PrincipalID)
                {
                    service.WriteLogEntry(string.Format("Distributing document {0} of type {1} to delegates of user {2}", args.EntityID, args.EventType, args.PrincipalID), DistributionLogLevel.Debug);

                    foreach (Principal delegateUser in recipient.Delegates)
                    {
                        if (!delegateUsersAllreadyProccesed.Contains(delegateUser.EntityID))
                        {
                            delegateUsersAllreadyProccesed.Add(delegateUser.EntityID);
                            this.DistributeDocument(args.Copy(true), delegateUser.EntityID, notifiedUsers, ref cDocDS, delegateUsersAllreadyProccesed);
                        }
                    }
                }

                // Switches the thread session and culture to this recipient before the permission
                // check and body rendering. Both depend on who is viewing and on the UI language.
                SetThreadSession(args.PrincipalID, recipient);

                bool forceNotify;
                // Groups, disabled users, hidden items and sub-item suppression rules all end here
                // as a skip. A skipped recipient does not count toward cnt.
                if (!this.CanDistribute(args, recipient, principalID, ref cDocDS, out forceNotify))
                {
                    service.WriteLogEntry(string.Format("Can't distribute document {0} to user {1}", args.EntityID, principalID), DistributionLogLevel.Debug);
                    continue;
                }

                WdeMessage message = CreateMessage(args, from, recipient, cDocDS);
                service.WriteLogEntry(string.Format("message created for document {0} from user {1} to user {2}", args.EntityID, from.PrettyEmailAddress, principalID), DistributionLogLevel.Debug);
                bool retVal = false;

                // IsExchangeUser also returns true for groups, but CanDistribute has already
                // rejected groups, so only mailbox users reach this branch.
                if (IsExchangeUser(recipient))
                {
                    // Under SMTP nothing is sent from this branch. Any mail for this user comes
                    // from the status-notification block further down.
                    if (useSmtp)
                    {
                        service.WriteLogEntry(string.Format("user {0} is exchange user, using smtp", recipient.EntityID), DistributionLogLevel.Debug);
                        retVal = true;
                    }
                    else
                    {
                        service.WriteLogEntry(string.Format("user {0} is exchange user, not using smtp", recipient.EntityID), DistributionLogLevel.Debug);

                        // Builds a compact field list of the form
                        // <T><F><N>name</N><V>display</V></F>…</T>. For example, one field Budget
                        // showing 100 gives <T><F><N>Budget</N><V>100</V></F></T>. InnerText
                        // escapes markup characters in names and values.
                        if (args.EventType != DistributionEventTypeEnum.Delete && document.CustomTemplateID != 0)
                        {
                            XmlDocument xml = new XmlDocument();
                            XmlElement xmlFields = xml.CreateElement("T");
                            xml.AppendChild(xmlFields);

                            foreach (CDocDataSet.CustomFieldsRow field in cDocDS.CustomFields)
                            {
                                XmlElement xmlField = xml.CreateElement("F");
                                XmlElement xmlFieldName = xml.CreateElement("N");
                                XmlElement xmlFieldValue = xml.CreateElement("V");
                                xmlFieldName.InnerText = field.FieldName;
                                xmlFieldValue.InnerText = field.FieldDisplayString;
                                xmlField.AppendChild(xmlFieldName);
                                xmlField.AppendChild(xmlFieldValue);
                                xmlFields.AppendChild(xmlField);
                            }

                            // The CustomFields property is added only when the template produced
                            // at least one field element.
                            if (xmlFields.ChildNodes.Count > 0)
                            {
                                message.AddField("CustomFields", xml.InnerXml);
                            }
                        }

                        // These properties identify the item to the mailbox-side reader: allowed
                        // actions, item ID, mail type, originating user and timestamp. Numeric IDs
                        // are passed as double to match the AddField overload.
                        message.AddField("ABACTIONS", new ABActions(document).ToInt());
                        message.AddField("ABMID", (double)args.EntityID);
                        message.AddField("ABTYPE", (double)type);
                        message.AddField("UserID", (double)args.PrincipalID);
                        message.AddField("TimeStamp", (double)document.Timestamp);

                        // Deletes keep the EMPTY_ABXML_STRING marker and get no item details.
                        string abXml = EMPTY_ABXML_STRING;

                        if (args.EventType != DistributionEventTypeEnum.Delete)
                        {
                            // In thin-client mode, the NO_DATASET marker replaces the serialized
                            // dataset, so the mailbox item carries no item details.
                            if (thinClient || cDocDS.IsServerThinClient(ThinClientServer))
                            {
                                service.WriteLogEntry("thin client is on, removing item details", DistributionLogLevel.Debug);
                                abXml = NO_DATASET;
                            }
                            else
                            {
                                service.WriteLogEntry("thin client is off, adding item details", DistributionLogLevel.Debug);
                                // Wraps each description in CDATA before serializing. This edits
                                // the shared dataset, but the StartsWith check in MakeXmlSafe
                                // stops a second pass from wrapping again.
                                this.MakeXmlSafe(cDocDS);
                                abXml = cDocDS.GetXml();
                                
                                if (useCompression)
                                {
                                    // Compressed text is sent as base64, via CompressText. If
                                    // compression fails, the uncompressed UTF-8 bytes are
                                    // base64-encoded instead.
                                    abXml = CompressText(abXml);
                                }
                            }

                            this.SetMessageFields(message, cDocDS.PrimaryDoc, recipient);
                        }

                        message.AddField("ABXML", abXml);
                        this.SetMessageFormsBasedAuth(message, recipient);

                        message.Subject = AddMailPrefixSuffix(cDocDS, message.Subject);
                        // A draft document never produces a mailbox item. This only logs, and
                        // retVal stays false for this recipient.
                        bool isDraft = (cDocDS != null) ? cDocDS.IsDraft : false;
                        if (isDraft)
                        {
                            Log.DistributionLog.Error("Canceled notification due to draft status 2 !");
                        }
                        else
                        {
                            string eventType = (args.EventType == DistributionEventTypeEnum.Create || args.EventType == DistributionEventTypeEnum.Update) ? "UPDATE" : args.EventType.ToString();
                            DistributionEventArgs duplicateArgs = EntityBaseCache<DistributionEventArgs>.GetItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType);
                            // A duplicate hit counts as success, so suppressed resends are not
                            // reported as failures.
                            if (duplicateArgs == null)
                            {
                                // Sent as an item notification, so ProceedWebDAVObject does not
                                // append MailSuffix.
                                retVal = ProceedWebDAVObject(message, true);
                                service.WriteLogEntry(string.Format("Sending message to user {0} returned {1}", recipient.EntityID, retVal), DistributionLogLevel.Debug);
                                EntityBaseCache<DistributionEventArgs>.SaveItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType, args, 3, false);
                            }
                            else
                            {
                                SelraNia.Common.Logging.Log.GetLog().Info("Notification " + args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType + " canceled due to suspicion of duplication");
                                retVal = true;
                            }
                        }
                    }
                }
                else if (document.DocType == DocTypeEnum.Decision && document.UserStatus(document.CreatedBy) == SelraNia.Common.Types.StatusEnum.UserEnded && document.FolderID(document.CreatedBy) == (long)SpecialFoldersEnum.Inbox)
                {
                    service.WriteLogEntry(string.Format("user {0} is not an exchange user and item is decision", recipient.EntityID), DistributionLogLevel.Debug);
                    retVal = true;
                }
                else
                {
                    service.WriteLogEntry(string.Format("user {0} is not an exchange user ", recipient.EntityID), DistributionLogLevel.Debug);

                    // Non-mailbox users get a plain email only when the document has a mail option
                    // and a plugin allows an Event notification for this non-delegate send.
                    bool isNotificationAllowed = document.MailOptionKey != SendMailEnum.None && IsNotificationAllowed(args, NotificationType.Event, false);

                    if (isNotificationAllowed)
                    {
                        service.WriteLogEntry(string.Format("user {0} is not an exchange user - sending email notification for doc {1}", recipient.EntityID, args.EntityID), DistributionLogLevel.Debug);
                        // The external-reply license is checked against the subdomain of the
                        // principal being served. Either the basic or the advanced add-in is
                        // enough, but only when an external reply address is configured.
                        PrincipalItem principal_PB = DashboardModal.Modal.GetPrincipal(principalID, false, false);
                        bool addExtrenalLinksToEmail = ExternalReplyEmailExists && 
                            (LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyBasic.ToString().ToLower(), principal_PB.SubDomainID) ||
                            LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyAdvanced.ToString().ToLower(), principal_PB.SubDomainID));

                        // Converts the prepared message into an email. The To and CC lists it
                        // inherits are replaced a few steps below.
                        WdeEmail email = WdeEmail.FromMessage(message);
                        if (email.From != from.PrettyEmailAddress)
                        {
                            service.WriteLogEntry(string.Format("Distributing document {0} From user is: {1}", args.EntityID, string.IsNullOrEmpty(email.From) ? "null" : email.From ), DistributionLogLevel.Debug);
                        }
                        // On the WebDAV path the sender field is blanked and the creator's address
                        // moves to ReplyTo. Under SMTP the message From is kept.
                        if (!useSmtp)
                        {

                            email.From = string.Empty;
                            email.ReplyTo = from.PrettyEmailAddress;
                        }
                        else
                        {
                            // Under SMTP with external links on, a reply-capable document gets an
                            // HTML comment carrying the gateway session at the top of the body.
                            // ReplyTo points to the external reply address when that option is
                            // set.
                            if (addExtrenalLinksToEmail && IsDocRepliable(document))
                            {
                                if (externalUseReplyTo)
                                {
                                    email.ReplyTo = externalReplyEmail;
                                }

                                email.Body = string.Format("<!--{0}-->\r\n", new GatewaySession(recipient.EntityID, document.EntityID)) + email.Body;
                            }
                        }
                        // Only the recipient stays in To and CC is emptied. This drops the
                        // rights-based addresses that SetMessageRecipients added to the message.
                        email.To.Clear();
                        email.To.Add(recipient.PrettyEmailAddress);
                        email.CC.Clear();

                        email.Charset = emailEncoding;

                        // With external links on, the subject is rebuilt from
                        // externalSubjectFormat only for reply-capable documents when that format
                        // is set; otherwise it stays the document subject. For example, "[subject]
                        // [session]" gives the document subject followed by the session text.
                        if (addExtrenalLinksToEmail)
                        {
                            if (IsDocRepliable(document) && !string.IsNullOrEmpty(externalSubjectFormat))
                            {
                                GatewaySession session = new GatewaySession(recipient.EntityID, document.EntityID);
                                email.Subject = externalSubjectFormat.Replace("[subject]", document.Subject);
                                email.Subject = email.Subject.Replace("[session]", session.ToString());
                            }
                        }
                        else
                        {
                            // Without external links, the subject comes from emailSubjectFormat
                            // with its tokens replaced, or is the plain document subject when that
                            // format is empty.
                            email.Subject = FormatEmailSubject(emailSubjectFormat, document, from);
                        }

                        // The header is inserted unless external links are on and the document is
                        // not reply-capable.
                        if (!addExtrenalLinksToEmail || (addExtrenalLinksToEmail && IsDocRepliable(document)))
                        {
                            Template template = cDocDS.PrimaryDoc.CustomTemplateID > 0 ? TemplateCache.GetTemplate(cDocDS.PrimaryDoc.CustomTemplateID, true) : null;

                            if (template == null || !template.IsCorrespondence)
                            {
                                string emailHeader = this.GetEmailHeader(recipient, cDocDS.PrimaryDoc, args.EventType);

                                if (!string.IsNullOrEmpty(emailHeader))
                                {
                                    email.Body = email.Body.Replace("<!--HEADER-->", emailHeader);
                                }
                            }
                            else if (template != null && template.IsCorrespondence)
                            {
                                // For correspondence templates, the body becomes the document's
                                // own HTML. The check is for the exact lowercase "<html>", so
                                // "<p>Hi</p>" becomes "<html><p>Hi</p></html>".
                                email.Body = document.DescriptionHtml.Contains("<html>") ? document.DescriptionHtml : "<html>" + document.DescriptionHtml + "</html>";
                            }
                        }

                        // Attachments go only with full-detail mails, meaning neither the global
                        // nor the per-server thin-client mode is on, and only the physical,
                        // document-shortcut and document-preview types qualify.
                        if (distributeAttachments && !thinClient && !cDocDS.IsServerThinClient(ThinClientServer))
                        {
                            foreach (CDocDataSet.AttachmentsRow attachmentRow in cDocDS.Attachments)
                            {
                                AttachmentTypeEnum attachmentType = (AttachmentTypeEnum)attachmentRow.AttachType;
                                bool allowedByStatus = true;

                                if (attachmentType == AttachmentTypeEnum.Physical ||
                                    attachmentType == AttachmentTypeEnum.DocShortcut || 
                                    attachmentType == AttachmentTypeEnum.DocPreview)
                                {
                                    // With SendDocumentOnPublishingOnly, a meeting's preview
                                    // attachment is sent only on the event that moves the meeting
                                    // into Published, not on later updates.
                                    if (attachmentType == AttachmentTypeEnum.DocPreview && document.DocType == DocTypeEnum.Meeting && sendDocumentOnPublishingOnly)
                                    {
                                        allowedByStatus = (document.Status == SelraNia.Common.Types.StatusEnum.Published && 
                                            args.PreviousStatus != SelraNia.Common.Types.StatusEnum.Published);
                                    }

                                    // Any permission row for this attachment keeps it out,
                                    // whatever the row's content. The same flag is reused for the
                                    // status rule and the permission rule.
                                    foreach (CDocDataSet.AttachmentPermissionsRow permissionRow in cDocDS.AttachmentPermissions)
                                    {
                                        if (permissionRow.AttachID == attachmentRow.AttachID)
                                        {
                                            Log.GetLog().Info("Attachment " + attachmentRow.AttachID + " will not be sent on doc " + document.EntityID + " due to permission level!");
                                            allowedByStatus = false;
                                        }
                                    }

                                    if (allowedByStatus)
                                    {
                                        byte[] data = GlobalSettings.Logic.DocLogic.GetAttachmentData(attachmentRow.AttachID);

                                        if (data != null)
                                        {
                                            // Stored data may be compressed. ABCompressor checks
                                            // this and decompresses when needed, so the recipient
                                            // receives the original bytes.
                                            byte[] unzippedData = ABCompressor.Instance.IsCompressed(data) 
                                                ? ABCompressor.Instance.Decompress(data)
                                                : data;

                                            email.AddAttachment(attachmentRow.Name, unzippedData);
                                        }
                                    }
                                }
                            }
                        }
                        email.FormsBasedAuth = formsBasedAuth;

                        // The submission URI is set only when an outbox is configured; otherwise
                        // it keeps whatever value came from the message.
                        if (!string.IsNullOrEmpty(emailOutboxUri))
                        {
                            email.SubmissionUri = emailOutboxUri;
                        }

                        // Same duplicate key as the mailbox branch. Under SMTP this is usually the
                        // first send for the key, so a later status mail for the same recipient
                        // and event is suppressed.
                        string eventType = (args.EventType == DistributionEventTypeEnum.Create || args.EventType == DistributionEventTypeEnum.Update) ? "UPDATE" : args.EventType.ToString();
                        DistributionEventArgs duplicateArgs = EntityBaseCache<DistributionEventArgs>.GetItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType);
                        if (duplicateArgs == null)
                        {
                            retVal = sendMailWithAditionalData(email, document, cDocDS, recipient, args.EventType);
                            EntityBaseCache<DistributionEventArgs>.SaveItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType, args, 3, false);
                        }
                        else
                        {
                            SelraNia.Common.Logging.Log.GetLog().Info("Notification " + args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType + " canceled due to suspicion of duplication");
                            retVal = true;
                        }
                    }
                    else
                    {
                        // A disallowed notification still counts as success for this recipient.
                        // The log shows whether the mail option was the reason.
                        service.WriteLogEntry(string.Format("user {0} is not an exchange user and email notification is not allowed {1}", recipient.EntityID, document.MailOptionKey != SendMailEnum.None), DistributionLogLevel.Debug);
                        retVal = true;
                    }
                }

                // This section controls the sending of notification emails when status is changed to a new status
                // It does not control lifecycle notifications
                bool notifyStatus = false;
                // Status notifications go only to the acting principal's own recipient, never from
                // inside delegate recursion, and only when the document has a mail option.
                if (document.MailOptionKey != SendMailEnum.None && principalID == args.PrincipalID)
                {
                    notifyStatus = IsNotificationAllowed(args, NotificationType.Status, false);
                    service.WriteLogEntry(string.Format("checking if status notification for user {0} is allowed {1}", args.PrincipalID, notifyStatus), DistributionLogLevel.Debug);

                    if (notifyStatus)
                    {
                        // notifiedUsers spans the whole recursion, so a user reached both directly
                        // and as a delegate gets at most one status mail per event.
                        if (notifiedUsers.Contains(recipient.EntityID))
                        {
                            service.WriteLogEntry(string.Format("An attempt to send duplicate notification: item #{0}, user #{1}.", args.EntityID, recipient.EntityID), DistributionLogLevel.Warn);
                            notifyStatus = false;
                        }
                        else
                        {
                            notifiedUsers.Add(recipient.EntityID);
                        }
                    }
                }
                
                if (notifyStatus)
                {
                    service.WriteLogEntry(string.Format("Sending status notification for doc {0} and user {1}", args.EntityID, recipient.EntityID), DistributionLogLevel.Debug);
                    string subject = useCustomNotificationSubjectFormat ? GetCustomNotificationFormat(document, args.PreviousStatus) : notificationSubjectFormat;
                    // The five-argument overload uses the recipient as accountID. The sender is
                    // the document's last modifier, not the creator used above.
                    WdeEmail email = CreateEmail(recipient, cDocDS, message, subject, args.EventType);

                    // Failures while attaching are logged as warnings and the mail is still sent
                    // without the attachments that failed.
                    try
                    {
                        Template template = cDocDS.PrimaryDoc.CustomTemplateID > 0 ? TemplateCache.GetTemplate(cDocDS.PrimaryDoc.CustomTemplateID, true) : null;
                        bool isCorrespondence = (template != null && template.IsCorrespondence);
                        if (isCorrespondence)
                        {
                            service.WriteLogEntry(string.Format("Correspondence document #{0}.", document.EntityID), DistributionLogLevel.Debug);
                            email.Body = document.DescriptionHtml.Contains("<html>") ? document.DescriptionHtml : "<html>" + document.DescriptionHtml + "</html>";
                        }

                        service.WriteLogEntry(string.Format("Check embedded attachments allowed in document #{0}.", document.EntityID), DistributionLogLevel.Debug);
                        service.WriteLogEntry("DEBUG PARMAS: attachDocumentToNotification: " + attachDocumentToNotification.ToString() + ", principalID: " + recipient.EntityID + ", PrincipalType: " + recipient.PrincipalType.ToString() + ", UserType: " + (recipient.PrincipalType == PrincipalTypeEnum.User ? ((User)recipient).UserType.ToString() : "GROUP") + ", DocType: " + document.DocType.ToString(), DistributionLogLevel.Debug);
                        // Attachments are added when they are enabled for mailbox users or the
                        // template is correspondence, and only with full detail. This path repeats
                        // the type and publish-only rules above but does not check attachment
                        // permissions.
                        if ((distributeAttachmentsExchangeUsers || isCorrespondence) && !thinClient && !cDocDS.IsServerThinClient(ThinClientServer))
                        {
                            service.WriteLogEntry(string.Format("Adding embedded attachments to document #{0}.", document.EntityID), DistributionLogLevel.Debug);

                            foreach (CDocDataSet.AttachmentsRow attachmentRow in cDocDS.Attachments)
                            {
                                AttachmentTypeEnum attachmentType = (AttachmentTypeEnum)attachmentRow.AttachType;

                                if (attachmentType == AttachmentTypeEnum.Physical || 
                                    attachmentType == AttachmentTypeEnum.DocShortcut || 
                                    attachmentType == AttachmentTypeEnum.DocPreview)
                                {
                                    if (attachmentType == AttachmentTypeEnum.DocPreview && 
                                        document.DocType == DocTypeEnum.Meeting && sendDocumentOnPublishingOnly)
                                    {
                                        bool allowedByStatus = (document.Status == SelraNia.Common.Types.StatusEnum.Published && 
                                            args.PreviousStatus != SelraNia.Common.Types.StatusEnum.Published);

                                        if (!allowedByStatus)
                                        {
                                            continue;
                                        }
                                    }

                                    byte[] data = GlobalSettings.Logic.DocLogic.GetAttachmentData(attachmentRow.AttachID);

                                    if (data != null)
                                    {
                                        byte[] unzippedData = ABCompressor.Instance.IsCompressed(data)
                                            ? ABCompressor.Instance.Decompress(data)
                                            : data;

                                        email.AddAttachment(attachmentRow.Name, unzippedData);
                                    }
                                }
                            }
                        }
                        else if (attachDocumentToNotification && recipient.PrincipalType == PrincipalTypeEnum.User &&
                        ((User)recipient).UserType == UserTypesEnum.ExchangeUser &&
                        document.DocType == DocTypeEnum.Meeting)
                        {
                            service.WriteLogEntry("Adding all attachments to document #" + document.EntityID, DistributionLogLevel.Debug);
                            foreach (SelraNia.Common.Entities.Attachment att in document.Attachments)
                            {
                                byte[] att_data = GlobalSettings.Logic.DocLogic.GetAttachmentData(att.EntityID);
                                service.WriteLogEntry("Adding attachemnt #" + att.EntityID + ", Name: " + att.Name + " to email", DistributionLogLevel.Debug);
                                email.AddAttachment(att.Name, ABCompressor.Instance.IsCompressed(att_data) ?
                                    ABCompressor.Instance.Decompress(att_data) : att_data);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        service.WriteLogEntry(string.Format("Failed to attach embedded document #{0}.", document.EntityID), DistributionLogLevel.Warn, e);
                    }

                    // Uses the same key as any earlier send to this recipient in this call. When
                    // the mailbox or plain-mail branch above already sent and saved the key, this
                    // status mail is logged as a duplicate and skipped.
                    string eventType = (args.EventType == DistributionEventTypeEnum.Create || args.EventType == DistributionEventTypeEnum.Update) ? "UPDATE" : args.EventType.ToString();
                    DistributionEventArgs duplicateArgs = EntityBaseCache<DistributionEventArgs>.GetItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType);
                    if (duplicateArgs == null)
                    {
                        sendMailWithAditionalData(email, document, cDocDS, recipient, args.EventType);
                        EntityBaseCache<DistributionEventArgs>.SaveItem(args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType, args, 3, false);
                    }
                    else
                    {
                        SelraNia.Common.Logging.Log.GetLog().Info("Notification " + args.EntityID + "_" + args.PrincipalID + "_" + recipient.EntityID + "_" + eventType + " canceled due to suspicion of duplication");
                    }
                }

                // cnt counts successful recipients for logging purposes only. The method returns
                // true whatever the per-recipient outcomes.
                if (retVal)
                {
                    ++cnt;
                }
            }


            return true;
        }

        /// <summary>
        /// Adds the configured prefix and suffix with their bookmarks replaced from the dataset.
        /// For example, prefix "[A]", an empty suffix and subject "Plan" give "[A] Plan ", with a
        /// trailing space. A null dataset or any failure returns the subject unchanged.
        /// </summary>
        private string AddMailPrefixSuffix(CDocDataSet cDocDS, string subject)
        {
            string result = subject;
                
            try
            {
                if (cDocDS != null)
                {
                    string prefix = 
                        SelraNia.Server.Common.Helpers.CNumeratorHelper.Instance.ReplaceBookmarkValues(this.SubjectPrefix, cDocDS, null);

                    string suffix =
                        SelraNia.Server.Common.Helpers.CNumeratorHelper.Instance.ReplaceBookmarkValues(this.SubjectSuffix, cDocDS, null);

                    // Joining happens when either part is non-empty, so a suffix alone gives "
                    // Plan [B]", with a leading space.
                    if (!String.IsNullOrEmpty(prefix) || !String.IsNullOrEmpty(suffix))
                    {
                        result = prefix + " " + subject + " " + suffix;
                        SelraNia.Common.Logging.Log.GetLog().Debug("Changing email subject from " + subject + " to " + result);
                    }
                }
                else
                {
                    SelraNia.Common.Logging.Log.GetLog().Debug("AddMailPrefixSuffix cancelled due to null cdoc!");
                }
            }
            catch (Exception ex)
            {
                SelraNia.Common.Logging.Log.GetLog().Error("AddMailPrefixSuffix Failed!!! ", ex);
            }

            return result;
        }

        /// <summary>
        /// Final step for most notification mails. For non-correspondence templates it replaces or
        /// completes the body, then applies the prefix and suffix and the draft check, and sends as
        /// an item notification. A failure while building the body is logged and the mail is still
        /// sent.
        /// </summary>
        private bool sendMailWithAditionalData(WdeEmail email, Doc doc, CDocDataSet cDocDS, Principal principal, DistributionEventTypeEnum type)
        {
            string log = "Sending custom notification!!!";
            // Documents with no custom template skip the body rework entirely and keep the body
            // they came with.
            Template template = doc.CustomTemplateID > 0 ? TemplateCache.GetTemplate(doc.CustomTemplateID, true) : null;

            try
            {
                if (template != null && !template.IsCorrespondence)
                {
                    // A separate dataset with GeometricColapse is built here for the template
                    // rendering, independent of the dataset passed in.
                    CDocDataSet cdoc = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.GeometricColapse);

                    // Looks for an EmailTemplate attachment on the template for the recipient's
                    // interface language. When one exists, it defines the entire mail body.
                    SelraNia.Shared.Web.Common.Entities.Attachment att = TemplateModal.Modal.GetAttachment(template.CreatedBy, template.EntityID, principal.Interface, (int)template.DocType, AttachmentTypeEnum.EmailTemplate);
                    if (att != null)
                    {
                        log = "Sending custom notification for templete " + doc.CustomTemplateID + ", user " + principal.EntityID + ", doc " + cdoc.PrimaryDoc.DocID + ", type " + type + ", from " + email.From;

                        string links = GetEmailLinks(principal, cdoc.PrimaryDoc, principal.EntityID, type);

                        // The double negation reduces to thinClient || IsServerThinClient(...).
                        // That value is passed to the preview as its last argument.
                        bool IsServerThick = (!(!thinClient && !cdoc.IsServerThinClient(ThinClientServer)));
                        PrintPreviewAspose prev = new PrintPreviewAspose(principal.EntityID, doc.EntityID, externalLinkFormat, externalReplyEmail, AttachmentTypeEnum.EmailTemplate, null, links, IsServerThick);

                        string title = GetEmailTitle(principal, cdoc.PrimaryDoc, principal.EntityID, type);

                        email.Body = "";
                        // The title is wrapped in a right-to-left block for the he-IL interface
                        // and a left-to-right block otherwise, to match the rendered template.
                        if (principal.Interface == "he-IL") { title = "<div style=\"direction: rtl;\">" + title + "</div>"; } else { title = "<div style=\"direction: ltr;\">" + title + "</div>"; }

                        email.Body = prev.GetOutputHtml();
                        // The title is placed straight after the opening body tag and direction
                        // div. It is inserted only when the rendered HTML starts its body with
                        // exactly one of these two strings.
                        email.Body = email.Body.Replace("<body><div dir=\"rtl\">", "<body><div dir=\"rtl\">" + title);
                        email.Body = email.Body.Replace("<body><div dir=\"ltr\">", "<body><div dir=\"ltr\">" + title);

                        if (!string.IsNullOrEmpty(externalFooter))
                        {
                            // The footer goes before the closing div and body, so it stays inside
                            // the direction block.
                            email.Body = email.Body.Replace("</div></body>", externalFooter + "</div></body>");
                        }
                    }
                    else
                    {
                        log = "Sending default notification for user " + principal.EntityID + ", doc " + cdoc.PrimaryDoc.DocID + ", type " + type + ", from " + email.From;

                        // Without an email template, only the header placeholder is filled. If an
                        // earlier step already replaced the placeholder, this Replace changes
                        // nothing.
                        string emailHeader = GetEmailHeader(principal, cdoc.PrimaryDoc, type);
                        if (!String.IsNullOrEmpty(emailHeader))
                        {
                            email.Body = email.Body.Replace("<!--HEADER-->", emailHeader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log = "Failed sending notificaion for doc " + doc.EntityID + ", template " + doc.CustomTemplateID + ", type " + type ;
                Log.GetLog().Error("sendMailWithAditionalData Failed!!!", e);
            }

            // A null dataset leaves the subject as it is, which is why callers that added the
            // prefix themselves pass null.
            email.Subject = AddMailPrefixSuffix(cDocDS, email.Subject);

            // With a null dataset the draft check cannot run and the mail is sent. A draft returns
            // true, so the caller counts it as handled.
            bool isDraft = (cDocDS != null) ? cDocDS.IsDraft : false;
            if (!isDraft)
            {
                Log.GetLog().Debug(log);
                return ProceedWebDAVObject(email, true);
            }
            else
            {
                SelraNia.Common.Logging.Log.DistributionLog.Error("Canceled notification due to draft status!");
                return true;
            }
        }

        /// <summary>
        /// Decides whether the document may go to this principal, and fills ds when it is null. The
        /// checks run in a fixed order, and the sub-item rules can return true early, skipping
        /// every later check including activity trimming.
        /// </summary>
        private bool CanDistribute(DistributionEventArgs args, Principal principal, long principalID, ref CDocDataSet ds, out bool forceNotify)
        {
            forceNotify = false;
            Doc doc = DocCache.GetDoc(args.EntityID);

            ClientDataSetOptions options = ClientDataSetOptions.Default;
            // The dataset built here also uses GeometricColapse. Callers that passed null get this
            // richer dataset back through ref.
            options |= ClientDataSetOptions.GeometricColapse;

            if (ds == null)
            {
                ds = DataUtil.ConvertToClientDocDataSet(doc, options);
            }

            // Groups are never sent documents directly. The null check on principal guards only
            // this test and the disabled-user test below.
            if (principal != null && principal.IsGroup())
            {
                Log.GetLog().Debug("User " + principal.EntityID + " is group, canceling distribution!");
                return false;
            }

            User principalUser = principal as User;
            if (principalUser != null &&(principalUser).UserType == UserTypesEnum.DisabledUser)
            {
                Log.GetLog().Debug("User " + principalUser.EntityID + " is disabled");
                return false;
            }

            // Applies only to newly created meetings based on a template: auto-inserted meetings
            // are never distributed on create.
            if (args.EventType == DistributionEventTypeEnum.Create && doc.DocType == DocTypeEnum.Meeting && doc.CustomTemplateID > 0)
            {
                Log.GetLog().Debug("Checking AutoInsertion doc " + doc.EntityID);
                if (SubItemsAutoInsertionLogic.Modal.IsAutoInsertionDoc(doc.EntityID))
                {
                    Log.GetLog().Debug("Canceling doc distribution for doc id: " + doc.EntityID + " due to Auto insertion logic");
                    return false;
                }

                if (!doc.IsDraft)
                {
                    Log.GetLog().Debug("Checking DisableSubItemsNotifications flag in template for meeting " + doc.CustomTemplateID);
                    PrincipalInfo.IsApplicationAdministrator = true;
                    // The application-administrator flag is set before the cached template is
                    // read, and this method does not reset it.
                    FullTemplate fullTemplate = TemplateModal.Modal.GetCachedTemplate(doc.From, doc.CustomTemplateID, false);
                    Log.GetLog().Debug("Getting template " + doc.CustomTemplateID);
                    if (fullTemplate != null)
                    {
                        Log.GetLog().Debug("DisableSubItemsNotifications: " + fullTemplate.DisableSubItemsNotifications);
                        // When the template disables sub-item notifications, a principal who is
                        // both the acting user and a recipient or viewer of any child item is
                        // forced through. forceNotify is set and true is returned at once.
                        if (fullTemplate.DisableSubItemsNotifications)
                        {
                            foreach (long subItemID in doc.ChildDocIDs)
                            {
                                Log.GetLog().Debug("Getting Sub item: " + subItemID);
                                Doc subItem = DocCache.GetDoc(subItemID);
                                for (int i = 0; i < subItem.Recipients.Length; i++)
                                {
                                    if (subItem.Recipients[i] == principalID && args.PrincipalID == principalID)
                                    {
                                        forceNotify = true;
                                        Log.GetLog().Debug("Force distribute doc " + doc.EntityID + ", user is a recipient of a sub item");
                                        return true;
                                    }
                                }

                                for (int i = 0; i < subItem.Viewers.Length; i++)
                                {
                                    if (subItem.Viewers[i] == principalID && args.PrincipalID == principalID)
                                    {
                                        forceNotify = true;
                                        Log.GetLog().Debug("Force distribute doc " + doc.EntityID + ", user is a viewer of a sub item");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Trims activities newer than the event, so a delayed distribution does not show later
            // activity. A failure is logged and distribution continues with the untrimmed dataset.
            if (removeExtraActivities)
            {
                try
                {
                    RemoveExtraActivities(args, ref ds);
                }
                catch (Exception e)
                {
                    service.WriteLogEntry(string.Format("Failed to remove extra activities in item #{0}.", args.EntityID), DistributionLogLevel.Warn, e);
                }
            }

            CDocDataSet.DocsRow primaryDoc = null;

            // The first Docs row is taken as the primary document. An empty dataset is logged with
            // the shared error format and blocks distribution.
            if (ds != null && ds.Docs.Count > 0)
            {
                primaryDoc = ds.Docs[0];
            }

            if (primaryDoc == null)
            {
                service.WriteLogEntry(string.Format(EVENT_DISTRIBUTION_ERROR, EVENT_DISTRIBUTION_DOCUMENT, args.EntityID, principal.EntityID), DistributionLogLevel.Warn);
                return false;
            }

            // Operator precedence groups this as ((not viewable or in recycle bin) and not a
            // delete) or hidden from the current delegate or recipient delegate. Deletes still
            // pass for unviewable items, but the hidden flags block every event.
            if ((!doc.CanViewDoc || doc.IsInRecycleFolder) && args.EventType != DistributionEventTypeEnum.Delete || (doc.HideFromCurrentDelegate || doc.HideFromCurrentRecipientDelegate))
            {
                return false;
            }

            // A meeting still in Created status goes only to its creator or to the delegate who
            // created it.
            if ((DocTypeEnum)primaryDoc.DocType == DocTypeEnum.Meeting &&  (SelraNia.Common.Types.StatusEnum)primaryDoc.Status == SelraNia.Common.Types.StatusEnum.Created &&
                principalID != primaryDoc.CreatedBy && principalID != primaryDoc.CreateByDelegate)
            {
                return false;
            }

            // For a new task, checks whether it is a sub-item of a parent whose template disables
            // sub-item notifications. If so, the parent's initiator, recipients and viewers do not
            // get the task.
            if (args.EventType == DistributionEventTypeEnum.Create && doc.DocType == DocTypeEnum.Task)
            {
                bool cancelSendDocMeeting = false;
                
                try
                {
                    if (!string.IsNullOrEmpty(args.ExtendedProperties))
                    {
                        Log.GetLog().Debug("Extended properties are not null or empty for distribution entry for doc " + doc.EntityID);
                        // ExtendedProperties holds a JSON list of reference strings identifying
                        // parent items, for example ["R1","R2"]. A parse failure is caught below
                        // and the ParentDocIDs fallback runs.
                        List<string> references = JSONHelper.ToObject<List<string>>(args.ExtendedProperties);
                        if (references != null && references.Count > 0)
                        {
                            Log.GetLog().Debug("doc " + doc.EntityID + " has parent references");
                            // Makes up to three lookups, sleeping 3 seconds after each empty
                            // result, so an unresolved reference delays this recipient by up to 9
                            // seconds.
                            for (int j = 0; j < 3; j++)
                            {
                                if (!cancelSendDocMeeting)
                                {
                                    Log.GetLog().Debug("Trying to get parent doc for doc " + doc.EntityID + " retries: " + j);
                                    SelraNia.Common.DataSets.EntityIDDataSet pids = ((DocLogic)GlobalSettings.Logic.DocLogic).DocIDsByReferences(references.ToArray());

                                    if (pids != null && pids.IDS.Count > 0)
                                    {
                                        Log.GetLog().Debug("Got entities for doc " + doc.EntityID);
                                        // The flag only marks that parents were found. It stops
                                        // further retries and skips the ParentDocIDs fallback; it
                                        // does not itself cancel distribution.
                                        cancelSendDocMeeting = true;
                                        for (int i = 0; i < pids.IDS.Count; i++)
                                        {
                                            Log.GetLog().Debug("Getting parent doc: " + pids.IDS[i].EntityID);
                                            Doc parentDoc = DocCache.GetDoc(pids.IDS[i].EntityID);
                                            if (parentDoc.CustomTemplateID > 0)
                                            {
                                                Log.GetLog().Debug("parent doc template id: " + parentDoc.CustomTemplateID);
                                                PrincipalInfo.IsApplicationAdministrator = true;
                                                Log.GetLog().Debug("Getting template " + parentDoc.CustomTemplateID);
                                                FullTemplate fullTemplate = TemplateModal.Modal.GetCachedTemplate(parentDoc.From, parentDoc.CustomTemplateID, false);
                                                if (fullTemplate != null)
                                                {
                                                    Log.GetLog().Debug("template DisableSubItemsNotifications: " + fullTemplate.DisableSubItemsNotifications);
                                                    if (fullTemplate.DisableSubItemsNotifications)
                                                    {
                                                        if (parentDoc.From == principalID)
                                                        {
                                                            Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is the initiator of the parent doc");
                                                            return false;
                                                        }

                                                        for (int i2 = 0; i2 < parentDoc.Recipients.Length; i2++)
                                                        {
                                                            if (parentDoc.Recipients[i2] == principalID)
                                                            {
                                                                Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is a recipient in the parent doc");
                                                                return false;
                                                            }
                                                        }

                                                        for (int i2 = 0; i2 < parentDoc.Viewers.Length; i2++)
                                                        {
                                                            if (parentDoc.Viewers[i2] == principalID)
                                                            {
                                                                Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is a viewer in the parent doc");
                                                                return false;
                                                            }
                                                        }
                                                    }

                                                    // Only the first parent whose template loads is
                                                    // checked. The break leaves the loop over parents
                                                    // whether or not that template blocks notifications.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Thread.Sleep(3000);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Error getting extended properties parent references", ex);
                }

                // Fallback when the references gave nothing. Unlike the loop above, every parent
                // with a loadable template is checked.
                if (!cancelSendDocMeeting && doc.ParentDocIDs.Length > 0)
                {
                    Log.GetLog().Debug("doc " + doc.EntityID + " has parent items");
                    for (int i = 0; i < doc.ParentDocIDs.Length; i++)
                    {
                        Log.GetLog().Debug("Getting parent doc: " + doc.ParentDocIDs[i]);
                        Doc parentDoc = DocCache.GetDoc(doc.ParentDocIDs[i]);
                        if (parentDoc.CustomTemplateID > 0)
                        {
                            Log.GetLog().Debug("parent doc template id: " + parentDoc.CustomTemplateID);
                            PrincipalInfo.IsApplicationAdministrator = true;
                            Log.GetLog().Debug("Getting template " + parentDoc.CustomTemplateID);
                            FullTemplate fullTemplate = TemplateModal.Modal.GetCachedTemplate(parentDoc.From, parentDoc.CustomTemplateID, false);
                            if (fullTemplate != null)
                            {
                                Log.GetLog().Debug("template DisableSubItemsNotifications: " + fullTemplate.DisableSubItemsNotifications);
                                if (fullTemplate.DisableSubItemsNotifications)
                                {
                                    if (parentDoc.From == principalID)
                                    {
                                        Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is the initiator of the parent doc");
                                        return false;
                                    }

                                    for (int i2 = 0; i2 < parentDoc.Recipients.Length; i2++)
                                    {
                                        if (parentDoc.Recipients[i2] == principalID)
                                        {
                                            Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is a recipient in the parent doc");
                                            return false;
                                        }
                                    }

                                    for (int i2 = 0; i2 < parentDoc.Viewers.Length; i2++)
                                    {
                                        if (parentDoc.Viewers[i2] == principalID)
                                        {
                                            Log.GetLog().Debug("Cannot distribute doc " + doc.EntityID + " user is a viewer in the parent doc");
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reaching here means every rule passed.
            return true;
        }
        /// <summary>
        /// Removes activities whose TransactionID is later than the event timestamp. For example,
        /// with timestamp 100, activities at 90, 120 and null leave 90 and the null row. A
        /// timestamp of 0 disables trimming.
        /// </summary>
        private void RemoveExtraActivities(DistributionEventArgs args, ref CDocDataSet ds)
        {
            if (args.EventTimestamp == 0)
            {
                return;
            }

            // Rows are collected first and deleted afterwards, so the table is not changed while
            // it is being enumerated.
            List<CDocDataSet.ActivitiesRow> rowsToDelete = new List<CDocDataSet.ActivitiesRow>();

            foreach (CDocDataSet.ActivitiesRow activityRow in ds.Activities.Rows)
            {
                if (!activityRow.IsTransactionIDNull() && activityRow.TransactionID > args.EventTimestamp)
                {
                    rowsToDelete.Add(activityRow);
                }
            }

            if (rowsToDelete.Count == 0)
            {
                return;
            }

            rowsToDelete.ForEach(x => x.Delete());
            // AcceptChanges commits the deletions, so the rows disappear from the table. The
            // dataset is shared, so later recipients also see the trimmed list.
            ds.Activities.AcceptChanges();
        }

        /// <summary>
        /// Builds the base mailbox item for one recipient. Its address points into the recipient's
        /// own folder when they are a mailbox user. To and CC also get rights-based addresses, and
        /// the body is rendered from ds for that recipient.
        /// </summary>
        private WdeMessage CreateMessage(DistributionEventArgs args, Principal from, Principal to, CDocDataSet ds)
        {
            Doc document = DocCache.GetDoc(ds.PrimaryDoc.DocID);
            WdeMessage message = new WdeMessage(GetMessageAddress(to));
            message.From = from.PrettyEmailAddress;
            message.To.Add(to.PrettyEmailAddress);

            SetMessageRecipients(document, message, args, to);

            // A delete item is pre-marked as read and gets the fixed "Deleted:" subject with no
            // body.
            if (args.EventType == DistributionEventTypeEnum.Delete)
            {
                message.IsRead = true;
                message.Subject = DELETED_OBJECT_SUBJECT;
            }
            else
            {
                message.Subject = document.Subject;
                message.Body = GetMessageBody(ds, to);
            }

            message.Importance = GetEmailImportance(document.Priority);
            message.Sensitivity = GetMessageSensitivity(from, to, document);

            return message;
        }

        /// <summary>
        /// Chain of overloads: subject format defaults to notificationSubjectFormat, then accountID
        /// defaults to the recipient.
        /// </summary>
        private WdeEmail CreateEmail(Principal principal, CDocDataSet ds, WdeMessage message, SelraNia.Common.Types.DistributionEventTypeEnum eventType)
        {
            return this.CreateEmail(principal, ds, message, notificationSubjectFormat, eventType);
        }

        private WdeEmail CreateEmail(Principal principal, CDocDataSet ds, WdeMessage message, string subjectFormat, SelraNia.Common.Types.DistributionEventTypeEnum eventType)
        {
            return CreateEmail(principal, ds, message, subjectFormat, principal.EntityID, eventType);
        }

        /// <summary>
        /// Turns a message into a standalone notification email. The address becomes the drafts
        /// location, the sender is the last modifier, and the recipient is the notification address
        /// when it passes validation, otherwise the pretty address. CC is cleared.
        /// </summary>
        private WdeEmail CreateEmail(Principal principal, CDocDataSet ds, WdeMessage message, string subjectFormat, long accountID, SelraNia.Common.Types.DistributionEventTypeEnum eventType)
        {
            Doc doc = DocCache.GetDoc(ds.PrimaryDoc.DocID);
            Principal from = PrincipalCache.GetPrincipal(doc.ModifiedBy);
            WdeEmail email = WdeEmail.FromMessage(message);
            Template template = ds.PrimaryDoc.CustomTemplateID > 0 ? TemplateCache.GetTemplate(ds.PrimaryDoc.CustomTemplateID, true) : null;

            email.Address = GetMessageAddress(principal, false);

            if (useSmtp)
            {
                email.From = from.PrettyEmailAddress;
            }
            else
            {
                email.From = string.Empty;
                email.ReplyTo = from.PrettyEmailAddress;
            }

            email.To.Clear();
            if (EmailValidator.IsEmailValid(principal.NotificationEmailAddress))
                email.To.Add(principal.NotificationEmailAddress);
            else
                email.To.Add(principal.PrettyEmailAddress);

            email.CC.Clear();

            email.Charset = emailEncoding;

            email.Subject = FormatEmailSubject(subjectFormat, doc, from);
            
            // Header and footer placeholders are filled only for non-correspondence items.
            // Correspondence bodies come from the document HTML instead.
            if (template == null || !template.IsCorrespondence)
            {
                string emailHeader = this.GetEmailHeader(principal, ds.PrimaryDoc, accountID, eventType);
                if (!string.IsNullOrEmpty(emailHeader))
                {
                    email.Body = email.Body.Replace("<!--HEADER-->", emailHeader);
                }
                if (!string.IsNullOrEmpty(externalFooter))
                {
                    email.Body = email.Body.Replace("<!--FOOTER-->", externalFooter);
                }
            }

            if (!string.IsNullOrEmpty(emailOutboxUri))
            {
                email.SubmissionUri = emailOutboxUri;
            }

            email.FormsBasedAuth = formsBasedAuth;

            // The license is checked against the recipient's subdomain, the same way as in
            // DistributeDocument.
            PrincipalItem principal_PB = DashboardModal.Modal.GetPrincipal(principal.EntityID, false, false);
            bool addExternalReplyLinks = ExternalReplyEmailExists &&
                (LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyBasic.ToString().ToLower(), principal_PB.SubDomainID) ||
                LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyAdvanced.ToString().ToLower(), principal_PB.SubDomainID));

            if (addExternalReplyLinks)
            {
                if (!string.IsNullOrEmpty(externalSubjectFormat))
                {
                    GatewaySession session = new GatewaySession(principal.EntityID, doc.EntityID);
                    // Skips the external wrapping when the subject already contains this session's
                    // text, so an already-wrapped subject is not wrapped again.
                    if (!email.Subject.Contains(session.ToString()))
                    {
                        email.Subject = externalSubjectFormat.Replace("[subject]", email.Subject);
                        email.Subject = email.Subject.Replace("[session]", session.ToString());
                        email.Body = string.Format("<!--{0}-->\r\n", session) + email.Body;

                        if (externalUseReplyTo)
                        {
                            email.ReplyTo = externalReplyEmail;
                        }
                    }
                }
            }

            return email;
        }

        /// <summary>
        /// Pushes templates to the mailboxes of the users who keep them as favorites. Nothing is
        /// done when template distribution is off or SMTP is used. Always returns true.
        /// </summary>
        private bool DistributeTemplate(DistributionEventArgs args)
        {
            if (!distributeTemplates || useSmtp)
            {
                return true;
            }

            int retVal = 0;
            Template template = TemplateCache.GetTemplate(args.EntityID, true);
            long fromID = template.CreatedBy;
            Principal from = PrincipalCache.GetPrincipal(fromID);
            CTemplateDataset[] dsTemplate = null;
            FieldLookupRelation[] rel = null;
            List<Principal> principals = GetAllPrincipals(template, args);

            foreach (Principal recipient in principals)
            {
                // The user who triggered the event is skipped.
                if (recipient.EntityID != args.PrincipalID)
                {
                    SetThreadSession(recipient);

                    // Both a delete and a recipient who is not working offline produce a
                    // deletion-style item, so only offline users get the full template data.
                    bool isMarkedForDelete = args.EventType == DistributionEventTypeEnum.Delete || !recipient.WorkOffline;
                    ABMailType type = GetABMailType(isMarkedForDelete, DocTypeEnum.Undefined);

                    // The template dataset is rebuilt per recipient under their session, because
                    // IsFavorite depends on who is asking.
                    dsTemplate = SelraNia.Server.Data.DataUtil.GetClientTemplateDataSet(
                        Entity.CreateList<Template>(template), ref rel);

                    if (dsTemplate == null || dsTemplate.Length == 0 || dsTemplate[0].Template == null || dsTemplate[0].Template.Count == 0)
                    {
                        service.WriteLogEntry(string.Format(EVENT_DISTRIBUTION_ERROR, EVENT_DISTRIBUTION_TEMPLATE, args.EntityID, recipient.EntityID), DistributionLogLevel.Warn);
                        continue;
                    }

                    bool isFavorite = dsTemplate[0].Template[0].IsFavorite;

                    // Non-favorites are skipped even though the recipient list may have come from
                    // the Custom mode list.
                    if (!isFavorite)
                    {
                        continue;
                    }

                    WdeMessage message = new WdeMessage(GetMessageAddress(recipient));
                    message.From = from.PrettyEmailAddress;
                    message.To.Add(recipient.PrettyEmailAddress);
                                        
                    if (isMarkedForDelete)
                    {
                        message.IsRead = true;
                        message.Subject = DELETED_OBJECT_SUBJECT;
                    }
                    else
                    {
                        message.Subject = dsTemplate[0].Template[0].Name;
                    }

                    bool sent = false;

                    // Only mailbox users get an item. For other users sent stays false and nothing
                    // is sent.
                    if (IsExchangeUser(recipient))
                    {
                        message.AddField("ABMID", (double)args.EntityID);
                        message.AddField("ABTYPE", (double)type);
                        message.AddField("TimeStamp", (double)template.Timestamp);
                        message.AddField("IsFavorite", isFavorite);

                        string abXml = EMPTY_ABXML_STRING;
                        if (!isMarkedForDelete)
                        {
                            foreach (CTemplateDataset.FieldsRow field in dsTemplate[0].Fields.Rows)
                            {
                                // Field properties are wrapped in CDATA so the embedded markup
                                // survives the dataset's XML serialization.
                                field.Properties = MakeXmlSafe(field.Properties);
                            }

                            abXml = dsTemplate[0].GetXml();
                        }
                        message.AddField("ABXML", abXml);
                        this.SetMessageFormsBasedAuth(message, recipient);
                        sent = ProceedWebDAVObject(message);
                    }

                    if (sent)
                    {
                        ++retVal;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sends an ad hoc alert described by a serialized AlertDetails in ExtendedProperties.
        /// Unreadable or invalid details are logged and reported as handled (true).
        /// </summary>
        private bool DistributeAlert(DistributionEventArgs args)
        {
            AlertDetails details;
            
            try
            {
                // The payload is read as UTF-8 bytes and deserialized from a stream by
                // ArgsFormatter.
                byte[] data = Encoding.UTF8.GetBytes(args.ExtendedProperties);

                using (MemoryStream stream = new MemoryStream(data))
                {
                    details = ArgsFormatter.Deserialze<AlertDetails>(stream);
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Failed to deserialize alert data.", DistributionLogLevel.Warn, e);
                return true;
            }

            try
            {
                details.Validate();                
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Alert details are not valid. AlertDetails:" + JSONHelper.ToJSONReadOnly(details, true), DistributionLogLevel.Warn, e);
                return true;
            }

            WdeEmail email = new WdeEmail(GetMessageAddress(null, false));

            
            
            // Under SMTP the alert's From is used as is, with an optional ReplyTo. On the WebDAV
            // path, From is blanked and moved into ReplyTo.
            if (useSmtp)
            {
                email.From = details.From;

                if (!String.IsNullOrEmpty(details.ReplyTo))
                {
                    email.ReplyTo = details.ReplyTo;
                } 
            }
            else
            {
                email.From = string.Empty;
                email.ReplyTo = details.From;
            }

            // Empty entries are dropped here, so "a,,b" gives two recipients.
            email.To.AddRange(details.To.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            if (details.CC != null)
            {
                email.CC.AddRange(details.CC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }

            email.Subject = details.Subject;
            string body = details.Body;

            if (body != null)
            {
                string bodyTemp = body.ToUpper();

                // Case-insensitive token replacement. The upper-cased copy finds each position and
                // both strings are edited at the same index. For example, "Hi [ab_recipient]!"
                // sent to users named Ann and Bob becomes "Hi Ann, Bob!".
                if (bodyTemp.Contains("[AB_RECIPIENT]"))
                {
                    string names = "";
                    string splitter = "";
                    foreach (string recipent in email.To)
                    {
                        // Addresses that do not resolve to a known principal are left out of the
                        // names list.
                        long uid = UserCommands.UserByEmail(recipent);
                        Principal p = PrincipalCache.GetPrincipal(uid);
                        if (p != null)
                        {
                            names += splitter + p.PrincipalName;
                            splitter = ", ";
                        }
                    }
                    while (bodyTemp.Contains("[AB_RECIPIENT]"))
                    {
                        int index = bodyTemp.IndexOf("[AB_RECIPIENT]");

                        bodyTemp = bodyTemp.Substring(0, index) + names + bodyTemp.Substring(index + ("[AB_RECIPIENT]").Length);
                        body = body.Substring(0, index) + names + body.Substring(index + ("[AB_RECIPIENT]").Length);
                    }
                }
            }

            email.Body = body;

            email.Charset = emailEncoding;
            email.FormsBasedAuth = formsBasedAuth;
            email.SubmissionUri = emailOutboxUri;

            foreach (AttachmentDetails attachment in details.Attachments)
            {
                email.AddAttachment(attachment.Name, attachment.Data);
            }

            // Copies are sent to delegates of virtual users before the original.
            this.ProceedVirtualDelegates(email);

            return ProceedWebDAVObject(email);
        }

        /// <summary>
        /// Sends reminder emails for a document that is still open. Closed documents and reminders
        /// that no plugin allows are treated as handled.
        /// </summary>
        private bool DistributeReminder(DistributionEventArgs args)
        {
            bool result = false;

            Doc document = DocCache.GetDoc(args.EntityID, true);

            if (document.Status == SelraNia.Common.Types.StatusEnum.Completed || document.Status == SelraNia.Common.Types.StatusEnum.Ended || document.Status == SelraNia.Common.Types.StatusEnum.Deleted)
            {
                return true;
            }

            if (!IsNotificationAllowed(args, NotificationType.Reminder, false))
            {
                return true;
            }

            Principal sender = PrincipalCache.GetPrincipal(document.CreatedBy);

            if (sender == null)
            {
                return true;
            }

            List<Principal> recipients = new List<Principal>();

            // When neither an acting principal nor an explicit first target is given,
            // CustomFieldToSend picks the audience: 2 means recipients, 3 means viewers, and any
            // other value names a custom field holding principal IDs.
            if (args.PrincipalID == 0 && args.PrincipalsToSend[0] == 0)
            {
                if (args.CustomFieldToSend == 2)
                {
                    recipients = SelraNia.Common.Entities.PrincipalCache.GetPrincipals(document.Recipients);
                }
                else if (args.CustomFieldToSend == 3)
                {
                    recipients = SelraNia.Common.Entities.PrincipalCache.GetPrincipals(document.Viewers);
                }
                else
                {
                    DocCustomFieldCollection dcf = document.DocCustomFields;

                    foreach (DocCustomField field in dcf)
                    {
                        if (field.FieldID == args.CustomFieldToSend)
                        {
                            // The field value is a comma-separated list of IDs, for example "5,7"
                            // giving principals 5 and 7. long.Parse throws on any non-numeric
                            // entry.
                            string[] prins = field.StringValue.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            long[] principalIDs = Array.ConvertAll<string, long>(prins, new Converter<string, long>(long.Parse));
                            recipients = SelraNia.Common.Entities.PrincipalCache.GetPrincipals(principalIDs);
                        }
                    }
                }
            }
            else
            {
                recipients = PrincipalCache.GetPrincipals(args.PrincipalsToSend);
            }

            List<bool> sendResults = new List<bool>(recipients.Count);

            foreach (Principal p in recipients)
            {
                if (p.IsGroup())
                {
                    Log.GetLog().Info("Distribution canceled reminder to group: " + p.EntityID);
                    continue;
                }

                // Groups are skipped and do not add a result.
                sendResults.Add(SendReminderEmail(args.PrincipalID, document, p, sender));
            }
            // True when at least one reminder went out. An empty audience, or one made only of
            // groups, gives false.
            result = sendResults.Contains(true);

            return result;
        }

        /// <summary>
        /// Builds and sends one reminder. A document the recipient cannot see, or has rejected,
        /// deleted or ended, returns true without sending.
        /// </summary>
        private bool SendReminderEmail(long accountID, Doc document, Principal recipient, Principal sender)
        {
            // An accountID of 0 means the recipient acts for themselves, so the session uses the
            // recipient's own ID.
            SetThreadSession((accountID == 0 ? recipient.EntityID : accountID), recipient);

            if (document != null && document.CanViewDoc && !document.HideFromCurrentDelegate && !document.HideFromCurrentRecipientDelegate &&
                document.UserStatus(recipient.EntityID) != SelraNia.Common.Types.StatusEnum.UserRejected && 
                document.UserStatus(recipient.EntityID) != SelraNia.Common.Types.StatusEnum.UserDeleted && 
                document.UserStatus(recipient.EntityID) != SelraNia.Common.Types.StatusEnum.UserEnded)
            {
                CDocDataSet cDocDS = SelraNia.Server.Data.DataUtil.ConvertToClientDocDataSet(document, ClientDataSetOptions.Default);

                string body = GetMessageBody(cDocDS, recipient);
                // This overload passes the None event, so the title uses the no-type captions and
                // no welcome line is added.
                string emailHeader = GetEmailHeader(recipient, cDocDS.Docs[0], accountID);

                if (!string.IsNullOrEmpty(emailHeader))
                {
                    body = body.Replace("<!--HEADER-->", emailHeader);
                }
                if (!string.IsNullOrEmpty(externalFooter))
                {
                    body = body.Replace("<!--FOOTER-->", externalFooter);
                }

                WdeEmail email = new WdeEmail(GetMessageAddress(null, false));

                if (useSmtp)
                {
                    email.From = sender.PrettyEmailAddress;
                }
                else
                {
                    email.From = string.Empty;
                    email.ReplyTo = sender.PrettyEmailAddress;
                }

                email.To.Add(recipient.PrettyEmailAddress);
                email.Subject = FormatEmailSubject(reminderSubjectFormat, document, sender);
                email.Body = body;
                email.Charset = emailEncoding;
                // Every reminder is sent with high importance.
                email.Importance = MailImportance.High;
                email.FormsBasedAuth = formsBasedAuth;
                email.SubmissionUri = emailOutboxUri;

                PrincipalItem principal_PB = DashboardModal.Modal.GetPrincipal(accountID, false, false);
                bool addExternalReplyLinks = ExternalReplyEmailExists &&
                    (LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyBasic.ToString().ToLower(), principal_PB.SubDomainID) ||
                    LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyAdvanced.ToString().ToLower(), principal_PB.SubDomainID));

                if (addExternalReplyLinks)
                {
                    if (!string.IsNullOrEmpty(externalSubjectFormat))
                    {
                        GatewaySession session = new GatewaySession(recipient.EntityID, document.EntityID);
                        email.Subject = externalSubjectFormat.Replace("[subject]", email.Subject);
                        email.Subject = email.Subject.Replace("[session]", session.ToString());
                        email.Body = string.Format("<!--{0}-->\r\n", session) + email.Body;

                        if (externalUseReplyTo)
                        {
                            email.ReplyTo = externalReplyEmail;
                        }
                    }
                }

                // The prefix and suffix are applied after the external subject wrapping, so they
                // surround the whole wrapped subject.
                email.Subject = AddMailPrefixSuffix(cDocDS, email.Subject);
                ProceedVirtualDelegates(email);

                // Sent as an item notification, so MailSuffix is not appended.
                return ProceedWebDAVObject(email, true);

            }

            return true;
        }

        /// <summary>
        /// Checks every To and then every CC address for virtual users whose delegates must receive
        /// a copy.
        /// </summary>
        private void ProceedVirtualDelegates(WdeEmail email)
        {
            foreach (string to in email.To)
            {
                this.ProceedVirtualDelegateEmail(email, to, true);
            }
            foreach (string cc in email.CC)
            {
                this.ProceedVirtualDelegateEmail(email, cc, false);
            }
        }

        /// <summary>
        /// Resolves the address to a principal and, when it is virtual, sends a copy to each
        /// delegate whose options include ShowActionItemsInDelegatesMailbox. The copy keeps the
        /// original's field values.
        /// </summary>
        private void ProceedVirtualDelegateEmail(WdeEmail e, string address, bool isTo)
        {
            service.WriteLogEntry("Entering ProceedVirtualDelegateEmail, address is: " + address, DistributionLogLevel.Debug);
            long pid = UserCommands.UserByEmail(address);
            PrincipalItem pi = DashboardModal.Modal.GetPrincipal(pid, false, false);
            if (pi != null)
            {
                if (pi.IsVirtual)
                {
                    service.WriteLogEntry("Principal IsVirtual, ID: " + pid, DistributionLogLevel.Debug);
                    foreach (DelegateItem di in pi.MyDelegates)
                    {
                        EmailNotificationOptionsEnum en = DashboardModal.Modal.getDelegateNotificationOptions(di.ID, pid);
                        if ((en & EmailNotificationOptionsEnum.ShowActionItemsInDelegatesMailbox) != 0)
                        {
                            Principal p = PrincipalCache.GetPrincipal(di.ID);
                            WdeEmail dEmail = new WdeEmail(e.Address);
                            dEmail.Attachments = e.Attachments;
                            dEmail.Charset = e.Charset;
                            dEmail.FlagExpire = e.FlagExpire;
                            dEmail.FlagStatus = e.FlagStatus;
                            dEmail.FormsBasedAuth = e.FormsBasedAuth;
                            dEmail.From = e.From;
                            dEmail.Importance = e.Importance;
                            dEmail.IsRead = e.IsRead;
                            dEmail.Properties = e.Properties;
                            dEmail.ReminderSet = e.ReminderSet;
                            dEmail.ReminderTime = e.ReminderTime;
                            dEmail.ReplyTo = e.ReplyTo;
                            dEmail.Sensitivity = e.Sensitivity;
                            dEmail.Subject = e.Subject;
                            dEmail.SubmissionUri = e.SubmissionUri;
                            // A one-line delegate notice goes in front of the body: right-to-left
                            // with localized text for he-IL interfaces, and left-to-right in
                            // English otherwise.
                            dEmail.Body = "<div style=\"direction:" + (p.Interface == "he-IL" ? "rtl;\">הנך מכותב כנציג להודעת דוא\"ל זו" : "ltr;\">You are subscribed as a delegate to this email") + "</div>" + e.Body;
                            // The delegate takes the same slot (To or CC) that the virtual user
                            // held in the original mail.
                            if (isTo)
                            {
                                dEmail.To = new List<string> { p.EmailPrimary };
                                dEmail.CC = new List<string>();
                            }
                            else
                            {
                                dEmail.To = new List<string>();
                                dEmail.CC = new List<string> { p.EmailPrimary };
                            }
                            service.WriteLogEntry("Send Email, DelegetID: " + di.ID + ", Address: " + p.EmailPrimary, DistributionLogLevel.Debug);
                            // The result of each delegate send is ignored and does not affect the
                            // original mail.
                            ProceedWebDAVObject(dEmail);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends Mail
        /// </summary>
        /// <param name="obj">webdav object to be sent</param>
        /// <param name="isItemNotification">sent true if its notification for new item false if its regular mail</param>
        /// <returns>true if mail sent successfully</returns>
        private bool ProceedWebDAVObject(IWdeObject obj, bool isItemNotification = false)
        {
            try
            {
                // Non-notification messages get MailSuffix appended. For example, subject "Report"
                // with suffix "(x)" becomes "Report (x)", and an empty suffix leaves a trailing
                // space.
                if (!isItemNotification && obj is WdeMessage)
                {
                    WdeMessage message = (obj as WdeMessage);
                    message.Subject = message.Subject + " " + this.MailSuffix;

                    if (workAsynchronously)
                    {
                        return ProceedWebDAVObjectAsync(message);
                    }
                    else
                    {
                        return ProceedWebDAVObjectSync(message);
                    }
                    

                }
                // Asynchronous mode only queues the item, so a true result there means queued, not
                // delivered.
                if (workAsynchronously)
                {
                    return ProceedWebDAVObjectAsync(obj);
                }
                else
                {
                    return ProceedWebDAVObjectSync(obj);
                }
            }
            catch (Exception e)
            {
                service.WriteLogEntry("WebDAVDistributor.ProceedWebDAVObject", DistributionLogLevel.Warn, e);
                return false;

            }
        }

        /// <summary>
        /// Delivers one item. Under SMTP it converts the item to a MailMessage and sends it.
        /// Otherwise emails go through WdeSession.SendEmail and other messages through
        /// WdeSession.CreateMessage.
        /// </summary>
        private bool ProceedWebDAVObjectSync(IWdeObject obj)
        {
            bool result;
            
            if (useSmtp)
            {
                WdeMessage msg = (WdeMessage)obj;
                string strSubject = msg.Subject;

                if (strSubject != null)
                {
                    // Line breaks are flattened first, so a session token split across lines is
                    // still found and the SMTP subject stays on one line.
                    strSubject = strSubject.Replace("\r\n", " ");
                    strSubject = strSubject.Replace("\r", "");
                    strSubject = strSubject.Replace("\n", "");

                    // Looks for a session token between " (U" and the next "C", split on "I" into
                    // user and document. For example, "Task (U12I345C…" gives user 12 and document
                    // 345. A token at position 0 is not recognized.
                    int sessionStart = strSubject.IndexOf(" (U");
                    if (sessionStart > 0)
                    {
                        int sessionEnd = strSubject.IndexOf("C", sessionStart);
                        sessionStart += " (U".Length;
                        if (sessionEnd >= sessionStart)
                        {
                            string sessionIDs = strSubject.Substring(sessionStart, sessionEnd - sessionStart);
                            string[] idParts = sessionIDs.Split(new string[] { "I" }, StringSplitOptions.None);
                            long docID, userID;
                            if (idParts.Length == 2 && long.TryParse(idParts[1], out docID) && long.TryParse(idParts[0], out userID))
                            {
                                if (this.sendEmailDic.ContainsKey(docID) && this.sendEmailDic[docID].ContainsKey(userID))
                                {
                                    // A second mail for the same document and user within 10
                                    // minutes is skipped and reported as success. The timestamp is
                                    // refreshed even then, so a steady stream of mails keeps being
                                    // suppressed.
                                    if ((DateTime.Now - this.sendEmailDic[docID][userID]).TotalMinutes <= 10)
                                    {
                                        this.sendEmailDic[docID][userID] = DateTime.Now;
                                        Log.GetLog().DebugFormat("EMail is not sent due duplication userID: {0} DocID: {1}", userID, docID);
                                        return true;
                                    }
                                    else
                                    {
                                        this.sendEmailDic[docID][userID] = DateTime.Now;
                                    }
                                }
                                else
                                {
                                    if (!this.sendEmailDic.ContainsKey(docID))
                                        this.sendEmailDic.Add(docID, new Dictionary<long, DateTime>());
                                    this.sendEmailDic[docID].Add(userID, DateTime.Now);
                                }
                            }
                        }
                    }
                }

                MailMessage message = new MailMessage();

                if(string.IsNullOrEmpty(msg.From))
                {                        
                    Log.DistributionLog.Error("Message from is empty!!! " + (msg.From == null ? "null" : msg.From));
                }

                // Passes throwIfEmpty false, so an empty sender becomes a fixed placeholder
                // address instead of an error.
                message.From = CreateMailAddress(msg.From, false);

                // In a test environment, every To address is replaced by the configured system
                // address and CC is not copied.
                if (Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("IsTestEnviorment", false))
                {
                    Log.GetLog().Info("Changed alert recipients from " + string.Join(",", msg.To) + " to system Email!");
                    message.To.Add(Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("SystemEmail", ""));
                }
                else
                {
                    foreach (var r in msg.To)
                    {
                        if (string.IsNullOrEmpty(r))
                        {
                            Log.DistributionLog.Error("Message To is empty!!! " + (r == null ? "null" : r));
                            Log.DistributionLog.Error("To list: " + string.Join(",", msg.To.Select(s => s == null ? "null" : s.ToString())));
                        }
                        // Empty To or CC entries are logged, then CreateMailAddress throws for
                        // them. The exception reaches the caller's catch and the mail is not sent.
                        message.To.Add(CreateMailAddress(r));
                    }

                    foreach (var r in msg.CC)
                    {
                        if (string.IsNullOrEmpty(r))
                        {
                            Log.DistributionLog.Error("Message CC is empty!!! " + (r == null ? "null" : r));
                            Log.DistributionLog.Error("CC list: " + string.Join(",", msg.CC.Select(s => s == null ? "null" : s.ToString())));
                        }
                        message.CC.Add(CreateMailAddress(r));
                    }
                }

                // Typographic double and single quotes in the subject are replaced with plain
                // ASCII quotes.
                message.Subject = strSubject.Replace("”", "\"").Replace("’", "'");
                CommonValidator.ValidateSubjectLimit(ref message, this.smtpSubjectLimit);
                setMessageBody(ref message, msg);
                // Maps high and low importance to the matching priority, and anything else to
                // Normal.
                message.Priority = msg.Importance == MailImportance.High ? MailPriority.High : msg.Importance == MailImportance.Low ? MailPriority.Low : MailPriority.Normal;

                if (obj is WdeEmail)
                {
                    WdeEmail e = (WdeEmail)obj;
                    // ReplyTo is set only when it differs from the sender. The configured external
                    // reply address gets the configured display name.
                    if (!String.IsNullOrEmpty(e.ReplyTo) && !message.From.Address.Equals(e.ReplyTo))
                    {
                        if (e.ReplyTo.Equals(externalReplyEmail) && !string.IsNullOrEmpty(externalReplyName))
                        {
                            message.ReplyTo = new System.Net.Mail.MailAddress(e.ReplyTo, externalReplyName);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(e.ReplyTo))
                            {
                                Log.DistributionLog.Error("Message ReplyTo is empty!!! " + (e.ReplyTo == null ? "null" : e.ReplyTo));
                            }
                            message.ReplyTo = CreateMailAddress(e.ReplyTo);
                        }
                    }
                }

                // Uses UTF-8 when no encoding is configured. Encoding.GetEncoding throws for an
                // unknown name, so a misspelt setting fails every SMTP send.
                message.SubjectEncoding = string.IsNullOrEmpty(emailEncoding) ? Encoding.UTF8 : Encoding.GetEncoding(emailEncoding);
                message.BodyEncoding = message.SubjectEncoding;
                // When setMessageBody moved the HTML into an alternate view, Body is still empty
                // here, so IsBodyHtml ends up false and the HTML is carried only by that view.
                message.IsBodyHtml = IsTextHtml(message.Body);

                int attachmentsCount = message.Attachments != null ? message.Attachments.Count : 0;
                Log.DistributionLog.Debug("Adding " + attachmentsCount + " attachments to the mail");

                foreach (WdeAttachment attachment in msg.Attachments)
                {
                    try
                    {
                        // Each attachment is added on its own, so one bad attachment is logged and
                        // the rest are still attached.
                        message.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment.Data), attachment.Name));
                    }
                    catch (Exception)
                    {
                        Log.DistributionLog.Error("Failed adding attachment " + (attachment != null ? attachment.Name : "NULL") + " to notification " + message.Subject);
                    }
                }

                if (!string.IsNullOrEmpty(smtpSenderEmailAddress))
                {
                    // InsteadOf sends from the configured address, keeps the original display name
                    // (or the original address when there is none), and keeps the original sender
                    // as ReplyTo if none is set. OnBehalfOf keeps From and sets the Sender header.
                    // None changes nothing.
                    switch (this.smtpSenderOptions)
                    {
                        case SmtpSenderOptions.InsteadOf:
                            if (message.ReplyTo == null)
                                message.ReplyTo = new System.Net.Mail.MailAddress(message.From.Address, message.From.DisplayName);
                            message.From = new System.Net.Mail.MailAddress(this.smtpSenderEmailAddress, String.IsNullOrEmpty(message.From.DisplayName) ? message.From.Address : message.From.DisplayName);
                            break;
                        case SmtpSenderOptions.OnBehalfOf:
                            message.Sender = new System.Net.Mail.MailAddress(smtpSenderEmailAddress, smtpSenderDisplayName);
                            break;
                    }
                }

                LogOutgoingMessage(msg);

                // These checks only log; sending goes ahead either way.
                if (message == null || message.From == null || message.From.Address == null)
                {
                    Log.DistributionLog.Error("From is null");
                }
                else if (message.From.Address.ToLower().Contains("dont@reply"))
                {
                    Log.DistributionLog.Error("From is dont@reply");
                }

                try
                {
                    // A send failure is logged with the sender and recipients and returns false.
                    // The message is disposed in both cases.
                    smtpClient.Send(message);
                    result = true;
                }
                catch (Exception e)
                {
                    service.WriteLogEntry(string.Format("Failed to send SMTP mail from {0} to {1}.", message.From, message.To), DistributionLogLevel.Error, e);
                    result = false;
                }
                message.Dispose();
            }
            else if (obj is WdeEmail)
            {
                result = wdeSession.SendEmail((WdeEmail)obj, false);
            }
            else if (obj is WdeMessage)
            {
                result = wdeSession.CreateMessage((WdeMessage)obj);
            }
            else
            {
                throw new NotSupportedException(obj.GetType().ToString());
            }

            return result;
        }

        /// <summary>
        /// Turns base64 images embedded in the HTML body into CID-linked resources of an HTML
        /// alternate view. When none are found, or any step fails, the original body is used as is.
        /// </summary>
        private void setMessageBody(ref System.Net.Mail.MailMessage mail, WdeMessage message)
        {
        #region Explanations
        /*
         * Images within the body given as base64 data are replaced with CID link to the image embeded in message.
         * 
         * Current Known Problems:
         * We do not support setting alt tags from the HTML, should not be a problem but it may set off some alarms on spam filters
         * 
         * "<IMG" and "data:image"
         * will be mostly found on images copied from the web
         * 
         * "<img" and " src=\"cid:"
         * will be mostly found on image captured from the camera, snipping tool or print screen
        */
        #endregion
            int idx = 0;
            // img holds the tag in progress, so the catch block can log which image failed.
            string img = string.Empty;
            string body = message.Body;
            string imgTagStart = "<IMG";
            List<LinkedResource> inlineImages = new List<LinkedResource>();
            try
            {
                if ( message.Body.Contains("data:image") )
                {
                    // The body is split on the uppercase tag first. Only when that finds no tag is
                    // the lowercase form tried, so a body mixing both cases has only the uppercase
                    // tags converted.
                    string[] imgParts = message.Body.Split(new string[] { imgTagStart }, StringSplitOptions.None);
                    if (imgParts.Length <= 1)
                    {
                        imgTagStart = "<img";
                        imgParts = message.Body.Split(new string[] { imgTagStart }, StringSplitOptions.None);
                    }
                    if (imgParts.Length > 1)
                    {
                        string imgsrc = string.Empty;

                        for (int i = 1; i < imgParts.Length; i++)
                        {
                            string imgtag = imgTagStart + imgParts[i];

                            // Each tag is cut at its first ">". A tag without ">" is left
                            // untouched.
                            int iendImgTag = imgtag.IndexOf(">");

                            if (iendImgTag > 0)
                            {
                                img = imgtag.Substring(0, iendImgTag) + ">";
                                // The data starts after "base64," and ends at the next quote. For
                                // example, src="data:image/png;base64,AAAA" gives the data AAAA
                                // and, from the text between "image/" and "base64", the type
                                // image/png once ";" is removed.
                                int base64Start = img.IndexOf("base64,") + 7;
                                string imgsrc64 = img.Substring(base64Start, img.Length - base64Start - 2);
                                imgsrc64 = img.Substring(base64Start, imgsrc64.IndexOf("\""));
                                byte[] imageBytes = Convert.FromBase64String(imgsrc64);
                                string imgtype = img.Substring(img.IndexOf("image/"), img.IndexOf("base64") - img.IndexOf("image/"));

                                LinkedResource inLineImage = new LinkedResource(new MemoryStream(imageBytes), imgtype.Replace(";", "").Trim());
                                // Content IDs are image0, image1 and so on, in tag order. The
                                // whole original tag is replaced by an img tag pointing at the
                                // matching CID.
                                inLineImage.ContentId = "image" + idx++;
                                inLineImage.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                                body = body.Replace(img, "<img alt=\"\" src =\"cid:" + inLineImage.ContentId + "\" />");
                                inlineImages.Add(inLineImage);
                            }
                        }

                        if (inlineImages.Count > 0)
                        {
                            AlternateView htmlBody = AlternateView.CreateAlternateViewFromString(body, null, System.Net.Mime.MediaTypeNames.Text.Html);
                            for (int i = 0; i < inlineImages.Count; i++)
                                htmlBody.LinkedResources.Add(inlineImages[i]);

                            mail.AlternateViews.Add(htmlBody);
                            Log.GetLog().Debug("Changed " + idx + " images from base64 to CID for email preview purposes");
                            // Returning here leaves mail.Body unset, so the alternate view alone
                            // carries the HTML.
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On any failure the images converted so far are dropped and the plain body is
                // used.
                Log.GetLog().Error("Failed changing image " + idx + " from base64 to CID for email preview purposes, image: " + img);
            }

            mail.Body = message.Body;
        }

        /// <summary>
        /// Queues the item under the queue lock, then signals the worker. The returned value is the
        /// result of the Set call, not of any delivery.
        /// </summary>
        private bool ProceedWebDAVObjectAsync(IWdeObject obj)
        {
            lock (wdeQueue)
            {
                wdeQueue.Enqueue(obj);
                service.WriteLogEntry(string.Format(EVENT_QUEUE_ENQUEUED, wdeQueue.Count - 1, wdeQueue.Count), DistributionLogLevel.Debug);
            }

            return wdeReset.Set();
        }

        /// <summary>
        /// Worker loop, started by Initialize. It runs until Finish aborts the thread, handling one
        /// queued item at a time through ProceedWebDAVObjectSync.
        /// </summary>
        private void DoAsyncWork(object data)
        {
            while (true)
            {
                IWdeObject obj;

                lock (wdeQueue)
                {
                    obj = wdeQueue.Count == 0 ? null : wdeQueue.Dequeue();
                    // The event is reset while the lock is held, so an enqueue that follows this
                    // empty check can only signal after the reset, and the WaitOne below wakes for
                    // it.
                    if (obj == null) wdeReset.Reset();
                }

                if (obj == null)
                {
                    service.WriteLogEntry(EVENT_QUEUE_EMPTY, DistributionLogLevel.Debug);
                    wdeReset.WaitOne();
                    continue;
                }

                service.WriteLogEntry(string.Format(EVENT_QUEUE_DEQUEUED, wdeQueue.Count, wdeQueue.Count + 1), DistributionLogLevel.Debug);

                try
                {
                    // A false result is logged only on the WebDAV path; SMTP failures were already
                    // logged inside the send. Exceptions are logged, and the loop moves on to the
                    // next item.
                    if (!ProceedWebDAVObjectSync(obj) && !useSmtp)
                    {
                        service.WriteLogEntry(string.Format("WebDAV operation failed at {0}. See WebDAV log for more information.", obj.Address), DistributionLogLevel.Warn);
                    }
                }
                catch (Exception e)
                {
                    service.WriteLogEntry(e.Message, DistributionLogLevel.Error, e);
                }

                // Forces a full garbage collection after every item.
                GC.Collect();
            }
        }

        private ABMailType GetABMailType(DistributionEventTypeEnum eventType, DocTypeEnum docType)
        {
            return GetABMailType(eventType == DistributionEventTypeEnum.Delete, docType);
        }

        /// <summary>
        /// Deletes of generic documents map to ConfirmDeletion and every other delete maps to
        /// ActionItemConfirmDeletion. Otherwise each document type has its own mail type, and
        /// unknown types map to NotApplicable. Templates pass Undefined, so only their deletes get
        /// a specific type.
        /// </summary>
        private ABMailType GetABMailType(bool isMarkedForDelete, DocTypeEnum docType)
        {
            ABMailType type;

            if (isMarkedForDelete)
            {
                type = docType == DocTypeEnum.Generic ? ABMailType.ConfirmDeletion : ABMailType.ActionItemConfirmDeletion;
            }
            else
            {
                switch (docType)
                {
                    case DocTypeEnum.Task:
                        type = ABMailType.ActionItem;
                        break;

                    case DocTypeEnum.Decision:
                        type = ABMailType.Decision;
                        break;

                    case DocTypeEnum.Meeting:
                        type = ABMailType.Meeting;
                        break;

                    case DocTypeEnum.Generic:
                        type = ABMailType.Notification;
                        break;

                    default:
                        type = ABMailType.NotApplicable;
                        break;
                }
            }

            return type;
        }
        
        private string GetMessageAddress(Principal principal)
        {
            return GetMessageAddress(principal, true);
        }

        /// <summary>
        /// A new reference is made on every call, so each item gets its own URI. Under SMTP the
        /// fixed TEMP_URI placeholder is returned instead.
        /// </summary>
        private string GetMessageAddress(Principal principal, bool abItem)
        {
            string address;
            string reference = GuidHelper.CreateReference();

            if (useSmtp)
            {
                return TEMP_URI;
            }

            // With abItem false, the && skips IsExchangeUser, so a null principal is allowed on
            // the drafts path.
            if (abItem && IsExchangeUser(principal))
            {
                if (useDBMailboxURI)
                {
                    // From the database mask: mailboxURI/folderName/reference.eml. From the
                    // configuration mask: exchangeUri/nicknameOrEmail/folderName/reference.eml,
                    // with the nickname used only when wdeUseMailNickname is on.
                    address = string.Format(dbMessageUriMask, principal.MailboxURI, reference);
                }
                else
                {
                    address = string.Format(iniMessageUriMask, useMailNickname ? principal.MailNickname : principal.EmailPrimary, reference);
                }
            }
            else
            {
                address = string.Format(draftsFolderUriMask, reference);
            }

            return address;
        }

        /// <summary>
        /// When mailbox URIs come from the database, forms authentication follows the recipient's
        /// own server details. Otherwise the global setting applies.
        /// </summary>
        private void SetMessageFormsBasedAuth(IWdeObject message, Principal principal)
        {
            if (useDBMailboxURI)
            {
                message.FormsBasedAuth = SelraNia.Server.Logic.ExchangeLogic.GetExchangeDetails(principal.ExchangeAddress).FormsBasedAuth;
            }
            else
            {
                message.FormsBasedAuth = formsBasedAuth;
            }
        }

        /// <summary>
        /// An item is marked private when the document's privacy flags hide sharing users from this
        /// kind of reader: the initiator when sender and recipient are the same, other recipients
        /// otherwise.
        /// </summary>
        private OlSensitivity GetMessageSensitivity(Principal sender, Principal recipient, Doc document)
        {
            OlSensitivity result = OlSensitivity.olNormal;

            if (recipient.EntityID == sender.EntityID)
            {
                if ((document.DelegatePrivacy & DelegatePrivacyEnum.HideSharingUserlFromInitiator) > 0)
                {
                    result = OlSensitivity.olPrivate;
                }
            }
            else
            {
                if ((document.DelegatePrivacy & DelegatePrivacyEnum.HideSharingUserlFromRecipients) > 0)
                {
                    result = OlSensitivity.olPrivate;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills folderUriMask with the principal's primary email address.
        /// </summary>
        private string GetFolderAddress(Principal principal)
        {
            return string.Format(folderUriMask, principal.EmailPrimary);
        }
        
        /// <summary>
        /// The true argument to Obsolete makes any call to this method a compile-time error.
        /// </summary>
        [Obsolete("Use GetMessageAddress instead of GetEmailAddress.", true)]
        private string GetEmailAddress(string address)
        {
            Uri uri = new Uri(address);
            return emailDraftsUri + "/" + uri.Segments[uri.Segments.GetUpperBound(0)];
        }

        private MailImportance GetEmailImportance(int priority)
        {
            return GetEmailImportance((PriorityEnum)priority);
        }

        /// <summary>
        /// Medium and any unknown priority both map to Normal importance.
        /// </summary>
        private MailImportance GetEmailImportance(PriorityEnum priority)
        {
            MailImportance importance;

            switch (priority)
            {
                case PriorityEnum.High:
                    importance = MailImportance.High;
                    break;

                case PriorityEnum.Medium:
                    importance = MailImportance.Normal;
                    break;

                case PriorityEnum.Low:
                    importance = MailImportance.Low;
                    break;

                default:
                    importance = MailImportance.Normal;
                    break;
            }

            return importance;
        }

        /// <summary>
        /// Replaces the tokens [id], [subject], [sender], [event], [type] and [status] in the
        /// format. For example, "[type] #[id]: [subject]" for task 42 "Budget" gives "Task #42:
        /// Budget". An empty format gives the plain document subject.
        /// </summary>
        private string FormatEmailSubject(string format, Doc doc, Principal principal)
        {
            string subject;

            if (string.IsNullOrEmpty(format))
            {
                subject = doc.Subject;
            }
            else
            {
                StringBuilder sb = new StringBuilder(format);
                // StringBuilder.Replace is case-sensitive, so [ID] is not replaced. The event,
                // type and status names are looked up even when their tokens are absent from the
                // format.
                sb.Replace("[id]", doc.EntityID.ToString());
                sb.Replace("[subject]", doc.Subject);
                sb.Replace("[sender]", principal.PrincipalName);
                sb.Replace("[event]", this.GetDocEventName(doc));
                sb.Replace("[type]", this.GetDocTypeName(doc));
                sb.Replace("[status]", this.GetDocStatusName(doc));

                subject = sb.ToString();
            }

            return subject;
        }

        /// <summary>
        /// Built-in types use the resource string named after the enum value. Items with a custom
        /// template use the template's name.
        /// </summary>
        private string GetDocTypeName(Doc doc)
        {
            string result;
            if (doc.CustomTemplateID == 0)
            {
                result = SelraNia.Shared.Resources.Enums.DocTypeEnum.ResourceManager.GetString(doc.DocType.ToString());
            }
            else
            {
                result = TemplateCache.GetTemplate(doc.CustomTemplateID).Name;
            }
            return result;
        }

        /// <summary>
        /// The culture comes from the current thread, which SetThreadSession sets per recipient.
        /// Hebrew puts the type before the status, and other languages put the status first.
        /// </summary>
        private string GetDocEventName(Doc doc)
        {
            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            string format = culture.Equals("he", StringComparison.InvariantCultureIgnoreCase) ? "{1} {0}" : "{0} {1}";            
            return string.Format(format, this.GetDocStatusName(doc), this.GetDocTypeName(doc));
        }

        private string GetDocStatusName(Doc doc)
        {
            // ResourceManager.GetString returns null when there is no resource with that name,
            // which would leave an empty token value in the subject.
            return SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(doc.Status.ToString());
        }

        /// <summary>
        /// Renders the HTML body for one user. It throws for groups, uses the thin preview when
        /// thin-client mode applies, and otherwise renders a full preview. Template separators are
        /// rebuilt and rule-hidden fields are removed.
        /// </summary>
        private string GetMessageBody(CDocDataSet doc, Principal principal)
        {
            if (principal.IsGroup())
            {
                throw new Exception("Cannot send notification to group!!!");
            }

            User user = (User)principal;
            PrincipalItem loggedPrincipal = PrincipalInfo.GetPrincipal(false, false);
            string body = string.Empty;

            if (thinClient || doc.IsServerThinClient(ThinClientServer))
            {
                body = CDocPreview.HostPreviewThin(doc, user.HasWebAccess, principal.EntityID, PreviewHost.Notification);
            }
            else
            {
                CDocPreview preview = new CDocPreview();
                preview.Host = PreviewHost.Notification;

                // Users with web access get previews tied to their user ID and without attachment
                // links.
                if (user.HasWebAccess)
                {
                    preview.UserID = principal.EntityID;
                    preview.ShowAttachmentLink = false;
                }

                // Mailbox users get a compact preview capped at the configured number of
                // activities and custom-field rows, with no status table and no "more" link.
                if (user.UserType == UserTypesEnum.ExchangeUser)
                {
                    preview.TopLatestActivities = maxNotificationsActivities;
                    preview.TopAdditionalDetails = showCustomFieldsInNotifications;
                    preview.TopUserStatus = 0;
                    preview.ShowMoreLink = false;
                }

                try
                {
                    PrincipalInfo.IsApplicationAdministrator = true;
                    List<string> hiddenFieldsDueInRules = new List<string>();
                    List<DocCustomField> docCustomFields = new List<DocCustomField>();

                    Item item = WebModal.Modal.GetItem(principal.EntityID, doc.PrimaryDoc.DocID, true, -1, false, null, null, true);

                    List<Field> seperatorFields = new List<Field>();
                    List<string> seperatorDivs = new List<string>();

                    string languageCode = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                    string dir = languageCode.Equals("he", StringComparison.InvariantCultureIgnoreCase) ? "rtl" : "ltr";

                    if (item != null && item.Template.ID > 0)
                    {
                        FullTemplate template = TemplateModal.Modal.GetCachedTemplate(principal.EntityID, item.Template.ID, false);
                        hiddenFieldsDueInRules = RulesHelper.Instance.GetHiddenFields(principal.EntityID, RuleActions.View.ToString(), item, template);
                        
                        // A separator is a group-type template field whose Extra text starts with
                        // ABSeperator. Without any separator, the custom-field rows are rendered
                        // unchanged.
                        seperatorFields = template.Fields.Where(f => f.DataType == (int)FieldTypeEnum.Group && f.Extra.StartsWith("ABSeperator")).ToList();

                        if (seperatorFields.Count() > 0)
                        {
                            List<SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsRow> customFieldRowsToRemove = new List<SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsRow>();
                            Dictionary<long, Object[]> removedRowValues = new Dictionary<long, Object[]>();
                           
                            foreach (SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsRow row in doc.CustomFields)
                            {
                                FieldsRelation relation = template.FieldRelations.FirstOrDefault(f => f.FieldID == row.FieldID);
                                if (relation != null)
                                {
                                    // Condition and requirement rows are taken out and kept by
                                    // field ID, then re-added in the template's relation order, so
                                    // that separators land between the right fields.
                                    if (relation.Usage == (int)FieldUsageEnum.ItemCondition || relation.Usage == (int)FieldUsageEnum.ItemRequirement)
                                    {
                                        customFieldRowsToRemove.Add(row);
                                        object[] rowArr = new object[11]{ row["DocID"], row["FieldID"], row["PrincipalID"], row["StringValue"], row["IntValue"],
                            row["FloatValue"], row["DateValue"], row["FieldName"], row["FieldDisplayString"], row["FieldUsage"], row["FieldDataType"]};
                               
                                        if (!removedRowValues.ContainsKey(row.FieldID))
                                        {
                                            removedRowValues.Add(row.FieldID, rowArr);
                                        }
                                    }
                                }
                            }
                            foreach (SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsRow row in customFieldRowsToRemove)
                            {
                                doc.CustomFields.Rows.Remove(row);
                            }
                            SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsDataTable cf = new SelraNia.Common.ClientDataSets.CDocDataSet.CustomFieldsDataTable();
                            bool separatorHidden = false;
                            foreach (FieldsRelation field in template.FieldRelations.Where(f => f.Usage == (int)FieldUsageEnum.ItemCondition || f.Usage == (int)FieldUsageEnum.ItemRequirement))
                            {
                                Field currentFieldInfo = template.Fields.FirstOrDefault(f => f.FieldID == field.FieldID);
                                int rowsBefore = doc.CustomFields.Count;
                                if (removedRowValues.ContainsKey(field.FieldID))
                                {
                                    // Once a separator is rule-hidden, each re-added field after
                                    // it is hidden as well, until the next separator resets the
                                    // flag.
                                    if (separatorHidden)
                                    {
                                        hiddenFieldsDueInRules.Add(field.FieldID.ToString());
                                    }

                                    doc.CustomFields.Rows.Add(removedRowValues[field.FieldID]);
                                }
                                else
                                {
                                    FieldDefaults fieldDefault = template.FieldDefaults.FirstOrDefault(f => f.CustomFieldID == field.FieldID);
                                    if (currentFieldInfo != null && currentFieldInfo.DataType == (int)FieldTypeEnum.Group && currentFieldInfo.Extra.StartsWith("ABSeperator"))
                                    {
                                        separatorHidden = false;

                                        if (hiddenFieldsDueInRules.Contains(field.FieldID.ToString()))
                                        {
                                            separatorHidden = true;
                                        }

                                        // The mode is the text after the first "_" in Extra. "2"
                                        // puts the text above a rule, "3" puts it between two
                                        // rules, and anything else puts the rule first. An Extra
                                        // without "_" throws, and the catch falls back to a plain
                                        // render.
                                        string separatorMode = currentFieldInfo.Extra.Split(new string[] { "_" }, StringSplitOptions.None)[1];
                                        string value = (fieldDefault != null) ? fieldDefault.Value : string.Empty;
                                        string lineDiv = "<div>__________________________________________________________________________________________</div>";
                                        string separatorDiv = "<div  >";
                                        switch (separatorMode)
                                        {
                                            case "2":
                                                separatorDiv += value + lineDiv;
                                                break;
                                            case "3":
                                                separatorDiv += lineDiv + value + lineDiv;
                                                break;
                                            default:
                                                separatorDiv += lineDiv + value;
                                                break;
                                        }
                                        separatorDiv += "</div>";
                                        seperatorDivs.Add(separatorDiv);

                                        // The value order matches the CustomFields column order
                                        // used when rows were saved above. The separator's HTML is
                                        // stored both as string value and as display string.
                                        object[] rowArr = new object[11] { doc.Docs[0].DocID, currentFieldInfo.FieldID, 0, separatorDiv, null, 
                                null, null, currentFieldInfo.Extra ,separatorDiv, field.Usage, currentFieldInfo.DataType};
                                        doc.CustomFields.Rows.Add(rowArr);
                                    }
                                }
                                // Forces the newly appended row to carry the relation's field ID.
                                if (doc.CustomFields.Count > rowsBefore)
                                    doc.CustomFields[doc.CustomFields.Count - 1].FieldID = field.FieldID;
                            }
                        }
                    }

                    body = preview.GetHtml(doc, false);

                    if (seperatorFields.Count > 0)
                    {
                        // The preview HTML-encodes field values, so each separator's encoded HTML
                        // is swapped back to live markup, and the ABSeperator label is then hidden
                        // with display:none.
                        seperatorDivs.ForEach(d => body = body.Replace(WebUtility.HtmlEncode(d), d));
                        body = body.Replace("\">ABSeperator", ";display: none;\">ABSeperator");
                    }
                    if (hiddenFieldsDueInRules.Count > 0)
                    {
                        body = PreviewRulesHelper.HideFields(body, hiddenFieldsDueInRules, true);
                    }
                }
                catch (Exception)
                {
                    // Any failure renders the preview again without separator or rule handling,
                    // using whatever state the dataset was left in.
                    Log.GetLog().Error("Error in hiding fields for doc: " + doc.PrimaryDoc.DocID);
                    body = preview.GetHtml(doc, false);
                }

                // For web clients, links are rewritten to the web access URL, chosen by
                // authentication type, and open in a new window.
                if (user.IsWebClient())
                {
                    string url = "";
                    if (user.Authentication == AuthenticationType.ADsWindows)
                    {
                        url = PathHelper.GetWebAccessUrl();
                    }
                    else
                    {
                        url = PathHelper.GetWebAccessUrlCustom();
                    }
                    body = CDocPreviewManipulator.ConvertToWebPreview(body, url, "_blank");
                }
            }

            return body;
        }

        /// <summary>
        /// Wraps each document description in CDATA in place and returns the same dataset instance.
        /// </summary>
        private CDocDataSet MakeXmlSafe(CDocDataSet cDocDS)
        {
            if (cDocDS != null)
            {
                for (int i = 0; i < cDocDS.Docs.Count; i++)
                {
                    cDocDS.Docs[i].DescriptionHTML = this.MakeXmlSafe(cDocDS.Docs[i].DescriptionHTML);
                }
            }

            return cDocDS;
        }

        /// <summary>
        /// Null and already-wrapped text are returned unchanged. For example, "a&lt;b" becomes
        /// "&lt;![CDATA[a&lt;b]]&gt;".
        /// </summary>
        private string MakeXmlSafe(string text)
        {
            if ((text != null) && (!text.StartsWith("<![CDATA[")))
            {
                text = string.Format("<![CDATA[{0}]]>", text);
            }

            return text;
        }

        private List<Principal> GetAllPrincipals(Entity entity, DistributionEventArgs args)
        {
            return GetAllPrincipals(entity, args, args.PrincipalID);
        }

        /// <summary>
        /// Documents target only the given principal. Templates use the favorite holders or the
        /// explicit list, depending on the mode, and any other mode gives an empty list. Any other
        /// entity returns null.
        /// </summary>
        private List<Principal> GetAllPrincipals(Entity entity, DistributionEventArgs args, long principalID)
        {
            if (args.EntityType == DistributionEntityTypeEnum.Doc)
            {
                return PrincipalCache.GetPrincipals(new long[] { principalID });
            }
            else if (entity is Template)
            {
                Template template = (Template)entity;
                List<long> ids = new List<long>();

                if (args.Mode == DistributionModeEnum.Favorite)
                {
                    SelraNia.Common.DataSets.EntityIDDataSet users = TemplateCommands.GetTemplateFavoritePrincipals(args.EntityID);

                    for (int i = 0; i < users.IDS.Rows.Count; i++)
                    {
                        ids.Add((long)users.IDS.Rows[i]["EntityID"]);
                    }
                }
                else if (args.Mode == DistributionModeEnum.Custom)
                {
                    foreach (long id in args.PrincipalsToSend)
                    {
                        ids.Add(id);
                    }
                }

                long[] items = new long[ids.Count];
                ids.CopyTo(items);

                return PrincipalCache.GetPrincipals(items);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Groups count as mailbox users. Distribution, public-folder and external users do not,
        /// and every other user type does.
        /// </summary>
        private bool IsExchangeUser(Principal principal)
        {
            bool isExchangeUser = false;

            if (principal.IsGroup())
            {
                isExchangeUser = true;
            }
            else
            {
                switch ((principal as User).UserType)
                {
                    case UserTypesEnum.DistributionUser:
                    case UserTypesEnum.PublicFolderUser:
                    case UserTypesEnum.ExternalUser:
                        isExchangeUser = false;
                        break;

                    default:
                        isExchangeUser = true;
                        break;
                }
            }

            return isExchangeUser;
        }

        /// <summary>
        /// For deletes, only the recipient is ensured in To. Otherwise View and ActionItem rights
        /// are added to To and Notify rights to CC, each without duplicates.
        /// </summary>
        private void SetMessageRecipients(Entity entity, WdeMessage message, DistributionEventArgs args, Principal principal)
        {
            if (args.EventType == DistributionEventTypeEnum.Delete)
            {
                if (!message.To.Contains(principal.PrettyEmailAddress))
                    message.To.Add(principal.PrettyEmailAddress);
            }
            else
            {
                if (entity is Doc)
                {
                    Principal user = PrincipalCache.GetPrincipal(entity.CreatedBy);

                    foreach (DocRight docRight in ((Doc)entity).DocAccessRights)
                    {
                        user = PrincipalCache.GetPrincipal(docRight.PrincipalID);

                        switch (docRight.AccessRight)
                        {
                            case DocRightsEnum.View:
                            case DocRightsEnum.ActionItem:
                                // The continue skips to the next access right in the foreach, not
                                // just out of the switch.
                                if (message.To.Contains(user.PrettyEmailAddress)) continue;
                                message.To.Add(user.PrettyEmailAddress);
                                break;
                            case DocRightsEnum.Notify:
                                if (!message.CC.Contains(user.PrettyEmailAddress))
                                    message.CC.Add(user.PrettyEmailAddress);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies document properties onto the mailbox item for the client side. Dates use the
        /// current culture's pattern, and people are shown as "Name, Job title" (for example "Dana,
        /// Manager", or just "Dana" with no title). Type-specific fields are added last.
        /// </summary>
        private void SetMessageFields(WdeMessage message, CDocDataSet.DocsRow document, Principal principal)
        {
            string format = SelraNia.Common.Utilities.CultureHelper.CurrentDateTimePattern;

            if (!document.IsCreatedOnNull())
            {
                message.AddField("CreatedOn", document.CreatedOn.ToString(format));
            }

            if (!document.IsPublishedDateNull())
            {
                message.AddField("PublishedDate", document.PublishedDate.ToString(format));
            }

            if (!document.IsStartDateNull())
            {
                message.AddField("StartDate", document.StartDate.ToString(format));
            }

            if (!document.IsModifiedOnNull())
            {
                message.AddField("ModifiedOn", document.ModifiedOn.ToString(format));
            }

            if (!document.IsDeletionDateNull())
            {
                message.AddField("DeletionDate", document.DeletionDate.ToString(format));
            }

            if (!document.IsStatusDateNull())
            {
                message.AddField("StatusDate", document.StatusDate.ToString(format));
            }

            if (!document.IsFromUserNull())
            {
                // The user row is looked up in the dataset that owns this row, so the lookup
                // depends on the Users table of that same dataset.
                CDocDataSet.UsersRow fromUser = ((CDocDataSet)document.Table.DataSet).Users.FindByPrincipalID(document.FromUser);
                string fromUserValue = fromUser.PrincipalName + (string.IsNullOrEmpty(fromUser.JobTitle) ? string.Empty : ", " + fromUser.JobTitle);
                message.AddField("FromUser", fromUserValue);
            }

            if (!document.IsModifiedByNull())
            {
                CDocDataSet.UsersRow modifiedBy = ((CDocDataSet)document.Table.DataSet).Users.FindByPrincipalID(document.ModifiedBy);
                string modifiedByUserValue = modifiedBy.PrincipalName + (string.IsNullOrEmpty(modifiedBy.JobTitle) ? string.Empty : ", " + modifiedBy.JobTitle);
                message.AddField("ModifiedBy", modifiedByUserValue);
            }

            if (!document.IsCreatedByNull())
            {
                CDocDataSet.UsersRow createdBy = ((CDocDataSet)document.Table.DataSet).Users.FindByPrincipalID(document.CreatedBy);
                string createdByUserValue = createdBy.PrincipalName + (string.IsNullOrEmpty(createdBy.JobTitle) ? string.Empty : ", " + createdBy.JobTitle);
                message.AddField("CreatedBy", createdByUserValue);
            }

            if (!document.IsCreateByDelegateNull())
            {
                CDocDataSet.UsersRow createByDelegate = ((CDocDataSet)document.Table.DataSet).Users.FindByPrincipalID(document.CreateByDelegate);
                string createByDelegateUserValue = createByDelegate.PrincipalName + (string.IsNullOrEmpty(createByDelegate.JobTitle) ? string.Empty : ", " + createByDelegate.JobTitle);
                message.AddField("CreateByDelegate", createByDelegateUserValue);
            }

            message.AddField("ID", (double)document.DocID);

            if (!document.IsDocTypeNull())
            {
                DocTypeEnum docType = (DocTypeEnum)document.DocType;
                message.AddField("TypeValue", (double)document.DocType);
                message.AddField("TypeCaption", SelraNia.Shared.Resources.Enums.DocTypeEnum.ResourceManager.GetString(docType.ToString()));
            }

            if (!document.IsAppearsInNull())
            {
                message.AddField("AppearsIn", document.AppearsIn);
            }

            if (!document.IsCustomTemplateNameNull())
            {
                message.AddField("CustomTemplateName", document.CustomTemplateName);
            }

            if (!document.IsStatusNull())
            {
                SelraNia.Common.Types.StatusEnum status = (SelraNia.Common.Types.StatusEnum)document.Status;
                message.AddField("StatusValue", (double)document.Status);
                message.AddField("StatusCaption", SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(status.ToString()));
            }

            if (!document.IsUserStatusNull())
            {
                SelraNia.Common.Types.StatusEnum userStatus = (SelraNia.Common.Types.StatusEnum)document.UserStatus;
                message.AddField("UserStatusValue", (double)document.UserStatus);
                message.AddField("UserStatusCaption", SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(userStatus.ToString()));
            }

            switch ((DocTypeEnum)document.DocType)
            {
                case DocTypeEnum.Task:
                    this.SetTaskFields(message, document);
                    break;

                case DocTypeEnum.Decision:
                    this.SetDecisionFields(message, document);
                    break;

                case DocTypeEnum.Meeting:
                    this.SetMeetingFields(message, document);
                    break;
            }
        }

        /// <summary>
        /// Open tasks are flagged with an expiry one day after the due date, so due day D expires
        /// on D+1. Tasks with status UserEnded get the complete flag. Ended and deleted tasks get
        /// no flag.
        /// </summary>
        private void SetTaskFields(WdeMessage message, CDocDataSet.DocsRow document)
        {
            string format = SelraNia.Common.Utilities.CultureHelper.CurrentDateTimePattern;

            if (!document.IsRecipientsNull())
            {
                message.AddField("Recipients", document.Recipients);
            }

            if (!document.IsViewersNull())
            {
                message.AddField("Viewers", document.Viewers);
            }

            if (!document.IsOriginalDueDateNull())
            {
                message.AddField("OriginalDueDate", document.OriginalDueDate.ToString(format));
            }

            // A completion date is added only for status UserEnded, and it is taken from the
            // status date.
            if (!document.IsStatusDateNull() && document.Status == (int)SelraNia.Common.Types.StatusEnum.UserEnded)
            {
                message.AddField("CompletionDate", document.StatusDate.ToString(format));
            }

            if (!document.IsDueDateNull())
            {
                message.AddField("DueDate", document.DueDate.ToString(format));
                if (document.Status != (int)SelraNia.Common.Types.StatusEnum.UserEnded
                    && document.Status != (int)SelraNia.Common.Types.StatusEnum.Ended
                    && document.Status != (int)SelraNia.Common.Types.StatusEnum.Deleted)
                {
                    message.FlagStatus = OlFlagStatus.olFlagMarked;
                    message.FlagExpire = document.DueDate.AddDays(1);
                }
                else if (document.Status == (int)SelraNia.Common.Types.StatusEnum.UserEnded)
                {
                    message.FlagStatus = OlFlagStatus.olFlagComplete;
                }
                else
                {
                    message.FlagStatus = OlFlagStatus.olNoFlag;
                }
            }
        }

        /// <summary>
        /// Decisions add their recipients, viewers, decider and decision date when set.
        /// </summary>
        private void SetDecisionFields(WdeMessage message, CDocDataSet.DocsRow document)
        {
            string format = SelraNia.Common.Utilities.CultureHelper.CurrentDateTimePattern;

            if (!document.IsRecipientsNull())
            {
                message.AddField("Recipients", document.Recipients);
            }

            if (!document.IsViewersNull())
            {
                message.AddField("Viewers", document.Viewers);
            }

            if (!document.IsDecidedByNull())
            {
                message.AddField("DecidedBy", document.DecidedBy);
            }

            if (!document.IsDecidedOnNull())
            {
                message.AddField("DecidedOn", document.DecidedOn.ToString(format));
            }
        }

        /// <summary>
        /// Meetings add participants, viewers, absentees, minute taker, agenda, scratch pad and end
        /// date when set.
        /// </summary>
        private void SetMeetingFields(WdeMessage message, CDocDataSet.DocsRow document)
        {
            string format = SelraNia.Common.Utilities.CultureHelper.CurrentDateTimePattern;

            if (!document.IsParticipantsNull())
            {
                message.AddField("Participants", document.Participants);
            }

            if (!document.IsViewersNull())
            {
                message.AddField("Viewers", document.Viewers);
            }

            if (!document.IsAbsentsNull())
            {
                message.AddField("Absents", document.Absents);
            }

            if (!document.IsMinutedByNull())
            {
                CDocDataSet.UsersRow minutedByUser = ((CDocDataSet)document.Table.DataSet).Users.FindByPrincipalID(document.MinutedBy);
                string minutedByUserValue = minutedByUser.PrincipalName + (string.IsNullOrEmpty(minutedByUser.JobTitle) ? string.Empty : ", " + minutedByUser.JobTitle);
                message.AddField("MinutedBy", minutedByUserValue);
            }

            if (!document.IsAgendaNull())
            {
                message.AddField("Agenda", document.Agenda);
            }

            if (!document.IsScratchPadNull())
            {
                message.AddField("ScratchPad", document.ScratchPad);
            }

            if (!document.IsEndDateNull())
            {
                message.AddField("EndDate", document.EndDate.ToString(format));
            }
        }

        /// <summary>
        /// Scans the favorites list of the current session for the template's ID.
        /// </summary>
        private bool IsTemplateFavorite(Template template)
        {
            SelraNia.Common.DataSets.EntityNameDataSet dsFavorite = GlobalSettings.Logic.TemplateLogic.GetFavoriteTemplates();

            foreach (SelraNia.Common.DataSets.EntityNameDataSet.ListRow row in dsFavorite.List.Rows)
            {
                if (row.EntityID == template.EntityID)
                {
                    return true;
                }
            }

            return false;
        }

        private string CompressText(string text)
        {
            return CompressText(text, Encoding.UTF8);
        }

        /// <summary>
        /// Encodes the text as bytes, compresses them unless already compressed, and returns
        /// base64. If compression fails, the uncompressed bytes are encoded instead.
        /// </summary>
        private string CompressText(string text, Encoding encoding)
        {
            byte[] compressedData = CompressData(encoding.GetBytes(text));
            return Convert.ToBase64String(compressedData);
        }

        private byte[] CompressData(byte[] data)
        {
            byte[] result = data;

            try
            {
                if (!ABCompressor.Instance.IsCompressed(data))
                {
                    result = ABCompressor.Instance.Compress(data);
                }
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Failed compessing data. See inner exception for more details.", DistributionLogLevel.Error, e);
            }

            return result;
        }

        /// <summary>
        /// Extracts the meeting file from zipped meeting data. Returns null when the data has no
        /// file or cannot be read.
        /// </summary>
        private byte[] GetMettingBytes(byte[] data)
        {
            byte[] bytes = null;

            try
            {
                MeetingData meetingData = MeetingZippedDataHandler.Instance.Load(data);

                if (meetingData != null && meetingData.MeetingFile != null)
                {
                    bytes = meetingData.MeetingFile;
                }
            }
            catch (Exception e)
            {
                service.WriteLogEntry("Failed to retrieve meeting bytes.", DistributionLogLevel.Warn, e);
            }

            return bytes;
        }

        private string GetEmailHeader(Principal principal, CDocDataSet.DocsRow document, DistributionEventTypeEnum eventType)
        {
            return this.GetEmailHeader(principal, document, principal.EntityID, eventType);
        }

        private string GetEmailHeader(Principal principal, CDocDataSet.DocsRow document, long accountID)
        {
            return this.GetEmailHeader(principal, document, accountID, DistributionEventTypeEnum.None);
        }

        /// <summary>
        /// The header is the title followed by the links. The title opens a div that GetEmailLinks
        /// closes when it adds its own ending.
        /// </summary>
        private string GetEmailHeader(Principal principal, CDocDataSet.DocsRow document, long accountID, DistributionEventTypeEnum eventType)
        {
            string emailHeader = this.GetEmailTitle(principal, document, accountID, eventType);
            emailHeader += this.GetEmailLinks(principal, document, accountID, eventType);
            
            return emailHeader;
        }
        /// <summary>
        /// Builds the colored title line unless the AddTitleToNotification server setting is off.
        /// Meetings get document captions, templates with state machine 1 get decision captions,
        /// and everything else gets action-item captions, in new, neutral or update form according
        /// to the event.
        /// </summary>
        private string GetEmailTitle(Principal principal, CDocDataSet.DocsRow document, long accountID, DistributionEventTypeEnum eventType)
        {
            string emailBody = string.Empty;
            bool addTitle = SettingsModal.Modal.GetServerSettings("AddTitleToNotification", true);
            if (addTitle)
            {
                Template template = TemplateCache.GetTemplate(document.CustomTemplateID);

                switch (eventType)
                {
                    case DistributionEventTypeEnum.Create:
                        emailBody = string.Format("<div style=\"color:#000000\"> " + ServerStrings.Header,
                            document.DocType == (int)DocTypeEnum.Meeting ? Captions.NewDocument
                            : (template != null && template.StateMachineID == 1) ? Captions.NewDecision : Captions.NewActionItem);
                        break;

                    case DistributionEventTypeEnum.None:
                        emailBody = string.Format("<div style=\"color:#000000\"> " + ServerStrings.Header,
                            document.DocType == (int)DocTypeEnum.Meeting ? Captions.NoTypeDocument : Captions.NoTypeActionItem);
                        break;

                    default:
                        emailBody = string.Format("<div style=\"color:#000000\"> " + ServerStrings.Header,
                            document.DocType == (int)DocTypeEnum.Meeting ? Captions.UpdateDocument
                            : (template != null && template.StateMachineID == 1) ? Captions.UpdateDecision : Captions.UpdateActionItem);
                        break;
                }
            }
            return emailBody;
        }
        /// <summary>
        /// Builds the welcome line and action links. It throws ArgumentException for non-user
        /// principals outside the try block. Any other failure is logged, and the method always
        /// appends the closing div and line breaks.
        /// </summary>
        private string GetEmailLinks(Principal principal, CDocDataSet.DocsRow document, long accountID, DistributionEventTypeEnum eventType)
        {
            string emailBody = string.Empty;
            User user = principal as User;

            if (user == null)
            {
                throw new ArgumentException("Wrong argument type.", "principal");
            }

            // An accountID of 0 means the principal acts for themselves.
            if (accountID == 0)
            {
                accountID = principal.EntityID;
            }

            try
            {
                Template template = TemplateCache.GetTemplate(document.CustomTemplateID);

                switch (eventType)
                {
                    case DistributionEventTypeEnum.None:
                        break;

                    case DistributionEventTypeEnum.Create:
                        emailBody += string.Format(ServerStrings.WelcomeMailHeader,
                            document.DocType == (int)DocTypeEnum.Meeting ? Captions.RecievedNewDocument
                            : (template != null && template.StateMachineID == 1) ? Captions.RecievedNewDecision : Captions.RecievedNewActionItem);
                        break;

                    default:
                        emailBody += string.Format(ServerStrings.WelcomeMailHeader,
                            document.DocType == (int)DocTypeEnum.Meeting ? Captions.RecievedUpdateDocument
                            : (template != null && template.StateMachineID == 1) ? Captions.RecievedUpdateDecision : Captions.RecievedUpdateActionItem);
                        break;
                }

                string url = "";

                // Mailbox users get the regular header for the account, and web clients have links
                // rewritten to the web access URL.
                if (user.UserType == UserTypesEnum.ExchangeUser)
                {
                    emailBody += MessageHelper.CreateRegularEmailHeader(accountID, document.DocID);

                    if (user.IsWebClient())
                    {
                        if (user.Authentication == AuthenticationType.ADsWindows)
                        {
                            url = PathHelper.GetWebAccessUrl();
                        }
                        else
                        {
                            url = PathHelper.GetWebAccessUrlCustom();
                        }

                        try
                        {
                            //NOTE: make sure that not all other domain configurations will appear on others...
                            if (!string.IsNullOrEmpty(internalActionPage) && SelraNia.Server.Common.StaticFields.StaticFields.AdminStaticFields.License.DomainName.Split(',').Length > 1)
                            {
                                PrincipalItem pr = DashboardModal.Modal.GetPrincipal(accountID, false, false);
                                string[] loginDomain = pr.LoginName.Split(new char[] { '\\' });

                                if (loginDomain.Length > 1)
                                {
                                    string domain = loginDomain[0].Trim();

                                    if (SelraNia.Server.Common.StaticFields.StaticFields.AdminStaticFields.License.DomainName.Split(',')[0].Trim().ToLower() != domain.Trim().ToLower())
                                    {
                                        url = internalActionPage;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.ServerLog.Error("failed sending distribution message by loginname domain!!!", ex);
                        }

                        emailBody = CDocPreviewManipulator.ConvertToWebPreview(emailBody, url, "_blank");
                    }
                }
                else if (user.UserType == UserTypesEnum.DistributionUser && document.DocType == (int)DocTypeEnum.Task && !string.IsNullOrEmpty(internalActionPage))
                {
                    // Distribution users receiving a task get one link built by putting the
                    // document ID into internalActionPage.
                    emailBody += string.Format(ServerStrings.RegularMailHeader, string.Format(internalActionPage, document.DocID.ToString()));
                }

                // External reply links appear only when licensed and when the recipient is acting
                // for their own account, not as a delegate.
                if (IsExternalReplyLicenseOk(principal.EntityID, user.EmailPrimary, user.UserType) && accountID == principal.EntityID)
                {
                    string messageLinks = string.Empty;
                    string completeLink = string.Empty;
                    string editLink = string.Empty;

                        if (document.CanAddActivity)
                        {
                            messageLinks = this.CreateExternalLink(new GatewaySession(principal.EntityID, document.DocID, GatewayAction.Add), DistributionStrings.ExternalRespondLinkTitle);
                        }

                        if (document.CanReject)
                        {
                            messageLinks += (messageLinks != string.Empty ? ", " : "") + this.CreateExternalLink(new GatewaySession(principal.EntityID, document.DocID, GatewayAction.Reject), DistributionStrings.ExternalRejectlLinkTitle);
                        }

                        // Edit and complete links appear only when the item can be completed and
                        // its template has no enabled required fields. Editing also needs a web
                        // client.
                        if (document.CanComplete && !this.TemplateContainsRequiredFields(document.CustomTemplateID))
                        {
                            string createEditSeparator = (messageLinks != string.Empty ? ", " : "");
                            if (user.IsWebClient())
                            {
                                editLink = createEditSeparator + string.Format(ServerStrings.EditLinkTitle, "'" + PathHelper.CreateEditItemRef(principal.EntityID, document.DocID, (DocTypeEnum)document.DocType, url, null) + "'");
                                createEditSeparator = ", ";
                            }
                            completeLink = createEditSeparator + this.CreateExternalLink(new GatewaySession(principal.EntityID, document.DocID, GatewayAction.Complete), DistributionStrings.ExternalCompleteLinkTitle);
                        }

                        if (messageLinks != string.Empty)
                        {
                            emailBody += string.Format(ServerStrings.MailLinks, messageLinks);
                            emailBody += (editLink != string.Empty ? editLink : "");
                            emailBody += (completeLink != string.Empty ? completeLink : "");
                        }
                        else if (completeLink != string.Empty)
                        {
                            // Without respond or reject links, the links line starts with the edit
                            // link when there is one, otherwise with the complete link.
                            emailBody += editLink != string.Empty ? string.Format(ServerStrings.MailLinks, editLink) + completeLink : string.Format(ServerStrings.MailLinks, completeLink);
                        }
                }
            }
            catch (Exception e)
            {
                service.WriteLogEntry("GetMailHeaderLinks failed.", DistributionLogLevel.Warn, e);
            }

            return emailBody + "</div><br /><br />";
        }

        /// <summary>
        /// True when any enabled, required field is an item or finish requirement. An unknown
        /// template gives false.
        /// </summary>
        private bool TemplateContainsRequiredFields(long templateID)
        {
            Template template = TemplateCache.GetTemplate(templateID);

            if (template != null)
            {
                foreach (TemplateField tf in template.Fields)
                {
                    if (tf.Enabled && tf.Required)
                    {
                        if (tf.Usage == FieldUsageEnum.ItemRequirement || tf.Usage == FieldUsageEnum.FinishRequirement)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the [email], [session] and [title] tokens of externalLinkFormat with the reply
        /// address, the gateway session and the caption.
        /// </summary>
        private string CreateExternalLink(GatewaySession session, string title)
        {
            string link = externalLinkFormat;
            link = link.Replace("[email]", externalReplyEmail);
            link = link.Replace("[session]", session.ToString());
            link = link.Replace("[title]", title);
            return link;
        }

        /// <summary>
        /// Treats text as HTML when it contains "&lt;html" in any case. Null counts as not HTML.
        /// </summary>
        private bool IsTextHtml(string text)
        {
            if (text == null)
            {
                return false;
            }

            return text.IndexOf("<html", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        #region Docs

        /// <summary>
        /// Documents are reply-capable when the doc reports the user as a recipient or viewer.
        /// </summary>
        private bool IsDocRepliable(Doc doc)
        {
            return doc.IsRecipient || doc.IsViewer;
        }

        #endregion

        private void SetThreadSession(Principal principal)
        {
            this.SetThreadSession(principal.EntityID, principal);
        }

        /// <summary>
        /// accountID is the account being acted for and principal is the viewer. Both go into the
        /// thread session, and the culture is set from the principal. Dataset conversion, dates,
        /// direction and resource strings all depend on this, so it must run before building
        /// anything per recipient.
        /// </summary>
        private void SetThreadSession(long accountID, Principal principal)
        {
            System.Version visibleVersion = this.GetType().Assembly.GetName().Version;
            CommonSessionInfo session = new CommonSessionInfo(accountID, principal.EntityID, false, visibleVersion);
            CommonSessionInfo.SetThreadSession(session);
            CultureHelper.SetCurrentCulture(principal, false);
        }

        /// <summary>
        /// Parses "Name &lt;address&gt;" forms through AlertDetails. If parsing fails, it falls
        /// back to the raw string, and the MailAddress constructor then throws FormatException when
        /// that string is not a valid address.
        /// </summary>
        private MailAddress CreateMailAddress(string address, bool throwIfEmpty = true)
        {
            if (throwIfEmpty)
            {
                ExceptionHelper.ThrowIfArgumentNullOrEmpty(address, "address");
            }
            else if (string.IsNullOrEmpty(address))
            {
                // With throwIfEmpty false, an empty value is replaced by a fixed placeholder
                // address.
                address = "dont@reply.me";
            }

            try
            {
                string emailAddress;
                string displayName;
                AlertDetails.ParseMailAddress(address, out emailAddress, out displayName);
                service.WriteLogEntry(string.Format("Parsing '{0}': emailAddress = '{1}', displayName = '{2}'.", address, emailAddress, displayName), DistributionLogLevel.Debug);
                return new MailAddress(emailAddress, displayName);
            }
            catch (Exception e)
            {
                service.WriteLogEntry(string.Format("Failed to parse email address: '{0}'.", address), DistributionLogLevel.Warn, e);
            }

            return new MailAddress(address);
        }

        /// <summary>
        /// One allowing plugin is enough. With no plugins at all, no notification is allowed.
        /// </summary>
        private bool IsNotificationAllowed(DistributionEventArgs distributionArgs, NotificationType notificationType, bool forDelegate)
        {
            foreach (INotificationPlugin notificationPlugin in service.NotificationPlugins)
            {
                if (notificationPlugin.IsNotificationAllowed(distributionArgs, notificationType, forDelegate, disableMeetingNotifications))
                {
                    return true;
                }
            }

            return false;
        }

        private void LogOutgoingMessage(WdeMessage message)
        {
            service.WriteLogEntry(string.Format("Sending '{0}'...", message.Subject), DistributionLogLevel.Debug);
            service.WriteLogEntry(string.Format("\tFrom: {0}.", message.From), DistributionLogLevel.Debug);
            service.WriteLogEntry(string.Format("\tTo: {0}.", message.Recipients), DistributionLogLevel.Debug);
        }

        /// <summary>
        /// Only tasks and meetings have custom subject formats. A null document throws
        /// ArgumentNullException and any other type throws NotSupportedException.
        /// </summary>
        private string GetCustomNotificationFormat(Doc doc, SelraNia.Common.Types.StatusEnum previousStatus)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            switch (doc.DocType)
            {
                case DocTypeEnum.Task:
                    return this.GetCustomNotificationFormat((Task)doc, previousStatus);

                case DocTypeEnum.Meeting:
                    return this.GetCustomNotificationFormat((Meeting)doc, previousStatus);

                default:
                    throw new NotSupportedException(string.Format("'{0}' isn't supported.", doc.DocType));
            }
        }

        private string GetCustomNotificationFormat(Task task, SelraNia.Common.Types.StatusEnum previousStatus)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            // Each rule fires only on entering a status, so staying in the same status uses the
            // Update format. Entering UserPending or UserReopened uses New, UserStarted uses
            // InProgress, and UserEnded uses Complete.
            if ((previousStatus != SelraNia.Common.Types.StatusEnum.UserPending && task.Status == SelraNia.Common.Types.StatusEnum.UserPending) ||
                (previousStatus != SelraNia.Common.Types.StatusEnum.UserReopened && task.Status == SelraNia.Common.Types.StatusEnum.UserReopened))
            {
                return customNotificationSubjectFormatTaskNew;
            }

            if (previousStatus != SelraNia.Common.Types.StatusEnum.UserStarted && task.Status == SelraNia.Common.Types.StatusEnum.UserStarted)
            {
                return customNotificationSubjectFormatTaskInProgress;
            }

            if (previousStatus != SelraNia.Common.Types.StatusEnum.UserEnded && task.Status == SelraNia.Common.Types.StatusEnum.UserEnded)
            {
                return customNotificationSubjectFormatTaskComplete;
            }

            return customNotificationSubjectFormatTaskUpdate;
        }

        private string GetCustomNotificationFormat(Meeting meeting, SelraNia.Common.Types.StatusEnum previousStatus)
        {
            if (meeting == null)
            {
                throw new ArgumentNullException("meeting");
            }

            // Entering Published, Started or Closed picks New, InProgress or Complete. Anything
            // else uses Update.
            if (previousStatus != SelraNia.Common.Types.StatusEnum.Published && meeting.Status == SelraNia.Common.Types.StatusEnum.Published)
            {
                return customNotificationSubjectFormatMeetingNew;
            }

            if (previousStatus != SelraNia.Common.Types.StatusEnum.Started && meeting.Status == SelraNia.Common.Types.StatusEnum.Started)
            {
                return customNotificationSubjectFormatMeetingInProgress;
            }

            if (previousStatus != SelraNia.Common.Types.StatusEnum.Closed && meeting.Status == SelraNia.Common.Types.StatusEnum.Closed)
            {
                return customNotificationSubjectFormatMeetingComplete;
            }

            return customNotificationSubjectFormatMeetingUpdate;
        }

        /// <summary>
        /// Checks in order: mailbox user with the basic add-in; unlimited external license with a
        /// reply address and the advanced add-in; licensed email domain with the basic add-in;
        /// known external user with a reply address and the advanced add-in. The second case
        /// returns at once, skipping the debug log.
        /// </summary>
        private bool IsExternalReplyLicenseOk(long principalID, string email, UserTypesEnum userType)
        {
            bool result = false;
            PrincipalItem principal_PB = DashboardModal.Modal.GetPrincipal(principalID, false, false);

            if (userType == UserTypesEnum.ExchangeUser &&
                LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyBasic.ToString().ToLower(), principal_PB.SubDomainID))
            {
                result = true;
            }
            else if (IsExternalUnlimited() && ExternalReplyEmailExists &&
                LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyAdvanced.ToString().ToLower(), principal_PB.SubDomainID))
            {
                return true;
            }
            else if (ServerLicense.CheckLicenseEmailDomain(email) &&
                LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyBasic.ToString().ToLower(), principal_PB.SubDomainID))
            {
                result = true;
            }
            else if ((externalUsersDic.ContainsKey(principalID)) && ExternalReplyEmailExists &&
                LicenseLogic.IsAddinOK(LicenseSettingsEnum.ExternalReplyAdvanced.ToString().ToLower(), principal_PB.SubDomainID))
            {
                result = true;
            }

            Log.DistributionLog.Debug("principalID:" + principalID + "email:" + email + "userType:" + userType.ToString() + "IsExternalReplyLicenseOk: " + result);
            return result;
        }

        private bool IsExternalUnlimited()
        {
            bool Result = false;
            // Reads the "external" count of the ExternalReply license section. The method returns
            // true only when that count is -1.
            int external = ServerLicense.Instance.License.LicenseCollection[LicenseEnumsHelper.SectionToString(LicenseSectionsEnum.ExternalReply)].AsInt("external");

            if (external == -1)
            {
                Result = true;
            }

            return Result;
        }
        #endregion
        #region Properties

        #endregion
        #region Commands

        #endregion
        #region Fields

        /// <summary>
        /// Maps document ID to user ID to last SMTP send time. ProceedWebDAVObjectSync uses it to
        /// hold back a repeat mail within 10 minutes.
        /// </summary>
        private Dictionary<long, Dictionary<long, DateTime>> sendEmailDic = new Dictionary<long, Dictionary<long, DateTime>>();
        #region Constants

        /// <summary>
        /// Sent as the ABXML property in place of the serialized dataset when thin-client mode is
        /// on.
        /// </summary>
        private const string NO_DATASET = "NO_DATASET";
        private const string DELETED_OBJECT_SUBJECT = "Deleted:";
        private const string EMPTY_ABXML_STRING = "Empty";
        /// <summary>
        /// The extension used in every message URI mask.
        /// </summary>
        private const string MESSAGE_EXTENSION = "eml";

        private const string EVENT_DISTRIBUTION_DOCUMENT = "Document";

        private const string EVENT_DISTRIBUTION_TEMPLATE = "Template";

        /// <summary>
        /// The arguments are the entity kind, the entity ID and the principal ID.
        /// </summary>
        private const string EVENT_DISTRIBUTION_ERROR = "{0} distribution failed (EntityID={1}, PrinciplaID={2}).";

        private const string EVENT_QUEUE_ENQUEUED = "WebDAVEx queue enqueued ({0} -> {1}).";

        private const string EVENT_QUEUE_DEQUEUED = "WebDAVEx queue dequeued ({0} <- {1}).";

        private const string EVENT_QUEUE_EMPTY = "WebDAVEx queue is empty. Waiting...";

        /// <summary>
        /// How long Finish waits, in milliseconds, for the worker before aborting it.
        /// </summary>
        private const int TIME_TO_WAIT_THREADS = 10000;

        /// <summary>
        /// The address every item gets under SMTP, where no mailbox URI is needed.
        /// </summary>
        private const string TEMP_URI = "http://tempuri.net";

        #endregion

        private DistributionService service;
        private WdeSession wdeSession;
        private bool distributeTemplates;
        private bool distributeAttachments;
        private bool distributeAttachmentsExchangeUsers;
        private bool distributeToDelegates;
        private bool thinClient;
        private bool useDBMailboxURI;
        /// <summary>
        /// Server name compared by IsServerThinClient to decide thin-client mode per dataset.
        /// </summary>
        private string ThinClientServer;

        //SMTP Stuff
        private bool useSmtp;
        private string smtpHost;
        private int smtpPort;
        /// <summary>
        /// Null unless UseSmtp is on.
        /// </summary>
        private SmtpClient smtpClient;
        private bool smtpEnableSsl;
        private bool smtpUseDefaultCredentials;
        private string smtpClientUsername;
        private string smtpClientPassword;
        private SmtpSenderOptions smtpSenderOptions;
        private string smtpSenderEmailAddress;
        private string smtpSenderDisplayName;
        private int smtpSubjectLimit;

        //Exchange stuff
        private string exchangeProtocol;
        private string exchangeAddress;
        private string exchangeAlias;
        private string exchangeUri;

        private bool useMailNickname;
        private bool formsBasedAuth;
        private bool createFolder;
        private string folderName;

        /// <summary>
        /// These masks are built once in Initialize and hold unfilled {0} and {1} placeholders for
        /// GetFolderAddress and GetMessageAddress.
        /// </summary>
        private string folderUriMask;
        private string dbMessageUriMask;
        private string iniMessageUriMask;
        private string draftsFolderUriMask;
        private string emailEncoding;
        private string emailDraftsUri;
        private string emailOutboxUri;
        private string emailSubjectFormat;
        private string notificationSubjectFormat;
        private string reminderSubjectFormat;

        private string externalReplyName;
        private string externalReplyEmail;
        private string externalSubjectFormat;
        private string externalLinkFormat;
        private string externalLinksSeparator;
        private string externalLinksFormat;
        private string externalFooter;
        /// <summary>
        /// True when an external reply address is configured, and a precondition for every
        /// external-link decision.
        /// </summary>
        private bool ExternalReplyEmailExists;
        private bool externalUseReplyTo;
        /// <summary>
        /// Static, so every instance shares it. It is filled by FillExternalUsersDic and read by
        /// IsExternalReplyLicenseOk.
        /// </summary>
        static Dictionary<long, ExternalUser> externalUsersDic = new Dictionary<long, ExternalUser>();

        private string internalActionPage;

        private bool sendDocumentOnPublishingOnly;
        private bool attachDocumentToNotification;
        private bool sendAttachmentsWithNotifications;

        private bool saveInSentItems;
        private bool workAsynchronously;
        private bool useCompression;
        private bool richMeetingPreview;
        private bool disableMeetingNotifications;
        private bool removeExtraActivities;
        private ushort maxNotificationsActivities;
        private ushort showCustomFieldsInNotifications;

        private bool useCustomNotificationSubjectFormat;
        private string customNotificationSubjectFormatTaskNew;
        private string customNotificationSubjectFormatTaskInProgress;
        private string customNotificationSubjectFormatTaskComplete;
        private string customNotificationSubjectFormatTaskUpdate;
        private string customNotificationSubjectFormatMeetingNew;
        private string customNotificationSubjectFormatMeetingInProgress;
        private string customNotificationSubjectFormatMeetingComplete;
        private string customNotificationSubjectFormatMeetingUpdate;
        /// <summary>
        /// Prefix and suffix may contain bookmarks that AddMailPrefixSuffix resolves per document.
        /// MailSuffix is appended as plain text by ProceedWebDAVObject.
        /// </summary>
        private string SubjectPrefix;
        private string SubjectSuffix;
        private string MailSuffix;

        //Async part
        private Queue<IWdeObject> wdeQueue;
        /// <summary>
        /// Signaled by each enqueue and by Finish, and reset by the worker when it finds the queue
        /// empty.
        /// </summary>
        private ManualResetEvent wdeReset;
        /// <summary>
        /// The single worker that drains the queue; it exists only in asynchronous mode.
        /// </summary>
        private Thread wdeThread;

        #endregion
        #endregion

    }
}
