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
            LanguageManger.SetLanguage("vi-VN");
            Assert.Equal("Đang tải...", AlertMessages.Loading);
            Assert.Equal("Hủy", ButtonTexts.Cancel);
            LanguageManger.SetLanguage("xx-XX");
            Assert.Equal("en-AU", LanguageManger.GetCurrentLanguage().CultureName);
            Assert.Equal("Cancel", ButtonTexts.Cancel);
        }
    }
}
