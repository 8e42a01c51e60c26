/*
 * Delegate that receives a certificate and returns true when it should be trusted.
 */
using System;
using ElvaDex.Mobile.Doctor.Cores;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomWebView
{
    public delegate Boolean ShouldTrustCertificate(ICertificate certificate);
}
