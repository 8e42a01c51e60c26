/*
 * Model for one image instance. The properties with JsonProperty bind to fixed camelCase JSON
 * keys. The rest are plain settable state: image and frame numbers, a URL, download flags, the
 * loaded ImageSource and a back-reference to the owning Series. Nothing in this class ties the
 * download flags to each other or to Image. PerFrameFunctionalGroupsSequenceTag starts as an empty
 * list, so a newly constructed Sop can be enumerated without a null check.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class Sop
    {
        public Guid GUID { get; set; }

        [JsonProperty("sopInstanceUid")]
        public string SopInstanceUid { get; set; }

        [JsonProperty("instanceNumber")]
        public string InstanceNumber { get; set; }

        public int ImageNo { get; set; }

        [JsonProperty("numberOfFrames")]
        public int NumberOfFrames { get; set; }

        public Series Series { get; set; }

        public int FrameNo { get; set; }

        public string Url { get; set; }

        public bool ImageDownloading { get; set; }

        public bool ImageDownloaded { get; set; }

        public bool DownloadCancelled { get; set; }

        public ImageSource Image { get; set; }

        [JsonProperty("bodyPartExamined")]
        public string BodyPartExamined { get; set; }

        [JsonProperty("laterality")]
        public string Laterality { get; set; }

        [JsonProperty("sharedFunctionalGroupsSequenceTag")]
        public SharedFunctionalGroupsSequenceTag SharedFunctionalGroupsSequenceTag { get; set; }

        [JsonProperty("perFrameFunctionalGroupsSequenceTag")]
        public List<PerFrameFunctionalGroupsSequenceTag> PerFrameFunctionalGroupsSequenceTag { get; set; } =
            new List<PerFrameFunctionalGroupsSequenceTag>();

    }
}
