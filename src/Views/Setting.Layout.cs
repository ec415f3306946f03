using ImageCircle.Forms.Plugin.Abstractions;
using System;
using Xamarin.Forms;

namespace ObroTia.Views
{
	public partial class Setting : ContentPage
	{
#if OTHER_APP_VERSION // from another version of the app: these fields serve only its code below
		UserInfo _UserInfo;
		string HeadImgName = "";//头像名称不带后缀
#endif

		CircleImage btnMyHead;
		Button btnNickName;
		Button btnPetList;
		Button btnMomentsList;
		Button btnFriendList;
		Button lblVaccinationRemindStatus;
		Button btnVaccinationRemindStatus;
		Button lblElectronicFence;
		Button btnElectronicFence;
		Button lblPositionFrequency;
		Button btnPositionFrequency;
		Button btnAccountSecurity;
		Button btnPrivacyPolicy;
		Button btnTutorial;
		Button btnAbout;

#if OTHER_APP_VERSION // from another version of the app: Setting.xaml.cs holds this page's constructor
		public Setting ()
		{
			InitializeComponent ();
		}
#endif

		private void InitializeComponent()
		{
			Resources = new ResourceDictionary();

			var titleBarStyle = new Style(typeof(Grid));
			titleBarStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#96c5e3") });
			titleBarStyle.Setters.Add(new Setter { Property = Grid.ColumnSpacingProperty, Value = 0d });
			titleBarStyle.Setters.Add(new Setter { Property = Grid.RowSpacingProperty, Value = 0d });
			Resources.Add("TitleBarStyle", titleBarStyle);

			var titleStyle = new Style(typeof(Label));
			titleStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
			titleStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			titleStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			titleStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
			titleStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.White });
			Resources.Add("TitleStyle", titleStyle);

