/*
 * A horizontally scrolling strip that builds one view per item of a bound list and replaces all
 * earlier views whenever ItemsSource changes. Each view is created from ItemTemplate and gets its
 * item as binding context. It also gets a single-tap recognizer that raises ItemSelected, and two
 * named labels filled from the item read as a Series. ItemTemplate and SelectedCommandParameter
 * are read only while views are being built. They must therefore be set before ItemsSource is
 * assigned, and changing them later leaves existing views as they are.
 */
#region NameSpace

using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Models;

#endregion

namespace ElvaDex.Mobile.Patient.Renderers.CustomScrollView
{
    public class SeriesScrollView : ScrollView
    {
        #region Other Props.

        /// <summary>
        /// The change callback passes old and new lists to ItemsSourceChanged, which rebuilds the
        /// whole strip; changes inside the same list instance are not observed.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(
                nameof(ItemsSource),
                typeof(IList),
                typeof(SeriesScrollView),
                null,
                BindingMode.OneWay,
                null,
                (bindableObject, oldValue, newValue) => { ((SeriesScrollView) bindableObject).ItemsSourceChanged(bindableObject, (IList) oldValue, (IList) newValue); });

        /// <summary>
        /// This is read once per item during a rebuild, so changing it afterwards does not alter
        /// the parameters of recognizers already attached.
        /// </summary>
        public static readonly BindableProperty SelectedCommandParameterProperty =
            BindableProperty.Create(
                nameof(SelectedCommandParameter),
                typeof(object),
                typeof(SeriesScrollView),
                null,
                BindingMode.TwoWay);

        #endregion

        #region Private Variables

        /// <summary>
        /// This is the scroll view's only content and holds every generated item view in list
        /// order.
        /// </summary>
        private readonly StackLayout _imageStack;
        /// <summary>
        /// This is a plain field rather than a bindable property, so it cannot be bound and
        /// assigning it does not rebuild existing views.
        /// </summary>
        private DataTemplate _itemTemplate;

        #endregion

        #region Constructor

        public SeriesScrollView()
        {
            Orientation = ScrollOrientation.Horizontal;

            _imageStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            Content = _imageStack;
        }

        #endregion

        #region Public Props.

        /// <summary>
        /// Views added here bypass ItemsSource and are removed by the next ItemsSource change,
        /// which clears the stack.
        /// </summary>
        public IList<View> Children => _imageStack.Children;

        public IList ItemsSource
        {
            get => (IList) GetValue(ItemsSourceProperty);

            set
            {
                // Assigning an equal list returns early, so it neither sets the value nor raises a
                // notification.
                if (Equals(ItemsSource, value))
                {
                    return;
                }

                SetValue(ItemsSourceProperty, value);
                OnPropertyChanged(nameof(ItemsSource));
            }
        }

        #endregion

        #region Public Event Handling

        public event EventHandler<ItemTappedEventArgs> ItemSelected;

        #endregion

        #region Public Props.

        public object SelectedCommandParameter
        {
            get => GetValue(SelectedCommandParameterProperty);
            set
            {
                if (Equals(SelectedCommandParameter, value))
                {
                    return;
                }

                SetValue(SelectedCommandParameterProperty, value);
                OnPropertyChanged(nameof(SelectedCommandParameter));
            }
        }

        public DataTemplate ItemTemplate
        {
            get => _itemTemplate;
            set
            {
                if (Equals(_itemTemplate, value))
                {
                    return;
                }

                _itemTemplate = value;
                OnPropertyChanged(nameof(ItemTemplate));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only newValue is iterated; the oldValue and bindable arguments are not used.
        /// </summary>
        private void ItemsSourceChanged(BindableObject bindable, IList oldValue, IList newValue)
        {
            // The views built for an earlier list are removed first. Assigning null builds nothing.
            _imageStack.Children.Clear();
            if (ItemsSource == null)
            {
                return;
            }

            foreach (var item in newValue)
            {
                // The cast uses as, so a template whose root is not a View yields null here.
                var content = ItemTemplate.CreateContent() as View;

                content.BindingContext = item;

                // Each loop pass captures its own item and view, so tapping the third view reports
                // the third item and not the last one.
                var selectedCommand = new Command(
                        () =>
                        {
                            var args = new ItemTappedEventArgs(newValue, item);
                            // The sender is the tapped view, and the whole new list is passed as
                            // the event's group.
                            ItemSelected?.Invoke(content, args);
                        });

                // If SelectedCommandParameter is null at build time, each recognizer gets its own
                // item as parameter instead.
                var selectedParam = SelectedCommandParameter ?? item;

                content.GestureRecognizers.Add(
                    new TapGestureRecognizer
                    {
                        Command = selectedCommand,
                        CommandParameter = selectedParam,
                        NumberOfTapsRequired = 1
                    });

                //Dynamic Resources Work around:
                var lblAnno = content.FindByName<Label>("lblAnnotation");
                // The template must contain labels with these two names, and every list item must
                // be a Series, or this cast fails.
                lblAnno.Text = ((Series) item).SeriesDescription;

                var lblImgNum = content.FindByName<Label>("lblImageNumOverlay");
                // For a series with 12 related instances the overlay reads "Im: 12".
                lblImgNum.Text = "Im: " + ((Series) item).NumberOfSeriesRelatedInstances;

                // Views are appended in the list's order.
                _imageStack.Children.Add(content);
            }
        }

        #endregion
    }
}
