/*
 * Models an examination at a site, with its optional subscription and its studies. Newtonsoft.Json
 * skips Site, Subscription and Studies when they are null. IsSubscribed only tests whether a
 * subscription object is present. ExaminationSubscription.IsActive decides whether that
 * subscription is current by comparing its dates with the UTC clock.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ElvaDex.Mobile.Patient.Models
{
  public class Examination
    {
        public int Id { get; set; }
        public int SiteId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Site Site { get; set; }
        public string Modality { get; set; }
        public DateTimeOffset InsertedAt { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ExaminationSubscription Subscription { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Study> Studies { get; set; }

        public bool IsSubscribed() => Subscription != null;
    }

  public class ExaminationSubscription
  {
    public int Id { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public User User { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? FreePeriodStartDate { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? FreePeriodEndDate { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? StartDate { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? EndDate { get; set; }

    /// <summary>
    /// A free-period end in the future is checked first; otherwise EndDate decides. For example, a
    /// free period that ended yesterday with EndDate next month gives true, and both null gives
    /// false. StartDate and FreePeriodStartDate are never consulted.
    /// </summary>
    public bool IsActive()
    {
      if (FreePeriodEndDate != null && FreePeriodEndDate > DateTimeOffset.UtcNow)
      {
        return true;
      }
      else if (EndDate != null)
      {
        return EndDate > DateTimeOffset.UtcNow;
      }

      return false;
    }
  }
}
