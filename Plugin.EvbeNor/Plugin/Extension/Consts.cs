/*
 * Compile-time constants for the plugin: a license module id, a user PIN, error-reporting and log
 * endpoints, and release and naming metadata.
 */
namespace Plugin.Extension
{
    public static class Consts
	{
		public const int PluginLicenseModuleId = 21016318;
		public const string IikoUserPin = "USER_PIN_PLACEHOLDER";
		public const string SentryDsn = "https://SENTRY_KEY_PLACEHOLDER@sentry.example/33";
		public const string ElkUrl = "https://logs.example";
		/// <summary>
		/// Const values are copied into callers at compile time, so any assembly using them needs a
		/// rebuild after a change.
		/// </summary>
		public const string ReleaseVersion = "2.5.32";
		public const string ReleaseType = "dev";
		public const string ProjectName = "iiko-bit";
		public const string SourceName = "plugin";
		public const string PluginName = "Plugin.EvbeNor";
	}
}
