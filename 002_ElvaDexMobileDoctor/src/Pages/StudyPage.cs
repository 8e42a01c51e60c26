/*
 * Builds the study page in code: a 220-unit header with the logo under a dark overlay, a
 * description and four action buttons, then a three-column strip of counts and a scrolling list of
 * patient and study details.
 */
using Xamarin.Forms;
using ElvaDex.Mobile.Doctor.Renderers.CustomBoxViews;
using ElvaDex.Mobile.Doctor.Renderers.CustomButtons;

namespace ElvaDex.Mobile.Doctor.Pages
{
    public partial class StudyPage : ContentPage
    {
        // The controls that InitializeComponent creates and the other parts of the page use.
        private Image imgLogo;
        private Grid backgroundOverlay;
        /// <summary>
        /// Shares header row 2 with stackLayoutButtons, so the running spinner is drawn over the
        /// button row.
        /// </summary>
        private ActivityIndicator stackLayoutButtonsIndicator;
        private StackLayout stackLayoutButtons, btnViewLayout, btnShareLayout, btnReportLayout, btnAttachmentLayout;
        private FloatingActionButton btnViewImages, btnShare, btnViewReport, btnViewAttachments;
        private Label lblStudyDescription, lblViewButton, lblShareButton, lblReportButton, lblAttachmentButton;
        private Label lblModality, lblModalityTitle, lblImages, lblImagesTitle, lblSeries, lblSeriesTitle;
        private Label lblPatientNameTitle, lblPatientName, lblPatientDobTitle, lblPatientDob, lblPatientIdTitle, lblPatientId;
        private Label lblAccessionNumberTitle, lblAccessionNumber, lblStudyDateTitle, lblStudyDate;
        private Label lblStudyTimeTitle, lblStudyTime, lblReferringPhysicianTitle, lblReferringPhysician;

        /// <summary>
        /// Every field above stays null until this runs; the four button layouts start at Scale 0,
        /// so they are built but not shown.
        /// </summary>
        private void InitializeComponent()
        {
            var titleColor = Color.FromRgb(88, 88, 88);
            var valueColor = Color.FromRgb(15, 15, 15);

            BackgroundColor = Color.FromRgb(249, 249, 249);

            var mainGrid = new Grid { RowSpacing = 0 };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Header with logo, overlay, description and action buttons
            var headerLayout = new RelativeLayout
            {
                BackgroundColor = Color.FromRgb(224, 224, 224)
            };
            Grid.SetRow(headerLayout, 0);

            imgLogo = new Image
            {
                Aspect = Aspect.AspectFill,
                Source = "logo.png"
            };
            headerLayout.Children.Add(imgLogo,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

            backgroundOverlay = new Grid
            {
                BackgroundColor = Color.Black,
                Opacity = 0.8
            };
            headerLayout.Children.Add(backgroundOverlay,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

            var headerGrid = new Grid { Padding = new Thickness(20) };
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            lblStudyDescription = new Label
            {
                TextColor = Color.White,
                FontSize = 23,
                FormattedText = "Study Description",
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(lblStudyDescription, 0);
            headerGrid.Children.Add(lblStudyDescription);

            var boxViewSpacer = new BoxView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(boxViewSpacer, 1);
            headerGrid.Children.Add(boxViewSpacer);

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

            btnViewLayout = new StackLayout { Orientation = StackOrientation.Vertical, Scale = 0 };
            btnViewImages = new FloatingActionButton
            {
                Image = "ic_btn_view.png",
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                HeightRequest = 50,
                TextColor = Color.White,
                FontSize = 32
            };
            btnViewImages.SetValue(FloatingActionButton.ButtonColorProperty, Color.FromRgb(52, 152, 219));
            btnViewLayout.Children.Add(btnViewImages);
            lblViewButton = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 10,
                TextColor = Color.White
            };
            btnViewLayout.Children.Add(lblViewButton);
            stackLayoutButtons.Children.Add(btnViewLayout);

            btnShareLayout = new StackLayout { Orientation = StackOrientation.Vertical, Scale = 0 };
            btnShare = new FloatingActionButton
            {
                Image = "ic_btn_share.png",
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                HeightRequest = 50,
                TextColor = Color.White,
                FontSize = 32
            };
            btnShare.SetValue(FloatingActionButton.ButtonColorProperty, Color.FromRgb(51, 153, 102));
            btnShareLayout.Children.Add(btnShare);
            lblShareButton = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 10,
                TextColor = Color.White
            };
            btnShareLayout.Children.Add(lblShareButton);
            stackLayoutButtons.Children.Add(btnShareLayout);

            btnReportLayout = new StackLayout { Orientation = StackOrientation.Vertical, Scale = 0 };
            btnViewReport = new FloatingActionButton
            {
                Image = "ic_btn_report.png",
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                HeightRequest = 50,
                TextColor = Color.White,
                FontSize = 32
            };
            btnViewReport.SetValue(FloatingActionButton.ButtonColorProperty, Color.FromRgb(255, 204, 51));
            btnReportLayout.Children.Add(btnViewReport);
            lblReportButton = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 10,
                TextColor = Color.White
            };
            btnReportLayout.Children.Add(lblReportButton);
            stackLayoutButtons.Children.Add(btnReportLayout);

            btnAttachmentLayout = new StackLayout { Orientation = StackOrientation.Vertical, Scale = 0 };
            btnViewAttachments = new FloatingActionButton
            {
                HorizontalOptions = LayoutOptions.Center,
                Image = "ic_btn_attachment.png",
                WidthRequest = 50,
                HeightRequest = 50,
                TextColor = Color.White,
                FontSize = 32
            };
            btnViewAttachments.SetValue(FloatingActionButton.ButtonColorProperty, Color.FromRgb(0, 150, 136));
            btnViewAttachments.SetValue(FloatingActionButton.HasShadowProperty, true);
            btnAttachmentLayout.Children.Add(btnViewAttachments);
            lblAttachmentButton = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 10,
                TextColor = Color.White
            };
            btnAttachmentLayout.Children.Add(lblAttachmentButton);
            stackLayoutButtons.Children.Add(btnAttachmentLayout);

