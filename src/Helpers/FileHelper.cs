using Aspose.Email.Mapi;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PrineRio.Helpers
{
    public static class FileHelper
    {
        // Opens a web address (or any file) with the desktop's default program.
        public static Task OpenUrl(string url)
        {
            try
            {
                // On Linux the shell execution hands the address to xdg-open.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        // Writes the attachment to a temporary folder and opens it with the default program.
        public static async Task SaveAndOpenAttachment(MapiAttachment attachment)
        {
            var folder = Path.Combine(Path.GetTempPath(), "PrineRio", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var name = !string.IsNullOrEmpty(attachment.LongFileName) ? attachment.LongFileName : attachment.FileName;
            if (string.IsNullOrEmpty(name))
            {
                name = "attachment";
            }
            var filePath = Path.Combine(folder, string.Join("_", name.Split(Path.GetInvalidFileNameChars())));
            await using (var stream = File.Create(filePath))
            {
                attachment.Save(stream);
            }
            await OpenUrl(filePath);
        }
    }
}