			var tipsBoxStyle = new Style(typeof(Grid));
			tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#FFFFFF") });
			tipsBoxStyle.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
			tipsBoxStyle.Setters.Add(new Setter { Property = Grid.ColumnSpacingProperty, Value = 0d });
			tipsBoxStyle.Setters.Add(new Setter { Property = Grid.RowSpacingProperty, Value = 0d });
			tipsBoxStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.IsClippedToBoundsProperty, Value = true });
			Resources.Add("TipsBoxStyle", tipsBoxStyle);

			Title = "设置";

			var pageLayout = new StackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.Fill,
				Spacing = 0,
				Padding = new Thickness(0),
				BackgroundColor = Color.FromHex("#E5E5E5")
			};

			var scrollView = new ScrollView();

			var mainGrid = new Grid
			{
				BackgroundColor = Color.Transparent,
				RowSpacing = 0,
				ColumnSpacing = 0
			};
			AbsoluteLayout.SetLayoutBounds(mainGrid, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(mainGrid, AbsoluteLayoutFlags.All);
			foreach (var height in new double[] { 290, 50, 1, 0, 0, 50, 1, 50, 1, 50, 1, 50, 1, 50, 50 })
			{
				mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
			}

			//头部
			var header = new Grid
			{
				BackgroundColor = Color.Transparent,
				Margin = new Thickness(30),
				RowSpacing = 0,
				ColumnSpacing = 0
			};
			Grid.SetRow(header, 0);
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(110) });
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });

			var headerBackground = new AbsoluteLayout { Margin = new Thickness(0) };
			Grid.SetColumnSpan(headerBackground, 5);
			Grid.SetRowSpan(headerBackground, 3);
			var headerBackgroundButton = new Button
			{
				Text = "",
				BackgroundColor = Color.FromHex("#FFFFFF"),
				VerticalOptions = LayoutOptions.FillAndExpand,
				CornerRadius = 10,
				BorderWidth = 0,
				IsEnabled = false
			};
			AbsoluteLayout.SetLayoutBounds(headerBackgroundButton, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(headerBackgroundButton, AbsoluteLayoutFlags.All);
			headerBackground.Children.Add(headerBackgroundButton);
			header.Children.Add(headerBackground);

			double headSize = Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.iOS ? 80 : 0;
			this.btnMyHead = new CircleImage
			{
				BorderColor = Color.FromHex("#666666"),
				BorderThickness = 2,
				Margin = new Thickness(15, 20, 15, 10),
				Aspect = Aspect.AspectFill,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				WidthRequest = headSize,
				HeightRequest = headSize
			};
			Grid.SetRow(this.btnMyHead, 0);
			Grid.SetColumn(this.btnMyHead, 2);
			header.Children.Add(this.btnMyHead);

			this.btnNickName = new Button
			{
				Text = "个人资料",
				CornerRadius = 3,
				Margin = new Thickness(0, 0, 0, 5),
				Padding = new Thickness(8, 3),
				BackgroundColor = Color.FromHex("#96C5E3"),
				TextColor = Color.FromHex("#FFFFFF"),
				HeightRequest = 25,
				FontSize = 14,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FlowDirection = FlowDirection.MatchParent
			};
			Grid.SetRow(this.btnNickName, 1);
			Grid.SetColumn(this.btnNickName, 0);
			Grid.SetColumnSpan(this.btnNickName, 5);
			this.btnNickName.Clicked += BtnMyHead_Clicked;
			header.Children.Add(this.btnNickName);

			header.Children.Add(CreateShortcut("Paw.png", "我的宠物", new Thickness(15, 0, 0, 0), 0, BtnPetList_Clicked, out this.btnPetList));
			header.Children.Add(CreateShortcut("PhotoAlbum.png", "我的相册", new Thickness(0), 2, BtnMomentsList_Clicked, out this.btnMomentsList));
			header.Children.Add(CreateShortcut("Friend.png", "我的宠友", new Thickness(0, 0, 15, 0), 4, BtnFriendList_Clicked, out this.btnFriendList));
			mainGrid.Children.Add(header);

			//疫苗计划
			var vaccinationRow = CreateMenuRow(1, "VaccinationRemind.png", "疫苗计划", 40);
			this.lblVaccinationRemindStatus = CreateStatusLabel("开启");
			this.lblVaccinationRemindStatus.IsVisible = false;
			vaccinationRow.Children.Add(this.lblVaccinationRemindStatus);
			this.btnVaccinationRemindStatus = CreateOverlayButton(BtnVaccinationRemindStatus_Clicked);
			AddArrowAndOverlay(vaccinationRow, this.btnVaccinationRemindStatus);
			mainGrid.Children.Add(vaccinationRow);
			mainGrid.Children.Add(CreateSeparator(2));

			//电子围栏
			var fenceRow = CreateMenuRow(3, "ElectronicFence.png", "电子围栏", 40);
			fenceRow.IsVisible = false;
			this.lblElectronicFence = CreateStatusLabel("关闭");
			fenceRow.Children.Add(this.lblElectronicFence);
			this.btnElectronicFence = CreateOverlayButton(BtnElectronicFence_Clicked);
			AddArrowAndOverlay(fenceRow, this.btnElectronicFence);
			mainGrid.Children.Add(fenceRow);
			var fenceSeparator = CreateSeparator(4);
			fenceSeparator.IsVisible = false;
			mainGrid.Children.Add(fenceSeparator);

			//位置上传频率
			var positionRow = CreateMenuRow(5, "PositionFrequency.png", "电池", 70);
			this.lblPositionFrequency = CreateStatusLabel("");
			positionRow.Children.Add(this.lblPositionFrequency);
			this.btnPositionFrequency = CreateOverlayButton(BtnPositionFrequency_Clicked);
			AddArrowAndOverlay(positionRow, this.btnPositionFrequency);
			mainGrid.Children.Add(positionRow);
			mainGrid.Children.Add(CreateSeparator(6));

			//帐号安全
			var accountRow = CreateMenuRow(7, "AccountSecurity.png", "帐号安全", 40);
			this.btnAccountSecurity = CreateOverlayButton(BtnAccountSecurity_Clicked);
			AddArrowAndOverlay(accountRow, this.btnAccountSecurity);
			mainGrid.Children.Add(accountRow);
			mainGrid.Children.Add(CreateSeparator(8));

			//隐私政策
			var privacyRow = CreateMenuRow(9, "PrivacyPolicy.png", "隐私政策", 40);
			this.btnPrivacyPolicy = CreateOverlayButton(btnPrivacyPolicy_Clicked);
			AddArrowAndOverlay(privacyRow, this.btnPrivacyPolicy);
			mainGrid.Children.Add(privacyRow);
			mainGrid.Children.Add(CreateSeparator(10));

			//新手引导
			var tutorialRow = CreateMenuRow(11, "Tutorial.png", "新手引导", 40);
			this.btnTutorial = CreateOverlayButton(BtnTutorial_Clicked);
			AddArrowAndOverlay(tutorialRow, this.btnTutorial);
			mainGrid.Children.Add(tutorialRow);
			mainGrid.Children.Add(CreateSeparator(12));

			//关于
			var aboutRow = CreateMenuRow(13, "About.png", "关于遛了么", 40);
			this.btnAbout = CreateOverlayButton(BtnAbout_Clicked);
			AddArrowAndOverlay(aboutRow, this.btnAbout);
			mainGrid.Children.Add(aboutRow);

			scrollView.Content = mainGrid;
			pageLayout.Children.Add(scrollView);
			Content = pageLayout;
		}

		/// <summary>
		/// Builds one icon-and-caption shortcut in header row 2. The image tap and the caption
		/// button call the same handler, so either one opens the page.
		/// </summary>
		StackLayout CreateShortcut(string icon, string text, Thickness margin, int column, EventHandler clicked, out Button button)
		{
			var stack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 0,
				Padding = new Thickness(0),
				Margin = margin
			};
			Grid.SetRow(stack, 2);
			Grid.SetColumn(stack, column);

			var image = new Image
			{
				WidthRequest = 40,
				HeightRequest = 40,
				Margin = new Thickness(0),
				Source = icon
			};
			var tap = new TapGestureRecognizer();
			tap.Tapped += clicked;
			image.GestureRecognizers.Add(tap);
			stack.Children.Add(image);

			button = new Button
			{
				Text = text,
				Padding = new Thickness(0),
				BackgroundColor = Color.Transparent,
				TextColor = Color.FromHex("#8E8E8E"),
				WidthRequest = 60,
				HeightRequest = 30,
				FontSize = 12,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			button.Clicked += clicked;
			stack.Children.Add(button);
			return stack;
		}

		/// <summary>
		/// Builds a 50-high menu row with columns for the icon, the title, the status text and the
		/// arrow. The status column is 40 wide, or 70 where the text is longer, as in the position
		/// row.
		/// </summary>
		Grid CreateMenuRow(int row, string icon, string title, double statusWidth)
		{
			var grid = new Grid { BackgroundColor = Color.White };
			Grid.SetRow(grid, row);
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(statusWidth) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

			var image = new Image
			{
				WidthRequest = 30,
				HeightRequest = 30,
				Margin = new Thickness(15, 10, 10, 10),
				Source = icon,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start
			};
			Grid.SetColumn(image, 0);
			grid.Children.Add(image);

			var titleButton = new Button
			{
				Text = title,
				Padding = new Thickness(0),
				HorizontalOptions = LayoutOptions.Start,
				FlowDirection = FlowDirection.LeftToRight,
				BackgroundColor = Color.Transparent,
				TextColor = Color.FromHex("#8E8E8E"),
				HeightRequest = 50,
				FontSize = 16,
				VerticalOptions = LayoutOptions.Start
			};
			Grid.SetColumn(titleButton, 1);
			grid.Children.Add(titleButton);
			return grid;
		}

		Button CreateStatusLabel(string text)
		{
			var label = new Button
			{
				Text = text,
				Padding = new Thickness(0),
				FlowDirection = FlowDirection.LeftToRight,
				BackgroundColor = Color.Transparent,
				HeightRequest = 50,
				FontSize = 16,
				VerticalOptions = LayoutOptions.Start,
				TextColor = Color.FromHex("#CCCCCC")
			};
			Grid.SetColumn(label, 2);
			return label;
		}

		Button CreateOverlayButton(EventHandler clicked)
		{
			var button = new Button
			{
				Text = "",
				Opacity = 1,
				CornerRadius = 0,
				BackgroundColor = Color.Transparent,
				BorderColor = Color.FromHex("#CCCCCC"),
				BorderWidth = 0,
				ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 0)
			};
			// Proportional bounds (0,0,1,1) stretch the button over the whole AbsoluteLayout, and
			// so over the whole row.
			AbsoluteLayout.SetLayoutBounds(button, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(button, AbsoluteLayoutFlags.All);
			button.Clicked += clicked;
			return button;
		}

		/// <summary>
		/// The overlay goes in last and spans all four columns. It therefore sits above the title
		/// and status buttons, and a tap anywhere on the row reaches its handler.
		/// </summary>
		void AddArrowAndOverlay(Grid grid, Button overlay)
		{
			var arrow = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Margin = new Thickness(10, 15),
				Source = "ToRight.png",
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start
			};
			Grid.SetColumn(arrow, 3);
			grid.Children.Add(arrow);

			var overlayLayout = new AbsoluteLayout { Margin = new Thickness(0) };
			Grid.SetColumnSpan(overlayLayout, 4);
			overlayLayout.Children.Add(overlay);
			grid.Children.Add(overlayLayout);
		}

		/// <summary>
		/// A 1-unit grey line. It relies on its mainGrid row being 1 high.
		/// </summary>
		Grid CreateSeparator(int row)
		{
			var line = new Grid
			{
				BackgroundColor = Color.FromHex("#CCCCCC"),
				HeightRequest = 1
			};
			Grid.SetRow(line, row);
			return line;
		}

