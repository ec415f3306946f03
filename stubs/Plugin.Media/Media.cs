// Stand-in for Plugin.Media (the phone's photo gallery). The photo the user picks is the image file
// named by the setting OBROTIA_GALLERY_PHOTO; unset means the user cancelled (null).
// The file is returned as it is: the size and quality options are not applied.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Medium, Full, MaxWidthHeight }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public bool SaveMetaData { get; set; }
        public bool RotateImage { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
        public Stream GetStream() => File.OpenRead(Path);
        // The stand-in's photos carry no rotation to undo.
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();
    }

    public interface IMedia
    {
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new Gallery();
    }

    public class Gallery : IMedia
    {
        // The gallery photo the user picks.
        public static string PhotoFile { get; } = Environment.GetEnvironmentVariable("OBROTIA_GALLERY_PHOTO");

        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options) =>
            Task.FromResult(string.IsNullOrEmpty(PhotoFile) ? null : new MediaFile(PhotoFile));
    }
}
