/*
 * Pairs an Id with an optional picked file and photo, both starting null.
 */
using Plugin.FilePicker.Abstractions;
using Plugin.Media.Abstractions;

namespace Solsato.Models
{
    class UploadItem
    {
        public string Id { get; set; } = "";
        public FileData File { get; set; }
        public MediaFile Photo { get; set; }
    }
}
