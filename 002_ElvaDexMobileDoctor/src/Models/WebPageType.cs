/*
 * Kinds of web page the app can show; values are implicit from zero, so About is the default and
 * member order fixes every value.
 */
namespace ElvaDex.Mobile.Doctor.Models
{
    public enum WebPageType
    {
        About,
        TermsAndConditions,
        PrivacyPolicy,
        Gdpr,
        MedicalDisclaimer,
        ADFS,
        Attachments,
        ShareWithUser,
        ShareReport,
        AdvancedViewer,
        Agreement
    }
}
