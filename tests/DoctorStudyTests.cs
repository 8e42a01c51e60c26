/*
 * Exercises the Doctor app's study list, filter, offline pull, image viewer, export, report,
 * attachments and sharing against the test server's seeded studies. Each test gets its phone from
 * SignedIn, which lets the caller change the server's seed before Start, signs in as doctor with
 * fingerprint and waits for the Studies page. Rows counts list lines, Saved writes the viewer's
 * current frame to a PNG under the phone's data root and decodes it with SkiaSharp, and Notice
 * finds the latest matching entry in the static Screen.Notices log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DeviceScreen;
using ElvaDexServer;
using SkiaSharp;
using Xunit;

namespace ElvaDex.Tests
{
    /// <summary>The Doctor app's study jobs, done as a user does them on the phone stand-in.</summary>
    public class DoctorStudyTests
    {
        /// <summary>
        /// setUp runs before Start, so seed changes are already in place when the app first loads.
        /// The caller owns the returned phone and disposes it.
        /// </summary>
        static TestPhone SignedIn(string serverPath = "plain", Action<TestPhone> setUp = null)
        {
            var phone = new TestPhone("doctor", serverPath: serverPath);
            setUp?.Invoke(phone);
            phone.Start();
            phone.Do("type Username doctor", "type Password Password1!");
            // Every path other than plain, null included, gets toggle 1 ticked for its agreement.
            if (serverPath != "plain") phone.Do("toggle 1");
            phone.Do("tap Sign in", "answer Use Fingerprint", "answer Touch sensor");
            phone.WaitFor("Studies ==");
            return phone;
        }

        /// <summary>
        /// A row is any line starting with "- ", so headings and summaries are not counted.
        /// </summary>
        static int Rows(string screen) => screen.Split('\n').Count(l => l.StartsWith("- "));

        static SKBitmap Saved(TestPhone phone, string name)
        {
            var path = Path.Combine(phone.DataRoot, name);
            phone.Do("save " + path);
            return SKBitmap.Decode(path);
        }

        /// <summary>
        /// Takes the last match, not the first, so an older notice does not count. Last throws if
        /// no notice matches.
        /// </summary>
        static string Notice(string start) => Screen.Notices.Last(n => n.StartsWith(start));

        [Fact]
        public void SearchPagesToTheEndAndRefreshes()
        {
            // The newest study has no patient name: it lists as the others do.
            using var phone = SignedIn(setUp: p => p.Store.Seed.Studies.First(s => s.Acc == "ACC1006").Name = null);
            // The list pages by 10: 10 at first, then 20, then 25 where it ends. A further scroll
            // adds nothing, and refresh goes back to the first 10.
            Assert.Equal(10, Rows(phone.Do("screen")));
            Assert.Equal(20, Rows(phone.Do("scroll")));
            Assert.Equal(25, Rows(phone.Do("scroll")));
            Assert.Equal(25, Rows(phone.Do("scroll")));
            Assert.Equal(10, Rows(phone.Do("refresh")));
        }

        [Fact]
        public void FilterWithItsFieldsAndModalitiesShowsItsSummaryAndClears()
        {
            // With StudyDescription turned off in the server's search fields, the filter page
            // leaves that entry out.
            using var phone = SignedIn(setUp: p => p.Store.Seed.StudySearchField["StudyDescription"] = false);
            var filter = phone.Do("tap ic_btn_search");
            Assert.DoesNotContain("Entry[Study description]", filter);
            Assert.Contains("- #f00c | MR |", phone.Do("type Patient name citizen", "type Patient ID P1001", "type Referring physician SMITH", "tap Modality", "tap CT", "tap MR"));
            // The picked modalities show on the filter as "CT,MR " with a trailing space.
            Assert.Contains("[CT,MR ]", phone.Do("back"));
            // Set date is tapped twice, first for the from date and then for the to date.
            // 2024-01-01 shows in the summary as 01/01/2024.
            phone.Do("tap Set date", "answer Ok 2024-01-01", "tap Set date", "answer Ok 2024-06-30");
            var screen = phone.Do("tap Search");
            Assert.Contains("Patient name: | citizen | Patient ID: | P1001 | Referring physician: | SMITH | Study date from: | 01/01/2024 | Study date to: | 30/06/2024 | Modality: | CT,MR  | [Clear]", screen);
            // Only one seeded study matches every field.
            Assert.Equal(1, Rows(screen));
            Assert.Contains("CT Chest with contrast", screen);
            // The modality page shows the choice changed since the search; clearing it in a filter then cancelled keeps the search's.
            Assert.Contains("[MR ]", phone.Do("tap ic_btn_search", "tap CT,MR", "tap CT", "back", "tap MR", "back"));
            Assert.Contains("[CT,MR ]", phone.Do("tap Cancel", "tap ic_btn_search", "tap CT,MR", "tap Clear", "back", "tap Cancel", "tap ic_btn_search"));
            phone.Do("tap Cancel");
            // Clear drops the summary, and the list goes back to its first 10 rows.
            screen = phone.Do("tap Clear");
            Assert.DoesNotContain("Patient name:", screen);
            Assert.Equal(10, Rows(screen));
        }

        [Fact]
        public void AFilterShorterThanTheServersMinimumShowsItsMessageAndReopensTheFilter()
        {
            using var phone = SignedIn();
            // A one-letter patient name goes to the server, which answers with its 2-character
            // minimum. OK reopens the filter with "C" still typed.
            Assert.Contains("You must enter at least 2 characters for PatientName.", phone.Do("tap ic_btn_search", "type Patient name C", "tap Search"));
            Assert.Contains("Entry[Patient name]: C", phone.Do("answer OK"));
        }

        [Fact]
        public void AnOfflineStudyIsPulledAndThenOpens()
        {
            using var phone = SignedIn();
            // ACC1004 is offline, so viewing it first asks to pull it from PACS.
            phone.Do("tap ic_btn_search", "type Accession number ACC1004", "tap Search");
            Assert.Contains("Patient DOB\n15 Jan 1980", phone.Do("tap XR Chest"));
            Assert.Contains("Opening offline study", phone.Do("tap ic_btn_view"));
            Assert.Contains("Pulling study from PACs", phone.Do("answer Yes"));
            Assert.Contains("| Offline", phone.Do("answer OK", "tap <"));
            // The pull completes in the background: the test polls the server log for up to 10 s
            // for a line ending " is online" before refreshing.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => phone.Store.Logs.Any(l => l.EndsWith(" is online")), 10000));
            Assert.Contains("| Online", phone.Do("refresh"));
            Assert.Contains("Im: 1/1", phone.Do("tap XR Chest", "tap ic_btn_view"));
        }

        [Fact]
        public void ImageViewerPaintsFramesOfEachSeriesWithSliderCineZoomAndTheAdvancedViewer()
        {
            using var phone = SignedIn();
            var screen = phone.Do("tap CT Chest with contrast", "tap ic_btn_view");
            Assert.Contains("Not for diagnostic use", screen);
            Assert.Contains("Im: 1/5", screen);
            var first = Saved(phone, "1.png");
            // A non-black middle pixel shows a frame was painted, and frame 4's bytes must differ
            // from frame 1's.
            Assert.NotEqual(SKColors.Black, first.GetPixel(first.Width / 2, first.Height / 2));
            // slide 3 is shown as image 4 of 5.
            Assert.Contains("Im: 4/5", phone.Do("slide 3"));
            Assert.NotEqual(first.Bytes, Saved(phone, "4.png").Bytes);
            phone.Do("tap ic_btn_play_arrow");
            // Cine play moves through frames until WaitFor sees 3/5; stop brings back the play
            // icon.
            phone.WaitFor("Im: 3/5");
            Assert.Contains("[ic_btn_play_arrow]", phone.Do("tap ic_btn_stop"));
            Assert.Contains("zoom", phone.Do("pinch 2", "pan 30 20"));
            // Refresh undoes the zoom set by pinch and pan.
            Assert.DoesNotContain("zoom", phone.Do("tap ic_btn_refresh"));
            // The Scout series has one image, so the page shows no slider.
            screen = phone.Do("tap Scout");
            Assert.Contains("Im: 1/1", screen);
            Assert.DoesNotContain("Slider:", screen);
            screen = phone.Do("tap ic_important_devices");
            Assert.Contains("Advanced viewer ==", screen);
            Assert.Contains("Advanced viewer for ?id=", screen);
        }

        [Fact]
        public void AnExportedImageIsMarkedUpAndSharedAndTheShareIsLogged()
        {
            using var phone = SignedIn();
            phone.Do("tap CT Chest with contrast", "tap ic_btn_view", "tap ic_btn_export");
            Assert.Contains("Mark up image ==", phone.Do("answer Yes"));
            phone.Do("draw 20,20 200,200", "tap ic_btn_tick");
            var file = Notice("Share (Share image)").Split(" file ").Last();
            var shared = SKBitmap.Decode(file);
            // Point (110,110), the middle of the stroke from (20,20) to (200,200), is mapped onto
            // the saved image through the fractions 110/360 and 110/580 of its width and height.
            Assert.Equal(SKColors.Red, shared.GetPixel(shared.Width * 110 / 360, shared.Height * 110 / 580));
            // Sharing the export also writes a server log line with activity 1099 for the study by
            // doctor.
            Assert.Contains(phone.Store.Logs, l => l.StartsWith("Activity 1099 on study ") && l.EndsWith(" by doctor"));
        }

        [Fact]
        public void ReportShowsAsHtmlWithItsAttachmentsAndSharesItsPdf()
        {
            using var phone = SignedIn();
            var screen = phone.Do("tap CT Chest with contrast", "tap ic_btn_report");
            Assert.Contains("Toolbar: [Menu] [Attachments] [Share]", screen);
            Assert.Contains("Findings: lungs are clear. No effusion & no lymphadenopathy.", screen);
            phone.Do("tap Share");
            // Share hands the report on as a PDF file.
            Assert.EndsWith(".pdf", Notice("Share (Share Document)"));
            Assert.Contains("- PNG | KeyImage.png", phone.Do("tap Attachments"));
        }

        [Fact]
        public void ReportShowsAsPdfWhereTheServerSaysSo()
        {
            // DisplayReportInPDF makes the report open as a PDF in the WebView, with the file name
            // and byte size on the next line.
            using var phone = SignedIn(setUp: p => p.Store.Seed.Doctor["DisplayReportInPDF"] = true);
            var screen = phone.Do("tap CT Chest with contrast", "tap ic_btn_report");
            Assert.Matches(@"(?i)WebView: \S+\.pdf\n  \[\S+\.pdf, \d+ bytes\]", screen);
            Assert.Contains("Toolbar: [Menu] [Attachments] [Share]", screen);
        }

        [Fact]
        public void AttachmentsListAndOpenAsPdfAndImage()
        {
            // An attachment with NoFile set is added to ACC1001, making four rows, and opening it
            // gives "Unable to load content".
            using var phone = SignedIn(setUp: p => p.Store.Seed.Studies.First(s => s.Acc == "ACC1001").Attach.Add(new AttSeed { Id = 9, File = "Lost.pdf", NoFile = true }));
            var screen = phone.Do("tap CT Chest with contrast", "tap ic_btn_attachment");
            Assert.Equal(4, Rows(screen));
            // The PDF attachment loads from a file, while the PNG loads as a data URI.
            Assert.Matches(@"(?i)Consent.pdf ==\n(.*\n)?WebView: \S+\.pdf", phone.Do("tap Consent.pdf"));
            Assert.Contains("WebView: data:image/png", phone.Do("tap <", "tap KeyImage.png"));
            Assert.Contains("Unable to load content", phone.Do("tap <", "tap Lost.pdf"));
            // A list that fails to load says so.
            foreach (var t in phone.Store.Tokens.Values) t.Revoked = true;
            Assert.Contains("== alert: Error ==", phone.Do("answer OK", "refresh"));
        }

        [Fact]
        public void QuickShareMakesALinkToCopyAndShareAndSharingWithUsersOpensTheirWebPages()
        {
            using var phone = SignedIn();
            // The quick-share page shows its expiry date in brackets, and the test taps that date
            // to change it.
            var expiry = Regex.Match(phone.Do("tap CT Chest with contrast", "tap ic_btn_share", "answer Via link"), @"\[(\d+/\d+/\d{4})\]").Groups[1].Value;
            var date = DateTime.Today.AddDays(30);
            // The expiry is set 30 days ahead and toggle 1 includes the report; both are checked
            // on the Store's last share.
            phone.Do("tap " + expiry, "answer Ok " + date.ToString("yyyy-MM-dd"), "toggle 1");
            var screen = phone.Do("tap Generate");
            // Group 1 captures the whole link, and group 2 the code after /share/.
            var link = Regex.Match(screen, @"<(http\S+/share/(\w+))>");
            Assert.True(link.Success, screen);
            var share = phone.Store.Seed.Shares.Last();
            Assert.Equal(link.Groups[2].Value, share.Code);
            Assert.True(share.IncludeReport);
            Assert.Equal(date, share.Expires?.Date);
            Assert.Contains("URL copied.", phone.Do("tap " + link.Groups[1].Value));
            Assert.Contains("» Clipboard: " + link.Groups[1].Value, phone.Do("answer OK"));
            Assert.Contains("» Share (Share link): ElvaDex Demo Server | " + link.Groups[1].Value, phone.Do("tap Share"));
            // The two other share choices each open their own page; "<" goes back to the study
            // before each.
            Assert.Contains("Share study\n", phone.Do("tap <", "tap ic_btn_share", "answer With another user"));
            Assert.Contains("Share report\n", phone.Do("tap <", "tap ic_btn_share", "answer Report only"));
        }

        [Fact]
        public void AShareCodeLinkAsksTheDateOfBirthAndOpensTheStudysImagesReportAndAttachments()
        {
            using var phone = SignedIn(serverPath: null);
            // Three digits at once in an empty field are undone.
            Assert.Contains("Entry[DD]:  |", phone.Do("open LoadShareCode DOCSHARE1", "type DD 160"));
            phone.Do("type DD 16", "type MM 01", "type YYYY 1980");
            Assert.Contains("The date of birth does not match.", phone.Do("tap Submit"));
            // 16/01/1980 is refused and 15/01/1980 is accepted for the shared study.
            var screen = phone.Do("answer OK", "type DD 15", "tap Submit");
            Assert.Contains("CT Chest with contrast", screen);
            // A study opened from a share code has no share button.
            Assert.DoesNotContain("ic_btn_share", screen);
            Assert.Contains("Im: 1/5", phone.Do("tap ic_btn_view"));
            var frame = Saved(phone, "s.png");
            Assert.NotEqual(SKColors.Black, frame.GetPixel(frame.Width / 2, frame.Height / 2));
            Assert.Contains("Conclusion: normal study.", phone.Do("tap ic_btn_report"));
            Assert.Contains("WebView: data:image/png", phone.Do("tap Attachments", "tap KeyImage.png"));
        }
    }
}
