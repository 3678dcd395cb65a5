namespace HelperLib {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("HelperLib.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AppMitigation_ASR_Description {
            get {
                return ResourceManager.GetString("AppMitigation_ASR_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_ASR_Name {
            get {
                return ResourceManager.GetString("AppMitigation_ASR_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_ASR_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_ASR_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_BannedApi_Name {
            get {
                return ResourceManager.GetString("AppMitigation_BannedApi_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_BottomUpRand_Description {
            get {
                return ResourceManager.GetString("AppMitigation_BottomUpRand_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_BottomUpRand_Name {
            get {
                return ResourceManager.GetString("AppMitigation_BottomUpRand_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_BottomUpRand_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_BottomUpRand_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_DEP_Description {
            get {
                return ResourceManager.GetString("AppMitigation_DEP_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_DEP_Name {
            get {
                return ResourceManager.GetString("AppMitigation_DEP_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_DEP_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_DEP_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAF_Description {
            get {
                return ResourceManager.GetString("AppMitigation_EAF_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAF_Name {
            get {
                return ResourceManager.GetString("AppMitigation_EAF_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAF_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_EAF_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAFPLUS_Description {
            get {
                return ResourceManager.GetString("AppMitigation_EAFPLUS_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAFPLUS_GUARDPAGE_Name {
            get {
                return ResourceManager.GetString("AppMitigation_EAFPLUS_GUARDPAGE_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAFPLUS_Name {
            get {
                return ResourceManager.GetString("AppMitigation_EAFPLUS_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_EAFPLUS_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_EAFPLUS_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_EMETStatus_Description {
            get {
                return ResourceManager.GetString("AppMitigation_EMETStatus_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_EMETStatus_Name {
            get {
                return ResourceManager.GetString("AppMitigation_EMETStatus_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_EMETStatus_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_EMETStatus_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_HeapSpray_Description {
            get {
                return ResourceManager.GetString("AppMitigation_HeapSpray_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_HeapSpray_Name {
            get {
                return ResourceManager.GetString("AppMitigation_HeapSpray_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_HeapSpray_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_HeapSpray_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_LoadLibraryCheck_Description {
            get {
                return ResourceManager.GetString("AppMitigation_LoadLibraryCheck_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_LoadLibraryCheck_Name {
            get {
                return ResourceManager.GetString("AppMitigation_LoadLibraryCheck_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_LoadLibraryCheck_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_LoadLibraryCheck_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_MantatoryASLR_Description {
            get {
                return ResourceManager.GetString("AppMitigation_MantatoryASLR_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_MantatoryASLR_Name {
            get {
                return ResourceManager.GetString("AppMitigation_MantatoryASLR_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_MantatoryASLR_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_MantatoryASLR_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_MemoryGroup {
            get {
                return ResourceManager.GetString("AppMitigation_MemoryGroup", resourceCulture);
            }
        }
        
        public static string AppMitigation_MemProtChecks_Description {
            get {
                return ResourceManager.GetString("AppMitigation_MemProtChecks_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_MemProtChecks_Name {
            get {
                return ResourceManager.GetString("AppMitigation_MemProtChecks_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_MemProtChecks_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_MemProtChecks_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_NullPage_Description {
            get {
                return ResourceManager.GetString("AppMitigation_NullPage_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_NullPage_Name {
            get {
                return ResourceManager.GetString("AppMitigation_NullPage_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_NullPage_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_NullPage_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_OtherGroup {
            get {
                return ResourceManager.GetString("AppMitigation_OtherGroup", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPCheckCaller_Description {
            get {
                return ResourceManager.GetString("AppMitigation_ROPCheckCaller_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPCheckCaller_Name {
            get {
                return ResourceManager.GetString("AppMitigation_ROPCheckCaller_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPCheckCaller_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_ROPCheckCaller_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPGroup {
            get {
                return ResourceManager.GetString("AppMitigation_ROPGroup", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPSimulateExecFlow_Description {
            get {
                return ResourceManager.GetString("AppMitigation_ROPSimulateExecFlow_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPSimulateExecFlow_Name {
            get {
                return ResourceManager.GetString("AppMitigation_ROPSimulateExecFlow_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_ROPSimulateExecFlow_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_ROPSimulateExecFlow_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_SEHOP_Description {
            get {
                return ResourceManager.GetString("AppMitigation_SEHOP_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_SEHOP_Name {
            get {
                return ResourceManager.GetString("AppMitigation_SEHOP_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_SEHOP_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_SEHOP_ToolTip", resourceCulture);
            }
        }
        
        public static string AppMitigation_StackPivot_Description {
            get {
                return ResourceManager.GetString("AppMitigation_StackPivot_Description", resourceCulture);
            }
        }
        
        public static string AppMitigation_StackPivot_Name {
            get {
                return ResourceManager.GetString("AppMitigation_StackPivot_Name", resourceCulture);
            }
        }
        
        public static string AppMitigation_StackPivot_ToolTip {
            get {
                return ResourceManager.GetString("AppMitigation_StackPivot_ToolTip", resourceCulture);
            }
        }
        
        public static string Bitlocker_DEPWarning_Failed {
            get {
                return ResourceManager.GetString("Bitlocker_DEPWarning_Failed", resourceCulture);
            }
        }
        
        public static string Bitlocker_DEPWarning_Suspended {
            get {
                return ResourceManager.GetString("Bitlocker_DEPWarning_Suspended", resourceCulture);
            }
        }
        
        public static string Certificates {
            get {
                return ResourceManager.GetString("Certificates", resourceCulture);
            }
        }
        
        public static string Error_AdminPrivsRequired {
            get {
                return ResourceManager.GetString("Error_AdminPrivsRequired", resourceCulture);
            }
        }
        
        public static string Error_AppAlreadyExists {
            get {
                return ResourceManager.GetString("Error_AppAlreadyExists", resourceCulture);
            }
        }
        
        public static string Error_AppConfigException {
            get {
                return ResourceManager.GetString("Error_AppConfigException", resourceCulture);
            }
        }
        
        public static string Error_AppConfigExceptionCaption {
            get {
                return ResourceManager.GetString("Error_AppConfigExceptionCaption", resourceCulture);
            }
        }
        
        public static string Error_CannotConfigMitigiation {
            get {
                return ResourceManager.GetString("Error_CannotConfigMitigiation", resourceCulture);
            }
        }
        
        public static string Error_EntryNotFound {
            get {
                return ResourceManager.GetString("Error_EntryNotFound", resourceCulture);
            }
        }
        
        public static string Error_ErrorCode {
            get {
                return ResourceManager.GetString("Error_ErrorCode", resourceCulture);
            }
        }
        
        public static string Error_ExeWildcard {
            get {
                return ResourceManager.GetString("Error_ExeWildcard", resourceCulture);
            }
        }
        
        public static string Error_FailedToRegisterEMETCE_FMT {
            get {
                return ResourceManager.GetString("Error_FailedToRegisterEMETCE_FMT", resourceCulture);
            }
        }
        
        public static string Error_FailedToUnregisterEMETCE_FMT {
            get {
                return ResourceManager.GetString("Error_FailedToUnregisterEMETCE_FMT", resourceCulture);
            }
        }
        
        public static string Error_FileNotFound {
            get {
                return ResourceManager.GetString("Error_FileNotFound", resourceCulture);
            }
        }
        
        public static string Error_GetPolicyFailed {
            get {
                return ResourceManager.GetString("Error_GetPolicyFailed", resourceCulture);
            }
        }
        
        public static string Error_Invalid_WildcardPath {
            get {
                return ResourceManager.GetString("Error_Invalid_WildcardPath", resourceCulture);
            }
        }
        
        public static string Error_InvalidExe {
            get {
                return ResourceManager.GetString("Error_InvalidExe", resourceCulture);
            }
        }
        
        public static string Error_InvalidState {
            get {
                return ResourceManager.GetString("Error_InvalidState", resourceCulture);
            }
        }
        
        public static string Error_InvalidValue {
            get {
                return ResourceManager.GetString("Error_InvalidValue", resourceCulture);
            }
        }
        
        public static string Error_InvalidXml {
            get {
                return ResourceManager.GetString("Error_InvalidXml", resourceCulture);
            }
        }
        
        public static string Error_NetworkExe {
            get {
                return ResourceManager.GetString("Error_NetworkExe", resourceCulture);
            }
        }
        
        public static string Error_OnlineSupport_Link {
            get {
                return ResourceManager.GetString("Error_OnlineSupport_Link", resourceCulture);
            }
        }
        
        public static string Error_PleaseAvoidSpecialChars {
            get {
                return ResourceManager.GetString("Error_PleaseAvoidSpecialChars", resourceCulture);
            }
        }
        
        public static string Error_PleaseEnterAPositiveIntergerValue {
            get {
                return ResourceManager.GetString("Error_PleaseEnterAPositiveIntergerValue", resourceCulture);
            }
        }
        
        public static string Error_PleaseEnterARuleName {
            get {
                return ResourceManager.GetString("Error_PleaseEnterARuleName", resourceCulture);
            }
        }
        
        public static string Error_PleaseEnterAUniqueName {
            get {
                return ResourceManager.GetString("Error_PleaseEnterAUniqueName", resourceCulture);
            }
        }
        
        public static string Error_PleaseEnterAWebsiteName {
            get {
                return ResourceManager.GetString("Error_PleaseEnterAWebsiteName", resourceCulture);
            }
        }
        
        public static string Error_PleaseSelectARule {
            get {
                return ResourceManager.GetString("Error_PleaseSelectARule", resourceCulture);
            }
        }
        
        public static string Error_PrivacyStatement {
            get {
                return ResourceManager.GetString("Error_PrivacyStatement", resourceCulture);
            }
        }
        
        public static string Error_PrivacyStatement_Link {
            get {
                return ResourceManager.GetString("Error_PrivacyStatement_Link", resourceCulture);
            }
        }
        
        public static string Error_SendingTelemetryData {
            get {
                return ResourceManager.GetString("Error_SendingTelemetryData", resourceCulture);
            }
        }
        
        public static string Error_SetPolicyFailed {
            get {
                return ResourceManager.GetString("Error_SetPolicyFailed", resourceCulture);
            }
        }
        
        public static string Error_ShimFailed {
            get {
                return ResourceManager.GetString("Error_ShimFailed", resourceCulture);
            }
        }
        
        public static string Error_UnableToDeleteRulesThatAreInUse {
            get {
                return ResourceManager.GetString("Error_UnableToDeleteRulesThatAreInUse", resourceCulture);
            }
        }
        
        public static string Error_UnsupportedOption {
            get {
                return ResourceManager.GetString("Error_UnsupportedOption", resourceCulture);
            }
        }
        
        public static string Error_UnsupportedPlatform {
            get {
                return ResourceManager.GetString("Error_UnsupportedPlatform", resourceCulture);
            }
        }
        
        public static string Error_UnsupportedServicePack {
            get {
                return ResourceManager.GetString("Error_UnsupportedServicePack", resourceCulture);
            }
        }
        
        public static string Error_UsersGuide {
            get {
                return ResourceManager.GetString("Error_UsersGuide", resourceCulture);
            }
        }
        
        public static string Event_AppRestartRequired {
            get {
                return ResourceManager.GetString("Event_AppRestartRequired", resourceCulture);
            }
        }
        
        public static string Event_SysRestartRequired {
            get {
                return ResourceManager.GetString("Event_SysRestartRequired", resourceCulture);
            }
        }
        
        public static string ExeNotFound_Warning {
            get {
                return ResourceManager.GetString("ExeNotFound_Warning", resourceCulture);
            }
        }
        
        public static string PublicKeyMatchMustHaveCerts_Error {
            get {
                return ResourceManager.GetString("PublicKeyMatchMustHaveCerts_Error", resourceCulture);
            }
        }
        
        public static string SaveSettingsOnExport_Warning {
            get {
                return ResourceManager.GetString("SaveSettingsOnExport_Warning", resourceCulture);
            }
        }
        
        public static string STR_AGENT_CONFIG_NOT_FOUND {
            get {
                return ResourceManager.GetString("STR_AGENT_CONFIG_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string STR_AGENT_HIDDEN {
            get {
                return ResourceManager.GetString("STR_AGENT_HIDDEN", resourceCulture);
            }
        }
        
        public static string STR_AGENT_STARTED {
            get {
                return ResourceManager.GetString("STR_AGENT_STARTED", resourceCulture);
            }
        }
        
        public static string STR_APP_NAME {
            get {
                return ResourceManager.GetString("STR_APP_NAME", resourceCulture);
            }
        }
        
        public static string STR_BadRequestNoCert {
            get {
                return ResourceManager.GetString("STR_BadRequestNoCert", resourceCulture);
            }
        }
        
        public static string STR_CANNOT_DELETE_PREVIOUS_SETTINGS {
            get {
                return ResourceManager.GetString("STR_CANNOT_DELETE_PREVIOUS_SETTINGS", resourceCulture);
            }
        }
        
        public static string STR_CannotAccessRegistryKey {
            get {
                return ResourceManager.GetString("STR_CannotAccessRegistryKey", resourceCulture);
            }
        }
        
        public static string STR_CannotCreateRegistryKey {
            get {
                return ResourceManager.GetString("STR_CannotCreateRegistryKey", resourceCulture);
            }
        }
        
        public static string STR_CannotCreateRegistryValue {
            get {
                return ResourceManager.GetString("STR_CannotCreateRegistryValue", resourceCulture);
            }
        }
        
        public static string STR_CertStoreDuplicate {
            get {
                return ResourceManager.GetString("STR_CertStoreDuplicate", resourceCulture);
            }
        }
        
        public static string STR_CONFIG_ERROR_READING_SETTING {
            get {
                return ResourceManager.GetString("STR_CONFIG_ERROR_READING_SETTING", resourceCulture);
            }
        }
        
        public static string STR_CONFIG_NOT_INITIALIZED {
            get {
                return ResourceManager.GetString("STR_CONFIG_NOT_INITIALIZED", resourceCulture);
            }
        }
        
        public static string STR_CONSENT_FORM_TEXT {
            get {
                return ResourceManager.GetString("STR_CONSENT_FORM_TEXT", resourceCulture);
            }
        }
        
        public static string STR_CREATED_CERT_STORE {
            get {
                return ResourceManager.GetString("STR_CREATED_CERT_STORE", resourceCulture);
            }
        }
        
        public static string STR_CREATED_CONFIG {
            get {
                return ResourceManager.GetString("STR_CREATED_CONFIG", resourceCulture);
            }
        }
        
        public static string STR_CREATED_EVENT_SOURCE {
            get {
                return ResourceManager.GetString("STR_CREATED_EVENT_SOURCE", resourceCulture);
            }
        }
        
        public static string STR_CreatingCertStore {
            get {
                return ResourceManager.GetString("STR_CreatingCertStore", resourceCulture);
            }
        }
        
        public static string STR_DEFAULT_DOMAIN_NAME {
            get {
                return ResourceManager.GetString("STR_DEFAULT_DOMAIN_NAME", resourceCulture);
            }
        }
        
        public static string STR_DEFAULT_RULE_NAME {
            get {
                return ResourceManager.GetString("STR_DEFAULT_RULE_NAME", resourceCulture);
            }
        }
        
        public static string STR_DELETED_ALL_APPS {
            get {
                return ResourceManager.GetString("STR_DELETED_ALL_APPS", resourceCulture);
            }
        }
        
        public static string STR_DELETED_CERT_TRUST {
            get {
                return ResourceManager.GetString("STR_DELETED_CERT_TRUST", resourceCulture);
            }
        }
        
        public static string STR_DeletingCertFromStore {
            get {
                return ResourceManager.GetString("STR_DeletingCertFromStore", resourceCulture);
            }
        }
        
        public static string STR_DISPATCHER_AGENT_COMM_ERROR {
            get {
                return ResourceManager.GetString("STR_DISPATCHER_AGENT_COMM_ERROR", resourceCulture);
            }
        }
        
        public static string STR_DISPATCHER_AGENT_FAILED_INIT {
            get {
                return ResourceManager.GetString("STR_DISPATCHER_AGENT_FAILED_INIT", resourceCulture);
            }
        }
        
        public static string STR_DISPATCHER_SERVICE_COMM_ERROR {
            get {
                return ResourceManager.GetString("STR_DISPATCHER_SERVICE_COMM_ERROR", resourceCulture);
            }
        }
        
        public static string STR_DISPATCHER_SERVICE_FAILED_INIT {
            get {
                return ResourceManager.GetString("STR_DISPATCHER_SERVICE_FAILED_INIT", resourceCulture);
            }
        }
        
        public static string STR_EMET_CONFIG_NOT_FOUND {
            get {
                return ResourceManager.GetString("STR_EMET_CONFIG_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string STR_EMET_CONFIGURED_MIT_GPO_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_CONFIGURED_MIT_GPO_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_CONFIGURED_MIT_REG_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_CONFIGURED_MIT_REG_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_CONFIGURED_PKI {
            get {
                return ResourceManager.GetString("STR_EMET_CONFIGURED_PKI", resourceCulture);
            }
        }
        
        public static string STR_EMET_IS_EXPORTING {
            get {
                return ResourceManager.GetString("STR_EMET_IS_EXPORTING", resourceCulture);
            }
        }
        
        public static string STR_EMET_IS_IMPORTING {
            get {
                return ResourceManager.GetString("STR_EMET_IS_IMPORTING", resourceCulture);
            }
        }
        
        public static string STR_EMET_PKI_CONFIG_CHANGE {
            get {
                return ResourceManager.GetString("STR_EMET_PKI_CONFIG_CHANGE", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_AUDIT_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_AUDIT_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_COMPONENT_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_COMPONENT_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_EXPLOIT_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_EXPLOIT_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_PKI_EXC_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_PKI_EXC_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_PKI_NO_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_PKI_NO_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_REPORTING_PKI_NO_SHORT_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_REPORTING_PKI_NO_SHORT_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_SERVICE_STATUS_FMT {
            get {
                return ResourceManager.GetString("STR_EMET_SERVICE_STATUS_FMT", resourceCulture);
            }
        }
        
        public static string STR_EMET_VERSION {
            get {
                return ResourceManager.GetString("STR_EMET_VERSION", resourceCulture);
            }
        }
        
        public static string STR_EmptyReferencedCertificates {
            get {
                return ResourceManager.GetString("STR_EmptyReferencedCertificates", resourceCulture);
            }
        }
        
        public static string STR_ERROR {
            get {
                return ResourceManager.GetString("STR_ERROR", resourceCulture);
            }
        }
        
        public static string STR_EVENT_LOG_SOURCE_NOT_FOUND {
            get {
                return ResourceManager.GetString("STR_EVENT_LOG_SOURCE_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string STR_EXPLOIT_DETECTED {
            get {
                return ResourceManager.GetString("STR_EXPLOIT_DETECTED", resourceCulture);
            }
        }
        
        public static string STR_EXPORT_FAILED {
            get {
                return ResourceManager.GetString("STR_EXPORT_FAILED", resourceCulture);
            }
        }
        
        public static string STR_FAILED_CERT_STORE {
            get {
                return ResourceManager.GetString("STR_FAILED_CERT_STORE", resourceCulture);
            }
        }
        
        public static string STR_FAILED_CREATE_DEFAULT_CONFIG {
            get {
                return ResourceManager.GetString("STR_FAILED_CREATE_DEFAULT_CONFIG", resourceCulture);
            }
        }
        
        public static string STR_FAILED_CREATE_EVENT_SOURCE {
            get {
                return ResourceManager.GetString("STR_FAILED_CREATE_EVENT_SOURCE", resourceCulture);
            }
        }
        
        public static string STR_FAILED_DELETE_CERT_TRUST {
            get {
                return ResourceManager.GetString("STR_FAILED_DELETE_CERT_TRUST", resourceCulture);
            }
        }
        
        public static string STR_FAILED_TO_SAVE_DATA_FMT {
            get {
                return ResourceManager.GetString("STR_FAILED_TO_SAVE_DATA_FMT", resourceCulture);
            }
        }
        
        public static string STR_FAILED_TO_UPDATE_SETTINGS {
            get {
                return ResourceManager.GetString("STR_FAILED_TO_UPDATE_SETTINGS", resourceCulture);
            }
        }
        
        public static string STR_FATAL_ERROR_RECV_MSG {
            get {
                return ResourceManager.GetString("STR_FATAL_ERROR_RECV_MSG", resourceCulture);
            }
        }
        
        public static string STR_FoundDamagedPinnedSite {
            get {
                return ResourceManager.GetString("STR_FoundDamagedPinnedSite", resourceCulture);
            }
        }
        
        public static string STR_FoundDamagedPinRule {
            get {
                return ResourceManager.GetString("STR_FoundDamagedPinRule", resourceCulture);
            }
        }
        
        public static string STR_FoundPinnedSiteReferencingNonExistantPinRule {
            get {
                return ResourceManager.GetString("STR_FoundPinnedSiteReferencingNonExistantPinRule", resourceCulture);
            }
        }
        
        public static string STR_IMPERSONATION_FAILED {
            get {
                return ResourceManager.GetString("STR_IMPERSONATION_FAILED", resourceCulture);
            }
        }
        
        public static string STR_IMPORT_FAILED {
            get {
                return ResourceManager.GetString("STR_IMPORT_FAILED", resourceCulture);
            }
        }
        
        public static string STR_INFORMATION {
            get {
                return ResourceManager.GetString("STR_INFORMATION", resourceCulture);
            }
        }
        
        public static string STR_INVALID_EMET_XML_CONF {
            get {
                return ResourceManager.GetString("STR_INVALID_EMET_XML_CONF", resourceCulture);
            }
        }
        
        public static string STR_InvalidKeyLength {
            get {
                return ResourceManager.GetString("STR_InvalidKeyLength", resourceCulture);
            }
        }
        
        public static string STR_InvalidPinnedSiteType {
            get {
                return ResourceManager.GetString("STR_InvalidPinnedSiteType", resourceCulture);
            }
        }
        
        public static string STR_InvalidPinRuleType {
            get {
                return ResourceManager.GetString("STR_InvalidPinRuleType", resourceCulture);
            }
        }
        
        public static string STR_InvalidPinRuleValue {
            get {
                return ResourceManager.GetString("STR_InvalidPinRuleValue", resourceCulture);
            }
        }
        
        public static string STR_MP_ASR_Modules_Description {
            get {
                return ResourceManager.GetString("STR_MP_ASR_Modules_Description", resourceCulture);
            }
        }
        
        public static string STR_MP_ASR_Modules_ErrorMessage {
            get {
                return ResourceManager.GetString("STR_MP_ASR_Modules_ErrorMessage", resourceCulture);
            }
        }
        
        public static string STR_MP_ASR_Modules_Name {
            get {
                return ResourceManager.GetString("STR_MP_ASR_Modules_Name", resourceCulture);
            }
        }
        
        public static string STR_MP_ASR_Zones_Description {
            get {
                return ResourceManager.GetString("STR_MP_ASR_Zones_Description", resourceCulture);
            }
        }
        
        public static string STR_MP_ASR_Zones_Name {
            get {
                return ResourceManager.GetString("STR_MP_ASR_Zones_Name", resourceCulture);
            }
        }
        
        public static string STR_MP_EAFPLUS_Modules_Description {
            get {
                return ResourceManager.GetString("STR_MP_EAFPLUS_Modules_Description", resourceCulture);
            }
        }
        
        public static string STR_MP_EAFPLUS_Modules_ErrorMessage {
            get {
                return ResourceManager.GetString("STR_MP_EAFPLUS_Modules_ErrorMessage", resourceCulture);
            }
        }
        
        public static string STR_MP_EAFPLUS_Modules_Name {
            get {
                return ResourceManager.GetString("STR_MP_EAFPLUS_Modules_Name", resourceCulture);
            }
        }
        
        public static string STR_MP_HS_Addresses_Description {
            get {
                return ResourceManager.GetString("STR_MP_HS_Addresses_Description", resourceCulture);
            }
        }
        
        public static string STR_MP_HS_Addresses_ErrorMessage {
            get {
                return ResourceManager.GetString("STR_MP_HS_Addresses_ErrorMessage", resourceCulture);
            }
        }
        
        public static string STR_MP_HS_Addresses_Name {
            get {
                return ResourceManager.GetString("STR_MP_HS_Addresses_Name", resourceCulture);
            }
        }
        
        public static string STR_MP_SIM_Count_Description {
            get {
                return ResourceManager.GetString("STR_MP_SIM_Count_Description", resourceCulture);
            }
        }
        
        public static string STR_MP_SIM_Count_ErrorMessage {
            get {
                return ResourceManager.GetString("STR_MP_SIM_Count_ErrorMessage", resourceCulture);
            }
        }
        
        public static string STR_MP_SIM_Count_Name {
            get {
                return ResourceManager.GetString("STR_MP_SIM_Count_Name", resourceCulture);
            }
        }
        
        public static string STR_NOMAILTO_HANDLER {
            get {
                return ResourceManager.GetString("STR_NOMAILTO_HANDLER", resourceCulture);
            }
        }
        
        public static string STR_NOT_APPLICABLE {
            get {
                return ResourceManager.GetString("STR_NOT_APPLICABLE", resourceCulture);
            }
        }
        
        public static string STR_NullAllowedCountry {
            get {
                return ResourceManager.GetString("STR_NullAllowedCountry", resourceCulture);
            }
        }
        
        public static string STR_OddNumberTokens {
            get {
                return ResourceManager.GetString("STR_OddNumberTokens", resourceCulture);
            }
        }
        
        public static string STR_OPEN_FAILED {
            get {
                return ResourceManager.GetString("STR_OPEN_FAILED", resourceCulture);
            }
        }
        
        public static string STR_ParsingXML {
            get {
                return ResourceManager.GetString("STR_ParsingXML", resourceCulture);
            }
        }
        
        public static string STR_ParsingXMLSkippingPinnedSite {
            get {
                return ResourceManager.GetString("STR_ParsingXMLSkippingPinnedSite", resourceCulture);
            }
        }
        
        public static string STR_PinnedRuleExpired {
            get {
                return ResourceManager.GetString("STR_PinnedRuleExpired", resourceCulture);
            }
        }
        
        public static string STR_PLEASE_CONFIGURE_ONE_OPTION {
            get {
                return ResourceManager.GetString("STR_PLEASE_CONFIGURE_ONE_OPTION", resourceCulture);
            }
        }
        
        public static string STR_REFRESHED_SETTINGS {
            get {
                return ResourceManager.GetString("STR_REFRESHED_SETTINGS", resourceCulture);
            }
        }
        
        public static string STR_SERVICE_NOT_RUNNING {
            get {
                return ResourceManager.GetString("STR_SERVICE_NOT_RUNNING", resourceCulture);
            }
        }
        
        public static string STR_SUBSYS_FAILED_PKI_SITE_PINNING {
            get {
                return ResourceManager.GetString("STR_SUBSYS_FAILED_PKI_SITE_PINNING", resourceCulture);
            }
        }
        
        public static string STR_SUBSYS_FAILED_REPORTING {
            get {
                return ResourceManager.GetString("STR_SUBSYS_FAILED_REPORTING", resourceCulture);
            }
        }
        
        public static string STR_SUBSYS_FAILED_TRAYICON {
            get {
                return ResourceManager.GetString("STR_SUBSYS_FAILED_TRAYICON", resourceCulture);
            }
        }
        
        public static string STR_SYSMIT_POLICY_SETTINGS {
            get {
                return ResourceManager.GetString("STR_SYSMIT_POLICY_SETTINGS", resourceCulture);
            }
        }
        
        public static string STR_TRAYICON_TEXT_TITLE {
            get {
                return ResourceManager.GetString("STR_TRAYICON_TEXT_TITLE", resourceCulture);
            }
        }
        
        public static string STR_UNABLE_TO_LOAD_XML_FMT {
            get {
                return ResourceManager.GetString("STR_UNABLE_TO_LOAD_XML_FMT", resourceCulture);
            }
        }
        
        public static string STR_UNKNOWN {
            get {
                return ResourceManager.GetString("STR_UNKNOWN", resourceCulture);
            }
        }
        
        public static string STR_UNKNOWN_MITIGATION_DETECTED {
            get {
                return ResourceManager.GetString("STR_UNKNOWN_MITIGATION_DETECTED", resourceCulture);
            }
        }
        
        public static string STR_UNKNOWN_MODULE {
            get {
                return ResourceManager.GetString("STR_UNKNOWN_MODULE", resourceCulture);
            }
        }
        
        public static string STR_WARNING {
            get {
                return ResourceManager.GetString("STR_WARNING", resourceCulture);
            }
        }
        
        public static string STR_WritingToCertStore {
            get {
                return ResourceManager.GetString("STR_WritingToCertStore", resourceCulture);
            }
        }
        
        public static string String_32Bit {
            get {
                return ResourceManager.GetString("String_32Bit", resourceCulture);
            }
        }
        
        public static string String_64Bit {
            get {
                return ResourceManager.GetString("String_64Bit", resourceCulture);
            }
        }
        
        public static string SysMitigation_ASLRAbbrev {
            get {
                return ResourceManager.GetString("SysMitigation_ASLRAbbrev", resourceCulture);
            }
        }
        
        public static string SysMitigation_ASLRText {
            get {
                return ResourceManager.GetString("SysMitigation_ASLRText", resourceCulture);
            }
        }
        
        public static string SysMitigation_DEPAbbrev {
            get {
                return ResourceManager.GetString("SysMitigation_DEPAbbrev", resourceCulture);
            }
        }
        
        public static string SysMitigation_DEPText {
            get {
                return ResourceManager.GetString("SysMitigation_DEPText", resourceCulture);
            }
        }
        
        public static string SysMitigation_PKIAbbrev {
            get {
                return ResourceManager.GetString("SysMitigation_PKIAbbrev", resourceCulture);
            }
        }
        
        public static string SysMitigation_PKIText {
            get {
                return ResourceManager.GetString("SysMitigation_PKIText", resourceCulture);
            }
        }
        
        public static string SysMitigation_SEHOPAbbrev {
            get {
                return ResourceManager.GetString("SysMitigation_SEHOPAbbrev", resourceCulture);
            }
        }
        
        public static string SysMitigation_SEHOPText {
            get {
                return ResourceManager.GetString("SysMitigation_SEHOPText", resourceCulture);
            }
        }
        
        public static string SysMitigation_Unknown {
            get {
                return ResourceManager.GetString("SysMitigation_Unknown", resourceCulture);
            }
        }
        
        public static string SysMitigation_Unknown_Name {
            get {
                return ResourceManager.GetString("SysMitigation_Unknown_Name", resourceCulture);
            }
        }
        
        public static string SysMitigationState_AlwaysOn {
            get {
                return ResourceManager.GetString("SysMitigationState_AlwaysOn", resourceCulture);
            }
        }
        
        public static string SysMitigationState_Disabled {
            get {
                return ResourceManager.GetString("SysMitigationState_Disabled", resourceCulture);
            }
        }
        
        public static string SysMitigationState_Enabled {
            get {
                return ResourceManager.GetString("SysMitigationState_Enabled", resourceCulture);
            }
        }
        
        public static string SysMitigationState_OptIn {
            get {
                return ResourceManager.GetString("SysMitigationState_OptIn", resourceCulture);
            }
        }
        
        public static string SysMitigationState_OptOut {
            get {
                return ResourceManager.GetString("SysMitigationState_OptOut", resourceCulture);
            }
        }
        
        public static string SysMitigationState_Unavailable {
            get {
                return ResourceManager.GetString("SysMitigationState_Unavailable", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_Action_AreYouSure {
            get {
                return ResourceManager.GetString("UnsafeSetting_Action_AreYouSure", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_Action_UseTheForce {
            get {
                return ResourceManager.GetString("UnsafeSetting_Action_UseTheForce", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_ASLRAlwaysOn {
            get {
                return ResourceManager.GetString("UnsafeSetting_ASLRAlwaysOn", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_ASLROptOut {
            get {
                return ResourceManager.GetString("UnsafeSetting_ASLROptOut", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_DEPwithBitLocker {
            get {
                return ResourceManager.GetString("UnsafeSetting_DEPwithBitLocker", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_DEPwithBitLocker_Error {
            get {
                return ResourceManager.GetString("UnsafeSetting_DEPwithBitLocker_Error", resourceCulture);
            }
        }
        
        public static string UnsafeSetting_Warning_Fmt {
            get {
                return ResourceManager.GetString("UnsafeSetting_Warning_Fmt", resourceCulture);
            }
        }
    }
}
