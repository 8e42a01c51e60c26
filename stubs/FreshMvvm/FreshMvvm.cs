// Stand-in for the FreshMvvm package: the page-model base class and the resolver that pairs a
// page model with its page by name (XxxPageModel -> XxxPage), as the apps' PIN screen uses them.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace FreshMvvm
{
    public class FreshBasePageModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The page this model is bound to; set by the resolver.</summary>
        public Page CurrentPage { get; set; }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void ViewIsAppearing(object sender, EventArgs e) { }

        protected virtual void ViewIsDisappearing(object sender, EventArgs e) { }

        internal void WireEvents(Page page)
        {
            page.Appearing += ViewIsAppearing;
            page.Disappearing += ViewIsDisappearing;
        }
    }

    public static class FreshPageModelResolver
    {
        /// <summary>Creates the page model and its page (the model's full name with "PageModel" read as "Page"), binds them and returns the page.</summary>
        public static Page ResolvePageModel<T>() where T : FreshBasePageModel
        {
            var modelType = typeof(T);
            var pageName = modelType.FullName.Replace("PageModel", "Page");
            var pageType = modelType.Assembly.GetType(pageName)
                ?? throw new InvalidOperationException("No page " + pageName + " for " + modelType.FullName);
            var pageModel = (T)Activator.CreateInstance(modelType);
            var page = (Page)Activator.CreateInstance(pageType);
            page.BindingContext = pageModel;
            pageModel.WireEvents(page);
            pageModel.CurrentPage = page;
            return page;
        }
    }
}
