/*
 * Describes a site with its details, examinations, optional quick share validation type and logos;
 * Newtonsoft.Json skips Examinations and Logos when they are null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElvaDex.Mobile.Patient.Models
{
    public class Site
    {
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Website { get; set; }
    public string Code { get; set; }
    public string DefaultTimeZoneId { get; set; }
    public string PortalEndpoint { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<Examination> Examinations { get; set; }

    /// <summary>
    /// Nullable, so a site can leave the validation type unset as something distinct from every
    /// enum member.
    /// </summary>
    public QuickShareValidationTypeEnum? QuickShareValidationType { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public SiteLogos Logos { get; set; }
  }
}
