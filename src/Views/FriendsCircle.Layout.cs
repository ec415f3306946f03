/*
 * Builds the page in code: a header with two tab buttons and an image button sits above a loading
 * spinner, an empty-state label and two pull-to-refresh lists.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    public partial class FriendsCircle : ContentPage
    {
        // The controls InitializeComponent creates (the fields a FriendsCircle.xaml would generate).
        private Button btnShowFriend, btnShowDiscovery;
        private ImageButton imgbtnAddMoments;
        private ActivityIndicator aiMomentsLoading;
        private Label MomentsLoading, NoMoments;
        private ListView lvFriendMomentsList, lvDiscoveryMomentsList;

        /// <summary>
        /// Both lists start hidden while the spinner and loading text show, so other code has to
        /// set IsVisible to reveal either list.
        /// </summary>
        private void InitializeComponent()
        {
            var tipsBoxStyle = new Style(typeof(Grid));
            tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#EA4016") });
            tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 200d });
            tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
            tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.8 });
            tipsBoxStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10) });

            var tipsLabelStyle = new Style(typeof(Label));
            tipsLabelStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Gray });
            tipsLabelStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
            tipsLabelStyle.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.8 });
            tipsLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.White });
            tipsLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0) });
            tipsLabelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            tipsLabelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });

            var tipsButtonStyle = new Style(typeof(Button));
            tipsButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            tipsButtonStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 30d });
            tipsButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
            tipsButtonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
            tipsButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 10d });

            var resources = new ResourceDictionary();
            resources.Add("TipsBoxStyle", tipsBoxStyle);
            resources.Add("TipsLabelStyle", tipsLabelStyle);
            resources.Add("TipsButtonStyle", tipsButtonStyle);
            Resources = resources;

            Title = "宠友圈";
            Padding = new Thickness(0);

            btnShowFriend = new Button
            {
                Text = "好友",
                HeightRequest = 32,
                MinimumWidthRequest = 300,
                WidthRequest = 300,
                FlowDirection = FlowDirection.MatchParent,
                CornerRadius = 8,
                FontSize = 14,
                Margin = new Thickness(20, 10, 10, 10),
                Padding = new Thickness(0),
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#97C5E3"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(btnShowFriend, 0);
            Grid.SetColumn(btnShowFriend, 0);
            btnShowFriend.Clicked += BtnShowFriend_Clicked;

            btnShowDiscovery = new Button
            {
                Text = "发现",
                HeightRequest = 32,
                MinimumWidthRequest = 300,
                WidthRequest = 300,
                FlowDirection = FlowDirection.MatchParent,
                CornerRadius = 8,
                FontSize = 14,
                Margin = new Thickness(10),
                Padding = new Thickness(0),
                TextColor = Color.FromHex("#777876"),
                BackgroundColor = Color.FromHex("#F0EEEE"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(btnShowDiscovery, 0);
            Grid.SetColumn(btnShowDiscovery, 1);
            btnShowDiscovery.Clicked += BtnShowDiscovery_Clicked;

            imgbtnAddMoments = new ImageButton
            {
                WidthRequest = 33,
                HeightRequest = 26,
                Margin = new Thickness(10, 13, 20, 13),
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Source = ImageSource.FromFile("AddMoments.png")
            };
            Grid.SetRow(imgbtnAddMoments, 0);
            Grid.SetColumn(imgbtnAddMoments, 2);
            imgbtnAddMoments.Clicked += BtnAddMoments_Clicked;

            var headerGrid = new Grid
            {
                Margin = new Thickness(0),
                BackgroundColor = Color.White
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            headerGrid.Children.Add(btnShowFriend);
            headerGrid.Children.Add(btnShowDiscovery);
            headerGrid.Children.Add(imgbtnAddMoments);

            aiMomentsLoading = new ActivityIndicator
            {
                Color = Color.FromHex("#96C5E3"),
                IsVisible = true,
                IsRunning = true,
                Margin = new Thickness(0, 10, 0, 0),
                WidthRequest = 30,
                HeightRequest = 30,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            MomentsLoading = new Label
            {
                IsVisible = true,
                Text = "正在加载新动态...",
                TextColor = Color.FromHex("#CCCCCC"),
                FontSize = 16,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HeightRequest = 30,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            NoMoments = new Label
            {
                Text = "暂无动态",
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HeightRequest = 200,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            lvFriendMomentsList = new ListView(ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                IsVisible = false,
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 300,
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                SeparatorColor = Color.FromHex("#CCCCCC"),
                IsPullToRefreshEnabled = true,
                RefreshControlColor = Color.FromHex("#96C5E3")
            };
            lvFriendMomentsList.ItemAppearing += lvFriendMomentsList_ItemAppearing;
            lvFriendMomentsList.ItemTapped += lvFriendMomentsList_ItemTapped;
            lvFriendMomentsList.Refreshing += LvFriendMomentsList_Refreshing;
            lvFriendMomentsList.ItemTemplate = new DataTemplate(() => CreateMomentCell(CreateMomentTemplate()));

            lvDiscoveryMomentsList = new ListView(ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                IsVisible = false,
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 300,
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                SeparatorColor = Color.FromHex("#CCCCCC"),
                IsPullToRefreshEnabled = true,
                RefreshControlColor = Color.FromHex("#96C5E3")
            };
            lvDiscoveryMomentsList.ItemAppearing += lvDiscoveryMomentsList_ItemAppearing;
            lvDiscoveryMomentsList.ItemTapped += lvDiscoveryMomentsList_ItemTapped;
            lvDiscoveryMomentsList.Refreshing += lvDiscoveryMomentsList_Refreshing;
            lvDiscoveryMomentsList.ItemTemplate = new DataTemplate(() => CreateMomentCell(CreateDiscoveryMomentTemplate()));

            var mainLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BackgroundColor = Color.White
            };
            mainLayout.Children.Add(headerGrid);
            mainLayout.Children.Add(aiMomentsLoading);
            mainLayout.Children.Add(MomentsLoading);
            mainLayout.Children.Add(NoMoments);
            mainLayout.Children.Add(lvFriendMomentsList);
            mainLayout.Children.Add(lvDiscoveryMomentsList);

            Content = mainLayout;
        }
    }
}
