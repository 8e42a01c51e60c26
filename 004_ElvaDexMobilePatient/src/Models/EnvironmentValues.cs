/*
 * Holds environment settings as typed values: password rules, quick share and upload flags, a
 * failed-login threshold, help and client links, multi-factor switches, login pop-up and banner
 * text, and migration notice text and colours. It only stores these values; nothing here reads or
 * checks them.
 */
namespace ElvaDex.Mobile.Patient.Models
{
    public class EnvironmentValues
    {
        public string ClientWebsite { get; set; }       

        public PasswordRequirements PasswordRequirements { get; set; }

        public bool QuickShareAdditionalValidationRequired { get; set; }

        /// <summary>
        /// An enum here, whereas the same-named member of EnvironmentVariables is a plain string.
        /// </summary>
        public QuickShareValidationTypeEnum QuickShareValidationType { get; set; }

        public bool QuickUploadsEnabled { get; set; }

        public bool UserStudyUploadsEnabled { get; set; }

        /// <summary>
        /// An int here; EnvironmentVariables keeps the same-named value as a string.
        /// </summary>
        public int FailedLoginPromptResetPasswordThreshold { get; set; }

        public string HelpCentreUrl { get; set; }

        public bool ForceMFA { get; set; }

        public bool EnableMFA { get; set; }

        public bool ShowLoginPopUp { get; set; }

        public bool ShowLoginBanner { get; set; }

        public string LoginPopUpMessage { get; set; }

        public string LoginBannerMessage { get; set; }

        public string LoginBannerBackgroundColour { get; set; }

        public bool DisplayMigrationIssueText { get; set; }

        public string MigrationIssueText { get; set; }

        public string ClientEmail { get; set; }

        public string ApplicationName { get; set; }

        public string MigrationIssueTextColor { get; set; }

        public bool LaunchMailClient { get; set; }

        public bool DisplayMigrationIssueArticle { get; set; }

        public string MigrationIssueArticleUrl { get; set; }
    }
}
