/*
 * Turns Internet Explorer browser-engine feature controls on or off and queries them, by calling
 * the urlmon functions CoInternetSetFeatureEnabled and CoInternetIsFeatureEnabled. Feature and
 * Scope values are cast straight to the native arguments. Each call's status code is reduced to a
 * bool that is true only for S_OK.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace VaOptKeyBinds.COMInterop
{
  public class InternetFeatures
  {
    /// <summary>
    /// Members take the implicit values 0, 1, 2 and so on in order, and that number is passed as
    /// the native feature entry, so inserting or reordering members changes which feature is
    /// addressed.
    /// </summary>
    public enum Feature
    {
      OBJECT_CACHING, ZONE_ELEVATION, MIME_HANDLING, MIME_SNIFFING, WINDOW_RESTRICTIONS,
      WEBOC_POPUPMANAGEMENT, BEHAVIORS, DISABLE_MK_PROTOCOL, LOCALMACHINE_LOCKDOWN, SECURITYBAND,
      RESTRICT_ACTIVEXINSTALL, VALIDATE_NAVIGATE_URL, RESTRICT_FILEDOWNLOAD, ADDON_MANAGEMENT,
      PROTOCOL_LOCKDOWN, HTTP_USERNAME_PASSWORD_DISABLE, SAFE_BINDTOOBJECT, UNC_SAVEDFILECHECK,
      GET_URL_DOM_FILEPATH_UNENCODED, TABBED_BROWSING, SSLUX, DISABLE_NAVIGATION_SOUNDS,
      DISABLE_LEGACY_COMPRESSION, FORCE_ADDR_AND_STATUS, XMLHTTP, DISABLE_TELNET_PROTOCOL, FEEDS, BLOCK_INPUT_PROMPTS, MAX
    };

    /// <summary>
    /// Bit flags passed as dwFlags; they choose where the setting applies, such as the current
    /// thread, the whole process or the registry.
    /// </summary>
    public enum Scope
    {
      THREAD = 0x00000001,
      PROCESS = 0x00000002,
      REGISTRY = 0x00000004,
      THREAD_LOCALMACHINE = 0x00000008,
      THREAD_INTRANET = 0x00000010,
      THREAD_TRUSTED = 0x00000020,
      THREAD_INTERNET = 0x00000040,
      THREAD_RESTRICTED = 0x00000080
    }

    private enum HRESULT : uint
    {
      S_OK = 0,
      S_FALSE = 1,
      E_FAIL = 0x80004005
    }

    [DllImport("urlmon.dll")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.Error)]
    static extern HRESULT CoInternetSetFeatureEnabled(int featureEntry, [MarshalAs(UnmanagedType.U4)] int dwFlags, bool fEnable);
    [DllImport("urlmon.dll")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.Error)]
    static extern HRESULT CoInternetIsFeatureEnabled(int featureEntry, int dwFlags);

    /// <summary>
    /// Returns true only on S_OK. Any other status, success code or failure alike, yields false.
    /// </summary>
    public static bool Enable (Feature feature, Scope scope, bool enabled)
    {
      return HRESULT.S_OK == CoInternetSetFeatureEnabled((int)feature, (int)scope, enabled);
    }

    /// <summary>
    /// The native call returns S_OK when the feature is on and S_FALSE when it is off. Comparing
    /// against S_OK maps "off" and any error both to false.
    /// </summary>
    public static bool IsEnabled (Feature feature, Scope scope)
    {
      return HRESULT.S_OK == CoInternetIsFeatureEnabled((int)feature, (int)scope);
    }

    public static bool NavigationSoundsDisabledInProcess
    {
      get { return IsEnabled(Feature.DISABLE_NAVIGATION_SOUNDS, Scope.PROCESS); }
      // The setter discards the success result of Enable, so a failed change is not reported.
      set { Enable(Feature.DISABLE_NAVIGATION_SOUNDS, Scope.PROCESS, value); }
    }
  }
}
