/*
 * Chooses a user manager for the current platform and registers it with the feature manager in
 * InitAsync, returning no web methods.
 */
using ModuleShared;
using System;
using System.Threading.Tasks;

namespace SystemUserManagerPlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly IFeatureManager features;
        private readonly SupportedOS os;

        public PluginMain(IFeatureManager features, SupportedOS currentPlatform)
        {
            this.features = features;
            this.os = currentPlatform;
        }

        public override Task<WebMethodsBase> InitAsync()
        {
            features.RegisterFeature(GetPlatformUserManager());
            return Task.FromResult<WebMethodsBase>(null);
        }

        /// <summary>
        /// Linux and LinuxDocker share LinuxUserManager, whose constructor reads /etc/passwd and
        /// throws if the file is missing. Any other unlisted platform throws
        /// PlatformNotSupportedException, which fails InitAsync before anything is registered.
        /// </summary>
        private IUserManager GetPlatformUserManager()
        {
            switch (os)
            {
                case SupportedOS.Windows:
                    return new WindowsUserManager();
                case SupportedOS.Linux:
                case SupportedOS.LinuxDocker:
                    return new LinuxUserManager();
                default:
                    throw new PlatformNotSupportedException();
            }
        }
    }
}
