/*
 * Per-instance data within a series: instance UID and number, frame count, body part, laterality,
 * and functional group tags. JsonProperty fixes camel-case JSON keys for those members, while
 * ImageNo, FrameNo, Series and Url carry no such attribute.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElvaDex.Mobile.Patient.Models
{
  public class Sop
  {
    [JsonProperty("sopInstanceUid")]
    public string SopInstanceUid { get; set; }

    [JsonProperty("instanceNumber")]
    public string InstanceNumber { get; set; }
    public int ImageNo { get; set; }

    [JsonProperty("numberOfFrames")]
    public int NumberOfFrames { get; set; }
    public Series Series { get;  set; }
    public int FrameNo { get; set; }
    public string Url { get;  set; }

    [JsonProperty("bodyPartExamined")]
    public string BodyPartExamined { get; set; }

    [JsonProperty("laterality")]
    public string Laterality { get; set; }

    [JsonProperty("sharedFunctionalGroupsSequenceTag")]
    public SharedFunctionalGroupsSequenceTag SharedFunctionalGroupsSequenceTag { get; set; }

    /// <summary>
    /// Starts as an empty list, so code reading it after construction need not test for null unless
    /// null is later assigned.
    /// </summary>
    [JsonProperty("perFrameFunctionalGroupsSequenceTag")]
    public List<PerFrameFunctionalGroupsSequenceTag> PerFrameFunctionalGroupsSequenceTag { get; set; } = new List<PerFrameFunctionalGroupsSequenceTag>();
  }
}
