/*
 * Runs SYSAFEN_PromptEvalEvaluator on one test case whose checks mix numbers and strings against a
 * run result. It expects exactly the failing checks, listed in the order the checks are written.
 */
using System.Text.Json;
using NordeNor;

namespace NordeNor.Tests;

public class PromptEvalEvaluatorTests
{
    [Fact]
    public void EveryFailingCheckIsNamedInOrder()
    {
        // Traces: must_preflight_ok "false" matches PreflightOk false. max_auto_repairs 0 fails on
        // 1 repair. max_canonicalizations "1" allows 1. " spy" fails against QQQ. One indicator
        // meets min_indicators 1. One trigger is short of min_triggers 2.
        var testCase = JsonSerializer.Deserialize<SYSAFEN_PromptEvalTestCase>(
            """{"test_name":"t","prompt":"p","checks":{"must_preflight_ok":"false","max_auto_repairs":0,"max_canonicalizations":"1","must_match_symbol":" spy","min_indicators":1,"min_triggers":2}}""")!;
        var execution = new SYSAFEN_PromptEvalTestExecutionResult(
            "t", "t", PreflightOk: false, Attempt: 2,
            SpecJson: """{"strategy":{"symbol":"QQQ"},"indicators":[{}],"triggers":[{}]}""",
            Pipeline: null, PreflightErrorCode: "X", PreflightErrorMessage: "x", CanonicalizationCount: 1, AutoRepairCount: 1);

        var result = new SYSAFEN_PromptEvalEvaluator().Evaluate(testCase, execution);

        Assert.False(result.Pass);
        Assert.Equal(new[] { "max_auto_repairs", "must_match_symbol", "min_triggers" }, result.FailedChecks);
    }
}
