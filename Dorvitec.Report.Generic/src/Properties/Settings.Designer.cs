#pragma warning disable 1591

namespace Dorvitec.Report.Generic.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://203.0.113.10/PosMemberService/DorvitecGeneric.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Dorvitec_Report_Generic_WSDorvitecGeneric_DorvitecGeneric1 {
            get {
                return ((string)(this["Dorvitec_Report_Generic_WSDorvitecGeneric_DorvitecGeneric1"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:52831/DorvitecWebServiceGeneric/DorvitecReport.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Dorvitec_Report_Generic_WSDorvitecReport_DorvitecReport {
            get {
                return ((string)(this["Dorvitec_Report_Generic_WSDorvitecReport_DorvitecReport"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:52831/DorvitecWebServiceGeneric/DorvitecGeneric.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Dorvitec_Report_Generic_WSDorvitecGeneric_DorvitecGeneric {
            get {
                return ((string)(this["Dorvitec_Report_Generic_WSDorvitecGeneric_DorvitecGeneric"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:3280/DorvitecWebServiceGeneric/DorvitecAuthWS.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Dorvitec_Report_Generic_WSDorvitecAuth_DorvitecAuthWS {
            get {
                return ((string)(this["Dorvitec_Report_Generic_WSDorvitecAuth_DorvitecAuthWS"]));
            }
        }
    }
}

#pragma warning restore 1591
