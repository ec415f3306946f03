/*
 * Builds in code the list cell for one moment: a five-column grid with an avatar, nickname, time,
 * text, pictures and a remark button. Every shown value comes from bindings to property names on
 * the cell's BindingContext, so the cell keeps no state of its own. Taps go to the page's
 * Button_Clicked and BtnRemark_Clicked handlers, and each carousel item is built by
 * CreateMomentPicture.
 */
using System.Collections.Generic;
using CarouselView.FormsPlugin.Abstractions;
using ImageCircle.Forms.Plugin.Abstractions;
using ObroTia.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FriendsCircle : ContentPage
    {
        /// <summary>
        /// Each call returns a new, independent cell tree, so the bindings resolve against whatever
        /// item that cell is given as its BindingContext.
        /// </summary>
        private ViewCell CreateMomentCell()
        {
            var grid = new Grid();
            // Columns are 10 | 60 | 110 | star | 10; the outer 10-unit columns act as side
            // gutters, and the 60-unit column holds the avatar.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            // Rows 0 and 1 (50 + 30 = 80) hold the header. Rows 2 and 3 are Auto, so they grow to
            // fit the text and pictures. Row 4 is a fixed 40 for the remark button.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            // The OnPlatform value turns into a double when assigned. On Android and iOS it is 60.
            // On any other platform it falls back to the OnPlatform default, which is not set
            // here.
            var headWidth = new OnPlatform<double>
            {
                Platforms = { new On { Platform = new List<string> { "Android", "iOS" }, Value = 60d } }
            };
            var headHeight = new OnPlatform<double>
            {
                Platforms = { new On { Platform = new List<string> { "Android", "iOS" }, Value = 60d } }
            };

            var btnMyHead = new CircleImage
            {
                StyleId = "btnMyHead",
                Margin = new Thickness(0, 10, 0, 0),
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = headWidth,
                HeightRequest = headHeight
            };
            btnMyHead.SetBinding(Image.SourceProperty, "AvatarUrl");
            Grid.SetColumn(btnMyHead, 1);
            // Spanning rows 0 and 1 centres the avatar across the full 80-unit header height. The
            // 10-unit top margin nudges it down.
            Grid.SetRowSpan(btnMyHead, 2);
            grid.Children.Add(btnMyHead);

            // This empty, transparent, round button sits in the same cells as the avatar and above
            // it in child order, so taps on the avatar reach this button.
            var headButton = new Button
            {
                Text = "",
                WidthRequest = 60,
                HeightRequest = 60,
                CornerRadius = 30,
                BackgroundColor = Color.Transparent
            };
            Grid.SetRow(headButton, 0);
            Grid.SetColumn(headButton, 1);
            Grid.SetRowSpan(headButton, 2);
            headButton.Clicked += Button_Clicked;
            // Button_Clicked receives this button as sender, and the sender carries the item's
            // UserID in CommandParameter.
            headButton.SetBinding(Button.CommandParameterProperty, "UserID");
            grid.Children.Add(headButton);

            var nickNameLabel = new Label
            {
                Margin = new Thickness(15, 20, 0, 0),
                TextColor = Color.FromHex("#333333"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            nickNameLabel.SetBinding(Label.TextProperty, "NickName");
            Grid.SetRow(nickNameLabel, 0);
            Grid.SetColumn(nickNameLabel, 2);
            // Spanning columns 2 and 3 lets the nickname use the 110-unit column plus the star
            // column, stopping before the right gutter.
            Grid.SetColumnSpan(nickNameLabel, 2);
            grid.Children.Add(nickNameLabel);

            var addedTimeLabel = new Label
            {
                Margin = new Thickness(15, 0, 0, 0),
                TextColor = Color.FromHex("#8E8E8E"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                BackgroundColor = Color.Transparent
            };
            addedTimeLabel.SetBinding(Label.TextProperty, "AddedTime");
            Grid.SetRow(addedTimeLabel, 1);
            Grid.SetColumn(addedTimeLabel, 2);
            // The time label spans three columns, so unlike the nickname it also runs into the
            // right 10-unit gutter.
            Grid.SetColumnSpan(addedTimeLabel, 3);
            grid.Children.Add(addedTimeLabel);

            var momentsTextLabel = new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                TextColor = Color.FromHex("#222222"),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.Transparent
            };
            momentsTextLabel.SetBinding(Label.TextProperty, "MomentsText");
            Grid.SetRow(momentsTextLabel, 2);
            Grid.SetColumn(momentsTextLabel, 1);
            // The text starts at the avatar's column and runs to the right edge. Its Auto row
            // sizes to the wrapped text.
            Grid.SetColumnSpan(momentsTextLabel, 4);
            grid.Children.Add(momentsTextLabel);

            var momentsPicture = new Image
            {
                Aspect = Aspect.AspectFill,
                Margin = new Thickness(0, 10, 0, 0),
                BackgroundColor = Color.FromHex("#000000"),
                FlowDirection = FlowDirection.LeftToRight,
                IsVisible = false
            };
            momentsPicture.SetBinding(Image.SourceProperty, "MomentsPics");
            Grid.SetRow(momentsPicture, 3);
            Grid.SetColumn(momentsPicture, 1);
            Grid.SetColumnSpan(momentsPicture, 3);
            grid.Children.Add(momentsPicture);

            // DataTemplate calls CreateMomentPicture once for each item in the bound ImagesList to
            // build that item's view.
            var cvPics = new CarouselViewControl
            {
                StyleId = "cvPics",
                HeightRequest = 300,
                Margin = new Thickness(0, 10, 0, 0),
                FlowDirection = FlowDirection.LeftToRight,
                ItemTemplate = new DataTemplate(CreateMomentPicture)
            };
            cvPics.SetBinding(CarouselViewControl.ItemsSourceProperty, "ImagesList");
            Grid.SetRow(cvPics, 3);
            Grid.SetColumn(cvPics, 0);
            // Column 0 with a span of 5 covers every column, gutters included, so the pictures use
            // the full cell width at a fixed height of 300.
            Grid.SetColumnSpan(cvPics, 5);
            grid.Children.Add(cvPics);

            var btnRemark = new Button
            {
                StyleId = "btnRemark",
                IsVisible = false,
                Text = "···",
                Margin = new Thickness(0, 5, 0, 0),
                TextColor = Color.FromHex("#333333"),
                BackgroundColor = Color.FromHex("#F3F3F3"),
                WidthRequest = 60,
                HeightRequest = 30,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0)
            };
            Grid.SetRow(btnRemark, 4);
            Grid.SetColumn(btnRemark, 3);
            Grid.SetColumnSpan(btnRemark, 1);
            // BtnRemark_Clicked can read the moment's MomentsID from the sender's
            // CommandParameter.
            btnRemark.SetBinding(Button.CommandParameterProperty, "MomentsID");
            btnRemark.Clicked += BtnRemark_Clicked;
            grid.Children.Add(btnRemark);

            return new ViewCell { View = grid };
        }
    }
}
