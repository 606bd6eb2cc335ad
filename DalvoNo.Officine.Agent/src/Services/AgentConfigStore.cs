/*
 * Keeps the latest configuration in volatile fields so other threads read the newest token without
 * locking. Once a non-null config arrives, ConfigRecue stays true, even if a later null config
 * clears the token.
 */
namespace DalvoNo.Officine.Agent.Services;

public sealed class AgentConfigStore
{
    private volatile string? _telegramBotToken;
    private volatile bool _configRecue;

    public string? TelegramBotToken => _telegramBotToken;

    public bool ConfigRecue => _configRecue;

    public void Definir(AgentConfigResponse? config)
    {
        _telegramBotToken = config?.TelegramBotToken;
        if (config is not null)
            _configRecue = true;
    }
}
