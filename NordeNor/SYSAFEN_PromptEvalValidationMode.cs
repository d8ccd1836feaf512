namespace NordeNor
{
    /// <summary>
    /// Chooses whether an exported spec is optional or required.
    /// </summary>
    public enum SYSAFEN_PromptEvalValidationMode
    {
        // Validates the website response; an exported spec is still dry-run when present.
        ValidateOnly = 0,

        // Requires export_strategy_spec(details.spec) in the website response.
        PersistRoundtrip = 1
    }
}
