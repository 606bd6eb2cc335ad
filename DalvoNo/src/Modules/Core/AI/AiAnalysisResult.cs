/*
 * Result of parsing an AI reply: the value, the raw JSON and any error text.
 */
namespace DalvoNo.Modules.Core.AI;

public sealed record AiAnalysisResult<T>(T Parsed, string RawJson, string ParseError)
{
    public bool IsSuccess => Parsed != null && ParseError == null;
}
