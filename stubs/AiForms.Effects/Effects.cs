// Stand-in for AiForms.Effects (platform effects set through attached properties: a border, a tap colour).
// No renderer exists on the console phone, so these only hold the values the app sets.
using Xamarin.Forms;

namespace AiForms.Effects
{
    /// <summary>Border effect: On switches it on; Width, Color and Radius describe the border.</summary>
    public static class Border
    {
        public static readonly BindableProperty OnProperty =
            BindableProperty.CreateAttached("On", typeof(bool?), typeof(Border), null);

        public static readonly BindableProperty WidthProperty =
            BindableProperty.CreateAttached("Width", typeof(double), typeof(Border), 0d);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.CreateAttached("Color", typeof(Color), typeof(Border), Color.Default);

        public static readonly BindableProperty RadiusProperty =
            BindableProperty.CreateAttached("Radius", typeof(double), typeof(Border), 0d);

        // XAML sets On and Width (ef:Border.On="True" ef:Border.Width="0"), so those two have accessors.
        public static bool? GetOn(BindableObject view) => (bool?)view.GetValue(OnProperty);
        public static void SetOn(BindableObject view, bool? value) => view.SetValue(OnProperty, value);
        public static double GetWidth(BindableObject view) => (double)view.GetValue(WidthProperty);
        public static void SetWidth(BindableObject view, double value) => view.SetValue(WidthProperty, value);
    }

    /// <summary>Tap colour effect: On switches it on; Accent is the colour shown while pressed.</summary>
    public static class AlterColor
    {
        public static readonly BindableProperty OnProperty =
            BindableProperty.CreateAttached("On", typeof(bool?), typeof(AlterColor), null);

        public static readonly BindableProperty AccentProperty =
            BindableProperty.CreateAttached("Accent", typeof(Color), typeof(AlterColor), Color.Default);
    }
}
