/*
 * A XAML markup extension that looks up its Text as a key in the SearchPageResources resources.
 * The culture comes from RaltaBex.Language, falling back to the default language, and it is fixed
 * when the instance is constructed. A null Text gives an empty string, and a key with no entry
 * gives the key itself, so a missing translation still shows something readable.
 */
using System.Resources;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace ElvaDex.Mobile.Patient.Cores.Extensions
{
    [ContentProperty("Text")]

    public class SearchPageResourcesExtension : IMarkupExtension
    {
        readonly CultureInfo ci;
        const string ResourceId = "ElvaDex.Mobile.Patient.Resx.SearchPageResources";

        public SearchPageResourcesExtension()
        {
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

            if (Text == null)
                return "";

            // A fresh ResourceManager is built for each lookup, over the resources embedded in
            // this class's assembly.
            ResourceManager resmgr = new ResourceManager(ResourceId, typeof(SearchPageResourcesExtension).GetTypeInfo().Assembly);
            // A key missing in the chosen culture is looked up in its parent cultures and the
            // neutral resources before null is returned.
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
