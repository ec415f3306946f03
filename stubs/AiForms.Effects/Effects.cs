// Stand-in for AiForms.Effects (a platform border effect set through attached properties).
// No renderer exists on the console phone, so these only hold the values the app sets.
using Xamarin.Forms;

namespace AiForms.Effects
{
    /// <summary>Border effect: On switches it on; Width is the border's width.</summary>
    public static class Border
    {
        public static readonly BindableProperty OnProperty =
            BindableProperty.CreateAttached("On", typeof(bool?), typeof(Border), null);

        public static readonly BindableProperty WidthProperty =
            BindableProperty.CreateAttached("Width", typeof(double), typeof(Border), 0d);

        // XAML sets On and Width (ef:Border.On="True" ef:Border.Width="0"), so those two have accessors.
        public static bool? GetOn(BindableObject view) => (bool?)view.GetValue(OnProperty);
        public static void SetOn(BindableObject view, bool? value) => view.SetValue(OnProperty, value);
        public static double GetWidth(BindableObject view) => (double)view.GetValue(WidthProperty);
        public static void SetWidth(BindableObject view, double value) => view.SetValue(WidthProperty, value);
    }
}
