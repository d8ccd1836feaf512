/*
 * Turns the command-line token array into a NordeNorArgs object. Parse walks the tokens from left
 * to right. Flag options set booleans, and value options take the following token through
 * RequireNextValue. Any property that no token sets keeps its initializer default. A missing or
 * empty option value, or an unrecognised validation mode, throws ArgumentException. An unknown
 * token only writes to stderr and turns on ShowHelp, so the caller decides what to do with a bad
 * command line, typically printing GetHelpText.
 */
using System;

namespace NordeNor;

public sealed class NordeNorArgs
{
    /// <summary>
    /// These are relative defaults. The discovery and run-directory code resolve them with
    /// Path.GetFullPath, so they depend on the process working directory.
    /// </summary>
    public string SuiteDirectory { get; private set; } = "prompt-evals/tests";
    public string OutputDirectory { get; private set; } = "prompt-evals/runs";
    public string? SingleTestName { get; private set; }
    /// <summary>
    /// Parse accepts any non-empty string here without checking it against the modes listed in the
    /// help text.
    /// </summary>
    public string PipelineMode { get; private set; } = "intent";

    /// <summary>
    /// These stay null unless their option is given, because this class reads no environment
    /// variables.
    /// </summary>
    public string? WebsiteAiChatUrl { get; private set; }
    public string? WebsiteSchema { get; private set; }
    public string? WebsiteTestBypassKey { get; private set; }

    public SYSAFEN_PromptEvalValidationMode ValidationMode { get; private set; } = SYSAFEN_PromptEvalValidationMode.ValidateOnly;
    public bool ListTests { get; private set; }
    public bool ShowHelp { get; private set; }

    /// <summary>
    /// A repeated option overwrites the earlier one, so the last occurrence wins. For example,
    /// "--out a --out b" leaves OutputDirectory as "b".
    /// </summary>
    public static NordeNorArgs Parse(string[] args)
    {
        var parsed = new NordeNorArgs();

        for (var i = 0; i < args.Length; i++)
        {
            // Null and whitespace-only tokens are skipped. Trimming lets " --list " match.
            var arg = (args[i] ?? string.Empty).Trim();
            if (arg.Length == 0)
            {
                continue;
            }

            // Matching is case-sensitive, so "--LIST" falls to the default branch.
            switch (arg)
            {
                case "--help":
                case "-h":
                    parsed.ShowHelp = true;
                    break;
                case "--list":
                    parsed.ListTests = true;
                    break;
                case "--suite":
                    parsed.SuiteDirectory = RequireNextValue(args, ref i, "--suite");
                    break;
                case "--out":
                    parsed.OutputDirectory = RequireNextValue(args, ref i, "--out");
                    break;
                case "--test":
                    parsed.SingleTestName = RequireNextValue(args, ref i, "--test");
                    break;
                case "--pipeline":
                    parsed.PipelineMode = RequireNextValue(args, ref i, "--pipeline");
                    break;
                case "--website-url":
                    parsed.WebsiteAiChatUrl = RequireNextValue(args, ref i, "--website-url");
                    break;
                case "--website-schema":
                    parsed.WebsiteSchema = RequireNextValue(args, ref i, "--website-schema");
                    break;
                case "--website-bypass-key":
                    parsed.WebsiteTestBypassKey = RequireNextValue(args, ref i, "--website-bypass-key");
                    break;
                case "--validation-mode":
                    parsed.ValidationMode = ParseValidationMode(RequireNextValue(args, ref i, "--validation-mode"));
                    break;
                // An unknown token does not stop parsing, so later valid options are still
                // applied.
                default:
                    Console.Error.WriteLine($"Unknown argument: {arg}");
                    parsed.ShowHelp = true;
                    break;
            }
        }

        return parsed;
    }

    public static string GetHelpText()
    {
        return
            "SYSAFEN Prompt Eval Runner\r\n\r\n" +
            "Usage:\r\n" +
            "  dotnet run --project NordeNor -- [--pipeline <intent|website>] [--validation-mode <validate_only|persist_roundtrip>] [--suite <dir>] [--out <dir>] [--test <name>] [--list]\r\n\r\n" +
            "Args:\r\n" +
            "  --pipeline <mode>     intent (default) or website\r\n" +
            "  --validation-mode <mode>  validate_only (default) or persist_roundtrip\r\n" +
            "  --suite <dir>   Directory containing test case files (default: prompt-evals/tests)\r\n" +
            "  --out <dir>     Output directory for runs (default: prompt-evals/runs)\r\n" +
            "  --test <name>   Run a single test by test_name\r\n" +
            "  --list          List discovered tests\r\n" +
            "  --help|-h       Show help\r\n\r\n" +
            "Website pipeline args:\r\n" +
            "  --website-url <url>          Base URL to ai_chat.php?action=chat (default: env SYSAFEN_WEBSITE_AI_CHAT_URL or http://localhost/sysafen_dev_edit/ai_chat.php?action=chat)\r\n" +
            "  --website-schema <schema>    DB schema name (default: env SYSAFEN_WEBSITE_SCHEMA or 'user_demo')\r\n" +
            "  --website-bypass-key <key>   Sends header X-SYSAFEN-Test-Bypass (default: env SYSAFEN_WEBSITE_TEST_BYPASS_KEY)";
    }

    /// <summary>
    /// The index is passed by ref so that the loop's own increment then moves past the consumed
    /// value. With ["--out","x","--list"], i goes from 0 to 1 here, "x" is returned, and the loop
    /// continues at 2. A following flag is taken as the value, so "--out --list" sets
    /// OutputDirectory to "--list".
    /// </summary>
    private static string RequireNextValue(string[] args, ref int index, string argName)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {argName}.");
        }

        index++;

        var value = (args[index] ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new ArgumentException($"Empty value for {argName}.");
        }

        return value;
    }

    /// <summary>
    /// Matching is case-insensitive and accepts short aliases, so "Persist" maps to
    /// PersistRoundtrip. The empty branch cannot be reached from Parse, because RequireNextValue
    /// already rejects empty values.
    /// </summary>
    private static SYSAFEN_PromptEvalValidationMode ParseValidationMode(string raw)
    {
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return SYSAFEN_PromptEvalValidationMode.ValidateOnly;
        }

        return normalized switch
        {
            "validate_only" => SYSAFEN_PromptEvalValidationMode.ValidateOnly,
            "validate" => SYSAFEN_PromptEvalValidationMode.ValidateOnly,
            "persist_roundtrip" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            "persist" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            "roundtrip" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            _ => throw new ArgumentException($"Invalid --validation-mode '{raw}'. Expected: validate_only|persist_roundtrip.")
        };
    }
}
