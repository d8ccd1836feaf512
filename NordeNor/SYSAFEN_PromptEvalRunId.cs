/*
 * Builds sortable run ids from the UTC time to the second, an underscore, and eight hex GUID
 * characters.
 */
using System;

namespace NordeNor;

public static class SYSAFEN_PromptEvalRunId
{
    public static string NewRunId()
    {
        var ts = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"{ts}_{suffix}";
    }
}
