/*
 * Supplies small shared helpers: the e-mail alert payload and its address checks, culture setup
 * from a principal's interface language, JSON reading of event arguments, GZip compression, GUID
 * references and the reply-session tag written into subjects. MeetingZippedDataHandler links two
 * of them, passing stored meeting bytes through ABCompressor only when they begin with the GZip
 * header. CultureHelper changes the calling thread's cultures, so its effect stays with that
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Threading;
using Newtonsoft.Json;
using SelraNia.Common.Entities;

namespace SelraNia.Common.Types
{
    /// <summary>An e-mail alert, carried in a queue entry's ExtendedProperties.</summary>
    public class AlertDetails
    {
        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string ReplyTo { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<AttachmentDetails> Attachments { get; set; } = new List<AttachmentDetails>();

        /// <summary>
        /// Only From and To are required; an empty one throws ArgumentNullException naming that
        /// property, while CC, ReplyTo, Subject, Body and Attachments go unchecked.
        /// </summary>
        public void Validate()
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(From, "From");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(To, "To");
        }

        /// <summary>Splits "Name &lt;address&gt;" (or a plain address) into the address and the display name.</summary>
        public static void ParseMailAddress(string address, out string email, out string displayName)
        {
            // The address is trimmed before MailAddress parses it, and MailAddress throws
            // FormatException when the text is not an address; a plain address gives an empty
            // display name.
            MailAddress parsed = new MailAddress(address.Trim());
            email = parsed.Address;
            displayName = parsed.DisplayName;
        }
    }

    public class AttachmentDetails
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}

namespace SelraNia.Common.Utilities
{
    public static class CultureHelper
    {
        public static string CurrentDateTimePattern
        {
            // Joins the current culture's short date and short time patterns with a space, for
            // example M/d/yyyy h:mm tt under en-US.
            get { return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern; }
        }

        /// <summary>Sets the thread's culture to the principal's interface language (e.g. he-IL).</summary>
        public static void SetCurrentCulture(Principal principal, bool uiOnly)
        {
            // A null or empty Interface falls back to en-US, and an unknown culture name throws
            // CultureNotFoundException. With uiOnly set, only resource lookup changes, and number
            // and date formatting keep the thread's previous culture.
            CultureInfo culture = new CultureInfo(string.IsNullOrEmpty(principal.Interface) ? "en-US" : principal.Interface);
            Thread.CurrentThread.CurrentUICulture = culture;
            if (!uiOnly) Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    /// <summary>Reads event arguments in the format AdminLogic writes them (JSON).</summary>
    public static class ArgsFormatter
    {
        public static T Deserialze<T>(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            using (JsonTextReader json = new JsonTextReader(reader))
            {
                // Disposing the readers also disposes the caller's stream. An empty stream or a
                // JSON null yields no object and ends in InvalidDataException instead of a null
                // return.
                T result = JsonSerializer.CreateDefault().Deserialize<T>(json);
                if (result == null) throw new InvalidDataException("No arguments in the stream.");
                return result;
            }
        }
    }
}

namespace SelraNia.Common.Utilities.Compressors
{
    /// <summary>GZip compression of stored data.</summary>
    public class ABCompressor
    {
        public static ABCompressor Instance { get; } = new ABCompressor();

        public bool IsCompressed(byte[] data)
        {
            // Looks for the two GZip header bytes 1f 8b; null and arrays of two bytes or fewer
            // count as not compressed.
            return data != null && data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b;
        }

        public byte[] Compress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because disposing writes the
                // last compressed block and the GZip trailer; reading the output earlier would
                // give a truncated stream.
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public byte[] Decompress(byte[] data)
        {
            // Input without a valid GZip header throws InvalidDataException while copying, which
            // is why Load checks IsCompressed first.
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}

namespace SelraNia.Common.Helpers
{
    public static class GuidHelper
    {
        public static string CreateReference()
        {
            // Format N gives 32 hexadecimal digits without hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }
    }

    public static class JSONHelper
    {
        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJSONReadOnly(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }
}

namespace SelraNia.Common.Validation
{
    public static class EmailValidator
    {
        public static bool IsEmailValid(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                // Valid only when the parsed address equals the trimmed input, so forms with a
                // display name, such as N <E>, are rejected even though MailAddress accepts them.
                return new MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

namespace SelraNia.Common.EmailGateway
{
    public enum GatewayAction { None = 0, Add = 1, Reject = 2, Complete = 3 }

    /// <summary>The reply session of a user on a document, written into subjects as "(U&lt;user&gt;I&lt;doc&gt;C&lt;action&gt;)".</summary>
    public class GatewaySession
    {
        private readonly long principalID;
        private readonly long docID;
        private readonly GatewayAction action;

        public GatewaySession(long principalID, long docID, GatewayAction action = GatewayAction.None)
        {
            this.principalID = principalID;
            this.docID = docID;
            this.action = action;
        }

        public override string ToString()
        {
            // For example, principal 12, document 345 and Complete give (U12I345C3); the action is
            // written as its number.
            return string.Format("(U{0}I{1}C{2})", principalID, docID, (int)action);
        }
    }
}

namespace SelraNia.Common.Meeting
{
    using SelraNia.Common.Utilities.Compressors;

    public class MeetingData
    {
        public byte[] MeetingFile { get; set; }
    }

    /// <summary>Reads a meeting's stored (compressed) data.</summary>
    public class MeetingZippedDataHandler
    {
        public static MeetingZippedDataHandler Instance { get; } = new MeetingZippedDataHandler();

        public MeetingData Load(byte[] data)
        {
            // Data that starts with the GZip header is decompressed; anything else, including
            // null, is kept as it is.
            return new MeetingData { MeetingFile = ABCompressor.Instance.IsCompressed(data) ? ABCompressor.Instance.Decompress(data) : data };
        }
    }
}
