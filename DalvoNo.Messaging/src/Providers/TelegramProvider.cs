/*
 * Telegram implementation of the provider contract on the Telegram.Bot client. Sends a photo with
 * a caption or a text message, optionally with inline buttons, and polls updates from just after
 * the stored offset, saving the highest id received.
 */
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Telegram.Bot.Exceptions;
using DalvoNo.Messaging.Core.Interfaces;

namespace DalvoNo.Messaging.Providers;

public class TelegramProvider : INotificationProvider
{
    public string Name => "Telegram";
    private readonly ITelegramBotClient _client;
    private readonly IOffsetStore _offsetStore;

    public TelegramProvider(string token, IOffsetStore offsetStore)
    {
        _client = new TelegramBotClient(token);
        _offsetStore = offsetStore;
    }

    public async Task SendMessageAsync(MessageRequest request)
    {
        try
        {
            InlineKeyboardMarkup? markup = null;
            if (request.Buttons?.Any() == true)
            {
                // One button per row: the key is the label and the value is the callback data sent
                // back on press.
                markup = new InlineKeyboardMarkup(
                    request.Buttons.Select(b => new[] { InlineKeyboardButton.WithCallbackData(b.Key, b.Value) })
                );
            }

            // Si on a une image (QR Code)
            if (!string.IsNullOrEmpty(request.FilePath) && System.IO.File.Exists(request.FilePath))
            {
                using var stream = System.IO.File.OpenRead(request.FilePath);
                // If the path is set but the file is missing, the text branch runs instead.
                await _client.SendPhoto(
                    chatId: request.TargetId, 
                    photo: InputFile.FromStream(stream), 
                    caption: request.Text, 
                    replyMarkup: markup
                );
            }
            else
            {
                // Sinon message texte simple
                await _client.SendMessage(
                    chatId: request.TargetId, 
                    text: request.Text, 
                    replyMarkup: markup
                );
            }
        }
        catch (RequestException r) when (r.InnerException is HttpRequestException)
        {
            // Only network failures are rewrapped; other errors propagate unchanged, and both
            // reach the manager's catch.
            throw new Exception("Impossible de contacter Telegram. Vérifiez votre connexion.");
        }
    }

    public async Task<List<ReceivedMessage>> PollMessagesAsync()
    {
        var results = new List<ReceivedMessage>();
        try 
        {
            var lastId = _offsetStore.GetLastUpdateId();
            // Offset lastId + 1 confirms every update up to lastId: a stored 500 fetches from 501.
            var updates = await _client.GetUpdates((int)lastId + 1);
            
            foreach (var update in updates)
            {
                results.Add(new ReceivedMessage 
                {
                    SenderId = update.Message?.Chat.Id.ToString() ?? update.CallbackQuery?.From.Id.ToString(),
                    Text = update.Message?.Text ?? update.CallbackQuery?.Data,
                    IsAction = update.Type == UpdateType.CallbackQuery
                });
            }

            if (updates.Any())
            {
                // Updates 501 to 503 store 503, so the next poll starts at 504.
                _offsetStore.SaveLastUpdateId(updates.Max(x => x.Id));
            }
        }
        catch (Exception) { }
        
        return results;
    }
}
