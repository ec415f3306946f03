/*
 * Builds the item template for discovery moments: a picture bound to PicUrl fills the cell, with a
 * dark translucent caption strip across its bottom showing the item's title. Tapping the picture
 * raises imgDiscoveryMomentTapGestureRecognizer_Tapped, with the item's PicUrl as the recognizer's
 * parameter.
 */
using Xamarin.Forms;

namespace ObroTia.Views
{
    public partial class FriendsCircle : global::Xamarin.Forms.ContentPage
    {
        private DataTemplate CreateDiscoveryMomentTemplate()
        {
            // The factory runs once per rendered item, so each cell gets its own controls and
            // recognizer.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // The star row takes whatever height the auto-sized caption row leaves over.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var imgDiscoveryMoment = new Image
                {
                    StyleId = "imgDiscoveryMoment",
                    Aspect = Aspect.AspectFill
                };
                // Spanning both rows lets the image sit under the caption instead of above it.
                Grid.SetRowSpan(imgDiscoveryMoment, 2);
                imgDiscoveryMoment.SetBinding(Image.SourceProperty, "PicUrl");

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += imgDiscoveryMomentTapGestureRecognizer_Tapped;
                // Binding CommandParameter passes the tapped item's PicUrl through the Tapped
                // event arguments.
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "PicUrl");
                imgDiscoveryMoment.GestureRecognizers.Add(tapGestureRecognizer);
                grid.Children.Add(imgDiscoveryMoment);

                var captionLayout = new StackLayout
                {
                    BackgroundColor = new Color(0, 0, 0, 0.501960813999176),
                    Padding = new Thickness(8)
                };
                Grid.SetRow(captionLayout, 1);

                var titleLabel = new Label
                {
                    TextColor = Color.White,
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // The binding path must match the item's property name exactly, or the label stays
                // empty.
                titleLabel.SetBinding(Label.TextProperty, "Titile");
                captionLayout.Children.Add(titleLabel);
                // It is added after the image, so it draws on top of it.
                grid.Children.Add(captionLayout);

                return grid;
            });
        }
    }
}
