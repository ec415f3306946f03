/*
 * Builds a list row template for this page in which each row is one bold, centered label that
 * shows the item's DeviceTips value and carries border and accent-color effects.
 */
namespace ObroTia.Views
{
    using Xamarin.Forms;

    public partial class SettingPetInfo : global::Xamarin.Forms.ContentPage
    {
        private DataTemplate CreateDeviceListItemTemplate()
        {
            // The factory lambda runs for each cell the list creates, so every row gets its own
            // label instead of sharing one view.
            return new DataTemplate(() =>
            {
                Label label = new Label
                {
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromHex("#444444"),
                    BackgroundColor = Color.AliceBlue,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 2)
                };
                // The path resolves against each row's bound item.
                label.SetBinding(Label.TextProperty, "DeviceTips");
                label.SetValue(AiForms.Effects.Border.ColorProperty, Color.FromHex("#EEEEEE"));
                // The effect switch takes a nullable bool.
                label.SetValue(AiForms.Effects.Border.OnProperty, new bool?(true));
                label.SetValue(AiForms.Effects.Border.WidthProperty, 1D);
                label.SetValue(AiForms.Effects.Border.RadiusProperty, 2D);
                label.SetValue(AiForms.Effects.AlterColor.AccentProperty, Color.LightGray);
                label.SetValue(AiForms.Effects.AlterColor.OnProperty, new bool?(true));
                // A ViewCell wrapper lets a ListView host this label as a row.
                return new ViewCell { View = label };
            });
        }
    }
}
