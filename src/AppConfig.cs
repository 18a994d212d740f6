/*
 * Holds fixed settings: the API and Supabase endpoints, the publishable key and the local data
 * folder.
 */
using System;
using System.IO;

namespace Gardanor
{
    public static class AppConfig
    {
        public const bool StoreBuild = false;

        /// <summary>The environment variable of that name when set, so a run can point the app elsewhere.</summary>
        static string Value(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

        public static readonly Uri ApiUrl = new Uri(Value("GARDANOR_API_URL", "https://api.media.example"));
        public static readonly Uri SupabaseUrl = new Uri(Value("GARDANOR_SUPABASE_URL", "https://project-ref.supabase.example"));
        public static readonly string SupabasePublishableKey = Value("GARDANOR_SUPABASE_PUBLISHABLE_KEY", "SUPABASE_PUBLISHABLE_KEY_PLACEHOLDER");

        /// <summary>
        /// Resolves to a Gardanor folder under the user's local application data. App puts the
        /// WebView2 profile inside it.
        /// </summary>
        public static readonly string DataDirectory = Value("GARDANOR_DATA_DIR", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardanor"));
    }
}
