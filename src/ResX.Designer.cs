namespace CALBEREL.Atlas.License {
    using System;
    
    
    
    internal sealed partial class ResX {
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresInACoupleOfDaysProductObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresInACoupleOfDaysProduct",new object[] {arg0, arg1});
        }
        
        public static string Ids_LicenseExpiresInACoupleOfDaysTest(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseExpiresInACoupleOfDaysTest",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresInACoupleOfDaysTestObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresInACoupleOfDaysTest",new object[] {arg0, arg1});
        }
        
        public static string Ids_LicenseExpiresTodayProduct {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiresTodayProduct");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresTodayProductObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresTodayProduct");
            }
        }
        
        public static string Ids_LicenseExpiresTodayTest {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiresTodayTest");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresTodayTestObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresTodayTest");
            }
        }
        
        public static string Ids_LicenseExpiresTomorrowProduct {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiresTomorrowProduct");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresTomorrowProductObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresTomorrowProduct");
            }
        }
        
        public static string Ids_LicenseExpiresTomorrowTest {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiresTomorrowTest");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiresTomorrowTestObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiresTomorrowTest");
            }
        }
        
        public static string Ids_Log_ModuleStart(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_log_ModuleStart",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ModuleStartObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_log_ModuleStart",new object[] {arg0});
        }
        
        public static string Ids_Log_ModuleStop(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_log_ModuleStop",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ModuleStopObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_log_ModuleStop",new object[] {arg0});
        }
        
        public static string Ids_Log_Container {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_log_Container");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ContainerObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_log_Container");
            }
        }
        
        public static string Ids_UserTemporaryLocked(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_UserTemporaryLocked",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_UserTemporaryLockedObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_UserTemporaryLocked",new object[] {arg0, arg1});
        }
        
        public static string Ids_NameSystemSettingsContainer {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_NameSystemSettingsContainer");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_NameSystemSettingsContainerObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_NameSystemSettingsContainer");
            }
        }
        
        public static string Ids_WrongPassword {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_WrongPassword");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_WrongPasswordObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_WrongPassword");
            }
        }
        
        public static string Ids_Log_ActionAuthorizationLevel_Inappropriate_Details(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_Log_ActionAuthorizationLevel_Inappropriate_Details",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ActionAuthorizationLevel_Inappropriate_DetailsObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_Log_ActionAuthorizationLevel_Inappropriate_Details",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_Log_ActionAuthorizationLevel_Inappropriate {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_Log_ActionAuthorizationLevel_Inappropriate");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_Log_ActionAuthorizationLevel_InappropriateObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_Log_ActionAuthorizationLevel_Inappropriate");
            }
        }
        
        public static string Ids_LogWatchdogHardDiscSizeReached(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogHardDiscSizeReached",new object[] {arg0, arg1, arg2, arg3, arg4});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogHardDiscSizeReachedObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogHardDiscSizeReached",new object[] {arg0, arg1, arg2, arg3, arg4});
        }
        
        public static string Ids_LogWatchdogDbSizeReached(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogDbSizeReached",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogDbSizeReachedObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogDbSizeReached",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_LogWatchdogNoProblems {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logWatchdogNoProblems");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogNoProblemsObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogNoProblems");
            }
        }
        
        public static string Ids_InvalidGeneralUrlDocumentation {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_InvalidGeneralUrlDocumentation");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_InvalidGeneralUrlDocumentationObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_InvalidGeneralUrlDocumentation");
            }
        }
        
        public static string Ids_InvalidGeneralUrlMobile {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_InvalidGeneralUrlMobile");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_InvalidGeneralUrlMobileObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_InvalidGeneralUrlMobile");
            }
        }
        
        public static string Ids_LicenseUnknownSystemId {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseUnknownSystemId");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseUnknownSystemIdObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseUnknownSystemId");
            }
        }
        
        public static string Ids_UrlDashboardSearch {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_UrlDashboardSearch");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_UrlDashboardSearchObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_UrlDashboardSearch");
            }
        }
        
        public static string Ids_UrlDocumentation {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_UrlDocumentation");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_UrlDocumentationObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_UrlDocumentation");
            }
        }
        
        public static string Ids_UrlMobile {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_UrlMobile");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_UrlMobileObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_UrlMobile");
            }
        }
        
        public static string Ids_DescriptionLicenseContainerEs {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_descriptionLicenseContainerEs");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescriptionLicenseContainerEsObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_descriptionLicenseContainerEs");
            }
        }
        
        public static string Ids_UrlAnalytics {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_UrlAnalytics");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_UrlAnalyticsObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_UrlAnalytics");
            }
        }
        
        public static string Ids_TemplateFaxHeadline {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_TemplateFaxHeadline");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_TemplateFaxHeadlineObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_TemplateFaxHeadline");
            }
        }
        
        public static string Ids_LogWatchdogDbSizeWillBeReached(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogDbSizeWillBeReached",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogDbSizeWillBeReachedObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogDbSizeWillBeReached",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_LogWatchdogHardDiscSizeWillBeReached(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4, global::System.Object arg5) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogHardDiscSizeWillBeReached",new object[] {arg0, arg1, arg2, arg3, arg4, arg5});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogHardDiscSizeWillBeReachedObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4, global::System.Object arg5) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogHardDiscSizeWillBeReached",new object[] {arg0, arg1, arg2, arg3, arg4, arg5});
        }
        
        public static string Ids_LogWatchdogSomeClientsCouldNotReleaseResources(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogSomeClientsCouldNotReleaseResources",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogSomeClientsCouldNotReleaseResourcesObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogSomeClientsCouldNotReleaseResources",new object[] {arg0});
        }
        
        public static string Ids_LogWatchdogNotReleasableResourcesMsg(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogNotReleasableResourcesMsg",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogNotReleasableResourcesMsgObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogNotReleasableResourcesMsg",new object[] {arg0});
        }
        
        public static string Ids_LogWatchdogRequiredResourcesMsg(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logWatchdogRequiredResourcesMsg",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogRequiredResourcesMsgObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogRequiredResourcesMsg",new object[] {arg0, arg1});
        }
        
        public static string Ids_LogWatchdogPendingDBCallsLimitReached(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LogWatchdogPendingDBCallsLimitReached",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogPendingDBCallsLimitReachedObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LogWatchdogPendingDBCallsLimitReached",new object[] {arg0, arg1});
        }
        
        public static string Ids_LogWatchdogPendingWcfCallsLimitReached(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LogWatchdogPendingWcfCallsLimitReached",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogPendingWcfCallsLimitReachedObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LogWatchdogPendingWcfCallsLimitReached",new object[] {arg0, arg1});
        }
        
        public static string Ids_LogWatchdogEnterSafeMode {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logWatchdogEnterSafeMode");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogEnterSafeModeObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogEnterSafeMode");
            }
        }
        
        public static string Ids_LogChangeLogEnterSafeMode {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logChangeLogEnterSafeMode");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogChangeLogEnterSafeModeObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logChangeLogEnterSafeMode");
            }
        }
        
        public static string Ids_LogChangeLogLeaveSafeMode {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logChangeLogLeaveSafeMode");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogChangeLogLeaveSafeModeObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logChangeLogLeaveSafeMode");
            }
        }
        
        public static string Ids_LogChangeLogUnscheduledCleanUp {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logChangeLogUnscheduledCleanUp");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogChangeLogUnscheduledCleanUpObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logChangeLogUnscheduledCleanUp");
            }
        }
        
        public static string Ids_LogChangeLogSqlServerVirtualLogFilesCount {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logChangeLogSqlServerVirtualLogFilesCount");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogChangeLogSqlServerVirtualLogFilesCountObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logChangeLogSqlServerVirtualLogFilesCount");
            }
        }
        
        public static string Ids_LogSqlServerVirtualLogFilesCount(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_logSqlServerVirtualLogFilesCount",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogSqlServerVirtualLogFilesCountObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logSqlServerVirtualLogFilesCount",new object[] {arg0});
        }
        
        public static string Ids_CleanUpSummary(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4, global::System.Object arg5) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_CleanUpSummary",new object[] {arg0, arg1, arg2, arg3, arg4, arg5});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_CleanUpSummaryObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2, global::System.Object arg3, global::System.Object arg4, global::System.Object arg5) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_CleanUpSummary",new object[] {arg0, arg1, arg2, arg3, arg4, arg5});
        }
        
        public static string Ids_IndexReorganizationError(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_IndexReorganizationError",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_IndexReorganizationErrorObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_IndexReorganizationError",new object[] {arg0, arg1});
        }
        
        public static string Ids_IndexReorganizationException(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_IndexReorganizationException",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_IndexReorganizationExceptionObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_IndexReorganizationException",new object[] {arg0, arg1});
        }
        
        public static string Ids_IndexReorganizationFinished(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_IndexReorganizationFinished",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_IndexReorganizationFinishedObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_IndexReorganizationFinished",new object[] {arg0});
        }
        
        public static string Ids_DescriptionTeamContainer {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_descriptionTeamContainer");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescriptionTeamContainerObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_descriptionTeamContainer");
            }
        }
        
        public static string Ids_LogWatchdogUnscheduledCleanUp {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_logWatchdogUnscheduledCleanUp");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LogWatchdogUnscheduledCleanUpObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_logWatchdogUnscheduledCleanUp");
            }
        }
        
        public static string Ids_LicenseFileContainsOldLicenses {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseFileContainsOldLicenses");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseFileContainsOldLicensesObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseFileContainsOldLicenses");
            }
        }
        
        public static string Ids_ActionType_ChangeVoicemailPIN(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_ActionType_ChangeVoicemailPIN",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_ActionType_ChangeVoicemailPINObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_ActionType_ChangeVoicemailPIN",new object[] {arg0});
        }
        
        public static string Ids_ActionType_ResetVoicemailPIN(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_ActionType_ResetVoicemailPIN",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_ActionType_ResetVoicemailPINObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_ActionType_ResetVoicemailPIN",new object[] {arg0});
        }
        
        public static string Ids_RightFederationAllowChat {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_rightFederationAllowChat");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightFederationAllowChatObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_rightFederationAllowChat");
            }
        }
        
        public static string Ids_RightFederationAllowScreenSharing {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_rightFederationAllowScreenSharing");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_RightFederationAllowScreenSharingObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_rightFederationAllowScreenSharing");
            }
        }
        
        public static string Ids_LicenseExpiresInACoupleOfDaysProduct(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseExpiresInACoupleOfDaysProduct",new object[] {arg0, arg1});
        }
        
        public static string Ids_LicenseOwnerUnknowned {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseOwnerUnknowned");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseOwnerUnknownedObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseOwnerUnknowned");
            }
        }
        
        public static string Ids_LicenseExpiredSinceYesterdayTest {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiredSinceYesterdayTest");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiredSinceYesterdayTestObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiredSinceYesterdayTest");
            }
        }
        
        public static string Ids_LicenseExpiredSinceYesterdayProduct {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicenseExpiredSinceYesterdayProduct");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiredSinceYesterdayProductObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiredSinceYesterdayProduct");
            }
        }
        
        public static string Ids_LicenseExpiredSinceACoupleOfDaysTest(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseExpiredSinceACoupleOfDaysTest",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiredSinceACoupleOfDaysTestObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiredSinceACoupleOfDaysTest",new object[] {arg0, arg1});
        }
        
        public static string Ids_LicenseExpiredSinceACoupleOfDaysProduct(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseExpiredSinceACoupleOfDaysProduct",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseExpiredSinceACoupleOfDaysProductObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseExpiredSinceACoupleOfDaysProduct",new object[] {arg0, arg1});
        }
        
        public static string Ids_DemoLanguageInfo(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_DemoLanguageInfo",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_DemoLanguageInfoObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_DemoLanguageInfo",new object[] {arg0});
        }
        
        public static string Ids_ProductLanguageInfo(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_ProductLanguageInfo",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_ProductLanguageInfoObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_ProductLanguageInfo",new object[] {arg0});
        }
        
        public static string Ids_LicenseAddBranchBranchAlreadyExistsException(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseAddBranchBranchAlreadyExistsException",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseAddBranchBranchAlreadyExistsExceptionObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseAddBranchBranchAlreadyExistsException",new object[] {arg0});
        }
        
        public static string Ids_LicenseBranchDoesNotExistsException(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseBranchDoesNotExistsException",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseBranchDoesNotExistsExceptionObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseBranchDoesNotExistsException",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_ATDataDBAccessException(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_ATDataDBAccessException",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_ATDataDBAccessExceptionObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_ATDataDBAccessException",new object[] {arg0});
        }
        
        public static string Ids_CantStoreLicensePackage(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_CantStoreLicensePackage",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_CantStoreLicensePackageObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_CantStoreLicensePackage",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_CantRenameFile(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_CantRenameFile",new object[] {arg0, arg1, arg2});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_CantRenameFileObj(global::System.Object arg0, global::System.Object arg1, global::System.Object arg2) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_CantRenameFile",new object[] {arg0, arg1, arg2});
        }
        
        public static string Ids_CantDeleteFile(global::System.Object arg0, global::System.Object arg1) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_CantDeleteFile",new object[] {arg0, arg1});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_CantDeleteFileObj(global::System.Object arg0, global::System.Object arg1) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_CantDeleteFile",new object[] {arg0, arg1});
        }
        
        public static string Ids_LicensePackageValid {
            get {
                return CALBEREL.Atlas.Resource.ATResourceServices.GetString("AtlasSrv", "ids_LicensePackageValid");
            }
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicensePackageValidObj {
            get {
               return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicensePackageValid");
            }
        }
        
        public static string Ids_LicensePackageUnreadable(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicensePackageUnreadable",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicensePackageUnreadableObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicensePackageUnreadable",new object[] {arg0});
        }
        
        public static string Ids_LicensePackageInvalidHardwareId(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicensePackageInvalidHardwareId",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicensePackageInvalidHardwareIdObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicensePackageInvalidHardwareId",new object[] {arg0});
        }
        
        public static string Ids_LicenseFileAlreadyInUse(global::System.Object arg0) {
            return CALBEREL.Atlas.Resource.ATResourceServices.Format("AtlasSrv", "ids_LicenseFileAlreadyInUse",new object[] {arg0});
        }
        
        public static CALBEREL.Atlas.Resource.ATResourceString Ids_LicenseFileAlreadyInUseObj(global::System.Object arg0) {
           return new CALBEREL.Atlas.Resource.ATResourceString("AtlasSrv", "ids_LicenseFileAlreadyInUse",new object[] {arg0});
        }
    }
}
