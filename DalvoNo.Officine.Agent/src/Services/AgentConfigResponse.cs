/*
 * Agent configuration reply holding one optional Telegram bot token.
 */
namespace DalvoNo.Officine.Agent.Services;

public record AgentConfigResponse(string? TelegramBotToken);
