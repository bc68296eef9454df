/*
 * Defines internal distribution log severities, ordered from Debug up to Fatal.
 */
namespace SelraNia.Distribution.Service {
  internal enum DistributionLogLevel { Debug, Info, Warn, Error, Fatal }
}
