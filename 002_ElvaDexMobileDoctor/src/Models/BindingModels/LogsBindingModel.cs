/*
 * Request body that pairs an activity type with a study GUID, which stays Guid.Empty until set.
 */
using System;
using Newtonsoft.Json;

namespace ElvaDex.Mobile.Doctor.Models.BindingModels
{
    public class LogsBindingModel
    {
        public IpActivityTypeEnum ActivityType { get; set; }

        public Guid StudyGuid { get; set; } = Guid.Empty;
    }
}
