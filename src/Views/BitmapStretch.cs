namespace ObroTia.Views
{
    //
    // Summary:
    //     Describes how content should be stretched to fill allocated space.
    public enum BitmapStretch
    {
        //
        // Summary:
        //     Preserves the original size.
        None = 0,
        //
        // Summary:
        //     Resizes the content to fit the allocated space.
        Fill = 1,
        //
        // Summary:
        //     Resizes the content to fit the allocated space while preserving the aspect ratio.
        Uniform = 2,
        //
        // Summary:
        //     Resizes the content to fill the allocated space while preserving the aspect ratio.
        UniformToFill = 3,
        //
        // Summary:
        //     Resizes the content to fit the allocated space while preserving the aspect ratio.
        AspectFit = 2,
        //
        // Summary:
        //     Resizes the content to fill the allocated space while preserving the aspect ratio.
        AspectFill = 3
    }
}
