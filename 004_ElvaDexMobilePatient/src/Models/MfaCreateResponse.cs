/*
 * Carries the details of a multi-factor setup or challenge: an id, expiry, phone data, code length
 * and period, TOTP secret and QR code, the method type, and which methods are registered.
 * CodeLength and ValidPeriod are nullable, so "absent" differs from zero.
 */
using System;

namespace ElvaDex.Mobile.Patient.Models
{
    public class MfaCreateResponse
    {

        public string Sid { get; set; }

        public double ExpiresInSeconds { get; set; }

        public string PhoneNumber { get; set; }

        public int? CodeLength { get; set; }

        public int? ValidPeriod { get; set; }

        public string TelephoneCode { get; set; }

        public string CodeChallenge { get; set; }

        public string TotpSecret { get; set; }

        public string TotpQrCode { get; set; }

        public MFATypeEnum Type { get; set; }

        public bool RegisteredMfaSms { get; set; }

        public bool RegisteredMfaTotp { get; set; }
    }
}
