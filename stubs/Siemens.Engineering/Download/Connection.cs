// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Security;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;

namespace Siemens.Engineering.Connection
{
    public interface IConfiguration { }

    /// <summary>The ways to reach the PLC, as the project file lists them: modes, their PC interfaces, and those interfaces' targets.</summary>
    public class ConnectionConfiguration : EngineeringObject
    {
        public Composition<ConfigurationMode> Modes => field ??= new(this);
        internal ConfigurationTargetInterface? Applied { get; private set; }
        public event OnlineConfigurationDelegate? OnlineLegitimation;

        /// <summary>
        /// Only stores the target in Applied; no connection to any device is set up here. In
        /// Openness, applying a configuration selects the interface over which the device is
        /// reached online.
        /// </summary>
        public void ApplyConfiguration(IConfiguration target) => Applied = (ConfigurationTargetInterface)target;

        internal void Legitimate(OnlineConfiguration configuration) => OnlineLegitimation?.Invoke(configuration);
    }

    public class ConfigurationMode : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<ConfigurationPcInterface> PcInterfaces => field ??= new(this);
    }

    public class ConfigurationPcInterface : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<ConfigurationTargetInterface> TargetInterfaces => field ??= new(this);
    }

    public class ConfigurationTargetInterface : EngineeringObject, IConfiguration
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.Online
{
    public delegate void OnlineConfigurationDelegate(OnlineConfiguration configuration);
}

namespace Siemens.Engineering.Online.Configurations
{
    /// <summary>What going online asks for when the PLC restricts access.</summary>
    public abstract class OnlineConfiguration : EngineeringObject { }

    public class OnlineAuthenticationConfiguration : OnlineConfiguration
    {
        public OnlineCredentials OnlineCredentials => field ??= Own(new OnlineCredentials());
    }

    public class OnlinePasswordConfiguration : OnlineConfiguration
    {
        internal string? Password { get; private set; }
        public void SetPassword(SecureString password) => Password = new System.Net.NetworkCredential("", password).Password;
    }

    public enum UserType { Anonymous, ProjectUser }

    public class OnlineCredentials : EngineeringObject
    {
        public UserType Type { get; set; }
        public string Name { get; set; } = "";
        internal string? Password { get; private set; }
        public void SetPassword(SecureString password) => Password = new System.Net.NetworkCredential("", password).Password;
    }
}
