/*
 * One page of study search results read from JSON: the studies plus totalCount, offset and page
 * exactly as received, none derived from the others.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models
{
    public class StudyPaging
    {
        [JsonProperty("studies")]
        public List<Study> Studies { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }
    }
}
