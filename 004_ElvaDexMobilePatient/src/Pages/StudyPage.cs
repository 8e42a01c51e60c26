/*
 * Builds the study page in code: a header with an image, overlay, title and four captioned
 * floating buttons, then a three-column counter row and titled detail labels, all inside a scroll
 * view.
 */
using Xamarin.Forms;
using ElvaDex.Mobile.Patient.Renderers.CustomBoxViews;
using ElvaDex.Mobile.Patient.Renderers.CustomButtons;

namespace ElvaDex.Mobile.Patient.Pages
{
	public partial class StudyPage : ContentPage
	{
		RelativeLayout topRelativeLayout;
		Image landingBgImage;
		Grid backgroundOverlay;
		/// <summary>
		/// Shares the header's bottom row with the button strip; each button layout starts at scale
		/// 0, so only this spinner shows at first.
		/// </summary>
		ActivityIndicator stackLayoutButtonsIndicator;
		StackLayout stackLayoutButtons, btnViewLayout, btnShareLayout, btnReportLayout, btnAttachmentLayout;
		FloatingActionButton btnViewImages, btnShare, btnViewReport, btnViewAttachments;
		Label lblStudyDescription, lblViewButton, lblShareButton, lblReportButton, lblAttachmentButton;
		Label lblModality, lblModalityLabel, lblImages, lblImagesLabel, lblSeries, lblSeriesLabel;
		Label lblPatientNameTitle, lblPatientName, lblPatientIdTitle, lblPatientId, lblAccessionNumberTitle, lblAccessionNumber;
		Label lblStudyDateTitle, lblStudyDate, lblPhysicianNameTitle, lblPhysicianName;

		private void InitializeComponent()
		{
			BackgroundColor = Color.FromHex("#F9F9F9");
			AutomationId = "StudyPage";

			var mainGrid = new Grid { RowSpacing = 0 };
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = 220 });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

			// Header: background image, overlay and the action buttons
			topRelativeLayout = new RelativeLayout { BackgroundColor = Color.FromHex("#E0E0E0") };
			Grid.SetRow(topRelativeLayout, 0);

			landingBgImage = new Image
			{
				Aspect = Aspect.AspectFill,
				Source = "landing_bg.jpg"
			};
			topRelativeLayout.Children.Add(landingBgImage,
				widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
				heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

			backgroundOverlay = new Grid();
			topRelativeLayout.Children.Add(backgroundOverlay,
				widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
				heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

			var headerGrid = new Grid { Padding = new Thickness(20) };
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = 60 });

			lblStudyDescription = new Label
			{
				TextColor = Color.White,
				FontSize = 23,
				Text = "Study Description",
				HorizontalTextAlignment = TextAlignment.Center
			};
			Grid.SetRow(lblStudyDescription, 0);
			headerGrid.Children.Add(lblStudyDescription);

			var spacer = new BoxView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			Grid.SetRow(spacer, 1);
			headerGrid.Children.Add(spacer);

			stackLayoutButtonsIndicator = new ActivityIndicator
			{
				IsVisible = true,
				IsRunning = true,
				Color = Color.White
			};
			Grid.SetRow(stackLayoutButtonsIndicator, 2);
			headerGrid.Children.Add(stackLayoutButtonsIndicator);

