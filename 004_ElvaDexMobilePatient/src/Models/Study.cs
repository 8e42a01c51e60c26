/*
 * Client-side model of one study plus computed properties that views bind to. Raw fields arrive as
 * strings, such as compact dates and caret-separated names, and the getters turn them into display
 * text through PersonName, LabelMessages and fixed date and time formats. Status text and colour
 * depend on PatientVerified first and StudyStatusEnum second. Several icons and flags also read
 * global switches on RaltaBex at the moment they are read or set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using ElvaDex.Mobile.Patient.Cores;
using ElvaDex.Mobile.Patient.Cores.Parsers;
using ElvaDex.Mobile.Patient.Resx;
using Xamarin.Forms;

namespace ElvaDex.Mobile.Patient.Models
{
    public class Study
    {
        public int Id { get; set; }

        public Guid GUID { get; set; }

        public Examination Examination { get; set; }

        public string PatientFirstname { get; set; }
        public string PatientLastname { get; set; }

        private string patientsName = string.Empty;
        public string PatientsName
        {
            get
            {
                return patientsName;
            }
            set
            {
                patientsName = value;

                // "Last^First" gives PatientLastname "Last" and PatientFirstname "First". Without
                // a '^', only PatientLastname is set and PatientFirstname keeps its earlier value;
                // a null name counts as an empty one.
                var parts = (patientsName ?? string.Empty).Split('^');
                PatientLastname = parts[0];
                if (parts.Length > 1)
                {
                    // Only the second caret part is used, and only it is trimmed: "A ^ B ^C" gives
                    // PatientLastname "A " and PatientFirstname "B".
                    PatientFirstname = parts[1].Trim();
                }
            }
        }

        /// <summary>
        /// Empty or whitespace names return an empty string without building a PersonName;
        /// otherwise the raw caret form is handed to PersonName for formatting.
        /// </summary>
        public string FormattedPatientName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PatientsName))
                {
                    PersonName pn = new PersonName(PatientsName);
                    return pn.FullName;
                }
                return string.Empty;
            }
        }

        public string FormattedPhysicianName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ReferringPhysiciansName))
                {
                    PersonName pn = new PersonName(ReferringPhysiciansName);
                    return pn.FullName;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// An unverified patient always sees the verify-access text whatever the status. For
        /// verified ones, any status other than Online or Offline shows the Pending text.
        /// </summary>
        public string StudyStatusString
        {
            get
            {
                if (!PatientVerified)
                    return LabelMessages.VerifyAccess;

                switch (StudyStatusEnum)
                {
                    case StudyStatusEnum.Online:
                        return LabelMessages.Online;
                    case StudyStatusEnum.Offline:
                        return LabelMessages.Offline;
                    default:
                        return LabelMessages.Pending;
                }
            }
        }

        public string OfflineHelpString
        {
            get
            {
                if (StudyStatusEnum == StudyStatusEnum.Offline && PatientVerified)
                    return LabelMessages.OfflineHelp;
                return string.Empty;
            }
        }

        public string PatientId { get; set; }

        public string SpecificCharacterSet { get; set; }

        public string IssuerOfPatientId { get; set; }

        public string PatientsBirthDate { get; set; }

        public string PatientsAge { get; set; }
        public string PatientSex { get; set; }

        public string StudyDate { get; set; }

        public string StudyTime { get; set; }

        public string AccessionNumber { get; set; }

        public string StudyDescription { get; set; }

        public string StudyInstanceUid { get; set; }

        public string ReferringPhysiciansName { get; set; }

        public int NumberOfStudyRelatedSeries { get; set; }

        public int NumberOfStudyRelatedInstances { get; set; }

        public List<Series> Series { get; set; }

        /// <summary>
        /// Starts as "?" and the setter ignores null or empty values, so a study whose modality is
        /// missing keeps "?" for display.
        /// </summary>
        private string modality = "?";
        public string Modality
        {
            get
            {
                return modality;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    modality = value;
            }
        }

        public Guid? ReportGuid { get; set; }

        public StudyStatusEnum StudyStatusEnum { get; set; }

        public int NumberOfRelatedStudies { get; set; }

        public DateTimeOffset InsertedAt { get; set; }

        public DateTimeOffset LastUpdatedAt { get; set; }

        public bool Deleted { get; set; }

        public bool Hidden { get; set; }

        public DateTimeOffset? HiddenAt { get; set; }

        public DateTimeOffset? HiddenUntil { get; set; }

        public Guid? ReportId { get; set; }

        public DateTimeOffset? ReportReleaseAt { get; set; }

        public Report Report { get; set; }

        public bool PatientVerified { get; set; }

        public bool ReportReleased { get; set; }
        /// <summary>
        /// A loaded Report decides alone, even when ReportReleaseAt is also set. Without one,
        /// ReportReleaseAt is used, and with neither the result is false. Both checks need the
        /// release time strictly before the current UTC time, and the ReportReleased property is
        /// not read.
        /// </summary>
        public bool IsReportReleased()
        {
            if (Report != null)
                return Report.ReleaseAt < DateTimeOffset.UtcNow;
            if (ReportReleaseAt.HasValue)
                return ReportReleaseAt.Value < DateTimeOffset.UtcNow;
            return false;
        }

        /// <summary>
        /// Returns a glyph string only when RaltaBex.ShowReportButton is on and either ReportId or
        /// ReportGuid has a value; otherwise it returns empty, which leaves the icon blank.
        /// </summary>
        public string ReportIcon
        {
            get
            {
                if (RaltaBex.ShowReportButton)
                {
                    if ((ReportId != null && ReportId.HasValue) || (ReportGuid != null && ReportGuid.HasValue))
                        return "\uf0ea";
                }
                return string.Empty;
            }
        }

        private bool hasAttachment;
        public bool HasAttachments
        {
            get
            {
                return hasAttachment;
            }

            // While RaltaBex.ViewAttachments is off, assignments are dropped and the field keeps
            // its earlier value, which is false unless set before. AttachmentIcon can then stay
            // empty even with ViewReportAttachments on.
            set
            {
                if (RaltaBex.ViewAttachments)
                    hasAttachment = value;
            }
        }

        public string AttachmentIcon
        {
            get
            {
                if (RaltaBex.ViewAttachments || RaltaBex.ViewReportAttachments)
                {
                    if (HasAttachments)
                        return "\uf0c6";
                }
                return string.Empty;
            }
        }

        public int NumberOfAttachments { get; set; }

        /// <summary>
        /// Formats the combined date and time from ParseStudyDateTime as day, abbreviated month and
        /// four-digit year, with month names from the current thread culture.
        /// </summary>
        public string FormattedStudyDate
        {
            get
            {
                DateTime dt = ParseStudyDateTime();
                return dt.ToString("dd MMM yyyy");
            }
        }

        /// <summary>
        /// TryParseExact overwrites the out value even on failure, setting it to DateTime.MinValue.
        /// A null or malformed StudyDate therefore yields MinValue rather than the DateTime.Now it
        /// starts with.
        /// </summary>
        public DateTime ParseStudyDate()
        {
            DateTime sd = DateTime.Now;
            DateTime.TryParseExact(StudyDate, "yyyyMMdd", null, DateTimeStyles.None, out sd);
            return sd;
        }

        /// <summary>
        /// Takes the date from StudyDate and the time from StudyTime, dropping any fractional part:
        /// "143015.123" becomes "143015" and parses as 14:30:15, and "1430" uses HHmm for 14:30:00.
        /// A time that fails to parse becomes midnight, since its out value is DateTime.MinValue,
        /// and any exception keeps the date-only value.
        /// </summary>
        public DateTime ParseStudyDateTime()
        {
            DateTime sd = DateTime.Now;
            DateTime st = DateTime.Now;
            DateTime.TryParseExact(StudyDate, "yyyyMMdd", null, DateTimeStyles.None, out sd);
            if (!string.IsNullOrWhiteSpace(StudyTime))
            {
                var time = StudyTime;
                var parts = "HHmmss";
                try
                {
                    if (time.Length == 4)
                    {
                        parts = "HHmm";
                    }
                    else if (time.Contains("."))
                    {
                        time = time.Substring(0, time.IndexOf("."));
                        if (time.Length == 4)
                        {
                            parts = "HHmm";
                        }
                    }

                    DateTime.TryParseExact(time, parts, null, DateTimeStyles.None, out st);
                    sd = new DateTime(sd.Year, sd.Month, sd.Day, st.Hour, st.Minute, st.Second);
                }
                catch (Exception ex)
                {

                }
            }
            return sd;
        }

        /// <summary>
        /// Uses the same format choice as ParseStudyDateTime and returns HH:mm, so "0905" gives
        /// "09:05". The parse result is not checked, so an unreadable time comes back as "00:00"; a
        /// null or whitespace StudyTime gives an empty string.
        /// </summary>
        public string ParseStudyTime()
        {
            if (!string.IsNullOrWhiteSpace(StudyTime))
            {
                DateTime st = DateTime.Now;
                var time = StudyTime;
                var parts = "HHmmss";
                try
                {
                    if (time.Length == 4)
                    {
                        parts = "HHmm";
                    }
                    else if (time.Contains("."))
                    {
                        time = time.Substring(0, time.IndexOf("."));
                        if (time.Length == 4)
                        {
                            parts = "HHmm";
                        }
                    }

                    var isParsed = DateTime.TryParseExact(time, parts, null, DateTimeStyles.None, out st);
                    return st.ToString("HH:mm");
                }
                catch (Exception ex)
                {

                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same failure rule as ParseStudyDate: a null or malformed birth date returns
        /// DateTime.MinValue.
        /// </summary>
        public DateTime ParsePatientsBirthDate()
        {
            DateTime sd = DateTime.Now;
            DateTime.TryParseExact(PatientsBirthDate, "yyyyMMdd", null, DateTimeStyles.None, out sd);
            return sd;
        }

        /// <summary>
        /// Matches only the exact upper-case codes F, M and O; anything else, including lower case
        /// or null, gives the Unknown text.
        /// </summary>
        public string GetPatientGender()
        {
            string gender = LabelMessages.Unknown;
            if (PatientSex == "F")
                gender = LabelMessages.Female;
            if (PatientSex == "M")
                gender = LabelMessages.Male;
            if (PatientSex == "O")
                gender = LabelMessages.Other;
            return gender;
        }


        public DateTimeOffset? ReleaseAt { get; set; }

        public bool NoImage { get; set; }
        public Color ModalityIconColor
        {
            get
            {
                return RaltaBex.ModalityIconColor;
            }
        }
        /// <summary>
        /// Verified studies map Online to green, Pending to orange and every other status, Offline
        /// included, to red. Unverified studies get one fixed hex colour whatever their status.
        /// </summary>
        public Color StatusColour
        {
            get
            {
                if (PatientVerified)
                {
                    switch (StudyStatusEnum)
                    {
                        case StudyStatusEnum.Online:
                            return Color.Green;
                        case StudyStatusEnum.Pending:
                            return Color.Orange;
                        default:
                            return Color.Red;
                    }
                }
                else
                {
                    return Color.FromHex("#FFAB40");
                }
            }
        }
    }
}
