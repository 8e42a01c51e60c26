/*
 * XAML markup extension that looks up its Text as a key in the ButtonTexts resources and returns
 * the localized string. The culture is fixed when the extension is constructed. It uses the saved
 * language if there is one, and otherwise the default language. A key missing from the resources
 * comes back unchanged.
 */
using System.Globalization;
using System.Resources;
using System.Reflection;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElvaDex.Mobile.Doctor.Cores.Extensions
{
    [ContentProperty("Text")]

    public class ButtonTextsExtension : IMarkupExtension
    {
        readonly CultureInfo ci;
        const string ResourceId = "ElvaDex.Mobile.Doctor.Resx.ButtonTexts";

        public ButtonTextsExtension()
        {
            // The culture is read once here, so a later language change affects only extensions
            // created after it.
            if (RaltaBex.Language != null)
            {
                ci = new CultureInfo(RaltaBex.Language.CultureName);
            }
            else{
                ci = new CultureInfo(LanguageManger.GetDefaultLanguage().CultureName);
            }
        }


        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {

            // A missing key yields an empty string instead of an exception.
            if (Text == null)
                return "";

            // The resources are looked up in the assembly that contains
            // LabelMessagesTranslateExtension.
            ResourceManager resmgr = new ResourceManager(ResourceId, typeof(LabelMessagesTranslateExtension).GetTypeInfo().Assembly);
            // GetString returns null when neither this culture nor its fallbacks define the key.
            var translation = resmgr.GetString(Text, ci);

            //If the text is not found end then return the key itself
            if (translation == null)
            {
                translation = Text; // returns the key itself
            }
            return translation;

        }
    }

}
