// Stand-in for the outside "WebDAVEx" library, which cannot be had.
// It is a small replacement written for this project that does real WebDAV over HTTP;
// this file holds the items (folders, messages, e-mails) that WdeSession sends.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace WebDAVEx
{
    /// <summary>Anything that lives at a WebDAV address.</summary>
    public interface IWdeObject
    {
        string Address { get; set; }

        /// <summary>Kept for the callers; the stand-in server needs no forms login, so it has no effect.</summary>
        bool FormsBasedAuth { get; set; }
    }

    public enum MailImportance { Low, Normal, High }
    public enum OlSensitivity { olNormal, olPersonal, olPrivate, olConfidential }
    public enum OlFlagStatus { olNoFlag, olFlagComplete, olFlagMarked }

    /// <summary>A WebDAV collection (folder).</summary>
    public class WdeFolder : IWdeObject
    {
        public WdeFolder(string uri)
        {
            Address = uri;
        }

        public string Address { get; set; }
        public bool FormsBasedAuth { get; set; }
    }

    /// <summary>A file sent along with a message.</summary>
    public class WdeAttachment
    {
        public WdeAttachment(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>A message stored as an item (RFC 822 text plus WebDAV properties).</summary>
    public class WdeMessage : IWdeObject
    {
        public WdeMessage(string address)
        {
            Address = address;
            To = new List<string>();
            CC = new List<string>();
            Attachments = new List<WdeAttachment>();
            Importance = MailImportance.Normal;
            Sensitivity = OlSensitivity.olNormal;
            FlagStatus = OlFlagStatus.olNoFlag;
            Fields = new OrderedDictionary();
        }

        public string Address { get; set; }
        public bool FormsBasedAuth { get; set; }
        public string From { get; set; }
        public List<string> To { get; set; }
        public List<string> CC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsRead { get; set; }
        public MailImportance Importance { get; set; }
        public OlSensitivity Sensitivity { get; set; }
        public OlFlagStatus FlagStatus { get; set; }
        public DateTime FlagExpire { get; set; }
        public List<WdeAttachment> Attachments { get; set; }

        /// <summary>To and CC, joined for log lines.</summary>
        public string Recipients
        {
            get { return string.Join("; ", (To ?? new List<string>()).Concat(CC ?? new List<string>())); }
        }

        /// <summary>Name -> value, in the order added; written as WebDAV properties.</summary>
        internal OrderedDictionary Fields { get; set; }

        /// <summary>Adds (or replaces) a field; the value may be an int, double, string or bool.</summary>
        public void AddField(string name, object value)
        {
            Fields[name] = value;
        }
    }

    /// <summary>An e-mail: put in a drafts folder, then moved to the submission URI.</summary>
    public class WdeEmail : WdeMessage
    {
        public WdeEmail(string address)
            : base(address)
        {
        }

        public string ReplyTo { get; set; }
        public string Charset { get; set; }
        public string SubmissionUri { get; set; }
        public bool ReminderSet { get; set; }
        public DateTime ReminderTime { get; set; }

        /// <summary>The same collection that AddField fills.</summary>
        public OrderedDictionary Properties
        {
            get { return Fields; }
            set { Fields = value ?? new OrderedDictionary(); }
        }

        public void AddAttachment(string name, byte[] data)
        {
            Attachments.Add(new WdeAttachment(name, data));
        }

        /// <summary>Copies every value of the message, its fields and attachments included.</summary>
        public static WdeEmail FromMessage(WdeMessage message)
        {
            WdeEmail email = new WdeEmail(message.Address);
            email.FormsBasedAuth = message.FormsBasedAuth;
            email.From = message.From;
            email.To = new List<string>(message.To ?? new List<string>());
            email.CC = new List<string>(message.CC ?? new List<string>());
            email.Subject = message.Subject;
            email.Body = message.Body;
            email.IsRead = message.IsRead;
            email.Importance = message.Importance;
            email.Sensitivity = message.Sensitivity;
            email.FlagStatus = message.FlagStatus;
            email.FlagExpire = message.FlagExpire;
            email.Attachments = new List<WdeAttachment>(message.Attachments ?? new List<WdeAttachment>());
            foreach (System.Collections.DictionaryEntry field in message.Fields)
            {
                email.Fields[field.Key] = field.Value;
            }
            WdeEmail source = message as WdeEmail;
            if (source != null)
            {
                email.ReplyTo = source.ReplyTo;
                email.Charset = source.Charset;
                email.SubmissionUri = source.SubmissionUri;
                email.ReminderSet = source.ReminderSet;
                email.ReminderTime = source.ReminderTime;
            }
            return email;
        }
    }
}