#if OTHER_APP_VERSION // from another version of the app: Setting.xaml.cs holds this page's OnAppearing and click handlers
		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			this._UserInfo = UserInfo.GetUserInfo ();
			// The switch rows start from the saved values, as their click handlers leave them.
			this.btnVaccinationRemindStatus.Opacity = this._UserInfo.DashedLineNoticeSwitch == 1 ? 1 : 0.3;
			this.lblVaccinationRemindStatus.Text = this._UserInfo.DashedLineNoticeSwitch == 1 ? "关闭" : "开启";
			this.btnPositionFrequency.Opacity = this._UserInfo.PositionUpdateInterval == 1 ? 0.3 : 1;
			this.lblPositionFrequency.Text = this._UserInfo.PositionUpdateInterval == 1 ? "30秒" : "1分钟";
			// The avatar and nickname are reloaded only when the user data is marked as changed.
			// Otherwise the controls keep whatever they were showing before.
			if(this._UserInfo.Status.Equals(UserDataStatus.Change))
            {
				this.btnMyHead.Source = App.GetUserHead();
				this.btnNickName.Text = UserInfo.GetUserInfo().NickName;
			}
		}

		public async void BtnMyHead_Clicked(object sender, EventArgs e)
		{
			//修改头像
			var page = new PhotoCropping();
			// A new GUID is made on every tap, so each crop is saved under a new file name. The
			// callback uploads that same name once the crop page reports back.
			this.HeadImgName = Guid.NewGuid().ToString();
			page.Filename = this.HeadImgName;
			page.GetDataAction = (i) => {
				this.btnMyHead.Source = App.GetUserHead();
				NetWork.UpdateUserHeadImg(this.HeadImgName);
			};
			await Navigation.PushAsync(page);
		}

		private void BtnPetList_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync(new PetList());
		}

		private void BtnMomentsList_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync(new MomentsList());
		}

		private void BtnFriendList_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync(new FriendList());
		}

		/// <summary>
		/// 遛狗振动开关点击事件
		/// 这里只改变数据库里面的开关字段值。开关真实值的请求和修改，由应用程序本身每分钟做一次。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnVaccinationRemindStatus_Clicked(object sender, EventArgs e)
        {
			// The overlay's Opacity holds the switch state, set from the saved value in OnAppearing:
			// 1 means the branch below switches it off and dims the row to 0.3, and 0.3 means the
			// else branch restores it. Each tap flips the state.
			if(this.btnVaccinationRemindStatus.Opacity == 1)
            {
				this.btnVaccinationRemindStatus.Opacity = 0.3;
				this.lblVaccinationRemindStatus.Text = "开启";
				this.lblVaccinationRemindStatus.TextColor = new Color(0.8, 0.8, 0.8, 1);
				// The cached user info and the server are both set to the same 0/1 value, so the
				// two stay in step with the label.
				UserInfo.GetUserInfo().DashedLineNoticeSwitch = 0;
				NetWork.UpdateDashedLineNoticeSwitch(0);
			}
            else
            {
				this.btnVaccinationRemindStatus.Opacity = 1;
				this.lblVaccinationRemindStatus.Text = "关闭";
				this.lblVaccinationRemindStatus.TextColor = new Color(0.5568627450980392, 0.5568627450980392, 0.5568627450980392, 1);
				UserInfo.GetUserInfo().DashedLineNoticeSwitch = 1;
				NetWork.UpdateDashedLineNoticeSwitch(1);
			}
		}

		/// <summary>
		/// 电子围栏开关点击事件
		/// 这里只改变数据库里面的开关字段值。开关真实值的请求和修改，由应用程序本身每分钟做一次。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnElectronicFence_Clicked(object sender, EventArgs e)
        {
			if (this.btnElectronicFence.Opacity == 1)
            {
				this.btnElectronicFence.Opacity = 0.3;
				this.lblElectronicFence.Text = "开启";
				this.lblElectronicFence.TextColor = new Color(0.8, 0.8, 0.8, 1);
				UserInfo.GetUserInfo().ArchiveFenceSwitch = 0;
				NetWork.UpdateArchiveFenceSwitch(0);
			}
            else
            {
				this.btnElectronicFence.Opacity = 1;
				this.lblElectronicFence.Text = "关闭";
				this.lblElectronicFence.TextColor = new Color(0.5568627450980392, 0.5568627450980392, 0.5568627450980392, 1);
				UserInfo.GetUserInfo().ArchiveFenceSwitch = 1;
				NetWork.UpdateArchiveFenceSwitch(1);
			}
		}

		/// <summary>
		/// 上传位置信息的时间间隔
		/// 这里只改变数据库里面的开关字段值。开关真实值的请求和修改，由应用程序本身每分钟做一次。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnPositionFrequency_Clicked(object sender, EventArgs e)
        {
			// The label and the stored value run in opposite directions here. Opacity 1 becomes
			// "30秒" with a stored 1, and the else branch becomes "1分钟" with a stored 0.
			if (this.btnPositionFrequency.Opacity == 1)
			{
				this.btnPositionFrequency.Opacity = 0.3;
				this.lblPositionFrequency.Text = "30秒";
				this.lblPositionFrequency.TextColor = new Color(0.8, 0.8, 0.8, 1);
				UserInfo.GetUserInfo().PositionUpdateInterval = 1;
				NetWork.UpdatePositionUpdateInterval(1);
			}
			else
			{
				this.btnPositionFrequency.Opacity = 1;
				this.lblPositionFrequency.Text = "1分钟";
				this.lblPositionFrequency.TextColor = new Color(0.5568627450980392, 0.5568627450980392, 0.5568627450980392, 1);
				UserInfo.GetUserInfo().PositionUpdateInterval = 0;
				NetWork.UpdatePositionUpdateInterval(0);
			}
		}

		private void BtnAccountSecurity_Clicked(object sender, EventArgs e)
        {
			DisplayToast("尚未开放");
		}

		private void btnPrivacyPolicy_Clicked(object sender, EventArgs e)
		{
			OpenDogWalkingPermitRecord();
		}

		private void BtnTutorial_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync(new Tutorial());
		}

		private void BtnAbout_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync (new AboutUs());
		}
#endif
	}
}
