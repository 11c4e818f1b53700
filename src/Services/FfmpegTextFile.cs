/*
 * Writes text as UTF-8 without a byte order mark to a temporary file next to the target, then
 * moves it over the target.
 */
using System.Text;
using System.IO;
using System.Threading;

namespace TVChannelStudio.App.Services;

internal static class FfmpegTextFile
{
    public static void Write(string path, string text)
    {
        // A GUID in the name keeps concurrent writers to the same path from sharing a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Empty text is written as a single space.
            File.WriteAllText(temp, text.Length == 0 ? " " : text, new UTF8Encoding(false));
            // Antivirus, search indexing, or a previous Process.Start handle can
            // make the rename briefly fail. Retry only real file-sharing races.
            for (var attempt = 0; ; attempt++)
            {
                // Win32 codes 32 and 33 are sharing and lock violations. Attempts 0 to 4 sleep 8
                // ms and retry, and a sixth failure propagates.
                try { File.Move(temp, path, overwrite: true); return; }
                catch (IOException exception) when (((exception.HResult & 0xFFFF) is 32 or 33) && attempt < 5)
                {
                    Thread.Sleep(8);
                }
            }
        }
        finally { File.Delete(temp); }
    }
}
