/*
 * A horizontally scrolling strip that builds one view per Series from ItemTemplate each time
 * ItemsSource is assigned. It labels each view and raises ItemSelected when that view is tapped.
 * Views are built only when the property itself changes, so adding to or removing from the same
 * list later builds nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Models;

namespace ElvaDex.Mobile.Doctor.Renderers.CustomScrollView
{
	public class SeriesScrollView : ScrollView
	{
		private readonly StackLayout _imageStack;
		private DataTemplate _itemTemplate;

		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(SeriesScrollView), null, BindingMode.OneWay, null,
			(bindableObject, oldValue, newValue) => { ((SeriesScrollView)bindableObject).ItemsSourceChanged((IList)newValue); });

		public SeriesScrollView()
		{
			Orientation = ScrollOrientation.Horizontal;
			_imageStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal
			};
			Content = _imageStack;
		}

		/// <summary>
		/// Exposes the inner stack's children directly; ItemsSourceChanged never removes views, so
		/// old views stay unless they are removed through this list.
		/// </summary>
		public IList<View> Children => _imageStack.Children;

		public IList ItemsSource
		{
			get
			{
				return (IList)GetValue(ItemsSourceProperty);
			}
			set
			{
				// For lists Equals is reference equality: assigning the same list again does
				// nothing, while a new list with the same items builds a new set of views.
				if (Equals(ItemsSource, value))
				{
					return;
				}
				SetValue(ItemsSourceProperty, value);
				OnPropertyChanged(nameof(ItemsSource));
			}
		}

		/// <summary>
		/// A plain property, not bindable, so XAML can set it but a binding cannot change it.
		/// </summary>
		public DataTemplate ItemTemplate
		{
			get
			{
				return _itemTemplate;
			}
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

		public event EventHandler<ItemTappedEventArgs> ItemSelected;

		/// <summary>
		/// ItemTemplate must be set before ItemsSource is assigned, and every item must be a
		/// Series. Views are appended after any children already in the stack.
		/// </summary>
		private void ItemsSourceChanged(IList newValue)
		{
			// A null source builds nothing and leaves the views already in the stack.
			if (newValue == null)
			{
				return;
			}

			foreach (var item in newValue)
			{
				// If the template's root is not a View, the cast gives null and the next line
				// throws.
				var content = ItemTemplate.CreateContent() as View;
				content.BindingContext = item;

				// The handler receives the tapped view as sender, and the arguments carry the
				// whole list and the tapped item; each loop pass captures its own content and
				// item.
				var selectedCommand = new Command(() => ItemSelected?.Invoke(content, new ItemTappedEventArgs(newValue, item)));
				content.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = selectedCommand,
					CommandParameter = item,
					NumberOfTapsRequired = 1
				});

				// The template's labels lblAnnotation and lblImageNumOverlay are filled here.
				content.FindByName<Label>("lblAnnotation").Text = ((Series)item).SeriesDescription;
				// Example: a series with 12 related instances shows "Im: 12".
				content.FindByName<Label>("lblImageNumOverlay").Text = "Im: " + ((Series)item).NumberOfSeriesRelatedInstances;

				_imageStack.Children.Add(content);
			}
		}
	}
}
