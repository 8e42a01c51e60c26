/*
 * Builds, in code, the item template for a list of search results: each call to LoadDataTemplate
 * returns a fresh ViewCell laid out as a card. The card holds a modality block, the study
 * description and scan date, four caption and value fields, a chevron, and a footer with icons and
 * a status label. Every variable part is a binding path resolved against the cell's binding
 * context, not read here. Captions come from Translate, and the icon visibility converter comes
 * from FindStaticResource, which looks in parentValues before the application resources.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Cores.Extensions;

namespace ElvaDex.Mobile.Doctor.Pages {
	public partial class SearchPage : ContentPage {
		private sealed partial class ei {
			// The elements searched, in order, for a StaticResource before the application.
			internal object[] parentValues = new object[0];

			/// <summary>
			/// Each call builds a new, independent tree, so every list row gets its own controls
			/// and bindings; nothing is cached between calls.
			/// </summary>
			internal object LoadDataTemplate ()
			{
				// These colours are captured by the local functions below, so AddField uses
				// greyText and AddIcon uses iconText without passing them in.
				var darkText = Color.FromRgb (15, 15, 15);
				var greyText = Color.FromRgb (88, 88, 88);
				var iconText = Color.FromRgb (60, 57, 71);
				var lightBackground = Color.FromRgb (239, 239, 239);

				var cell = new ViewCell ();
				// Gives the cell its own name scope, so any names registered inside one row stay
				// apart from those in other rows.
				global::Xamarin.Forms.Internals.NameScope.SetNameScope (cell, new global::Xamarin.Forms.Internals.NameScope ());

				var outerGrid = new Grid {
					Margin = new Thickness (10d, 5d),
				};

				var cardGrid = new Grid {
					BackgroundColor = lightBackground,
					Padding = new Thickness (1d),
					RowSpacing = 0d,
				};
				// Card rows are content (star), a 1-unit separator, the auto-sized footer, and a
				// 1-unit bottom border; the children below use row indexes 0 to 3 to match this
				// order.
				cardGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Star });
				cardGrid.RowDefinitions.Add (new RowDefinition { Height = new GridLength (1d) });
				cardGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
				cardGrid.RowDefinitions.Add (new RowDefinition { Height = new GridLength (1d) });

				// Row 0: modality, study details and chevron
				var headerGrid = new Grid {
					BackgroundColor = Color.White,
				};
				Grid.SetRow (headerGrid, 0);
				// Header columns are a fixed 80-unit modality block, the flexible details area and
				// a 25-unit chevron column.
				headerGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (80d) });
				headerGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
				headerGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (25d) });

				var modalityGrid = new Grid {
					BackgroundColor = Color.Teal,
				};
				Grid.SetColumn (modalityGrid, 0);
				var modalityStack = new StackLayout {
					VerticalOptions = LayoutOptions.CenterAndExpand,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
				};
				var modalityLabel = new Label {
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center,
					LineBreakMode = LineBreakMode.NoWrap,
					FontSize = 30d,
					TextColor = Color.White,
				};
				modalityLabel.SetBinding (Label.TextProperty, new Binding ("Modality"));
				modalityStack.Children.Add (modalityLabel);
				modalityGrid.Children.Add (modalityStack);
				headerGrid.Children.Add (modalityGrid);

				var detailsGrid = new Grid {
					RowSpacing = 10d,
					Padding = new Thickness (8d, 10d, 10d, 20d),
				};
				Grid.SetColumn (detailsGrid, 1);
				// The details span the star column and the 25-unit chevron column, so the chevron
				// grid in column 2 shares that area with the text.
				Grid.SetColumnSpan (detailsGrid, 2);
				detailsGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
				detailsGrid.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });

				var studyStack = new StackLayout {
					Orientation = StackOrientation.Vertical,
					Spacing = 1d,
				};
				Grid.SetRow (studyStack, 0);

				var descriptionLabel = new Label {
					LineBreakMode = LineBreakMode.TailTruncation,
					FontAttributes = FontAttributes.Bold,
					FontSize = 18d,
					TextColor = darkText,
				};
				// The description is bound through FormattedText, so the bound value reaches the
				// label by way of a conversion to FormattedString.
				descriptionLabel.SetBinding (Label.FormattedTextProperty, new Binding ("StudyDescription"));
				studyStack.Children.Add (descriptionLabel);

				var scanDateStack = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					Spacing = 0d,
				};
				var scanOnLabel = new Label {
					FormattedText = Translate ("ScanOn"),
					FontAttributes = FontAttributes.Bold,
					FontSize = 13d,
					TextColor = darkText,
				};
				scanDateStack.Children.Add (scanOnLabel);
				var studyDateLabel = new Label {
					FontAttributes = FontAttributes.Bold,
					LineBreakMode = LineBreakMode.TailTruncation,
					FontSize = 13d,
					TextColor = darkText,
				};
				// The format adds a leading space, so the translated "ScanOn" caption and the date
				// read as two words in one horizontal row with zero spacing.
				studyDateLabel.SetBinding (Label.FormattedTextProperty, new Binding ("FormattedStudyDate", stringFormat: " {0}"));
				scanDateStack.Children.Add (studyDateLabel);
				studyStack.Children.Add (scanDateStack);
				detailsGrid.Children.Add (studyStack);

				var fieldsStack = new StackLayout {
					Orientation = StackOrientation.Vertical,
					Spacing = 1d,
				};
				Grid.SetRow (fieldsStack, 1);

				// Appends one horizontal caption and value row to fieldsStack; rows appear in call
				// order.
				void AddField (string captionKey, string valuePath)
				{
					var fieldStack = new StackLayout {
						Orientation = StackOrientation.Horizontal,
						Spacing = 0d,
					};
					var captionLabel = new Label {
						FormattedText = Translate (captionKey),
						LineBreakMode = LineBreakMode.NoWrap,
						FontAttributes = FontAttributes.Bold,
						FontSize = 11d,
						TextColor = greyText,
					};
					fieldStack.Children.Add (captionLabel);
					var valueLabel = new Label {
						LineBreakMode = LineBreakMode.TailTruncation,
						FontSize = 11d,
						TextColor = greyText,
					};
					// The ": {0}" format joins caption and value, e.g. a caption of "Patient ID"
					// and a bound value of "P42" display as "Patient ID: P42".
					valueLabel.SetBinding (Label.FormattedTextProperty, new Binding (valuePath, stringFormat: ": {0}"));
					fieldStack.Children.Add (valueLabel);
					fieldsStack.Children.Add (fieldStack);
				}

				// The caption keys and binding paths differ for the name fields, where the
				// template binds the formatted properties rather than the raw ones.
				AddField ("AccessionNumber", "AccessionNumber");
				AddField ("PatientId", "PatientId");
				AddField ("PatientName", "FormattedPatientName");
				AddField ("ReferringPhysician", "FormattedPhysicianName");
				detailsGrid.Children.Add (fieldsStack);
				headerGrid.Children.Add (detailsGrid);

				var chevronGrid = new Grid {
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Center,
				};
				Grid.SetColumn (chevronGrid, 2);
				// The image requests 50 by 50 inside the 25-unit column; its End and Center
				// options pin it to the card's right edge.
				var chevronImage = new Image {
					Source = ImageSource.FromFile ("ic_right_chevron.png"),
					WidthRequest = 50d,
					HeightRequest = 50d,
				};
				chevronGrid.Children.Add (chevronImage);
				headerGrid.Children.Add (chevronGrid);
				cardGrid.Children.Add (headerGrid);

				// Row 1: separator
				var separator = new BoxView {
					BackgroundColor = lightBackground,
					HeightRequest = 1d,
					VerticalOptions = LayoutOptions.End,
					HorizontalOptions = LayoutOptions.FillAndExpand,
				};
				Grid.SetRow (separator, 1);
				cardGrid.Children.Add (separator);

				// Row 2: icons and status
				var footerGrid = new Grid {
					BackgroundColor = lightBackground,
					Padding = new Thickness (10d, 5d),
				};
				Grid.SetRow (footerGrid, 2);

				var footerColumns = new Grid ();
				footerColumns.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
				footerColumns.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });

				var iconsStack = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.StartAndExpand,
				};
				Grid.SetColumn (iconsStack, 0);

				// Adds one icon-font label to the footer whose text and visibility both come from
				// the same binding path.
				void AddIcon (string path)
				{
					var iconLabel = new Label {
						MinimumWidthRequest = 15d,
						FontFamily = "FontAwesome",
						FontSize = 14d,
						TextColor = iconText,
					};
					iconLabel.SetBinding (Label.TextProperty, new Binding (path));
					// The converter is looked up on each call; if the key is in neither
					// parentValues nor the application resources, the KeyNotFoundException
					// propagates out of LoadDataTemplate.
					var converter = (IValueConverter)FindStaticResource ("StringNullOrEmptyBoolConverter");
					iconLabel.SetBinding (VisualElement.IsVisibleProperty, new Binding (path, converter: converter));
					iconsStack.Children.Add (iconLabel);
				}

				AddIcon ("ReportIcon");
				AddIcon ("AttachmentIcon");
				AddIcon ("RelatedStudiesIcon");
				footerColumns.Children.Add (iconsStack);

				var statusStack = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.EndAndExpand,
				};
				Grid.SetColumn (statusStack, 1);
				var statusLabel = new Label {
					HorizontalTextAlignment = TextAlignment.End,
					FontSize = 12d,
				};
				// Both the colour and the text of the status come from the item, so this label
				// sets no fixed TextColor.
				statusLabel.SetBinding (Label.TextColorProperty, new Binding ("StatusColour"));
				statusLabel.SetBinding (Label.FormattedTextProperty, new Binding ("StudyStatusString"));
				statusStack.Children.Add (statusLabel);
				footerColumns.Children.Add (statusStack);

				footerGrid.Children.Add (footerColumns);
				cardGrid.Children.Add (footerGrid);

				// Row 3: bottom border
				var bottomBorder = new Grid {
					Padding = new Thickness (1d),
					BackgroundColor = Color.FromRgb (228, 228, 228),
				};
				// An empty grid whose 1-unit padding and fill colour draw the border line in the
				// 1-unit row 3.
				Grid.SetRow (bottomBorder, 3);
				cardGrid.Children.Add (bottomBorder);

				outerGrid.Children.Add (cardGrid);
				// The outer grid's 10 by 5 margin spaces neighbouring cards apart inside the cell.
				cell.View = outerGrid;
				return cell;
			}

			/// <summary>
			/// Resolves a caption through the translation markup extension, invoked directly with
			/// no service provider.
			/// </summary>
			FormattedString Translate (string key)
			{
				var extension = new LabelMessagesTranslateExtension {
					Text = key,
				};
				// The extension yields a string, which converts to a FormattedString.
				return (string)((global::Xamarin.Forms.Xaml.IMarkupExtension)extension).ProvideValue (null);
			}

			object FindStaticResource (string key)
			{
				// Elements are checked in array order and the first match wins, so earlier entries
				// shadow later ones and the application; with the default empty array, the search
				// goes straight to the application.
				foreach (var parent in parentValues) {
					if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue (key, out var value))
						return value;
				}
				// Both Application.Current and its Resources are null-checked, so a missing
				// application falls through to the exception rather than failing with a null
				// reference.
				if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue (key, out var appValue))
					return appValue;
				throw new KeyNotFoundException ($"StaticResource not found for key {key}");
			}
		}
	}
}
