/*
 * Gives each test a fresh temp directory and Engine, with short text snippets that make the report
 * easy to assert on. Helpers build results for the main callback, plain steps, sequence calls and
 * post-action steps, and add each one under a parent id. Generate processes the pending results
 * and rewrites the report. Dispose releases the generator before it deletes the directory.
 */
using System;
using System.IO;
using JaltaVia;
using JaltaVia.Example;
using NationalInstruments.TestStand.Interop.API;

namespace JaltaVia.Tests
{
    /// <summary>
    /// One UUT of the engine's: snippets set, results fed through the example's Engine, and the
    /// temp file read back.
    /// </summary>
    public abstract class ReportTestBase : IDisposable
    {
        /// <summary>
        /// Main is added with the negated ThreadId as its parent id, and the other helpers use
        /// MainId for top-level steps.
        /// </summary>
        protected const int ThreadId = 1;
        protected const int MainId = 1;
        /// <summary>
        /// Each fixture instance gets its own unique directory, so tests do not share report files.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        protected readonly Engine E = new Engine(ThreadId);

        protected ReportTestBase()
        {
            // Index i is cast to ReportLocation, so the order of this array must follow the enum
            // order.
            string[] snippets = { "<bq>", "</bq>", "</table>", "<table>", "<list <NumSteps>>", "</list>", "<step <Index>>", "</step>", "<html>\n", "</html>\n" };
            for (int i = 0; i < snippets.Length; i++)
            {
                E.Generator.SetReportSnippet((ReportLocation)i, snippets[i]);
            }
        }

        protected string ReportPath => Path.Combine(Dir, "out", "report.html");

        /// <summary>
        /// The temp file takes the report's name with _Tmp before the extension.
        /// </summary>
        protected string TempPath => Path.Combine(Dir, "out", "report_Tmp.html");

        protected void NewUUT(bool conserveMemory = false)
        {
            E.Generator.NewUUT(E.Context, conserveMemory, ReportPath, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred);
        }

        protected void Main(bool provisional)
        {
            Step step = Engine.NewStep("MainSequence Callback", "SequenceCall", true);
            // The main callback result sits under parent -ThreadId and calls MainSequence. Its
            // section wraps content in (Main)…(/Main).
            E.Add(step, Engine.AddSequenceCall(Engine.NewResult(step, MainId, provisional), "MainSequence"), -ThreadId,
                Engine.NewSection("", "", "", ("(Main)", "(/Main)")));
        }

        protected void Step(int id, string name, int parentId, int blockLevel = 0, string callbackName = "SequenceCall")
        {
            Step step = Engine.NewStep(name);
            PropertyObject result = Engine.NewResult(step, id);
            // The block level lets a caller nest a step in its section.
            result.SetValNumber("TS.Blocklevel", 0, blockLevel);
            E.Add(step, result, parentId, Engine.NewSection("", name, ""), callbackName);
        }

        /// <summary>
        /// A sequence call step whose row reads name:status, calling the sequence Sub.
        /// </summary>
        protected PropertyObject Call(int id, string name, int parentId, bool provisional, string status = "Done")
        {
            Step step = Engine.NewStep(name, "SequenceCall", true);
            PropertyObject result = Engine.AddSequenceCall(Engine.NewResult(step, id, provisional), "Sub");
            // The row text is name:status, and (Sub) and (/Sub) wrap the subsequence's content.
            E.Add(step, result, parentId, Engine.NewSection(name + ":" + status, "", "", ("(Sub)", "(/Sub)")));
            return result;
        }

        /// <summary>
        /// A step P with a post action, whose results go in its subsection 0.
        /// </summary>
        protected void PostActionStep(int id, bool provisional)
        {
            Step step = Engine.NewStep("P");
            PropertyObject result = Engine.NewResult(step, id, provisional);
            // A TS.PostAction object on the result is what ties later PostAction callback results
            // to this step.
            result.SetPropertyObject("TS.PostAction", 0, new PropertyObject());
            E.Add(step, result, MainId, Engine.NewSection("P", "", "", ("(Post)", "(/Post)")));
        }

        /// <summary>
        /// Returns the count from ProcessResults and then writes the report with fixed header and
        /// footer lines.
        /// </summary>
        protected float Generate()
        {
            float count = E.ProcessResults();
            E.GenerateReport("[header]\n", "[footer]\n");
            return count;
        }

        protected static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the temp file be read while the generator may still hold it
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        protected string SaveReport(bool append)
        {
            E.Generator.SaveReport(E.Context.Report, ReportPath, append, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred);
            return File.ReadAllText(ReportPath);
        }

        public void Dispose()
        {
            // The generator is disposed first, so its temp file is handled before the directory
            // tree is removed.
            E.Generator.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
