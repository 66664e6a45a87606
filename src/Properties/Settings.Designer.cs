using System.Configuration;

namespace witnav_setup.Properties
{
    /// <summary>
    /// User settings, saved per user: the ids of the gateway process and of the service.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int idProcess
        {
            get { return (int)this["idProcess"]; }
            set { this["idProcess"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int idService
        {
            get { return (int)this["idService"]; }
            set { this["idService"] = value; }
        }
    }
}
