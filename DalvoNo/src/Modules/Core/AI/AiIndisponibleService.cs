/*
 * IAIService for a machine whose AI proxy is not configured. Both analysis methods throw
 * InvalidOperationException at call time with one fixed message, instead of returning a faulted
 * task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Core.AI;

public sealed class AiIndisponibleService : IAIService
{
    private const string Message = "Service IA indisponible sur ce poste : proxy IA non configuré (activation requise).";

    public Task<string> AnalyzeInvoiceAsync(string prompt, List<byte[]> imagesBytes, string operation = null)
        => throw new InvalidOperationException(Message);

    public Task<AiAnalysisResult<T>> AnalyzeInvoiceAsync<T>(string prompt, List<byte[]> imagesBytes, string operation = null)
        => throw new InvalidOperationException(Message);
}
