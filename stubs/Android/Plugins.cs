// Stand-in for Xam.Plugin.Media and Xam.Plugin.FilePicker: the picker, gallery and camera open
// on the phone's screen and take the file that the user names (the host's "file" command).
using System.IO;
using System.Threading.Tasks;
using Android.Host;
using Plugin.FilePicker.Abstractions;
using Plugin.Media.Abstractions;

namespace Android.Host
{
    static class FileRequests
    {
        public static Task<string> Open(string kind)
        {
            Phone.FileRequestKind = kind;
            Phone.FileRequest = new TaskCompletionSource<string>();
            return Phone.FileRequest.Task;
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public string FilePath { get; set; }
        public string FileName => Path.GetFileName(FilePath);
        public Stream GetStream() => File.OpenRead(FilePath);
    }
}

namespace Plugin.FilePicker
{
    public class CrossFilePicker
    {
        public static CrossFilePicker Current { get; } = new CrossFilePicker();

        public async Task<FileData> PickFile()
        {
            var path = await FileRequests.Open("file picker");
            return path == null ? null : new FileData { FilePath = path };
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class MediaFile
    {
        public string Path { get; set; }
        public Stream GetStream() => File.OpenRead(Path);
    }

    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }
    }
}

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Open("camera");

        public Task<MediaFile> PickPhotoAsync() => Open("gallery");

        static async Task<MediaFile> Open(string kind)
        {
            var path = await FileRequests.Open(kind);
            return path == null ? null : new MediaFile { Path = path };
        }
    }
}
