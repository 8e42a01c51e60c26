// Stands in for the ElvaDex imaging server's data: the seed (users, settings, studies, shares) read from
// seed.json, and the state the server makes while it runs (tokens, MFA sessions, share codes, pulls, logs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElvaDexServer
{
    public class UserSeed
    {
        public int Id; public string App = "Doctor", Username, Password, FirstName, LastName, Email, Mobile, TeleCode = "61", TotpSecret, Mfa,
            MfaRegisterType = "SMS", PatientId, Dob, LinkToken;
        public bool SmsMfa, ChangePasswordOnNextLogin, AgreementAccepted = true, Activated = true, Enabled = true, IsLockedOut, Adfs, MigrationIssues;
        public JObject Restricted;
        [JsonIgnore] public bool SmsRegistered => SmsMfa && !string.IsNullOrEmpty(Mobile);
        [JsonIgnore] public bool TotpRegistered => !string.IsNullOrEmpty(TotpSecret);
        [JsonIgnore] public string PreferredMfa => Mfa ?? (SmsRegistered ? "SMS" : TotpRegistered ? "TOTP" : null);
    }

    public class SeriesSeed { public string Desc, Body, Lat, Mod; public int[] Frames = { 1 }; [JsonIgnore] public Guid G; [JsonIgnore] public string Uid; [JsonIgnore] public int Number; }
    /// <summary>An attachment; one with NoFile has no stored file, and its stream answers 204 No Content.</summary>
    public class AttSeed { public int Id; public string File; public bool Report, NoFile; }

    public class StudySeed
    {
        public int Id, Site = 1; public string Uid, Name, Pid, Dob, Sex, Date, Time = "090000", Acc, Desc, Ref, Mod, Status = "Online", Report;
        public bool Verified = true; public DateTimeOffset? ReleaseAt, ReportReleaseAt; public List<SeriesSeed> Series; public List<AttSeed> Attach = new List<AttSeed>();
        [JsonIgnore] public Guid G, RG;
        [JsonIgnore] public DateTime Inserted => DateTime.ParseExact(Date + Time, "yyyyMMddHHmmss", null);
    }

    public class ShareSeed { public string Code, LongCode, Validation; public int Study; public bool IncludeReport; public DateTime? Expires; public int? MaxUses; [JsonIgnore] public int Uses; }

    public class Seed
    {
        public int TokenLifetimeSeconds = 3600, RefreshLifetimeSeconds = 604800, PageSize = 10, PullDelaySeconds = 3, PasswordMinLength = 8;
        public JObject Doctor, Patient, Profiles, StudySearchField, Features, Physicians, Pages;
        public string Agreement; public JArray Countries, Resources, Sites;
        public List<UserSeed> Users; public List<StudySeed> Studies; public List<ShareSeed> Shares = new List<ShareSeed>();
    }

    public class Token { public string Access, Refresh; public UserSeed User; public DateTime Expires, RefreshExpires; public bool Revoked; }

    public class MfaSession
    {
        public string Sid, CodeChallenge, Type, Code, NewSecret, NewMobile, NewTele; public UserSeed User; public bool Register; public DateTime Expires;
    }

    public class Store
    {
        public Seed Seed { get; }
        public string HttpUrl { get; internal set; }
        public string HttpsUrl { get; internal set; }
        public readonly ConcurrentDictionary<string, Token> Tokens = new ConcurrentDictionary<string, Token>();
        public readonly ConcurrentDictionary<string, MfaSession> Mfa = new ConcurrentDictionary<string, MfaSession>();
        public readonly ConcurrentDictionary<string, bool> Viewed = new ConcurrentDictionary<string, bool>();
        public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
        readonly ConcurrentDictionary<string, string> lastCodes = new ConcurrentDictionary<string, string>();

        public Store(string seedPath)
        {
            Seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            foreach (var s in Seed.Studies)
            {
                s.Uid ??= "1.2.826.0.1.3680043.10.543." + s.Id;
                s.G = Det(s.Uid); s.RG = Det(s.Uid + ".report");
                s.Series ??= new List<SeriesSeed> { new SeriesSeed { Desc = s.Desc + " series 1", Frames = new[] { 1, 1, 1 } }, new SeriesSeed { Desc = s.Desc + " series 2", Frames = new[] { 1, 1 } } };
                for (int i = 0; i < s.Series.Count; i++) { var se = s.Series[i]; se.Number = i + 1; se.Uid = s.Uid + "." + (i + 1); se.G = Det(se.Uid); }
            }
            foreach (var sh in Seed.Shares) sh.LongCode ??= sh.Validation == null ? sh.Code : Random(28);
        }

        public static Guid Det(string s) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        public static string Random(int n, string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789") =>
            new string(Enumerable.Range(0, n).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());

        public void Log(string line) { Logs.Enqueue(line); Console.WriteLine(line); }

        public UserSeed User(string app, string name) =>
            Seed.Users.FirstOrDefault(u => u.App == app && string.Equals(u.Username, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        public StudySeed Study(Guid g) => Seed.Studies.FirstOrDefault(s => s.G == g || (s.Report != null && s.RG == g));

        public string Physician(string id) => id == null ? "" : Seed.Physicians?[id]?.ToString() ?? id;

        // Tokens: random, kept in memory with their expiry; refresh tokens live longer.
        public Token Issue(UserSeed u)
        {
            var t = new Token { Access = Random(40, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"), Refresh = Random(40, "abcdef0123456789"), User = u,
                Expires = DateTime.UtcNow.AddSeconds(Seed.TokenLifetimeSeconds), RefreshExpires = DateTime.UtcNow.AddSeconds(Seed.RefreshLifetimeSeconds) };
            Tokens[t.Access] = t;
            return t;
        }

        public Token Find(string access, bool allowExpired = false) =>
            access != null && Tokens.TryGetValue(access, out var t) && !t.Revoked && (allowExpired || t.Expires > DateTime.UtcNow) ? t : null;

        public Token Refresh(string oldAccess, string refresh)
        {
            var old = Find(oldAccess, true);
            if (old == null || old.Refresh != refresh || old.RefreshExpires < DateTime.UtcNow) return null;
            old.Revoked = true;
            return Issue(old.User);
        }

        // MFA: an SMS code is six random digits written to the log (the SMS stand-in); a TOTP code is the
        // real RFC 6238 code of the user's secret, also logged so a tester can type it.
        public MfaSession StartMfa(UserSeed u, string type, bool register)
        {
            var s = new MfaSession { Sid = "VE" + Random(30, "0123456789abcdef"), CodeChallenge = Random(32, "abcdefghijklmnopqrstuvwxyz0123456789"), User = u, Type = type, Register = register, Expires = DateTime.UtcNow.AddMinutes(10) };
            Mfa[s.Sid] = s;
            if (!register) Send(s);
            return s;
        }

        public void Send(MfaSession s)
        {
            if (s.Type == "SMS")
            {
                s.Code = Random(6, "0123456789"); s.Expires = DateTime.UtcNow.AddMinutes(5);
                lastCodes[s.User.Username.ToLowerInvariant()] = s.Code;
                Log($"MFA code for {s.User.Username}: {s.Code}");
            }
            else
            {
                var secret = s.NewSecret ?? s.User.TotpSecret;
                lastCodes[s.User.Username.ToLowerInvariant()] = "TOTP:" + secret;
                Log($"TOTP code for {s.User.Username}: {Render.Totp(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30)} (secret {secret})");
            }
        }

        /// <summary>The code the user would type now: the last SMS code sent, or the current TOTP code.</summary>
        public string CurrentCode(string username)
        {
            if (!lastCodes.TryGetValue(username.ToLowerInvariant(), out var c)) return null;
            return c.StartsWith("TOTP:") ? Render.Totp(c.Substring(5), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30) : c;
        }

        public MfaSession FindMfa(string sid, string challenge) =>
            (sid != null && Mfa.TryGetValue(sid, out var s) ? s : null) ?? Mfa.Values.FirstOrDefault(m => challenge != null && m.CodeChallenge == challenge);

        public bool Check(MfaSession s, string code)
        {
            code = code?.Trim();
            if (string.IsNullOrEmpty(code) || s.Expires < DateTime.UtcNow) return false;
            if (s.Type == "SMS") return s.Code != null && s.Code == code;
            var secret = s.NewSecret ?? s.User.TotpSecret; var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            return secret != null && (Render.Totp(secret, step) == code || Render.Totp(secret, step - 1) == code);
        }

        public bool IsViewed(UserSeed u, StudySeed s) => Viewed.ContainsKey(u.Username + "|" + s.G);
        public void MarkViewed(UserSeed u, StudySeed s) { if (u != null) Viewed[u.Username + "|" + s.G] = true; }

        // A patient's study stays unverified until that patient gives its date of birth.
        public bool Verified(UserSeed u, StudySeed s) => s.Verified || (u != null && Viewed.ContainsKey("verified|" + u.Username + "|" + s.G));
        public void MarkVerified(UserSeed u, StudySeed s) => Viewed["verified|" + u.Username + "|" + s.G] = true;

        public bool CanSee(UserSeed u, StudySeed s) => u.App == "Doctor" || s.Pid == u.PatientId;

        // Pull: an offline study turns Pending, then Online a few seconds later.
        public void Pull(StudySeed s, UserSeed u)
        {
            Log($"Pull of study {s.G} ({s.Desc}) requested by {u.Username}");
            if (s.Status == "Online") return;
            s.Status = "Pending";
            Task.Delay(TimeSpan.FromSeconds(Seed.PullDelaySeconds)).ContinueWith(_ => { s.Status = "Online"; Log($"Study {s.G} is online"); });
        }

        public ShareSeed AddShare(StudySeed s, string validation, bool includeReport, DateTime? expires, int? maxUses)
        {
            var sh = new ShareSeed { Study = s.Id, Validation = validation, IncludeReport = includeReport, Expires = expires, MaxUses = maxUses,
                Code = Random(validation == null ? 12 : 8) };
            sh.LongCode = validation == null ? sh.Code : Random(28);
            lock (Seed.Shares) Seed.Shares.Add(sh);
            Log($"Share code for study {s.G}: {sh.Code}");
            return sh;
        }

        /// <summary>The share that a code used for data access names: a Doctor share code or a Patient long code.</summary>
        public ShareSeed Share(string code)
        {
            lock (Seed.Shares)
                return Seed.Shares.FirstOrDefault(x => code != null && string.Equals(x.LongCode, code.Trim(), StringComparison.OrdinalIgnoreCase) && (x.Expires == null || x.Expires > DateTime.UtcNow));
        }

        public ShareSeed ShortShare(string code)
        {
            code = code?.Trim().TrimEnd('/'); if (code != null && code.Contains('/')) code = code.Substring(code.LastIndexOf('/') + 1);
            lock (Seed.Shares)
                return Seed.Shares.FirstOrDefault(x => x.Validation != null && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase) && (x.Expires == null || x.Expires > DateTime.UtcNow));
        }

        public StudySeed ShareStudy(ShareSeed sh) => sh == null ? null : Seed.Studies.FirstOrDefault(s => s.Id == sh.Study);

        /// <summary>The Doctor study search: every filter field, newest first, paged.</summary>
        public (List<StudySeed> page, int total) Search(UserSeed u, JObject b, out string error)
        {
            error = null;
            int min = (int?)Seed.StudySearchField?["FieldMinimumCharacterEntry"] ?? 0;
            string F(string k) => Routes.S(b, k)?.Replace("*", "").Trim();
            foreach (var k in new[] { "PatientName", "PatientId", "AccessionNumber", "StudyDescription", "ReferringPhysician" })
                if (!string.IsNullOrEmpty(F(k)) && F(k).Length < min) { error = $"You must enter at least {min} characters for {k}."; return (null, 0); }
            bool Has(string field, string v) => string.IsNullOrEmpty(v) || (field ?? "").Replace('^', ' ').Contains(v.Replace('^', ' '), StringComparison.OrdinalIgnoreCase);
            List<string> L(string k) => (b.GetValue(k, StringComparison.OrdinalIgnoreCase) as JArray)?.Select(x => x.ToString()).Where(x => x != "").ToList();
            var mods = L("Modality"); var refs = L("ReferringPhysiciansId");
            string from = F("StudyDateFrom"), to = F("StudyDateTo"), uid = F("StudyInstanceUid");
            bool unviewed = bool.TryParse(F("Unviewed"), out var uv) && uv;
            var q = Seed.Studies.Where(s =>
                (F("PatientName") ?? "").Split(new[] { ' ', ',', '^' }, StringSplitOptions.RemoveEmptyEntries).All(t => Has(s.Name, t))
                && Has(s.Pid, F("PatientId")) && Has(s.Acc, F("AccessionNumber")) && Has(s.Desc, F("StudyDescription")) && Has(Physician(s.Ref), F("ReferringPhysician"))
                && (string.IsNullOrEmpty(from) || string.CompareOrdinal(s.Date, from) >= 0) && (string.IsNullOrEmpty(to) || string.CompareOrdinal(s.Date, to) <= 0)
                && (mods == null || mods.Count == 0 || s.Mod.Split('\\').Concat(s.Series.Select(x => x.Mod ?? "")).Any(m => mods.Contains(m, StringComparer.OrdinalIgnoreCase)))
                && (refs == null || refs.Count == 0 || refs.Contains(s.Ref)) && (string.IsNullOrEmpty(uid) || s.Uid == uid) && (!unviewed || !IsViewed(u, s)))
                .OrderByDescending(s => s.Date + s.Time).ToList();
            int page = int.TryParse(F("Page"), out var p) && p > 0 ? p : 1;
            return (q.Skip((page - 1) * Seed.PageSize).Take(Seed.PageSize).ToList(), q.Count);
        }
    }
}
