/*
 * Request and response bodies for creating a share code for one study; Days and MaximumUses are
 * nullable, so either can be left unset rather than sent as 0.
 */
using System;

namespace ElvaDex.Mobile.Patient.Models.BindingModels
{
    public class CreateShareCodeRequest
    {
        public Guid StudyGuid { get; set; }
        public int? Days { get; set; }
        public int? MaximumUses { get; set; }
        public bool IncludeReport { get; set; }
    }

    public class CreateShareCodeResponse
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string LongCode { get; set; }
    }
}
