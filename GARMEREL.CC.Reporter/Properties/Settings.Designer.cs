// The settings the program reads, in the settings designer's form; their values are in App.config.

namespace GARMEREL.CC.Reporter.Properties {
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ccreport.json")]
        public string jsonfilename {
            get {
                return ((string)(this["jsonfilename"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://localhost:5443/api/report")]
        public string ConnectionURI {
            get {
                return ((string)(this["ConnectionURI"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://localhost:5443/api/serverreport")]
        public string serverConnectionURI {
            get {
                return ((string)(this["serverConnectionURI"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost:5443")]
        public string pingTest {
            get {
                return ((string)(this["pingTest"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PauseOnError {
            get {
                return ((bool)(this["PauseOnError"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int pingTimeoutInSeconds {
            get {
                return ((int)(this["pingTimeoutInSeconds"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("standin-tenant")]
        public string tenantid {
            get {
                return ((string)(this["tenantid"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("reporter-client")]
        public string clientid {
            get {
                return ((string)(this["clientid"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("standin-client-secret")]
        public string clientsecret {
            get {
                return ((string)(this["clientsecret"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://vault.localhost:5443/")]
        public string endpoint {
            get {
                return ((string)(this["endpoint"]));
            }
        }
    }
}
