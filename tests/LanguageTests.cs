using ElvaDex.Mobile.Doctor.Cores;
using ElvaDex.Mobile.Doctor.Resx;
using Xunit;

namespace ElvaDex.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void DoctorTextsFollowTheChosenLanguage()
        {
            using var phone = new TestPhone("doctor");
            phone.Start();
            LanguageManger.SetLanguage("vi-VN");
            Assert.Equal("Đang tải...", AlertMessages.Loading);
            Assert.Equal("Hủy", ButtonTexts.Cancel);
            LanguageManger.SetLanguage("xx-XX");
            Assert.Equal("en-AU", LanguageManger.GetCurrentLanguage().CultureName);
            Assert.Equal("Cancel", ButtonTexts.Cancel);
        }
    }
}
