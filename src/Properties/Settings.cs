/*
 * Gives the application one shared, synchronized settings instance. It holds two read-only
 * application-scoped strings and two read-write user-scoped values. Each property reads and writes
 * the ApplicationSettingsBase indexer under its own name, and falls back to its attribute default
 * when nothing is stored.
 */
namespace VPNClient.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that indexer access is thread-safe. The instance is
        /// created once, when the type initializes.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.ipify.org")]
        public string ConnectivityCheckUrl {
            get {
                // The indexer key must match a declared property name exactly, or the lookup
                // throws.
                return ((string)(this["ConnectivityCheckUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateManifestUrl {
            get {
                return ((string)(this["UpdateManifestUrl"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SkippedVersion {
            get {
                return ((string)(this["SkippedVersion"]));
            }
            set {
                // This changes the value in memory only; it is stored once Save is called on the
                // instance.
                this["SkippedVersion"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PreserveConnectionOnExit {
            get {
                return ((bool)(this["PreserveConnectionOnExit"]));
            }
            set {
                this["PreserveConnectionOnExit"] = value;
            }
        }
    }
}
