namespace SelraNia.Distribution.Service
{
    using System;
    using SelraNia.Common.Logging;

    /// <summary>
    /// Class that is used to create new AppDomain.
    /// </summary>
    public class AppDomainCreator
    {
        /// <summary>
        /// Creates the domain from directory.
        /// </summary>
        /// <param name="baseDirectory">Existing directory</param>
        /// <param name="privateBin">Directory that bin folders will be created</param>
        /// <param name="friendlyName">AppDomain name</param>
        /// <param name="configFile">Configuration file path</param>
        public AppDomain CreateDomainFromDirectory(string baseDirectory, string privateBin, string friendlyName, string configFile)
        {
            Log.GetLog().Debug("Entering CreateDomainFromDirectory, baseDirectory: " + baseDirectory + ", privateBin: " + privateBin + ", friendlyName:" + friendlyName + ", configFile: " + configFile);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = baseDirectory;
            // Assemblies are probed in these folders only beneath ApplicationBase, so privateBin
            // should name paths inside baseDirectory.
            setup.PrivateBinPath = privateBin;
            setup.ConfigurationFile = configFile;
            // The new domain reuses the current domain's evidence, so it gets the same security
            // identity as the domain that creates it.
            AppDomain newDomain = AppDomain.CreateDomain(friendlyName, AppDomain.CurrentDomain.Evidence, setup);
            Log.GetLog().Debug("Exiting CreateDomainFromDirectory appDomain: " + (newDomain != null ? newDomain.FriendlyName : "null"));
            return newDomain;
        }
    }
}
