/*
 * Tests the Patient app's study pages: the list, date-of-birth checks, image viewer, export,
 * reports, attachments and share codes. Start builds a phone on the "plain" path and closes the
 * welcome dialog only if it shows. SignedIn lets a test edit the server store's seed before
 * signing in with the fingerprint, waits for the first site heading and may open a study. Picture
 * saves the screen as a PNG in the phone's data folder and decodes it with SkiaSharp, and HasRed
 * looks for strong red, so drawing and viewer tests check real pixels as well as screen text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace ElvaDex.Tests
{
    public class PatientStudyTests
    {
        static TestPhone Start()
        {
            var phone = new TestPhone("patient", serverPath: "plain");
            // The welcome dialog does not always appear, so it is closed only when its button is
            // on screen.
            if (phone.Start().Contains("[I understand]")) phone.Do("tap I understand");
            return phone;
        }

        static TestPhone SignedIn(string study = null, Action<ElvaDexServer.Store> before = null)
        {
            var phone = Start();
            // The hook runs after Start but before sign-in, so seed changes reach the first
            // studies request.
            before?.Invoke(phone.Store);
            phone.Do("type Username patient", "type Password Password1!", "tap Sign in", "answer Use Fingerprint", "answer Touch sensor");
            phone.WaitFor("# ElvaDex Radiology North");
            if (study != null) phone.Do("tap " + study);
            return phone;
        }

        static SKBitmap Picture(TestPhone phone, string name)
        {
            var file = Path.Combine(phone.DataRoot, name + ".png");
            // "save" writes the current screen image to the file, which is read back as a bitmap.
            phone.Do("save " + file);
            return SKBitmap.Decode(file);
        }

        /// <summary>
        /// Strong red means red above 200 with green and blue below 60, so the pixel (220, 30, 30)
        /// counts and (220, 100, 100) does not.
        /// </summary>
        static bool HasRed(SKBitmap b) => b.Pixels.Any(p => p.Red > 200 && p.Green < 60 && p.Blue < 60);

        [Fact]
        public void StudiesShowBySiteWithTheBannersAndRefresh()
        {
            // Removes the user's email and sets the migration flag, so that both notices show, and
            // blanks the name of study ACC1003.
            using var phone = SignedIn(null, st => { var u = st.User("Patient", "patient"); u.Email = null; u.MigrationIssues = true; st.Seed.Studies.First(s => s.Acc == "ACC1003").Name = null; });
            var screen = phone.WaitFor("# ElvaDex Imaging South");
            Assert.Contains("- US | US Abdomen", screen);
            // InRange checks that CT Chest is listed between the North and South headings, under
            // North.
            Assert.InRange(screen.IndexOf("- CT | CT Chest"), screen.IndexOf("# ElvaDex Radiology North"), screen.IndexOf("# ElvaDex Imaging South"));
            Assert.True(screen.IndexOf("# ElvaDex Imaging South") < screen.IndexOf("- CR | XR Chest | Scan on |  15 Aug 2023"));
            Assert.Contains("<Moved from the old portal? Reset your password first.>", screen);
            Assert.Matches(@"» Email: to support@elvadex.example\n» Browser: \S+/help-centre/migration", phone.Do("tap Moved from the old portal"));
            // Tapping the missing-email notice dismisses it; the refresh below brings it back,
            // showing that a refresh reloads from the server.
            Assert.DoesNotContain("no email address", phone.Do("tap no email address"));
            // Setting ACC1004 to Online on the server and refreshing must remove the Offline
            // label.
            phone.Store.Seed.Studies.First(s => s.Acc == "ACC1004").Status = "Online";
            Assert.Contains("no email address", screen = phone.Do("refresh"));
            Assert.DoesNotContain("Offline", screen);
        }

        [Fact]
        public void UnverifiedStudyOpensOnlyWithTheRightDateOfBirth()
        {
            using var phone = SignedIn("MRI Brain");
            // Empty date fields are refused before any request is made.
            Assert.Contains("Please enter a date of birth.", phone.Do("tap Submit"));
            phone.Do("answer OK", "type DD 15", "type MM 02", "type YYYY 1980");
            Assert.Contains("The date of birth does not match our records.", phone.Do("tap Submit"));
            // A date that does not match clears all three fields.
            Assert.Contains("Entry[DD]:  | Entry[MM]:  | Entry[YYYY]: ", phone.Do("answer OK"));
            phone.Do("type DD 15", "type MM 01", "type YYYY 1980");
            var screen = phone.Do("tap Submit");
            Assert.Contains("ACC1002", screen);
            // Once the date is verified, going back must not show the verification page for this
            // study again.
            Assert.DoesNotContain("Verify access", phone.Do("back"));
        }

        [Fact]
        public void OfflineStudyIsPulledAndOpensOnceTheServerHasIt()
        {
            // With HelpCentreUrl cleared in the seed, the app has no help address, so Help shows
            // the browser error.
            using var phone = SignedIn("XR Chest", st => st.Seed.Patient["HelpCentreUrl"] = null);
            Assert.Contains("== Popup ==\nRetrieving study", phone.Do("screen"));
            Assert.Contains(phone.Store.Logs, l => l.StartsWith("Pull of study") && l.Contains("XR Chest"));
            Assert.Contains("Unable to open the browser.", phone.Do("tap Help"));
            phone.Do("answer OK");
            Thread.Sleep(11000); // the app polls every 10 s
            // By this time the study has been pulled, and the viewer shows its two images.
            var screen = phone.Do("tap ic_btn_view");
            Assert.Contains("== < XR Chest ==", screen);
            Assert.Contains("(image stream) | PA | Im: 1 | (image stream) | Lateral | Im: 1", screen);
        }

        [Fact]
        public void ImageViewerPaintsFramesAndTakesTheUsersGestures()
        {
            using var phone = SignedIn("CT Chest with contrast");
            var screen = phone.Do("tap ic_btn_view");
            Assert.Contains("Im: 1/5", screen);
            Assert.Contains("Slider: 0 (0..4)", screen);
            var first = Picture(phone, "f1");
            // "slide 3" moves to index 3 of the range 0..4, which is image 4 of 5.
            Assert.Contains("Im: 4/5", phone.Do("slide 3"));
            var fourth = Picture(phone, "f4");
            // The first frame must have over 1000 pixels with red above 150 and must differ from
            // frame 4, so that frames are really painted.
            Assert.True(first.Pixels.Count(p => p.Red > 150) > 1000);
            Assert.False(first.Pixels.SequenceEqual(fourth.Pixels));
            phone.Do("tap ic_btn_play_arrow");
            // Playback runs for 1.2 s; stop is expected to show image 1/5 again.
            Thread.Sleep(1200);
            Assert.Contains("Im: 1/5", phone.Do("tap ic_btn_stop"));
            Assert.Contains("zoom 1 at 30,20)", phone.Do("pan 30 20"));
            // A pinch of 2 is expected to give a zoom of at least 1.5, not exactly 2.
            Assert.Matches(@"zoom 1\.[5-9]\d* at", phone.Do("pinch 2"));
            Assert.Contains("(canvas 320x453)", phone.Do("tap canvas"));
            screen = phone.Do("tap Scout");
            Assert.Contains("Im: 1/1", screen);
            // The Scout series has one image, so no slider is shown.
            Assert.DoesNotContain("Slider:", screen);
        }

        [Fact]
        public void ExportSharesTheImageOrTheMarkedUpImage()
        {
            using var phone = SignedIn("CT Chest with contrast");
            phone.Do("tap ic_btn_view", "tap ic_btn_export");
            // Answering No to the mark-up question shares the image file as it is.
            Assert.Contains("» Share (Share image): ElvaDex Patient | Shared from ElvaDex Patient | file ", phone.Do("answer No"));
            var screen = phone.Do("tap ic_btn_export", "answer Yes");
            Assert.Contains("== < Mark up image ==", screen);
            // The mark-up page starts with no strong red; the line drawn through three points must
            // add red, as seen on the saved screen.
            Assert.False(HasRed(Picture(phone, "before")));
            phone.Do("draw 50,150 100,200 150,160");
            Assert.True(HasRed(Picture(phone, "after")));
            screen = phone.Do("tap ic_btn_tick");
            Assert.Contains("== < CT Chest with contrast ==", screen);
            // Each share prints a line ending with its PNG file; two shares have been made, and
            // the second, from the mark-up page, must contain the red drawing.
            var shared = Regex.Matches(screen, @"Share \(Share image\).*file (\S+\.png)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, shared.Count);
            Assert.True(HasRed(SKBitmap.Decode(shared[1])));
        }

        [Fact]
        public void ReportShowsTheReleasedReportItsAttachmentsOrTheServersUnavailableText()
        {
            // The first seed resource value is replaced so that the unavailable-report text can be
            // shown to come from the server.
            using var phone = SignedIn("CT Chest with contrast", st => st.Seed.Resources[0]["Value"] = "No report here yet, says the server.");
            var screen = phone.Do("tap ic_btn_report");
            Assert.Contains("Findings: lungs are clear. No effusion & no lymphadenopathy.", screen);
            screen = phone.Do("tap Attachments");
            Assert.Contains("KeyImage.png", screen);
            // Consent.pdf must not be listed among the report's attachments.
            Assert.DoesNotContain("Consent.pdf", screen);
            // Three backs return to the studies list before XR Chest is opened.
            phone.Do("back", "back", "back", "tap XR Chest", "tap I understand");
            Assert.Contains("No report here yet, says the server.", phone.Do("tap ic_btn_report"));
        }

        [Fact]
        public void AttachmentsOpenAsPdfAndImage()
        {
            // Attachment 9 is added with NoFile set, so that opening it fails.
            using var phone = SignedIn("CT Chest with contrast", st => st.Seed.Studies.First(s => s.Acc == "ACC1001").Attach.Add(new ElvaDexServer.AttSeed { Id = 9, File = "Lost.pdf", NoFile = true }));
            var screen = phone.Do("tap ic_btn_attachment");
            Assert.Contains("- PDF | Consent.pdf", screen);
            screen = phone.Do("tap Consent.pdf");
            Assert.Contains("== < Consent.pdf ==", screen);
            // The PDF is shown from a local file whose path is the WebView address, so its text
            // can be read directly.
            var file = Regex.Match(screen, @"WebView: (\S+)").Groups[1].Value;
            Assert.StartsWith("%PDF", File.ReadAllText(file));
            Assert.Contains("Document attached to the study.", File.ReadAllText(file));
            screen = phone.Do("back", "tap KeyImage.png");
            Assert.Contains("WebView: data:image/png", screen);
            Assert.Matches(@"\[image/png, \d{4,} bytes\]", screen);
            Assert.Contains("Unable to load content.", phone.Do("back", "tap Lost.pdf"));
            // With the server stopped, a refresh fails with the same alert, and the list's refresh
            // spinner must be off afterwards.
            phone.Server.StopAsync().Wait();
            Assert.Contains("Unable to load content.", phone.Do("answer OK", "refresh"));
            Assert.False(HeadlessPlatform.ShownPages().Last().FindByName<ListView>("AttachmentView").IsRefreshing);
        }

        [Fact]
        public void QuickShareCodeIsMadeThenSharedAndCopied()
        {
            using var phone = SignedIn("CT Chest with contrast");
            // The typed 3 is expected to give a share valid for three days, and the toggle
            // includes the report.
            phone.Do("tap ic_btn_share", "type 7 3", "toggle 1");
            var screen = phone.Do("tap Submit");
            var share = phone.Store.Seed.Shares.Last();
            Assert.True(share.IncludeReport);
            // The range 2.9 to 3.1 days allows for the time between submit and this check.
            Assert.InRange((share.Expires.Value - DateTime.UtcNow).TotalDays, 2.9, 3.1);
            var link = phone.Store.HttpUrl.TrimEnd('/') + "/plain/qs/" + share.Code;
            Assert.Contains("<" + link + ">", screen);
            Assert.Contains("» Share (Share link): ElvaDex Patient | " + link, phone.Do("tap Share"));
            screen = phone.Do("tap " + share.Code);
            Assert.Contains("» Clipboard: " + link, screen);
            Assert.Contains("Link copied.", screen);
            Assert.Contains("== < CT Chest with contrast ==", phone.Do("answer OK", "back", "tap ic_btn_view"));
        }

        [Fact]
        public void QuickShareCodeAsksForWhatTheServerChecks()
        {
            using var phone = Start();
            // ACC1001 is set offline before the share is opened, so that View reports the study as
            // unavailable.
            phone.Store.Seed.Studies.First(s => s.Acc == "ACC1001").Status = "Offline";
            phone.Do("tap Open a shared study", "type Share code QSALL234");
            var screen = phone.Do("tap Submit");
            Assert.Contains("Entry[Surname]", screen);
            Assert.Contains("Entry[Patient ID]", screen);
            // An empty date of birth is refused first.
            Assert.Contains("Please enter a valid date of birth.", phone.Do("tap Submit"));
            phone.Do("answer OK", "type DD 15", "type MM 01", "type YYYY 1980", "type Surname Smith", "type Patient ID P1001");
            Assert.Contains("The details you entered do not match this share code.", phone.Do("tap Submit"));
            // Only the surname changes before the accepted submit, so the surname was the detail
            // that did not match.
            screen = phone.Do("answer OK", "type Surname citizen", "tap Submit");
            // The row has no Report button for this share code.
            Assert.Contains("[ic_btn_view.png] | View | [ic_btn_attachment.png] | Attachments", screen);
            Assert.Contains("ACC1001", screen);
            Assert.DoesNotContain("== alert", screen);
            Assert.Contains("The study is not available online.", phone.Do("tap ic_btn_view"));
        }

        [Fact]
        public void QuickShareCodeOpensTheStudyWithImagesReportAndAttachments()
        {
            using var phone = Start();
            var screen = phone.Do("tap Open a shared study", "type Share code QSSTD234", "tap Submit");
            Assert.Contains("[ic_btn_view.png] | View | [ic_btn_report.png] | Report | [ic_btn_attachment.png] | Attachments", screen);
            Assert.Contains("(image stream) | Axial 5mm | Im: 5", phone.Do("tap ic_btn_view"));
            // The red count checks that images opened through a share are painted too.
            Assert.True(Picture(phone, "shared").Pixels.Count(p => p.Red > 150) > 1000);
            Assert.Contains("Conclusion: normal study.", phone.Do("back", "tap ic_btn_report"));
            Assert.Contains("[image/png,", phone.Do("tap Attachments", "tap KeyImage.png"));
            Assert.Contains("Consent.pdf", phone.Do("back", "back", "back", "tap ic_btn_attachment"));
        }

        [Fact]
        public void ShareCodeDeepLinkOpensTheStudyAfterTheDateOfBirth()
        {
            using var phone = Start();
            var screen = phone.Do("open LoadShareCode QSDOB234");
            Assert.Contains("== < Verify access ==", screen);
            // This share code asks only for the date of birth.
            Assert.DoesNotContain("Entry[Surname]", screen);
            screen = phone.Do("type DD 15", "type MM 01", "type YYYY 1980", "tap Submit");
            Assert.Contains("US Abdomen", screen);
            Assert.Contains("Liver, gallbladder and kidneys are normal.", phone.Do("tap ic_btn_report"));
            // The range 0..7 means eight images.
            Assert.Contains("Slider: 0 (0..7)", phone.Do("back", "tap ic_btn_view"));
        }

        [Fact]
        public void UnreleasedStudiesReportsAndBadShareInputAreRefused()
        {
            using var phone = SignedIn("Coronary angiogram");
            // A study whose release date is far in the future is refused with that date; the
            // report check below works the same way.
            Assert.Contains("The study will be available on 01 Jan 2099", phone.Do("screen"));
            phone.Do("answer OK", "tap Mammogram screening");
            Assert.Contains("The report will be available on 01 Jan 2099", phone.Do("tap ic_btn_report"));
            // A value of 0 must make submit fail, and no share may be created.
            phone.Do("answer OK", "tap ic_btn_share", "type 7 0");
            var shares = phone.Store.Seed.Shares.Count;
            Assert.Contains("== alert: Error ==", phone.Do("tap Submit"));
            Assert.Equal(shares, phone.Store.Seed.Shares.Count);
        }
    }
}
