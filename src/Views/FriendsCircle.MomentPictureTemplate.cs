using ObroTia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ObroTia.Views
{
#if OTHER_APP_VERSION // the class carries [XamlCompilation] once, in FriendsCircle.xaml.cs
    [XamlCompilation(XamlCompilationOptions.Compile)]
#endif
    public partial class FriendsCircle : ContentPage
    {
        private DataTemplate CreateMomentTemplate()
        {
            // The factory runs once per realized item, so each item gets its own grid, name scope
            // and tap handler.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                var scope = new NameScope();
                // A per-item name scope keeps "imgMoment" unique to each item instead of clashing
                // across the feed.
                NameScope.SetNameScope(grid, scope);

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var imgMoment = new Image { Aspect = Aspect.AspectFill, StyleId = "imgMoment" };
                ((INameScope)scope).RegisterName("imgMoment", imgMoment);
                // The image spans both rows so the title strip overlays its bottom edge rather
                // than sitting below it.
                Grid.SetRowSpan(imgMoment, 2);
                imgMoment.SetBinding(Image.SourceProperty, "PicUrl");

                var tap = new TapGestureRecognizer();
                tap.Tapped += imgMomentTapGestureRecognizer_Tapped;
                // The handler receives the same PicUrl as the image source through the command
                // parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "PicUrl");
                imgMoment.GestureRecognizers.Add(tap);
                grid.Children.Add(imgMoment);

                var titleBar = new StackLayout
                {
                    BackgroundColor = new Color(0d, 0d, 0d, 0.501960813999176),
                    Padding = new Thickness(8d)
                };
                Grid.SetRow(titleBar, 1);

                var titleLabel = new Label
                {
                    TextColor = Color.White,
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FlowDirection = FlowDirection.RightToLeft
                };
                // The binding path must match the model property name exactly as spelled.
                titleLabel.SetBinding(Label.TextProperty, "Titile");
                titleBar.Children.Add(titleLabel);
                grid.Children.Add(titleBar);

                return grid;
            });
        }
    }
}
