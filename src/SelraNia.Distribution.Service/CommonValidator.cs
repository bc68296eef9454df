using System.Net.Mail;

namespace SelraNia.Distribution.Service
{
	/// <summary>
	/// Contains some static common validation methods for service project.
	/// </summary>
    public class CommonValidator
    {
		/// <summary>
		/// Validates the e-mail subject length.
		/// If the subject is not shorter than the limit, then 
		/// the subject is cut to the limit.
		/// Else the message stays the same.
		/// </summary>
		/// <param name="mailMessage">
		/// E-mail message to validate.
		/// </param>
		/// <param name="subjectLimit">
		/// The limit of subject length that can be.
		/// </param>
		public static void ValidateSubjectLimit(ref MailMessage mailMessage, int subjectLimit)
		{
			if (mailMessage == null || mailMessage.Subject == null)
			{
				return;
			}
			if (subjectLimit < 0 || mailMessage.Subject.Length < subjectLimit)
			{
				return;
			}
			mailMessage.Subject = mailMessage.Subject.Substring(0, subjectLimit);
		}
    }
}