			stackLayoutButtons = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				Spacing = 25
			};
			Grid.SetRow(stackLayoutButtons, 2);

			btnViewImages = CreateFloatingButton("ic_btn_view.png", Color.FromHex("#3498DB"));
			lblViewButton = CreateButtonLabel();
			btnViewLayout = CreateButtonLayout(btnViewImages, lblViewButton);
			stackLayoutButtons.Children.Add(btnViewLayout);

			btnShare = CreateFloatingButton("ic_btn_share.png", Color.FromHex("#339966"));
			lblShareButton = CreateButtonLabel();
			btnShareLayout = CreateButtonLayout(btnShare, lblShareButton);
			stackLayoutButtons.Children.Add(btnShareLayout);

			btnViewReport = CreateFloatingButton("ic_btn_report.png", Color.FromHex("#FFCC33"));
			lblReportButton = CreateButtonLabel();
			btnReportLayout = CreateButtonLayout(btnViewReport, lblReportButton);
			stackLayoutButtons.Children.Add(btnReportLayout);

			btnViewAttachments = CreateFloatingButton("ic_btn_attachment.png", Color.FromHex("#009688"));
			btnViewAttachments.SetValue(FloatingActionButton.HasShadowProperty, true);
			lblAttachmentButton = CreateButtonLabel();
			btnAttachmentLayout = CreateButtonLayout(btnViewAttachments, lblAttachmentButton);
			stackLayoutButtons.Children.Add(btnAttachmentLayout);

			headerGrid.Children.Add(stackLayoutButtons);

			topRelativeLayout.Children.Add(headerGrid,
				widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
				heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

			mainGrid.Children.Add(topRelativeLayout);

			// Counters: modality, images, series
			var countersGrid = new Grid
			{
				BackgroundColor = Color.FromHex("#E9E9E9"),
				Padding = new Thickness(10)
			};
			Grid.SetRow(countersGrid, 1);
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			countersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			lblModality = CreateCounterValue();
			lblModalityLabel = CreateCounterCaption();
			countersGrid.Children.Add(CreateCounterLayout(0, lblModality, lblModalityLabel));

			lblImages = CreateCounterValue();
			lblImagesLabel = CreateCounterCaption();
			lblImagesLabel.MinimumHeightRequest = 18;
			countersGrid.Children.Add(CreateCounterLayout(1, lblImages, lblImagesLabel));

			lblSeries = CreateCounterValue();
			lblSeriesLabel = CreateCounterCaption();
			countersGrid.Children.Add(CreateCounterLayout(2, lblSeries, lblSeriesLabel));

			mainGrid.Children.Add(countersGrid);

			// Study details
			var detailsLayout = new StackLayout { Orientation = StackOrientation.Vertical };
			Grid.SetRow(detailsLayout, 2);

			lblPatientNameTitle = CreateDetailTitle(new Thickness(13, 10, 13, 0));
			lblPatientName = CreateDetailValue();
			lblPatientName.Text = "Patient Name";
			detailsLayout.Children.Add(lblPatientNameTitle);
			detailsLayout.Children.Add(lblPatientName);
			detailsLayout.Children.Add(new SeperatorBoxView());

			lblPatientIdTitle = CreateDetailTitle(new Thickness(13, 0));
			lblPatientId = CreateDetailValue();
			detailsLayout.Children.Add(lblPatientIdTitle);
			detailsLayout.Children.Add(lblPatientId);
			detailsLayout.Children.Add(new SeperatorBoxView());

			lblAccessionNumberTitle = CreateDetailTitle(new Thickness(13, 0));
			lblAccessionNumber = CreateDetailValue();
			detailsLayout.Children.Add(lblAccessionNumberTitle);
			detailsLayout.Children.Add(lblAccessionNumber);
			detailsLayout.Children.Add(new SeperatorBoxView());

			lblStudyDateTitle = CreateDetailTitle(new Thickness(13, 0));
			lblStudyDate = CreateDetailValue();
			detailsLayout.Children.Add(lblStudyDateTitle);
			detailsLayout.Children.Add(lblStudyDate);
			detailsLayout.Children.Add(new SeperatorBoxView());

			lblPhysicianNameTitle = CreateDetailTitle(new Thickness(13, 0));
			lblPhysicianName = CreateDetailValue();
			detailsLayout.Children.Add(lblPhysicianNameTitle);
			detailsLayout.Children.Add(lblPhysicianName);
			detailsLayout.Children.Add(new SeperatorBoxView());

			mainGrid.Children.Add(detailsLayout);

			Content = new ScrollView { Content = mainGrid };

			FloatingActionButton CreateFloatingButton(string image, Color buttonColor)
			{
				var button = new FloatingActionButton
				{
					Image = image,
					HorizontalOptions = LayoutOptions.Center,
					WidthRequest = 50,
					HeightRequest = 50,
					TextColor = Color.White,
					FontSize = 32
				};
				button.SetValue(FloatingActionButton.ButtonColorProperty, buttonColor);
				return button;
			}

			Label CreateButtonLabel()
			{
				return new Label
				{
					HorizontalTextAlignment = TextAlignment.Center,
					FontAttributes = FontAttributes.Bold,
					FontSize = 10,
					TextColor = Color.White
				};
			}

			StackLayout CreateButtonLayout(View button, View label)
			{
				var layout = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Scale = 0
				};
				layout.Children.Add(button);
				layout.Children.Add(label);
				return layout;
			}

			Label CreateCounterValue()
			{
				return new Label
				{
					TextColor = Color.FromHex("#0F0F0F"),
					HorizontalTextAlignment = TextAlignment.Center,
					FontSize = 20,
					Text = "?"
				};
			}

			Label CreateCounterCaption()
			{
				return new Label
				{
					TextColor = Color.FromHex("#585858"),
					HorizontalTextAlignment = TextAlignment.Center,
					FontSize = 13
				};
			}

			StackLayout CreateCounterLayout(int column, View value, View caption)
			{
				var layout = new StackLayout { Orientation = StackOrientation.Vertical };
				Grid.SetColumn(layout, column);
				layout.Children.Add(value);
				layout.Children.Add(caption);
				return layout;
			}

			Label CreateDetailTitle(Thickness margin)
			{
				return new Label
				{
					TextColor = Color.FromHex("#585858"),
					FontSize = 11,
					FontAttributes = FontAttributes.Bold,
					Margin = margin
				};
			}

			Label CreateDetailValue()
			{
				return new Label
				{
					TextColor = Color.FromHex("#0F0F0F"),
					FontSize = 15,
					Margin = new Thickness(13, 0)
				};
			}
		}
	}
}
