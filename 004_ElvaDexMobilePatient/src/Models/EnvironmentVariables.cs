/*
 * Holds a subset of the settings in EnvironmentValues, but keeps the quick share validation type
 * and the failed-login threshold as strings rather than an enum and an int.
 */
namespace ElvaDex.Mobile.Patient.Models
{
  public class EnvironmentVariables
  {
    public string ClientWebsite { get; set; }

    public bool QuickShareAdditionalValidationRequired { get; set; }

    public string QuickShareValidationType { get; set; }

    public bool QuickUploadsEnabled { get; set; }

    public bool UserStudyUploadsEnabled { get; set; }

    public string FailedLoginPromptResetPasswordThreshold { get; set; }

    public string HelpCentreUrl { get; set; }
  }
}
