/*
 * Models a document with its per-principal access rights. It answers viewing, folder and
 * delegate-privacy questions for the principal of the calling thread's session. Each thread keeps
 * its own CommonSessionInfo in a ThreadStatic field, and a thread that never called
 * SetThreadSession gets a session with account and principal 0. ABActions turns a document's open
 * state and type into a bit mask of actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
    /// <summary>A document (task, decision, meeting); per-user members answer for the thread session's principal.</summary>
    public class Doc : Entity
    {
        public DocTypeEnum DocType { get; set; }
        public string Subject { get; set; }
        public string DescriptionHtml { get; set; }
        public StatusEnum Status { get; set; }
        public PriorityEnum Priority { get; set; }
        public SendMailEnum MailOptionKey { get; set; }
        public long CustomTemplateID { get; set; }
        public long ModifiedBy { get; set; }
        public long From { get; set; }
        public DelegatePrivacyEnum DelegatePrivacy { get; set; }
        public bool IsDraft { get; set; }
        public List<DocRight> DocAccessRights { get; set; } = new List<DocRight>();
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
        public DocCustomFieldCollection DocCustomFields { get; set; } = new DocCustomFieldCollection();
        public long[] ParentDocIDs { get; set; } = new long[0];
        public long[] ChildDocIDs { get; set; } = new long[0];
        internal long CreateByDelegate { get; set; }
        internal DateTime? CreatedOn { get; set; }
        internal DateTime? DueDate { get; set; }

        /// <summary>Neither completed, ended nor deleted.</summary>
        internal bool IsOpen { get { return Status != StatusEnum.Completed && Status != StatusEnum.Ended && Status != StatusEnum.Deleted; } }

        /// <summary>
        /// Each call builds a new array: recipients are principals whose right is ActionItem, and
        /// viewers are those whose right is View.
        /// </summary>
        public long[] Recipients { get { return RightsOf(DocRightsEnum.ActionItem); } }
        public long[] Viewers { get { return RightsOf(DocRightsEnum.View); } }

        private static CommonSessionInfo Session { get { return CommonSessionInfo.Current; } }
        /// <summary>
        /// Only the first matching right counts, so if one principal has two rights, UserStatus,
        /// FolderID and CanViewDoc ignore the later one.
        /// </summary>
        private DocRight RightOf(long principalID) { return DocAccessRights.FirstOrDefault(r => r.PrincipalID == principalID); }
        private long[] RightsOf(DocRightsEnum right) { return DocAccessRights.Where(r => r.AccessRight == right).Select(r => r.PrincipalID).ToArray(); }

        /// <summary>The session's principal, or the account a delegate acts for, created the document or has a right on it.</summary>
        public bool CanViewDoc { get { return new[] { Session.PrincipalID, Session.AccountID }.Any(id => CreatedBy == id || RightOf(id) != null); } }
        /// <summary>
        /// A principal with no right on the document gets folder 0 from FolderID.
        /// </summary>
        public bool IsInRecycleFolder { get { return FolderID(Session.PrincipalID) == (long)SpecialFoldersEnum.RecycleBin; } }
        public bool IsRecipient { get { return Recipients.Contains(Session.PrincipalID); } }
        public bool IsViewer { get { return Viewers.Contains(Session.PrincipalID); } }

        /// <summary>A delegate session (account acting for another principal) on a document the creator hides from delegates.</summary>
        public bool HideFromCurrentDelegate
        {
            // A delegate session is one where AccountID differs from PrincipalID. For example,
            // account 7 acting for principal 3, on a document created by 7 with
            // HideSharingUserlFromInitiator set, gives true; account 7 acting for itself gives
            // false.
            get { return Session.AccountID != Session.PrincipalID && Session.AccountID == CreatedBy && (DelegatePrivacy & DelegatePrivacyEnum.HideSharingUserlFromInitiator) != 0; }
        }

        public bool HideFromCurrentRecipientDelegate
        {
            // This is the same delegate test, but the account must hold an ActionItem right and
            // the recipients flag must be set.
            get { return Session.AccountID != Session.PrincipalID && Recipients.Contains(Session.AccountID) && (DelegatePrivacy & DelegatePrivacyEnum.HideSharingUserlFromRecipients) != 0; }
        }

        public StatusEnum UserStatus(long principalID)
        {
            DocRight right = RightOf(principalID);
            // A principal with no right reads as StatusEnum.None.
            return right == null ? StatusEnum.None : right.UserStatus;
        }

        public long FolderID(long principalID)
        {
            DocRight right = RightOf(principalID);
            return right == null ? 0 : right.FolderID;
        }
    }

    public class Task : Doc
    {
    }

    public class Meeting : Doc
    {
    }

    /// <summary>The actions a document allows, as flags.</summary>
    public class ABActions
    {
        private readonly Doc doc;

        public ABActions(Doc doc)
        {
            this.doc = doc;
        }

        public int ToInt()
        {
            bool open = doc.IsOpen;
            // An open Task gives 1|2|4|8|16 = 31, an open Meeting gives 7, and a completed, ended
            // or deleted document gives 1.
            int actions = 1; // view
            if (open) actions |= 2 | 4; // add activity, edit
            if (open && doc.DocType == DocTypeEnum.Task) actions |= 8 | 16; // reject, complete
            return actions;
        }
    }
}

namespace SelraNia.Common
{
    /// <summary>The session a thread works in: the account and the principal it acts for.</summary>
    public class CommonSessionInfo
    {
        [ThreadStatic]
        private static CommonSessionInfo current;

        public CommonSessionInfo(long accountID, long principalID, bool isWeb, Version version)
        {
            AccountID = accountID;
            PrincipalID = principalID;
        }

        public long AccountID { get; }
        public long PrincipalID { get; }

        /// <summary>
        /// Without a set session, each read makes a new 0/0 object, and that object is never stored
        /// back into the field.
        /// </summary>
        internal static CommonSessionInfo Current { get { return current ?? new CommonSessionInfo(0, 0, false, null); } }

        public static void SetThreadSession(CommonSessionInfo session)
        {
            // This affects only the calling thread; passing null returns that thread to the 0/0
            // fallback.
            current = session;
        }
    }
}
