// Does the engine's part for one UUT: sets the report snippets, starts the UUT, feeds its results
// in on-the-fly batches with a report update after each, then saves the report and prints what
// the library computed. Usage: example <report path>
using System;
using System.IO;
using JaltaVia;
using JaltaVia.Example;
using NationalInstruments.TestStand.Interop.API;

// Exactly one argument is required. Otherwise the exit code is 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example <report path>");
    return 1;
}
// Resolved once against the current directory, so NewUUT and SaveReport get the same absolute
// path.
string reportPath = Path.GetFullPath(args[0]);
const string Header = "<h1>UUT Report</h1>\n";
const string Footer = "<p>End of UUT Report</p>\n";

Engine engine = new Engine(1);
OTFRptGenerator generator = engine.Generator;
// The two blockquote snippets mark each rise and fall of the block level. The table pair written
// before and after such a change keeps each blockquote outside an open table.
generator.SetReportSnippet(ReportLocation.BlockLevelIncrease, "<blockquote>\n");
generator.SetReportSnippet(ReportLocation.BlockLevelDecrease, "</blockquote>\n");
generator.SetReportSnippet(ReportLocation.BeforeBlockLevelChanges, "</table>\n");
generator.SetReportSnippet(ReportLocation.AfterBlockLevelChanges, "<table>\n");
// The library puts a step count in place of <NumSteps>.
generator.SetReportSnippet(ReportLocation.BeforeSequenceResultsStart, "<p>Steps: <NumSteps></p>\n");
generator.SetReportSnippet(ReportLocation.AfterSequenceResultsEnd, "<p>End of steps</p>\n");
generator.SetReportSnippet(ReportLocation.BeforeStepResult, "<!-- step <Index> -->\n");
generator.SetReportSnippet(ReportLocation.AfterStepResult, "<!-- end of step -->\n");
generator.SetReportSnippet(ReportLocation.ReportStart, "<html><body>\n");
generator.SetReportSnippet(ReportLocation.ReportEnd, "</body></html>\n");

// Must come before the first batch. From here on, every call reports errors into the same engine
// fields.
generator.NewUUT(engine.Context, false, reportPath, ref engine.ErrorMessage, ref engine.ErrorCode, ref engine.ErrorOccurred);

// The provisional MainSequence result, whose subsection 0 holds the sequence's header and footer.
Step mainStep = Engine.NewStep("MainSequence Callback", "SequenceCall", true);
// A local function, so that each batch gets its own section object for the provisional and the
// final MainSequence result.
ReportSection MainSequenceSection() => Engine.NewSection("", "", "", ("<h2>MainSequence</h2>\n", "<p>End of MainSequence</p>\n"));
// TS.Id 10 is the parent id all MainSequence steps below use. -1 marks it as having no parent.
engine.Add(mainStep, Engine.AddSequenceCall(Engine.NewResult(mainStep, 10, true), "MainSequence"), -1, MainSequenceSection());
engine.ProcessResults();
engine.GenerateReport(Header, Footer);

// Three steps of MainSequence, the second one inside a block.
string[] names = { "Power Up", "Measure Voltage", "Check Current" };
for (int i = 0; i < names.Length; i++)
{
    Step step = Engine.NewStep(names[i]);
    PropertyObject result = Engine.NewResult(step, 11 + i);
    // Only the second step (i == 1) is at block level 1. Ids run 11, 12, 13.
    result.SetValNumber("TS.Blocklevel", 0, i == 1 ? 1 : 0);
    engine.Add(step, result, 10, Engine.NewSection("", "<tr><td>" + names[i] + "</td><td>Passed</td></tr>\n", ""));
}
engine.ProcessResults();
engine.GenerateReport(Header, Footer);

// A sequence call, first as its provisional result, then a failing step under it.
Step callStep = Engine.NewStep("Run Self Test", "SequenceCall", true);
// The same call is reported twice with different headers: "Running" for its provisional result and
// "Failed" for its final one.
ReportSection CallSection(string status) => Engine.NewSection("<tr><td>Run Self Test</td><td>" + status + "</td></tr>\n", "", "",
    ("<h3>SelfTest</h3>\n", "<p>End of SelfTest</p>\n"));
// Provisional result with TS.Id 14, which the failing step below names as its parent.
engine.Add(callStep, Engine.AddSequenceCall(Engine.NewResult(callStep, 14, true), "SelfTest"), 10, CallSection("Running"));
engine.ProcessResults();
engine.GenerateReport(Header, Footer);

Step failingStep = Engine.NewStep("Check Memory", sequenceName: "SelfTest");
PropertyObject failingResult = Engine.NewResult(failingStep, 15);
// This flag on the step and on the call's final result is what the critical failure stack printed
// at the end is drawn from.
failingResult.SetValBoolean("TS.StepCausedSequenceFailure", 0, true);
engine.Add(failingStep, failingResult, 14, Engine.NewSection("", "<tr><td>Check Memory</td><td>Failed</td></tr>\n", ""));
engine.ProcessResults();
engine.GenerateReport(Header, Footer);

// The call's final result.
PropertyObject callResult = Engine.AddSequenceCall(Engine.NewResult(callStep, 14), "SelfTest");
callResult.SetValBoolean("TS.StepCausedSequenceFailure", 0, true);
engine.Add(callStep, callResult, 10, CallSection("Failed"));
// GetChildResultsMask must run while the result is still pending, before ProcessResults clears the
// batch. mask[0] belongs to the single pending result and holds ReportSectionReportOptions flags.
int[] mask = new int[0];
generator.GetChildResultsMask(engine.PendingResults(), ref mask, ref engine.ErrorMessage, ref engine.ErrorCode, ref engine.ErrorOccurred);
Console.WriteLine("Child results mask of the call's final result: " + mask[0]);
engine.ProcessResults();
engine.GenerateReport(Header, Footer);

// The final MainSequence result.
engine.Add(mainStep, Engine.AddSequenceCall(Engine.NewResult(mainStep, 10), "MainSequence"), -1, MainSequenceSection());
// Only this last batch's return value is kept. The earlier ProcessResults returns are dropped.
float count = engine.ProcessResults();
engine.GenerateReport(Header, Footer);

// Saved after the final GenerateReport. The generator is disposed only once no more calls follow.
generator.SaveReport(engine.Context.Report, reportPath, true, ref engine.ErrorMessage, ref engine.ErrorCode, ref engine.ErrorOccurred);
generator.Dispose();

Console.WriteLine("Results counted: " + count);
Console.WriteLine("Critical failure stack:");
// Each element is a container with the sequence file, sequence, step name and result id.
for (int i = 0; i < engine.CriticalFailureStack.GetNumElements(); i++)
{
    PropertyObject entry = engine.CriticalFailureStack.GetPropertyObjectByOffset(i, 0);
    Console.WriteLine("  " + entry.GetValString("SequenceFileName") + " / " + entry.GetValString("SequenceName") + " / "
        + entry.GetValString("StepName") + " / result " + entry.GetValNumber("ResultId"));
}
// The error fields hold whatever the calls above left there. Any error also makes the exit code 1.
if (engine.ErrorOccurred)
{
    Console.WriteLine("Error " + engine.ErrorCode + ": " + engine.ErrorMessage);
}
Console.WriteLine("Report saved to " + engine.Context.Report.Location);
return engine.ErrorOccurred ? 1 : 0;
