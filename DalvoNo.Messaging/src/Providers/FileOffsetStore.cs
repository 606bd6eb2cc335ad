/*
 * Keeps the Telegram polling offset as plain text in a file in the application's base directory.
 */
using DalvoNo.Messaging.Core.Interfaces;

namespace DalvoNo.Messaging.Providers;

public class FileOffsetStore : IOffsetStore
{
    private readonly string _filePath;

    public FileOffsetStore()
    {
        _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telegram_offset.txt");
    }

    public long GetLastUpdateId()
    {
        if (!File.Exists(_filePath)) 
            return 0;
        
        var text = File.ReadAllText(_filePath);
        // A missing or unparsable file yields 0, so polling restarts from the oldest unconfirmed
        // update.
        return long.TryParse(text, out long id) ? id : 0;
    }

    public void SaveLastUpdateId(long id)
    {
        File.WriteAllText(_filePath, id.ToString());
    }
}
