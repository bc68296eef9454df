/*
 * Declares the enums for distribution events, statuses, attachments, user and principal types,
 * rights, field usage, mail types and licensing, plus one argument check shared by callers such as
 * AlertDetails.
 */
using System;

namespace SelraNia.Common.Types
{
    // Values are the ones the SelraNia database stores.
    public enum DistributionEntityTypeEnum { Doc = 1, Template = 2, Alert = 3, StatusReminder = 4, CustomReminder = 5, InfoCenter = 6, Scheduler = 7 }
    public enum DistributionEventTypeEnum { None = 0, Create = 1, Update = 2, Delete = 3 }
    public enum DistributionModeEnum { Default = 0, Favorite = 1, Custom = 2 }
    public enum DocTypeEnum { Undefined = 0, Generic = 1, Task = 2, Decision = 3, Meeting = 4 }
    /// <summary>
    /// The plain statuses use 0 to 7 and the User ones 10 to 15, so the two ranges never overlap in
    /// a stored value.
    /// </summary>
    public enum StatusEnum
    {
        None = 0, Created = 1, Published = 2, Started = 3, Closed = 4, Completed = 5, Ended = 6, Deleted = 7,
        UserPending = 10, UserStarted = 11, UserEnded = 12, UserRejected = 13, UserDeleted = 14, UserReopened = 15
    }
    public enum PriorityEnum { Low = 0, Medium = 1, High = 2 }
    public enum SendMailEnum { None = 0, All = 1 }
    public enum SpecialFoldersEnum { Inbox = 1, Sent = 2, RecycleBin = 3 }
    public enum AttachmentTypeEnum { Physical = 0, Link = 1, DocShortcut = 2, DocPreview = 3, EmailTemplate = 4 }
    public enum UserTypesEnum { ExchangeUser = 0, DistributionUser = 1, PublicFolderUser = 2, ExternalUser = 3, DisabledUser = 4 }
    public enum PrincipalTypeEnum { User = 0, Group = 1 }
    /// <summary>
    /// Flags: both options combined are 3, and None is 0.
    /// </summary>
    [Flags] public enum DelegatePrivacyEnum { None = 0, HideSharingUserlFromInitiator = 1, HideSharingUserlFromRecipients = 2 }
    /// <summary>
    /// Starts at 1, so a default DocRightsEnum value of 0 matches no member.
    /// </summary>
    public enum DocRightsEnum { View = 1, ActionItem = 2, Notify = 3 }
    public enum FieldUsageEnum { None = 0, ItemCondition = 1, ItemRequirement = 2, FinishRequirement = 3 }
    public enum FieldTypeEnum { Text = 0, Number = 1, Date = 2, Principals = 3, Group = 4 }
    public enum AuthenticationType { ADsWindows = 0, Custom = 1 }
    /// <summary>
    /// Flags: options combine by bitwise OR, with None as the empty set.
    /// </summary>
    [Flags] public enum EmailNotificationOptionsEnum { None = 0, ShowActionItemsInDelegatesMailbox = 1 }
    public enum ABMailType { NotApplicable = 0, ActionItem = 1, Decision = 2, Meeting = 3, Notification = 4, ConfirmDeletion = 5, ActionItemConfirmDeletion = 6 }
    [Flags] public enum ClientDataSetOptions { Default = 0, GeometricColapse = 1 }
    public enum FeatureCode { Scheduler = 1 }
    /// <summary>
    /// No explicit values, so ExternalReplyBasic is 0 and ExternalReplyAdvanced is 1; reordering
    /// the members changes those numbers.
    /// </summary>
    public enum LicenseSettingsEnum { ExternalReplyBasic, ExternalReplyAdvanced }
    public enum LicenseSectionsEnum { ExternalReply }

    /// <summary>Argument checks shared by the server and the service.</summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// An empty string also throws ArgumentNullException with the given parameter name, so
        /// callers get one exception type for both cases.
        /// </summary>
        public static void ThrowIfArgumentNullOrEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
