/*
 * Defines a distributor contract: setup with a DistributionService, event distribution and mail
 * sending that each return a bool, and a finish step.
 */
namespace SelraNia.Distribution.Service {
  using System.Linq;
  using System.Web;
  public interface IDistributor {
    void Initialize(DistributionService service);
    bool Distribute(SelraNia.Server.Logic.DistributionEventArgs args);
    bool SendMail(string from, string to, string subject, string body);
    void Finish();
  }
}
