namespace SelraNia.Distribution.Service.WebDAV {
  using System.Net.Mail;
  using System.Web;
  using SelraNia.Server.Common;
  using SelraNia.Server.Internet.Serialization;
  using SelraNia.Server.Internet.Utils;
  using Microsoft.Win32;
  using WebDAVEx;
  using SelraNia.Server.Internet;
  using SelraNia.Server.Internet.Smtp;
  using SelraNia.Server.Internet.Http;
  using SelraNia.Server.Internet.Authentication;

  #region SmtpSenderOptions enum
  enum SmtpSenderOptions { None, InsteadOf, OnBehalfOf }
  #endregion
}
