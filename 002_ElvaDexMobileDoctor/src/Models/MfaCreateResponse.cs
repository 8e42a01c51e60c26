/*
 * Holds a started multi-factor challenge: Sid, expiry, phone number and optional code length and
 * validity, or a TOTP secret and QR code, plus flags for which methods are already registered.
 */
using System;
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class MfaCreateResponse
    {
        public string Sid { get; set; }
        public double ExpiresInSeconds { get; set; }
        public string PhoneNumber { get; set; }
        public int? CodeLength { get; set; }
        public int? ValidPeriod { get; set; }
        public string CodeChallenge { get; set; }
        public MFATypeEnum Type { get; set; }
        public string TotpSecret { get; set; }
        public string TotpQrCode { get; set; }
        public bool RegisteredMfaSms { get; set; }
        public bool RegisteredMfaTotp { get; set; }
    }
}
