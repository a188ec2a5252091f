/*
 * Checks ProEvidenceAssistant.Answer, which writes a text reply to a question. It draws on a
 * diagnosis, extra findings, live cards and, when given, an upgrade plan. The shared diagnosis
 * comes from Diagnose with an empty complaint and one GPU card at 90 °C, so it holds the
 * running-hot finding.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class EvidenceAssistantTests
{
    static readonly LiveMetricCard[] Live = [Make.Card("gpu-temperature", 90)];
    static readonly RootCauseResult Diagnosis = ProAnalysisEngine.Diagnose("", [], Live);

    [Fact]
    public void ATemperatureQuestionIsAnsweredFromTheFindingsAndLiveReadings()
    {
        // This finding has the same title as the one already in the diagnosis. The answer is
        // expected to list it once.
        var extra = Make.Finding("Graphics card running hot", ProFindingKind.Thermal, DiagnosticLevel.Attention);

        var answer = new ProEvidenceAssistant().Answer("Why does it get so hot?", Diagnosis, [extra], Live);

        // Line endings are normalised first, so the check works with either newline style.
        Assert.Contains("On temperatures, RigCheck Pro found:\n• Graphics card running hot: Graphics card running hot. What to do: Act on it.", answer.ReplaceLineEndings("\n"));
        Assert.Single(answer.Split("• Graphics card running hot").Skip(1));
        Assert.Contains("Live readings: gpu-temperature now 90 °C, peak 90 °C.", answer);
        // Every answer ends with the note that nothing was uploaded, followed by a newline.
        Assert.EndsWith("Nothing was uploaded." + Environment.NewLine, answer);
    }

    [Theory]
    [InlineData("Is my SSD full?", "Nothing in the current evidence points to a problem with storage. Run Storage Life", "Live readings")]
    [InlineData("Is an upgrade worth it?", "Upgrade advice for Gaming:", "Nothing in the current evidence")]
    [InlineData("Tell me everything", "The most important thing RigCheck Pro found: Graphics card running hot.", "Live readings")]
    public void EachTopicAnswersFromItsOwnEvidence(string question, string expected, string absent)
    {
        // A one-item RAM plan. Only the upgrade question should draw on it. A storage question
        // with no storage finding suggests Storage Life, and a general question leads with the top
        // finding.
        var plan = new UpgradePlan("Gaming", [new UpgradePlanItem(1, "RAM", "Worth upgrading", "8 GB found.", "Fewer stutters.")]);

        var answer = new ProEvidenceAssistant().Answer(question, Diagnosis, [], Live, plan);

        Assert.Contains(expected, answer);
        Assert.DoesNotContain(absent, answer);
    }
}
