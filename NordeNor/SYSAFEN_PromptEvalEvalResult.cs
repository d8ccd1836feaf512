/*
 * Holds one test's outcome, where Pass is true exactly when no check name was recorded as failed.
 */
using System.Collections.Generic;

namespace NordeNor;

public sealed record SYSAFEN_PromptEvalEvalResult(
    bool Pass,
    IReadOnlyList<string> FailedChecks);
