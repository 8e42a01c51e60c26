using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Cores.Parsers;
using ElvaDex.Mobile.Doctor.Resx;

namespace ElvaDex.Mobile.Doctor.Models
{
    /// <summary>
    /// Display-facing model for one study. Its computed properties turn raw fields into what a list
    /// row shows: glyph strings for related studies, reports and attachments, a status colour and
    /// localized status text, and formatted names built with PersonName. Date and time fields
    /// arrive as strings in yyyyMMdd and HHmmss (or HHmm) form and are parsed on each read with
    /// TryParseExact. Setting PatientsName also sets the last and first name properties. Setting
    /// Modality with null or an empty string leaves the previous value in place.
    /// </summary>
    public class Study
    {
        /// <summary>
        /// Starts empty rather than null, while PatientLastname and PatientFirstname stay null
        /// until PatientsName is assigned.
        /// </summary>
        private string patientsName = string.Empty;
        /// <summary>
        /// "?" is what Modality reports until a non-empty value is assigned.
        /// </summary>
        private string modality = "?";
        private bool hasAttachment;

        public string RelatedStudiesIcon
        {
            get
            {
                // A glyph appears only for a positive count; zero or a negative number gives an
                // empty string.
                if (NumberOfRelatedStudies > 0)
                {

                    return char.ConvertFromUtf32(0xF02E);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string ReportIcon
        {
            get
            {
                // A glyph is returned whenever ReportGuid has a value, Guid.Empty included.
                if (ReportGuid != null)
                {
                    if (ReportGuid != null)
                    {
                        return char.ConvertFromUtf32(0xF0EA);
                    }
                }

                return string.Empty;
            }
        }

        public string AttachmentIcon {
            get {
                if (HasAttachments)
                    return char.ConvertFromUtf32(0xF0C6);
                else
                    return string.Empty;
            }
        }

        public string FormattedStudyDate {
            // The date comes from ParseStudyDateTime, so an unparseable StudyDate shows as
            // "01/01/0001".
            get { return ParseStudyDateTime().ToString("dd/MM/yyyy"); }
        }

        public Color StatusColour {
            get {
                // Every status other than Online and Pending, Offline included, is red.
                switch (StudyStatusEnum) {
                    case StudyStatusEnum.Online:
                        return Color.Green;

                    case StudyStatusEnum.Pending:
                        return Color.Orange;
                    
                    default:
                        return Color.Red;

                }
            }
        }

        public string StudyStatusString {
            get { 
                // Statuses other than Online and Offline read as Pending, even though such a
                // status is coloured red above.
                switch (StudyStatusEnum) {
                    case StudyStatusEnum.Online :
                        return LabelMessages.Online;
                    
                    case StudyStatusEnum.Offline:
                        return LabelMessages.Offline;
                    
                    default :
                        return LabelMessages.Pending;
                }
            }
        }
        
        public DateTime ParseStudyDate()
        {
            var studyDate = DateTime.Now;

            // On failure TryParseExact sets the out value to DateTime.MinValue, so a null or
            // malformed StudyDate returns 01/01/0001, not the DateTime.Now set before the call. A
            // null provider means the current culture is used.
            DateTime.TryParseExact(StudyDate,
                "yyyyMMdd",
                null,
                System.Globalization.DateTimeStyles.None, out studyDate);

            return studyDate;
        }

        /// <summary>
        /// With a blank StudyTime the result is the parsed date at midnight. Otherwise the parsed
        /// hour, minute and second are added to that date.
        /// </summary>
        public DateTime ParseStudyDateTime()
        {
            var studyDate = DateTime.Now;
            var studyTime = DateTime.Now;

            DateTime.TryParseExact(StudyDate,
                "yyyyMMdd",
                null,
                System.Globalization.DateTimeStyles.None, out studyDate);


            if (!string.IsNullOrWhiteSpace(StudyTime))
            {
                var timeData = StudyTime;
                var timeFormat = "HHmmss";
                try
                {
                    // A 4-character time uses HHmm. A time with a fractional part is cut at the
                    // '.' first, so "143052.123" parses as "143052" and gives 14:30:52, and "0930"
                    // gives 09:30:00. Any other length, such as "14", fails to parse, and its
                    // MinValue result adds midnight.
                    if (timeData.Length == 4)
                    {
                        timeFormat = "HHmm";
                    }
                    else if (timeData.Contains("."))
                    {
                        timeData = timeData.Substring(0, timeData.IndexOf("."));
                        if (timeData.Length == 4)
                        {
                            timeFormat = "HHmm";
                        }
                    }

                    DateTime.TryParseExact(timeData,
                        timeFormat,
                        null,
                        System.Globalization.DateTimeStyles.None,
                        out studyTime);

                    // Only the year, month and day are kept from studyDate, so the time that comes
                    // out of the date parse is dropped here.
                    studyDate = new DateTime(studyDate.Year, studyDate.Month, studyDate.Day, studyTime.Hour,
                        studyTime.Minute, studyTime.Second);
                }
                catch (Exception)
                {
                    // If anything in the time handling throws, the date part is returned alone.
                    return studyDate;
                }
            }

            return studyDate;
        }

        /// <summary>
        /// Applies the same time rules as ParseStudyDateTime but returns only "HH:mm": "143052"
        /// gives "14:30", and the seconds are dropped. A time that fails to parse gives "00:00",
        /// and a blank StudyTime gives an empty string.
        /// </summary>
        public string ParseStudyTime()
        {
            if (!string.IsNullOrWhiteSpace(StudyTime))
            {
                var studyDate = DateTime.Now;
                var timeData = StudyTime;
                var timeFormat = "HHmmss";
                try
                {
                    if (timeData.Length == 4)
                    {
                        timeFormat = "HHmm";
                    }
                    else if (timeData.Contains("."))
                    {
                        timeData = timeData.Substring(0, timeData.IndexOf("."));
                        if (timeData.Length == 4)
                        {
                            timeFormat = "HHmm";
                        }
                    }

                    DateTime.TryParseExact(timeData,
                        timeFormat,
                        null,
                        System.Globalization.DateTimeStyles.None,
                        out studyDate);

                    return studyDate.ToString("HH:mm");
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;

        }

        public DateTime ParsePatientsBirthDate()
        {
            var patientsBirthDate = DateTime.Now;

            // Follows the same rules as ParseStudyDate: a missing or malformed birth date returns
            // DateTime.MinValue.
            DateTime.TryParseExact(PatientsBirthDate,
                "yyyyMMdd",
                null,
                System.Globalization.DateTimeStyles.None, out patientsBirthDate);

            return patientsBirthDate;
        }

        public string GetPatientGender()
        {
            var gender = LabelMessages.Unknown;

            // Matches only the exact uppercase codes "F", "M" and "O"; lowercase, null or any
            // other value stays Unknown.
            if (PatientSex == "F")
            {
                gender = LabelMessages.Female;
            }
            
            if (PatientSex == "M")
            {
                gender = LabelMessages.Male;
            }
            
            if (PatientSex == "O")
            {
                gender = LabelMessages.Other;
            }


            return gender;
        }

        public Guid GUID { get; set; }

        public string PatientFirstname { get; set; }

        public string PatientLastname { get; set; }

        public string SpecificCharacterSet { get; set; }

        public string StudyInstanceUid { get; set; }

        /// <summary>
        /// Splits on '^' into family and given parts: "A^B" sets PatientLastname to "A" and
        /// PatientFirstname to "B". Only the given name is trimmed, and without a '^'
        /// PatientFirstname keeps what it held before. A null name splits as an empty one.
        /// </summary>
        public string PatientsName
        {
            get => patientsName;
            set
            {
                patientsName = value;
                var nameParts = (patientsName ?? string.Empty).Split('^');
                PatientLastname = nameParts[0];
                if (nameParts.Length > 1)
                {
                    PatientFirstname = nameParts[1].Trim();
                }
            }
        }

        public string FormattedPatientName
        {
            get
            {
                // Whitespace-only names give an empty string without constructing a PersonName.
                if (!string.IsNullOrWhiteSpace(PatientsName))
                {
                    var personName = new PersonName(PatientsName);
                    return personName.FullName;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string FormattedPhysicianName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ReferringPhysiciansName))
                {
                    var personName = new PersonName(ReferringPhysiciansName);
                    return personName.FullName;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string PatientId { get; set; }

        public string IssuerOfPatientId { get; set; }

        public string PatientsBirthDate { get; set; }

        public string PatientsAge { get; set; }

        public string PatientSex { get; set; }

        public string StudyDate { get; set; }

        public string StudyTime { get; set; }

        public string AccessionNumber { get; set; }

        public string StudyId { get; set; }

        public string StudyDescription { get; set; }

        public string ReferringPhysiciansName { get; set; }

        public int NumberOfStudyRelatedSeries { get; set; }

        public int NumberOfStudyRelatedInstances { get; set; }

        public List<Series> Series { get; set; }

        public bool UserRequested { get; set; }

        public Guid FilmBagGuid { get; set; }

        public bool IsRemote { get; set; }

        public string Modality {
            get => modality;
            set {
                // Null or empty assignments are ignored: setting "CT" and then "" leaves "CT".
                if (!string.IsNullOrEmpty(value)) {
                    modality = value;
                }
            }
        }

        public Guid? ReportGuid { get; set; }

        public StudyStatusEnum StudyStatusEnum { get; set; }

        public int NumberOfRelatedStudies { get; set; }

        /// <summary>
        /// Assignments are stored only while RaltaBex.ViewAttachments is true, so that flag at
        /// assignment time decides whether the attachment marker can appear.
        /// </summary>
        public bool HasAttachments {
            get { return hasAttachment; }
            set {
                if (RaltaBex.ViewAttachments)
                {
                    hasAttachment = value;
                }
            }
        }
        public int NumberOfAttachments { get; set; }

        public bool NoImage { get; set; }
    }
}