            headerGrid.Children.Add(stackLayoutButtons);
            headerLayout.Children.Add(headerGrid,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));
            mainGrid.Children.Add(headerLayout);

            // Modality, images and series counts
            var infoGrid = new Grid
            {
                BackgroundColor = Color.FromRgb(233, 233, 233),
                Padding = new Thickness(10)
            };
            Grid.SetRow(infoGrid, 1);
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var modalityLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(modalityLayout, 0);
            lblModality = new Label
            {
                TextColor = valueColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                Text = "?"
            };
            modalityLayout.Children.Add(lblModality);
            lblModalityTitle = new Label
            {
                TextColor = titleColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 13
            };
            modalityLayout.Children.Add(lblModalityTitle);
            infoGrid.Children.Add(modalityLayout);

            var imagesLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(imagesLayout, 1);
            lblImages = new Label
            {
                TextColor = valueColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                Text = "?"
            };
            imagesLayout.Children.Add(lblImages);
            lblImagesTitle = new Label
            {
                TextColor = titleColor,
                MinimumHeightRequest = 18,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 13
            };
            imagesLayout.Children.Add(lblImagesTitle);
            infoGrid.Children.Add(imagesLayout);

            var seriesLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(seriesLayout, 2);
            lblSeries = new Label
            {
                TextColor = valueColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                Text = "?"
            };
            seriesLayout.Children.Add(lblSeries);
            lblSeriesTitle = new Label
            {
                TextColor = titleColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 13
            };
            seriesLayout.Children.Add(lblSeriesTitle);
            infoGrid.Children.Add(seriesLayout);

            mainGrid.Children.Add(infoGrid);

            // Patient and study details
            var detailsLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetRow(detailsLayout, 2);

            lblPatientNameTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 10, 13, 0)
            };
            detailsLayout.Children.Add(lblPatientNameTitle);
            lblPatientName = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblPatientName);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblPatientDobTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblPatientDobTitle);
            lblPatientDob = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblPatientDob);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblPatientIdTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblPatientIdTitle);
            lblPatientId = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblPatientId);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblAccessionNumberTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblAccessionNumberTitle);
            lblAccessionNumber = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblAccessionNumber);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblStudyDateTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblStudyDateTitle);
            lblStudyDate = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblStudyDate);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblStudyTimeTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblStudyTimeTitle);
            lblStudyTime = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblStudyTime);
            detailsLayout.Children.Add(new SeperatorBoxView());

            lblReferringPhysicianTitle = new Label
            {
                TextColor = titleColor,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblReferringPhysicianTitle);
            lblReferringPhysician = new Label
            {
                TextColor = valueColor,
                FontSize = 15,
                Margin = new Thickness(13, 0)
            };
            detailsLayout.Children.Add(lblReferringPhysician);
            detailsLayout.Children.Add(new SeperatorBoxView());

            mainGrid.Children.Add(detailsLayout);

            Content = new ScrollView { Content = mainGrid };
        }
    }
}
