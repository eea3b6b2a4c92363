namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Each key's value matches its constant name. Editing the string changes the key; renaming the
    /// constant does not.
    /// </summary>
    public static class AppiumProxyServiceOptions
    {
        public const string UseNativeBrowser = "UseNativeBrowser";
        public const string AppiumVersion = "AppiumVersion";
        public const string IOSDevelopmentTeam = "IOSDevelopmentTeam";
        public const string IOSCodeSignIdentity = "IOSCodeSignIdentity";
        public const string SessionId = "SessionId";
        public const string IgnoreSession = "IgnoreSession";
        public const string BrowserName = "BrowserName";
        public const string AutomationType = "AutomationType";
        public const string JoinSessionOrCreate = "JoinSessionOrCreate";          // Boolean. If true the service will attempt to join a session that already exists 
        public const string UseLaunchedApplication = "UseLaunchedApplication";    // Boolean. If true the service will attempt to attach to any application already running on the device
        public const string EnvironmentVariable = "EnvironmentVariable";          // KVP. Key represents the variable to set, the value represents any value that might be necessary
    }

    /// <summary>
    /// Unknown comes first, so it is the default when no automation type is set.
    /// </summary>
    public enum AppiumProxyAutomationType {
        Unknown,
        IOSXCUITest,
        AndroidUIAutomator2
    }
}
