/*
 * Defines the keys for every setting and the contract a settings store offers for them. A caller
 * passes a ConfigProperties member to the getter or setter that matches its Description tag:
 * GetString or SetProperty(string) for String, GetInt or SetProperty(int) for Int, and the
 * encrypted pair for Encrypted. The OPT tagging code reads EncryptionID with GetString and writes
 * it back with the string SetProperty.
 */
namespace Priridex.Settings
{
    /// <summary>
    /// Each member's Description names its storage kind: String, Int or Encrypted. Values are
    /// implicit and follow declaration order from MacUID = 0, so inserting a member renumbers every
    /// member after it.
    /// </summary>
    public enum ConfigProperties
    {
        [System.ComponentModel.Description("String")] 		MacUID = 0,
        [System.ComponentModel.Description("Int")] 			ActionRequestPeriod,
        [System.ComponentModel.Description("Int")] 	        ActionRequestDither,
        [System.ComponentModel.Description("Int")] 			NoReplyRequestPeriod,
        [System.ComponentModel.Description("Int")] 			InvalidRequestPeriod,
        [System.ComponentModel.Description("Int")] 			ErrorRequestPeriod,
        [System.ComponentModel.Description("Int")] 			MinRequestPeriod,
        [System.ComponentModel.Description("String")] 		iVueDisplayDomain,
        [System.ComponentModel.Description("String")] 		Captiv8Domain,
        [System.ComponentModel.Description("String")] 		PrimaryURI,
        [System.ComponentModel.Description("String")] 		iVueContentDomain,
        [System.ComponentModel.Description("String")] 		ContentServerURI,
        [System.ComponentModel.Description("Int")] 	        CmsAccessTimeout,
        [System.ComponentModel.Description("String")] 		iVueNoWebCommsURI,
        [System.ComponentModel.Description("String")]  		Captiv8NoWebCommsURI,
        [System.ComponentModel.Description("Int")] 			MaxCommsRetries,
        [System.ComponentModel.Description("Int")] 			DownloadProgressTimeout,
        /// <summary>
        /// TagOptFile reads this as the platform key, and it must have at least EncryptionLength
        /// characters for a file to be tagged.
        /// </summary>
        [System.ComponentModel.Description("String")]  		EncryptionID,
        /// <summary>
        /// This is only a key name. It is separate from the Priridex.Logging.LoggingLevel enum and
        /// is tagged Int rather than typed as that enum.
        /// </summary>
        [System.ComponentModel.Description("Int")] 			LoggingLevel,
        [System.ComponentModel.Description("String")] 		UpdateExecutable,
        [System.ComponentModel.Description("String")] 		UpdateTime,
        [System.ComponentModel.Description("Int")] 			UpdateCheckPeriod,
        [System.ComponentModel.Description("Int")] 			ExpiredLoginPeriod,
        [System.ComponentModel.Description("Int")] 			UnlockerEnabled,
        [System.ComponentModel.Description("Int")] 			BrowserMaxHours,
        [System.ComponentModel.Description("Int")] 			BrowserRestartFrom,
        [System.ComponentModel.Description("Int")] 			BrowserRestartTo,
        [System.ComponentModel.Description("String")] 		InstallURI,
        [System.ComponentModel.Description("String")] 		UnInstallURI,
        [System.ComponentModel.Description("String")] 		TemplateURI,
        [System.ComponentModel.Description("String")] 		MediaServerURI,
        [System.ComponentModel.Description("String")] 		MediaLocation,
        [System.ComponentModel.Description("String")] 		iVueSplashURI,
        [System.ComponentModel.Description("String")] 		Captiv8SplashURI,
        [System.ComponentModel.Description("String")] 		ApplicationVersion,
        [System.ComponentModel.Description("String")] 		TemplateLocation,
        [System.ComponentModel.Description("Encrypted")] 	TamperTimeStamp,
        [System.ComponentModel.Description("String")] 		ActivationKey,
        /// <summary>
        /// This is distinct from EncryptionID. The OPT tagging code reads only EncryptionID, so
        /// changing this key does not alter what gets written into file headers.
        /// </summary>
        [System.ComponentModel.Description("String")] 		EncryptionKey,
        [System.ComponentModel.Description("String")] 		InstallStatus,
        [System.ComponentModel.Description("String")] 		XMLUploadURI,
        [System.ComponentModel.Description("String")] 		XMLDownloadURI,
        [System.ComponentModel.Description("String")] 		WindowBorder,
        [System.ComponentModel.Description("String")] 		AppType,
        [System.ComponentModel.Description("String")] 		InstallType,
        [System.ComponentModel.Description("Encrypted")] 	LicenseExpiryDate,
        [System.ComponentModel.Description("String")] 		Captiv8StartPage,
        [System.ComponentModel.Description("String")] 		Captiv8MinimalSplashLocation,
        [System.ComponentModel.Description("String")] 		LoginPriridexUsername,
        [System.ComponentModel.Description("String")] 		LoginPriridexPassword,
        [System.ComponentModel.Description("String")] 		LoginPriridexDescriptor,
        [System.ComponentModel.Description("String")] 		LoginPriridexInstallLocation,
        /// <summary>
        /// This is the last member, so new keys appended after it leave every existing numeric
        /// value unchanged.
        /// </summary>
        [System.ComponentModel.Description("String")] 		ActionListSchemaURI
    }

    // PRIRIDEX: Settings Storage Interface
    public interface ISettingsStorage
    {
        /// <summary>
        /// String and int overloads share one key enum; each member's Description tag shows which
        /// value kind it is declared with.
        /// </summary>
        void SetProperty(ConfigProperties id, string newValue);
        /// <summary>
        /// Use this for Int-tagged keys such as the request periods and timeouts. Both overloads
        /// accept any ConfigProperties member, so the compiler does not enforce the Description
        /// tag.
        /// </summary>
        void SetProperty(ConfigProperties id, int newValue);

        /// <summary>
        /// Encrypted values have their own setter and a getter, GetEncryptedString, with no int
        /// form. The members tagged Encrypted are TamperTimeStamp and LicenseExpiryDate.
        /// </summary>
        void SetEncryptedProperty(ConfigProperties id, string newValue);

        /// <summary>
        /// TagOptFile calls this for EncryptionID. A null or empty result is treated as a key that
        /// is too short, so tagging returns false instead of throwing.
        /// </summary>
        string GetString(ConfigProperties id);
        int    GetInt(ConfigProperties id);
        string GetEncryptedString(ConfigProperties id);

        void ResetToDefault();

        void CreateDefault();
    }
}
