/*
 * Record of one prompt-eval test outcome: its folder, final attempt, built spec, pipeline result
 * and counts.
 */
namespace NordeNor;

public sealed record SYSAFEN_PromptEvalTestExecutionResult(
    string TestName,
    string TestFolder,
    bool PreflightOk,
    int Attempt,
    string? SpecJson,
    SYSAFEN_SpecPipelineResult? Pipeline,
    string? PreflightErrorCode,
    string? PreflightErrorMessage,
    int CanonicalizationCount,
    int AutoRepairCount);
