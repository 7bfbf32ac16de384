/*
 * Serializes any object to UTF-8 JSON in a .tmp file, flushes it to disk, then moves it into
 * place.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace VikingRevival;

public static class Storage
{
    public static void Save(string path, object data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));

        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        if (File.Exists(path))
        {
            // An existing file is swapped out atomically and kept as .bak.
            File.Replace(path + ".tmp", path, path + ".bak");
            return;
        }

        File.Move(path + ".tmp", path);
    }
}
