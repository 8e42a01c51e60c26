/*
 * Delegate that takes an ICertificate and returns a Boolean decision about it.
 */
using System;
using ElvaDex.Mobile.Patient.Cores;

namespace ElvaDex.Mobile.Patient.Renderers.CustomWebView
{
    public delegate Boolean ShouldTrustCertificate(ICertificate certificate);
}
