namespace ObroTia.Views
{
    //
    // Summary:
    //     Specifies alignment of a bitmap along the horizontal or vertical axis.
    public enum BitmapAlignment
    {
        //
        // Summary:
        //     Left alignment for horizontal layout and top alignment for vertical layout.
        Start = 0,
        //
        // Summary:
        //     Centered alignment along the horizontal or vertical axis.
        Center = 1,
        //
        // Summary:
        //     Right alignment for horizontal layout and bottom alignment for vertical layout.
        End = 2
    }
}
