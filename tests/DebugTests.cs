/*
 * Drives the Mosel debugger over a small model whose source lines are numbered in trailing
 * comments. Debugged loads the model, attaches a Script and sets one breakpoint found through At.
 * The Script records the line of every stop and answers each stop from its list of callbacks. The
 * tests check which lines stop under continue, step, next, run-to-location and stop answers, and
 * that bad locations are refused.
 */
using System;
using System.Collections.Generic;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class DebugTests
    {
        /// <summary>
        /// The loop adds 1 three times and bump adds 10, so with k starting at 0 the output is
        /// "bump 13" then "done 13".
        /// </summary>
        const string Source =
            "model dbg\n" +                      // 1
            " declarations\n" +                  // 2
            "  k: integer\n" +                   // 3
            " end-declarations\n" +              // 4
            " procedure bump(n: integer)\n" +    // 5
            "  k := k + n\n" +                   // 6
            "  writeln(\"bump \", k)\n" +        // 7
            " end-procedure\n" +                 // 8
            " forall(i in 1..3) do\n" +          // 9
            "  k := k + 1\n" +                   // 10
            " end-do\n" +                        // 11
            " bump(10)\n" +                      // 12
            " writeln(\"done \", k)\n" +         // 13
            "end-model\n";                       // 14

        /// <summary>
        /// Answers each stop with the next function of the script and records the lines.
        /// </summary>
        class Script : XPRMDebugger
        {
            internal List<int> Lines = new List<int>();
            internal List<Func<XPRMLocation, XPRMLocation>> Answers = new List<Func<XPRMLocation, XPRMLocation>>();

            public XPRMLocation Debug(XPRMRunResult vmstat, XPRMLocation loc)
            {
                Lines.Add(loc.Line);
                // The nth stop uses Answers[n - 1]. With one answer, the first stop is scripted
                // and every later stop simply continues.
                return Lines.Count <= Answers.Count ? Answers[Lines.Count - 1](loc) : XPRMLocation.DBG_CONT;
            }
        }

        /// <summary>
        /// Scans statement indices 1 to LastLineIndex and returns the first location on the given
        /// source line. If no statement lies on that line, it throws.
        /// </summary>
        internal static XPRMLocation At(XPRMModel m, int line)
        {
            for (int i = 1; i <= m.LastLineIndex; i++)
                if (m.GetLocation(i).Line == line)
                    return m.GetLocation(i);
            throw new InvalidOperationException("no statement on line " + line);
        }

        static (XPRMModel, Script) Debugged(XPRM xprm, int breakLine)
        {
            XPRMModel m = TestSupport.Load(xprm, Source);
            Script script = new Script();
            m.Debugger = script;
            m.SetBreakpoint(At(m, breakLine));
            return (m, script);
        }

        [Fact]
        public void BreakpointStopsOncePerLoopTurn()
        {
            using (XPRM xprm = XPRM.Init())
            {
                var (m, script) = Debugged(xprm, 10);
                Assert.Equal("bump 13\ndone 13\n", TestSupport.Run(m));
                Assert.Equal(new[] { 10, 10, 10 }, script.Lines);
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.False(string.IsNullOrEmpty(At(m, 10).FileName));

                m.ClearAllBreakpoints();
                script.Lines.Clear();
                // After the breakpoints are cleared and the model is reset, a second run must make
                // no stops. Lines is emptied first so earlier stops are not counted.
                m.Reset();
                TestSupport.Run(m);
                Assert.Empty(script.Lines);
            }
        }

        [Fact]
        public void StepEntersAndNextStepsOver()
        {
            using (XPRM xprm = XPRM.Init())
            {
                var (m, script) = Debugged(xprm, 12);
                XPRMLocation caller = null;
                script.Answers.Add(l => XPRMLocation.DBG_STEP);
                script.Answers.Add(l => { caller = m.SetStackFrame(1); return XPRMLocation.DBG_NEXT; });
                script.Answers.Add(l => XPRMLocation.DBG_CONT);
                TestSupport.Run(m);
                Assert.Equal(new[] { 12, 6, 7 }, script.Lines);
                Assert.Equal(12, caller.Line);

                var (m2, script2) = Debugged(xprm, 12);
                script2.Answers.Add(l => XPRMLocation.DBG_NEXT);
                TestSupport.Run(m2);
                Assert.Equal(new[] { 12, 13 }, script2.Lines);
            }
        }

        [Fact]
        public void RunToALocationAndStop()
        {
            using (XPRM xprm = XPRM.Init())
            {
                var (m, script) = Debugged(xprm, 10);
                script.Answers.Add(l => { m.ClearBreakpoint(At(m, 10)); return At(m, 13); });
                TestSupport.Run(m);
                Assert.Equal(new[] { 10, 13 }, script.Lines);

                var (m2, script2) = Debugged(xprm, 10);
                script2.Answers.Add(l => XPRMLocation.DBG_STOP);
                // STOP at the first loop turn ends the run before any writeln, so the output is
                // empty and the status is RT_STOP.
                Assert.Equal("", TestSupport.Run(m2));
                Assert.Equal(XPRMRunResult.RT_STOP, m2.ExecStatus);
            }
        }

        [Fact]
        public void BadLocationsAreRefused()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Source), other = TestSupport.Load(xprm, Source);
                // A location from another model, an index past LastLineIndex, and index 0 must
                // each throw XPRMException.
                Assert.Throws<XPRMException>(() => m.SetBreakpoint(other.GetLocation(1)));
                Assert.Throws<XPRMException>(() => m.GetLocation(m.LastLineIndex + 1));
                Assert.Throws<XPRMException>(() => m.SetBreakpoint(m.GetLocation(0)));
            }
        }
    }
}
