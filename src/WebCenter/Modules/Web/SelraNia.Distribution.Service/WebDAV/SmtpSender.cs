/*
 * Declares an enum of three SMTP sender modes: None, InsteadOf and OnBehalfOf.
 */
namespace SelraNia.Distribution.Service.WebDAV {
  using System.Net.Mail;
  using System.Web;
  using SelraNia.Server.Common;
  using Microsoft.Win32;
  using WebDAVEx;

  #region SmtpSenderOptions enum
  enum SmtpSenderOptions { None, InsteadOf, OnBehalfOf }
  #endregion
}
