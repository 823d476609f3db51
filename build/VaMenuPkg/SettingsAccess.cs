using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    // VA's settings as stored in its registry key, readable before the native core has attached (IsAttachedToVA).
    internal sealed class SettingsAccess
    {
        private static readonly SettingsAccess instance = new SettingsAccess();
        private readonly VaSettings settings = new VaSettings();

        internal static SettingsAccess Get()
        {
            return instance;
        }

        internal T ReadSetting<T>(string name, T defaultValue)
        {
            return settings.GetVaRegistryValue(name, defaultValue);
        }
    }
}
