namespace ElvaDex.Mobile.Patient.Models
{
    /// <summary>
    /// ForgotPassword is zero, so an unset page type means ForgotPassword.
    /// </summary>
    public enum WebPageType
    {
        ForgotPassword,
        PrivacyPolicy,
        TermsAndConditions,
        LegalNotices,
        Gdpr,
        MyAccount,
        Booking,
        BookingNotLoggedIn,
        RestrictedPage,
        ExternalBookingPage,
        Attachments
    }
}
