// Stands in for the ElvaDex imaging server that the Doctor and Patient apps call (shared/API.md): sign-in with
// MFA, tokens, settings, study search, series, frames, reports, attachments, share codes and the web pages,
// served on 127.0.0.1 from seed.json. Start it alone with: dotnet run -- --port 5080 [--https-port 5443];
// tests call ElvaDexServerHost.Start in-process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ElvaDexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string A(string k) { int i = Array.IndexOf(args, k); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
            int port = int.Parse(A("--port") ?? "5080");
            var app = A("--https-port") is string hp ? ElvaDexServerHost.Start(port, int.Parse(hp)) : ElvaDexServerHost.Start(port);
            app.WaitForShutdown();
        }
    }

    public static class ElvaDexServerHost
    {
        /// <summary>The data and state of the server started last.</summary>
        public static Store Store { get; private set; }
        /// <summary>The self-signed certificate served over https (made once, then reused); its public part is written to CertificatePath.</summary>
        public static X509Certificate2 Certificate { get; private set; }
        /// <summary>The fixed folder of the certificate: ~/.local/share/ElvaDexServer.</summary>
        public static string CertificateDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ElvaDexServer");
        public static string CertificatePath { get; private set; }

        /// <summary>Serves http on 127.0.0.1:port; port 0 takes a free port (see Store.HttpUrl).</summary>
        public static WebApplication Start(int port) => Run(port, null);

        /// <summary>Serves http on port and https on httpsPort.</summary>
        public static WebApplication Start(int port, int httpsPort) => Run(port, httpsPort);

        static WebApplication Run(int port, int? httpsPort)
        {
            var store = new Store(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            // No settings-file watcher: a test run starts a server per test, and each watcher takes an inotify instance.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = "Production", Args = new[] { "--hostBuilder:reloadConfigOnChange=false" } });
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
            if (httpsPort != null)
            {
                // One certificate for every run, kept with its key in a fixed folder whose public part the host
                // trusts as an installed CA (SSL_CERT_DIR, set by ./start and .ci/run).
                CertificatePath = Path.Combine(CertificateDir, "elvadex-server.crt");
                Certificate ??= Render.Certificate(Path.ChangeExtension(CertificatePath, ".pfx"));
                var pem = Certificate.ExportCertificatePem();
                if (!File.Exists(CertificatePath) || File.ReadAllText(CertificatePath) != pem) { var tmp = CertificatePath + ".tmp" + Environment.ProcessId; File.WriteAllText(tmp, pem); File.Move(tmp, CertificatePath, true); }
            }
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port);
                if (httpsPort != null) k.Listen(IPAddress.Loopback, httpsPort.Value, l => l.UseHttps(Certificate));
            });
            var app = builder.Build();
            Routes.Map(app, store);
            app.StartAsync().GetAwaiter().GetResult();
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            store.HttpUrl = addresses.FirstOrDefault(a => a.StartsWith("http:"));
            store.HttpsUrl = addresses.FirstOrDefault(a => a.StartsWith("https:"));
            Console.WriteLine($"ElvaDexServer listening on {string.Join(", ", addresses)}" + (httpsPort != null ? $"; certificate in {CertificatePath}" : ""));
            Store = store;
            return app;
        }
    }

    public static class Routes
    {
        /// <summary>A body field by name, any case; null when missing or blank.</summary>
        public static string S(JObject o, string k) { var v = o?.GetValue(k, StringComparison.OrdinalIgnoreCase); return v == null || v.Type == JTokenType.Null || string.IsNullOrWhiteSpace(v.ToString()) ? null : v.ToString(); }

        /// <summary>The body as JSON or as form fields (RestSharp may send either), plus its raw text.</summary>
        static async Task<(JObject, string)> Body(HttpContext c)
        {
            var raw = (await new StreamReader(c.Request.Body).ReadToEndAsync()).Trim();
            if (raw.StartsWith("{")) try { return (JsonConvert.DeserializeObject<JObject>(raw, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }), raw); } catch (JsonException) { }
            var o = new JObject();
            foreach (var kv in raw.Split('&').Where(x => x.Contains('=')).Select(x => x.Split('=', 2)))
                o[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv[1]);
            return (o, raw);
        }

        static IResult J(object o, int code = 200) => Results.Text(JsonConvert.SerializeObject(o), "application/json", null, code);
        static IResult Msg(int code, string message) => J(new { Message = message }, code);
        static IResult Png(byte[] b) => Results.Bytes(b, "image/png");

        static JToken Tilde(JToken t, string b)
        {
            t = t.DeepClone();
            foreach (var v in ((t as JContainer)?.DescendantsAndSelf() ?? new[] { t }).OfType<JValue>().Where(v => v.Value is string s && s.StartsWith("~/")).ToList())
                v.Value = b + ((string)v.Value).Substring(1);
            return t;
        }

        public static void Map(WebApplication app, Store st)
        {
            var activations = new ConcurrentDictionary<string, UserSeed>();
            // A first path segment naming a seed profile (e.g. /forcemfa) becomes the path base; its settings override the seed's.
            app.Use(async (c, next) =>
            {
                var seg = c.Request.Path.Value.Split('/', 3);
                if (seg.Length > 1 && seg[1] != "" && st.Seed.Profiles?[seg[1]] != null) { c.Request.PathBase = "/" + seg[1]; c.Request.Path = "/" + (seg.Length > 2 ? seg[2] : ""); }
                await next(c);
            });
            app.UseRouting();

            string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}";
            JObject Settings(HttpContext c, string a)
            {
                var o = (JObject)(a == "Doctor" ? st.Seed.Doctor : st.Seed.Patient).DeepClone();
                if (c.Request.PathBase.HasValue && st.Seed.Profiles?[c.Request.PathBase.Value.Trim('/')]?[a] is JObject p) o.Merge(p);
                return (JObject)Tilde(o, Base(c));
            }
            string Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            string Q(HttpContext c, string k) => c.Request.Query[k].ToString() is var v && v != "" ? v : null;
            string R(HttpContext c, string k) => c.Request.RouteValues[k]?.ToString();
            int N(HttpContext c, string k) => int.TryParse(Q(c, k), out var n) ? n : 0;
            IResult Html(HttpContext c, string title, string body, int code = 200) =>
                Results.Text($"<html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body>{body.Replace("'~/", "'" + Base(c) + "/")}</body></html>", "text/html; charset=utf-8", null, code);

            void Map(string verb, string pattern, Func<HttpContext, Task<IResult>> h) => app.MapMethods(pattern, new[] { verb }, (Delegate)h);
            void Auth(string verb, string pattern, Func<HttpContext, UserSeed, Task<IResult>> h) =>
                Map(verb, pattern, async c => st.Find(Bearer(c)) is Token t ? await h(c, t.User) : Msg(401, "Authorization has been denied for this request."));

            object TokenJson(HttpContext c, Token t)
            {
                var u = t.User;
                bool agree = u.App == "Doctor" && !u.AgreementAccepted && S(Settings(c, "Doctor"), "PostSignInAgreementBody") != null;
                return new { access_token = t.Access, token_type = "bearer", expires_in = st.Seed.TokenLifetimeSeconds, refresh_token = t.Refresh, accept_agreement = agree,
                    CodeChallenge = (string)null, Message = (string)null, AdditionalData = (object)null, username = u.Username, userId = u.Id, resourceName = u.App };
            }
            object MfaJson(MfaSession s, bool mfa)
            {
                var u = s.User; var mobile = s.NewMobile ?? u.Mobile; var tele = s.NewTele ?? u.TeleCode;
                var qr = s.NewSecret == null ? null : Convert.ToBase64String(Render.Qr($"otpauth://totp/ElvaDex:{u.Username}?secret={s.NewSecret}&issuer=ElvaDex"));
                var phone = s.Register || mobile == null ? mobile : $"+{tele} ****{mobile.Substring(Math.Max(0, mobile.Length - 4))}";
                return new { mfa, Details = new { s.Sid, ExpiresInSeconds = Math.Round((s.Expires - DateTime.UtcNow).TotalSeconds), PhoneNumber = phone, CodeLength = 6,
                    ValidPeriod = s.Type == "SMS" ? 300 : 30, TelephoneCode = tele, s.CodeChallenge, s.Type, TotpSecret = s.NewSecret, TotpQrCode = qr,
                    RegisteredMfaSms = u.SmsRegistered, RegisteredMfaTotp = u.TotpRegistered }, userId = u.Id, resourceName = u.App };
            }
            IResult SignIn(HttpContext c, UserSeed u, bool mfaCheck)
            {
                if (u.Restricted != null) return Msg(403, JsonConvert.SerializeObject(Tilde(u.Restricted, Base(c))));
                if (!u.Activated)
                {
                    var code = Store.Random(12); activations[code] = u;
                    return J(new { Message = "Your account must be activated before you can sign in.", AdditionalData = new { Code = "activate/" + code }, username = u.Username, userId = u.Id });
                }
                var set = Settings(c, u.App);
                if (mfaCheck && (bool?)set["EnableMFA"] == true && u.PreferredMfa != null) return J(MfaJson(st.StartMfa(u, u.PreferredMfa, false), true));
                if (mfaCheck && (bool?)set["EnableMFA"] == true && (bool?)set["ForceMFA"] == true) return J(MfaJson(st.StartMfa(u, u.MfaRegisterType, true), false));
                st.Log($"{u.Username} signed in");
                return J(TokenJson(c, st.Issue(u)));
            }

            // Sign-in, MFA and tokens: api/v1/oauth for the Doctor app, api/v1/auth for the Patient app.
            foreach (var (a, pre) in new[] { ("Doctor", "api/v1/oauth"), ("Patient", "api/v1/auth") })
            {
                Map("POST", pre + "/token", async c =>
                {
                    var (b, _) = await Body(c);
                    var u = st.User(a, S(b, "username"));
                    if (u == null || u.Password != S(b, "password") || (S(b, "grant_type") ?? "password") != "password") { st.Log($"Failed sign-in for {S(b, "username")}"); return Results.StatusCode(401); }
                    return SignIn(c, u, true);
                });
                Map("POST", pre + "/verify", async c =>
                {
                    var (b, _) = await Body(c);
                    var s = st.FindMfa(S(b, "sid"), S(b, "codeChallenge"));
                    if (s == null || s.User.App != a) return Msg(400, "Your verification has expired. Please sign in again.");
                    if (!st.Check(s, S(b, "code"))) return Msg(400, "The code is incorrect or has expired.");
                    st.Mfa.TryRemove(s.Sid, out _);
                    if (s.Register)
                    {
                        if (s.Type == "SMS") { s.User.SmsMfa = true; s.User.Mobile = s.NewMobile; s.User.TeleCode = s.NewTele; } else s.User.TotpSecret = s.NewSecret;
                        s.User.Mfa = s.Type; st.Log($"{s.Type} MFA registered for {s.User.Username}");
                    }
                    st.Log($"{s.User.Username} signed in with {s.Type}");
                    return J(TokenJson(c, st.Issue(s.User)));
                });
                Map("POST", pre + "/register", async c =>
                {
                    var (b, _) = await Body(c);
                    var s = st.FindMfa(S(b, "sid"), S(b, "codeChallenge"));
                    if (s == null || !s.Register || s.User.App != a) return Msg(400, "Your registration has expired. Please sign in again.");
                    if (s.Type == "SMS")
                    {
                        var mobile = new string((S(b, "mobileNumber") ?? s.User.Mobile ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
                        if (mobile.Length < 6) return Msg(400, "Please enter a valid mobile number.");
                        s.NewMobile = mobile; s.NewTele = (S(b, "telephoneCode") ?? S(b, "teleCode") ?? s.User.TeleCode).Trim().TrimStart('+');
                    }
                    else s.NewSecret ??= Render.NewSecret();
                    st.Send(s);
                    return J(MfaJson(s, true));
                });
                Map("POST", pre + "/switch-mfa", async c =>
                {
                    var (b, _) = await Body(c);
                    var s = st.FindMfa(S(b, "sid"), S(b, "codeChallenge"));
                    var to = (Q(c, "otpType") ?? "").ToUpperInvariant().Contains("TOTP") ? "TOTP" : "SMS";
                    if (s == null || s.User.App != a) return Msg(400, "Your verification has expired. Please sign in again.");
                    if (!s.Register && !(to == "SMS" ? s.User.SmsRegistered : s.User.TotpRegistered)) return Msg(400, $"{to} is not registered for this account.");
                    s.Type = to;
                    if (!s.Register) st.Send(s);
                    return J(MfaJson(s, true));
                });
                Map("POST", pre + "/validate-token", async c =>
                {
                    var u = st.Find(Q(c, "token") ?? Bearer(c))?.User;
                    bool valid = u != null && u.App == a && (Q(c, "username") is not string n || n.Contains(u.Username, StringComparison.OrdinalIgnoreCase))
                        && (Q(c, "userId") is not string id || id == u.Id.ToString());
                    return J(new { validToken = valid, mfa = valid && u.PreferredMfa != null, telephoneCode = u?.TeleCode, mobileNumber = u?.Mobile, codeChallenge = (string)null });
                });
                Map("POST", pre + "/refresh", async c =>
                {
                    var (b, _) = await Body(c);
                    var t = st.Refresh(Bearer(c), Q(c, "refresh_token") ?? S(b, "refresh_token"));
                    return t == null ? Msg(400, "The refresh token is invalid or has expired.") : J(TokenJson(c, t));
                });
                Auth("GET", pre + "/logout", async (c, u) => { st.Find(Bearer(c)).Revoked = true; st.Log($"{u.Username} signed out"); return Results.Ok(); });
                Map("GET", pre + "/countries", async c => J(st.Seed.Countries));
            }
            Map("POST", "api/v1/auth/authenticate", async c =>
            {
                var token = Bearer(c);
                var u = st.Seed.Users.FirstOrDefault(x => x.App == "Patient" && x.LinkToken != null && x.LinkToken == token) ?? st.Find(token)?.User;
                return u == null ? Results.StatusCode(401) : SignIn(c, u, false);
            });

            // Users and settings.
            Auth("GET", "api/v1/users/me", async (c, u) => J(new { u.Id, u.Username, u.FirstName, u.LastName, u.Email, u.ChangePasswordOnNextLogin }));
            Auth("POST", "api/v1/users/change-password", async (c, u) =>
            {
                var (b, _) = await Body(c);
                string old = S(b, "OldPassword"), pw = S(b, "NewPassword") ?? "", min = st.Seed.PasswordMinLength.ToString();
                var error = old != u.Password ? "The current password is incorrect." : pw != S(b, "ReenterNewPassword") ? "The new passwords do not match."
                    : pw.Length < st.Seed.PasswordMinLength ? $"The new password must be at least {min} characters long." : !pw.Any(char.IsDigit) ? "The new password must contain a digit."
                    : !pw.Any(char.IsUpper) ? "The new password must contain an upper-case letter." : pw == old ? "The new password must differ from the current one." : null;
                if (error != null) return Msg(400, error);
                u.Password = pw; u.ChangePasswordOnNextLogin = false; st.Log($"Password changed for {u.Username}");
                return Results.Ok();
            });
            Auth("POST", "api/v1/users/accept/agreement", async (c, u) => { u.AgreementAccepted = true; st.Log($"{u.Username} accepted the agreement"); return Results.Ok(); });
            Auth("GET", "api/v1/users/features", async (c, u) => J(st.Seed.Features));
            Auth("GET", "api/v1/properties/StudySearchField", async (c, u) => J(st.Seed.StudySearchField));
            Map("GET", "api/v1/environment/all", async c =>
            {
                var o = Settings(c, "Doctor"); o["Url"] = Base(c); o["LogoUrl"] = Base(c) + "/logo.png";
                return J(o);
            });
            Map("GET", "api/v1/environment/agreement", async c => Results.Bytes(Encoding.UTF8.GetBytes(st.Seed.Agreement ?? ""), "text/html"));
            Map("GET", "api/v1/environment", async c => J(Settings(c, "Patient")));
            Auth("GET", "api/v1/user", async (c, u) => J(new { u.Id, u.Username, u.FirstName, u.LastName, u.Email,
                DateOfBirth = u.Dob == null ? default : DateTime.ParseExact(u.Dob, "yyyyMMdd", null), MobileNumber = u.Mobile, MobileNumberTelephoneCode = u.TeleCode,
                RegisteredAt = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), u.Activated, u.ChangePasswordOnNextLogin, TimeZoneId = "AUS Eastern Standard Time",
                LastLoggedIn = DateTimeOffset.UtcNow, u.Enabled, u.IsLockedOut, u.MigrationIssues }));
            Auth("POST", "api/v1/user/device", async (c, u) => { var (b, _) = await Body(c); st.Log($"Device {S(b, "MachineIdentifier")} registered for {u.Username}"); return Results.Ok(); });
            Auth("GET", "api/v1/resources/{name}/{culture}", async (c, u) =>
            {
                var all = st.Seed.Resources.Where(x => string.Equals((string)x["Name"], R(c, "name"), StringComparison.OrdinalIgnoreCase)).ToList();
                var culture = R(c, "culture");
                var r = all.FirstOrDefault(x => string.Equals((string)x["Culture"], culture, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(x => ((string)x["Culture"]).StartsWith(culture.Split('-')[0], StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
                return r == null ? Msg(404, "Resource not found.") : J(r);
            });
            Auth("POST", "api/v1/logs", async (c, u) => { var (b, _) = await Body(c); st.Log($"Activity {S(b, "ActivityType")} on study {S(b, "StudyGuid")} by {u.Username}"); return Results.Ok(); });

            // Studies.
            object StudyJson(StudySeed s, UserSeed u) => new
            {
                s.Id, GUID = s.G, StudyInstanceUid = s.Uid, PatientsName = s.Name, PatientId = s.Pid, PatientsBirthDate = s.Dob, PatientSex = s.Sex, StudyDate = s.Date,
                StudyTime = s.Time, AccessionNumber = s.Acc, StudyDescription = s.Desc, ReferringPhysiciansName = st.Physician(s.Ref), Modality = s.Mod,
                NumberOfStudyRelatedSeries = s.Series.Count, NumberOfStudyRelatedInstances = s.Series.Sum(x => x.Frames.Length),
                ReportGuid = s.Report != null ? s.RG : (Guid?)null, ReportId = s.Report != null ? s.RG : (Guid?)null,
                ReportReleaseAt = s.Report != null ? s.ReportReleaseAt ?? new DateTimeOffset(s.Inserted.AddDays(1), TimeSpan.Zero) : (DateTimeOffset?)null,
                HasAttachments = s.Attach.Count > 0, NumberOfAttachments = s.Attach.Count, NumberOfRelatedStudies = st.Seed.Studies.Count(x => x.Pid == s.Pid && x != s),
                StudyStatusEnum = s.Status, NoImage = s.Series.Count == 0, PatientVerified = u == null || st.Verified(u, s), s.ReleaseAt,
                InsertedAt = new DateTimeOffset(s.Inserted, TimeSpan.Zero), LastUpdatedAt = new DateTimeOffset(s.Inserted, TimeSpan.Zero), SpecificCharacterSet = "ISO_IR 100"
            };
            object SopsJson(SeriesSeed se) => se.Frames.Select((f, i) => new
            {
                GUID = Store.Det(se.Uid + "." + (i + 1)), sopInstanceUid = se.Uid + "." + (i + 1), instanceNumber = (i + 1).ToString(), numberOfFrames = f, bodyPartExamined = se.Body, laterality = se.Lat,
                sharedFunctionalGroupsSequenceTag = new { PixelSpacing = "0.7\\0.7", ImageOrientationPatient = "1\\0\\0\\0\\1\\0", ImagePositionPatient = $"-180\\-180\\{i * 5}", FrameLaterality = se.Lat, AnatomicRegionCodeMeaning = se.Body },
                perFrameFunctionalGroupsSequenceTag = Enumerable.Range(0, f > 1 ? f : 0).Select(k => new { ImagePositionPatient = $"-180\\-180\\{k * 2}", FrameLaterality = se.Lat })
            });
            object SeriesJson(StudySeed s) => s.Series.Select(se => new
            {
                GUID = se.G, StudyGUID = s.G, SeriesInstanceUid = se.Uid, Modality = se.Mod ?? s.Mod.Split('\\')[0], SeriesNumber = se.Number.ToString(), SeriesDescription = se.Desc,
                NumberOfSeriesRelatedInstances = se.Frames.Length, numberOfFrames = se.Frames.Sum(), LastImageReceived = s.Inserted, Sops = SopsJson(se)
            });
            // A study the user may open: 404 when unknown or not theirs, 403 while a patient has not verified it.
            IResult Denied(UserSeed u, StudySeed s) => s == null || !st.CanSee(u, s) ? Msg(404, "The study was not found.")
                : u.App == "Patient" && !st.Verified(u, s) ? Msg(403, "Please confirm your date of birth to view this study.") : null;
            // A study reached through a share code; the Doctor app's codes also need the date of birth when the server asks for it.
            (StudySeed, IResult) Shared(HttpContext c, string code, bool dob = false, bool report = false)
            {
                var sh = st.Share(code); var s = st.ShareStudy(sh);
                if (s == null) return (null, Msg(404, "The share code is invalid or has expired."));
                if (dob && sh.Validation == null && (bool?)Settings(c, "Doctor")["StudyShareDobVerificationEnabled"] == true && c.Request.Headers["dob"].ToString() != s.Dob)
                    return (null, Msg(403, "The date of birth does not match."));
                return report && !sh.IncludeReport ? (null, Msg(403, "The report is not included in this share.")) : (s, null);
            }
            IResult Then((StudySeed, IResult) r, Func<StudySeed, IResult> f) => r.Item2 ?? f(r.Item1);

            Auth("POST", "api/v1/studies/advanced", async (c, u) =>
            {
                var (b, _) = await Body(c);
                var (page, total) = st.Search(u, b, out var error);
                return error != null ? Msg(400, error)
                    : J(new { studies = page.Select(s => StudyJson(s, u)), totalCount = total, offset = st.Seed.PageSize, page = int.TryParse(S(b, "Page"), out var p) && p > 0 ? p : 1 });
            });
            Auth("GET", "api/v1/studies/{guid:guid}", async (c, u) =>
            {
                var s = st.Study(Guid.Parse(R(c, "guid")));
                if (s == null || !st.CanSee(u, s)) return Msg(404, "The study was not found.");
                st.MarkViewed(u, s);
                return J(StudyJson(s, u));
            });
            Auth("GET", "api/v1/studies/list", async (c, u) =>
            {
                var mine = st.Seed.Studies.Where(s => st.CanSee(u, s)).OrderByDescending(s => s.Date).ToList();
                return J(st.Seed.Sites.Where(x => mine.Any(s => s.Site == (int)x["Id"])).Select(x =>
                {
                    var o = (JObject)Tilde(x, Base(c)); int id = (int)x["Id"]; o.Remove("QuickShareValidationType"); var logo = $"{Base(c)}/logos/{id}.png";
                    o["Logos"] = JObject.FromObject(new { Small = logo, Medium = logo, Large = logo, Email = logo });
                    o["Examinations"] = JArray.FromObject(mine.Where(s => s.Site == id).Select(s => new { s.Id, SiteId = id, Modality = s.Mod, InsertedAt = s.Inserted, Studies = new[] { StudyJson(s, u) } }));
                    return o;
                }));
            });
            Auth("POST", "api/v1/studies/verify", async (c, u) =>
            {
                var (b, _) = await Body(c);
                var s = Guid.TryParse(S(b, "StudyGuid"), out var g) ? st.Study(g) : null;
                if (s == null || !st.CanSee(u, s)) return Msg(404, "The study was not found.");
                if (S(b, "DateOfBirth") != s.Dob) { st.Log($"Date of birth check failed on study {s.G} for {u.Username}"); return Msg(400, "The date of birth does not match our records."); }
                st.MarkVerified(u, s);
                return Results.Ok();
            });
            Auth("POST", "api/v1/studies/pull", async (c, u) =>
            {
                var (b, raw) = await Body(c);
                var m = Regex.Match(raw + " " + c.Request.QueryString, "[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}");
                var s = m.Success ? st.Study(Guid.Parse(m.Value)) : null;
                if (s == null || !st.CanSee(u, s)) return Msg(404, "The study was not found.");
                st.Pull(s, u);
                return Results.Ok();
            });
            Auth("POST", "api/v1/studies/share/external", async (c, u) =>
            {
                var (b, _) = await Body(c);
                var s = Guid.TryParse(S(b, "StudyGuid"), out var g) ? st.Study(g) : null;
                if (s == null) return Msg(404, "The study was not found.");
                DateTime? expires = DateTime.TryParse(S(b, "ExpiresDate"), out var e) ? e : null;
                var sh = st.AddShare(s, null, bool.TryParse(S(b, "IncludeReport"), out var r) && r, expires, null);
                return J(new { share_link = $"{Base(c)}/share/{sh.Code}" });
            });
            // A share without the report hides the report's ids, so the apps show no report button.
            IResult SharedStudy(StudySeed s, string code)
            {
                var o = JObject.FromObject(StudyJson(s, null));
                if (!st.Share(code).IncludeReport) foreach (var k in new[] { "ReportGuid", "ReportId", "ReportReleaseAt" }) o[k] = null;
                return J(o);
            }
            Map("GET", "api/v1/studies/shareCode", async c => Then(Shared(c, Q(c, "shareCode"), true), s => SharedStudy(s, Q(c, "shareCode"))));
            Map("GET", "api/v1/studies/shareCode/{code}", async c => Then(Shared(c, R(c, "code")), s => SharedStudy(s, R(c, "code"))));

            // Series and images.
            foreach (var p in new[] { "api/v1/series/{guid:guid}", "api/v1/series/list/{guid:guid}" })
                Auth("GET", p, async (c, u) =>
                {
                    var s = st.Study(Guid.Parse(R(c, "guid")));
                    if (Denied(u, s) is IResult d) return d;
                    st.MarkViewed(u, s);
                    return J(SeriesJson(s));
                });
            Map("GET", "api/v1/series/sharecode/{code}", async c => Then(Shared(c, R(c, "code"), true), s => J(SeriesJson(s))));
            SeriesSeed Series(StudySeed s, string uid) => s?.Series.FirstOrDefault(x => x.Uid == uid);
            IResult Sops(StudySeed s, string uid) => Series(s, uid) is SeriesSeed se ? J(SopsJson(se)) : Msg(404, "The series was not found.");
            IResult Frame(HttpContext c, StudySeed s, string seriesUid, string instance, int frame)
            {
                var se = Series(s, seriesUid);
                int i = instance == null ? 1 : instance.StartsWith(seriesUid + ".") && int.TryParse(instance.Substring(seriesUid.Length + 1), out var n) ? n : 0;
                if (se == null || i < 1 || i > se.Frames.Length || frame < 1 || frame > se.Frames[i - 1]) return Msg(404, "The image was not found.");
                return Png(Render.Frame(s, se, i, frame, N(c, "width"), N(c, "height")));
            }
            StudySeed ByUid(string uid) => st.Seed.Studies.FirstOrDefault(x => x.Uid == uid);
            Auth("GET", "api/v1/images/list", async (c, u) => Denied(u, ByUid(Q(c, "study"))) ?? Sops(ByUid(Q(c, "study")), Q(c, "series")));
            Map("GET", "api/v1/images/list/shareCode", async c => Then(Shared(c, Q(c, "shareCode"), true), s => Sops(s, Q(c, "series"))));
            Auth("GET", "api/v1/images", async (c, u) => Denied(u, ByUid(Q(c, "study"))) ?? Frame(c, ByUid(Q(c, "study")), Q(c, "series"), Q(c, "instance"), Math.Max(1, N(c, "frame"))));
            Map("GET", "api/v1/images/shareCode", async c => Then(Shared(c, Q(c, "shareCode")), s => Frame(c, s, Q(c, "series"), Q(c, "instance"), Math.Max(1, N(c, "frame")))));
            Auth("GET", "api/v1/images/{study}/{series}/thumbnail", async (c, u) => Denied(u, ByUid(R(c, "study"))) ?? Frame(c, ByUid(R(c, "study")), R(c, "series"), null, 1));
            Map("GET", "api/v1/images/{code}/{series}/thumbnail/shareCode", async c => Then(Shared(c, R(c, "code")), s => Frame(c, s, R(c, "series"), null, 1)));

            // Reports: HTML text (with the \H\ \N\ \T\ escapes the apps replace), a PDF, and their attachments.
            object AttJson(StudySeed s, AttSeed x) => new { x.Id, StudyGuid = s.G, AttachmentTypeEnum = x.Report ? "Report" : "Other", Filename = x.File, FileExtension = Path.GetExtension(x.File),
                InsertDateTime = s.Inserted, UpdateDateTime = (DateTime?)null, ReportGuid = x.Report && s.Report != null ? s.RG : (Guid?)null };
            IResult Report(StudySeed s, UserSeed u, string kind)
            {
                if (s?.Report == null || (u?.App == "Patient" && s.ReportReleaseAt > DateTimeOffset.UtcNow)) return Msg(404, "The report is not available.");
                if (kind == "html") return Results.Text(s.Report, "text/html");
                if (kind == "attachments") return J(s.Attach.Where(x => x.Report).Select(x => AttJson(s, x)));
                var text = Regex.Replace(s.Report.Replace("<br>", "\n").Replace("\\H\\", "").Replace("\\N\\", "").Replace("\\T\\", "&"), "<[^>]+>", "");
                return Results.Bytes(Render.Pdf($"Report: {s.Desc}", new[] { $"Patient: {s.Name.Replace('^', ' ')} ({s.Pid})  DOB {s.Dob}", $"Study date {s.Date}  Accession {s.Acc}", $"Referrer: {st.Physician(s.Ref).Replace('^', ' ').Trim()}", "" }.Concat(text.Split('\n'))), "application/pdf");
            }
            foreach (var (suffix, kind) in new[] { ("", "html"), ("/pdf", "pdf"), ("/attachments", "attachments") })
            {
                Auth("GET", "api/v1/reports/{id:guid}" + suffix, async (c, u) => { var s = st.Study(Guid.Parse(R(c, "id"))); return Denied(u, s) ?? Report(s, u, kind); });
                Map("GET", "api/v1/reports/shareCode/{code}/{id:guid}" + suffix, async c => Then(Shared(c, R(c, "code"), false, true), s => Report(s, null, kind)));
            }
            Map("GET", "api/v1/reports/shareCode/{code}", async c => Then(Shared(c, R(c, "code"), false, true), s => Report(s, null, "html")));

            // Attachments: by study (or report) guid with a token, or by share code without one.
            async Task<(StudySeed, IResult)> AttStudy(HttpContext c, string key, bool report)
            {
                if (!Guid.TryParse(key, out var g)) return Shared(c, key, false, report);
                var t = st.Find(Bearer(c)); var s = st.Study(g);
                return t == null ? (null, Msg(401, "Authorization has been denied for this request.")) : Denied(t.User, s) is IResult d ? (null, d) : (s, null);
            }
            Map("GET", "api/v1/attachments/{key}/list", async c => Then(await AttStudy(c, R(c, "key"), false), s => J(s.Attach.Select(x => AttJson(s, x)))));
            Map("GET", "api/v1/attachments/report/{key}/attachments", async c => Then(await AttStudy(c, R(c, "key"), true), s => J(s.Attach.Where(x => x.Report).Select(x => AttJson(s, x)))));
            Map("GET", "api/v1/attachments/{key}/{id:int}/stream", async c =>
            {
                var (s, e) = await AttStudy(c, R(c, "key"), false);
                var x = s?.Attach.FirstOrDefault(y => y.Id.ToString() == R(c, "id"));
                if (e != null || x == null) return e ?? Msg(404, "The attachment was not found.");
                if (x.NoFile) return Results.NoContent();
                return x.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Png(Render.Picture(x.File, $"{s.Name.Replace('^', ' ')} - {s.Desc}", new SKColor(40, 90, 140), 640, 400))
                    : Results.Bytes(Render.Pdf(x.File, new[] { $"Patient: {s.Name.Replace('^', ' ')} ({s.Pid})", $"Study: {s.Desc} on {s.Date}", $"Accession: {s.Acc}", "", "Document attached to the study." }), "application/pdf");
            });

            // Patient quick-share codes: pre-verify names the checks, verify applies them and hands out the long code.
            Map("POST", "api/v1/share/pre-verify", async c =>
            {
                var (b, _) = await Body(c);
                var sh = st.ShortShare(S(b, "Code"));
                return sh == null ? Msg(404, "The share code is invalid or has expired.") : J(new { ShortCode = sh.Code, QuickShareValidationTypeEnum = sh.Validation });
            });
            Map("POST", "api/v1/share/verify", async c =>
            {
                var (b, _) = await Body(c);
                var sh = st.ShortShare(S(b, "Code")); var s = st.ShareStudy(sh);
                if (s == null) return Msg(404, "The share code is invalid or has expired.");
                var checks = sh.Validation.Split(',').Select(x => x.Trim()).ToList();
                if ((checks.Contains("DateOfBirth") && S(b, "DateOfBirth") != s.Dob) || (checks.Contains("PatientId") && !string.Equals(S(b, "PatientId")?.Trim(), s.Pid, StringComparison.OrdinalIgnoreCase))
                    || (checks.Contains("Surname") && !string.Equals(S(b, "Surname")?.Trim(), s.Name.Split('^')[0], StringComparison.OrdinalIgnoreCase)))
                { st.Log($"Share code {sh.Code} check failed"); return Msg(400, "The details you entered do not match this share code."); }
                if (sh.MaxUses != null && sh.Uses >= sh.MaxUses) return Msg(403, "This share code has been used the maximum number of times.");
                sh.Uses++;
                return J(new { sh.LongCode });
            });
            Auth("POST", "api/v1/share", async (c, u) =>
            {
                var (b, _) = await Body(c);
                var s = Guid.TryParse(S(b, "StudyGuid"), out var g) ? st.Study(g) : null;
                if (Denied(u, s) is IResult d) return d;
                var env = Settings(c, "Patient");
                var validation = (bool?)env["QuickShareAdditionalValidationRequired"] == true
                    ? (string)st.Seed.Sites.FirstOrDefault(x => (int)x["Id"] == s.Site)?["QuickShareValidationType"] ?? (string)env["QuickShareValidationType"] ?? "Standard" : "Standard";
                int days = int.TryParse(S(b, "Days"), out var n) && n > 0 ? n : 7;
                var sh = st.AddShare(s, validation, bool.TryParse(S(b, "IncludeReport"), out var r) && r, DateTime.UtcNow.AddDays(days), int.TryParse(S(b, "MaximumUses"), out var m) ? m : null);
                return J(new { Id = st.Seed.Shares.IndexOf(sh) + 1, sh.Code, sh.LongCode });
            });

            // Web pages: ADFS sign-in, token exchange, sharing, activation, logos and the seed's static pages.
            Map("GET", "/", async c =>
            {
                var u = st.Seed.Users.FirstOrDefault(x => x.Adfs);
                if (u == null) return Html(c, "ElvaDex", "<p>No single sign-on user.</p>");
                // Signing in at the identity provider takes a person a moment: the app's start is over by then.
                await Task.Delay(1000);
                var t = st.Issue(u); st.Log($"ADFS sign-in for {u.Username}");
                return Results.Redirect($"{Base(c)}/adfs/token-for-session?accessToken={Uri.EscapeDataString(t.Access)}&tokenType=bearer&expiresIn={st.Seed.TokenLifetimeSeconds}&refreshToken={Uri.EscapeDataString(t.Refresh)}&username={Uri.EscapeDataString(u.Username)}");
            });
            Map("GET", "/adfs/token-for-session", async c => Html(c, "Signed in", $"<p>Signed in as {WebUtility.HtmlEncode(Q(c, "username"))}.</p>"));
            Map("GET", "/token-exchange/{token}", async c =>
            {
                if (st.Find(R(c, "token")) == null) return Html(c, "Session expired", "<p>Your session has expired. Please sign in again.</p>", 401);
                c.Response.Cookies.Append("elvadex", R(c, "token"), new CookieOptions { HttpOnly = true });
                var dest = Q(c, "destination") ?? "/";
                return Results.Redirect(Base(c) + (dest.StartsWith("/") ? dest : "/" + dest));
            });
            Map("GET", "/share-study/{guid:guid}/internal", async c => st.Study(Guid.Parse(R(c, "guid"))) is StudySeed s
                ? Html(c, "Share study", $"<p>Share {WebUtility.HtmlEncode(s.Desc)} of {WebUtility.HtmlEncode(s.Name.Replace('^', ' '))} with: " + string.Join(", ", st.Seed.Users.Where(x => x.App == "Doctor").Select(x => $"{x.FirstName} {x.LastName}")) + "</p>")
                : Html(c, "Not found", "<p>The study was not found.</p>", 404));
            Map("GET", "/share-report/{guid:guid}", async c => st.Study(Guid.Parse(R(c, "guid"))) is StudySeed s && s.Report != null
                ? Html(c, "Share report", $"<p>Share the report of {WebUtility.HtmlEncode(s.Desc)}:</p><div>{s.Report.Replace("\\H\\", "<b>").Replace("\\N\\", "</b>").Replace("\\T\\", "&amp;")}</div>")
                : Html(c, "Not found", "<p>The report was not found.</p>", 404));
            Map("GET", "/viewer", async c => Html(c, "Advanced viewer", $"<p>Advanced viewer for {WebUtility.HtmlEncode(c.Request.QueryString.Value)}</p>"));
            Map("GET", "/account", async c => st.Find(c.Request.Cookies["elvadex"]) is Token t
                ? Html(c, "My account", $"<p>{t.User.FirstName} {t.User.LastName}</p><p>{t.User.Email}</p><p>Mobile: {t.User.Mobile}</p>")
                : Html(c, "Sign in", "<p>Please sign in.</p>", 401));
            Map("GET", "/activate/{code}", async c =>
            {
                if (!activations.TryRemove(R(c, "code"), out var u)) return Html(c, "Activation", "<p>This activation link is invalid or was already used.</p>", 404);
                u.Activated = true; st.Log($"{u.Username} activated");
                return Html(c, "Activation", "<p>Your account is now activated. You can sign in.</p>");
            });
            Map("GET", "/logo.png", async c => Png(Render.Picture((string)st.Seed.Doctor["ClientName"], (string)st.Seed.Doctor["Name"], new SKColor(20, 60, 110))));
            Map("GET", "/logos/{id:int}.png", async c => Png(Render.Picture((string)st.Seed.Sites.FirstOrDefault(x => x["Id"].ToString() == R(c, "id"))?["Name"] ?? "ElvaDex", "", new SKColor(30, 110, 90))));
            Map("GET", "/signalr/{**rest}", async c => Results.NotFound());
            foreach (var page in st.Seed.Pages?.Properties() ?? Enumerable.Empty<JProperty>())
                Map("GET", page.Name, async c => Html(c, page.Name.Trim('/').Replace('/', ' ').Replace('-', ' '), (string)page.Value));
        }
    }
}
