/*
 * Tests for solving linear programs through the Mosel .NET wrapper and reading results back from
 * .NET. A model that uses mmxprs is loaded and run, and then the problem status, objective,
 * variable solutions, reduced costs and constraint activity, slack and duals are checked. Other
 * tests cover infeasible and unbounded problems, a problem changed after its solve, separate
 * mpproblem instances that keep their own solutions, and exporting a problem to an LP file.
 * Switching with SelectProblem changes what ProblemStatus, ObjectiveValue and the solution values
 * report, until SelectMainProblem switches back.
 */
using System.IO;
using System.Linq;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class SolveTests
    {
        /// <summary>
        /// Maximizing 5x + 4y under 6x + 4y &lt;= 24 and x + 2y &lt;= 6 gives x = 3, y = 1.5 and
        /// objective 15 + 6 = 21, with both constraints binding. AVAIL1 is a parameter, so the
        /// right-hand side of r1 can be changed between runs.
        /// </summary>
        internal const string Production =
            "model prod\n" +
            " uses \"mmxprs\"\n" +
            " parameters\n  AVAIL1 = 24\n end-parameters\n" +
            " declarations\n" +
            "  P: set of string\n  R: set of string\n" +
            "  profit: array(P) of real\n  use: array(R, P) of real\n  avail: array(R) of real\n" +
            "  make: array(P) of mpvar\n  Cap: array(R) of linctr\n" +
            " end-declarations\n" +
            " P := {\"x\", \"y\"}\n R := {\"r1\", \"r2\"}\n" +
            " profit(\"x\") := 5\n profit(\"y\") := 4\n" +
            " use(\"r1\", \"x\") := 6\n use(\"r1\", \"y\") := 4\n use(\"r2\", \"x\") := 1\n use(\"r2\", \"y\") := 2\n" +
            " avail(\"r1\") := AVAIL1\n avail(\"r2\") := 6\n" +
            " forall(r in R) Cap(r) := sum(p in P) use(r, p) * make(p) <= avail(r)\n" +
            " maximize(sum(p in P) profit(p) * make(p))\n" +
            " writeln(getobjval)\n" +
            "end-model\n";

        [Fact]
        public void SolvesAndReadsTheSolution()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Production);
                Assert.Equal("21\n", TestSupport.Run(m));
                Assert.Equal(XPRMProblemStatus.PB_OPTIMAL, m.ProblemStatus);
                Assert.True(m.SolutionAvailable);
                Assert.True(m.ProblemIsValid);
                Assert.Equal(21, m.ObjectiveValue, 6);
                // Array entries are looked up by their string index, and each entry is converted
                // to the type it holds before its solution values are read.
                XPRMArray make = TestSupport.Value(m, "make").AsArray();
                Assert.Equal(3, make.GetValue("x").AsMPVar().Solution, 6);
                Assert.Equal(1.5, make.GetValue("y").AsMPVar().Solution, 6);
                Assert.Equal(0, make.GetValue("x").AsMPVar().ReducedCost, 6);
                XPRMArray cap = TestSupport.Value(m, "Cap").AsArray();
                XPRMLinCtr r1 = cap.GetValue("r1").AsLinCtr(), r2 = cap.GetValue("r2").AsLinCtr();
                Assert.Equal(24, r1.Activity, 6);
                Assert.Equal(0, r1.Slack, 6);
                // Both constraints bind at the optimum, and their duals solve 6a + b = 5 and 4a +
                // 2b = 4, giving a = 0.75 for r1 and b = 0.5 for r2.
                Assert.Equal(0.75, r1.Dual, 6);
                Assert.Equal(0.5, r2.Dual, 6);
                Assert.NotEqual(r1.Number, r2.Number);

                string lp = Path.Combine(TestSupport.TempDir(), "prob.lp");
                // The exported LP text must contain the right-hand side 24 of constraint r1.
                m.ExportProblem("", lp);
                string text = File.ReadAllText(lp);
                Assert.Contains("24", text);
                m.SelectMainProblem();

                m.Reset();
                // With AVAIL1 = 30, solving 6x + 4y = 30 and x + 2y = 6 gives x = 4.5, y = 0.75
                // and objective 22.5 + 3 = 25.5. The make array fetched before Reset still reports
                // the new solution.
                m.SetExecParam("AVAIL1", 30);
                m.Run();
                Assert.Equal(25.5, m.ObjectiveValue, 6);
                Assert.Equal(4.5, make.GetValue("x").AsMPVar().Solution, 6);
            }
        }

        [Theory]
        [InlineData("x >= 5\n x <= 3\n minimize(x)\n", XPRMProblemStatus.PB_INFEASIBLE)]
        [InlineData("x >= 1\n maximize(x)\n", XPRMProblemStatus.PB_UNBOUNDED)]
        public void InfeasibleAndUnboundedProblems(string body, XPRMProblemStatus status)
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model bad\n uses \"mmxprs\"\n declarations\n  x: mpvar\n end-declarations\n " + body + "end-model\n");
                m.Run();
                Assert.Equal(status, m.ProblemStatus);
            }
        }

        [Fact]
        public void ConstraintAfterTheSolveInvalidatesTheProblem()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model later\n uses \"mmxprs\"\n declarations\n  x: mpvar\n end-declarations\n" +
                    " x <= 4\n maximize(x)\n x <= 2\nend-model\n");
                m.Run();
                Assert.Equal(4, m.ObjectiveValue, 6);
                Assert.False(m.ProblemIsValid);
            }
        }

        [Fact]
        public void ProblemInstancesKeepTheirOwnSolution()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model two\n uses \"mmxprs\", \"mmsystem\"\n declarations\n  x, y: mpvar\n  P, Q: mpproblem\n" +
                    "  t: text\n end-declarations\n x + y <= 4\n x + 3*y <= 6\n maximize(2*x + 3*y)\n" +
                    " with P do\n  x + y >= 3\n  y >= 1\n  minimize(x + 2*y)\n end-do\n" +
                    " with Q do\n  x >= 5\n  x <= 3\n  minimize(x)\n end-do\nend-model\n");
                m.Run();
                XPRMMPVar x = TestSupport.Value(m, "x").AsMPVar(), y = TestSupport.Value(m, "y").AsMPVar();
                Assert.Equal(XPRMProblemStatus.PB_OPTIMAL, m.ProblemStatus);
                // The main problem x + y <= 4, x + 3y <= 6 with objective 2x + 3y reaches 9 at x =
                // 3, y = 1.
                Assert.Equal(9, m.ObjectiveValue, 6);
                Assert.Contains("P", m.Identifiers.Cast<XPRMIdentifier>().Select(i => i.Name));

                XPRMProblem p = (XPRMProblem)m.FindIdentifier("P");
                // After SelectProblem the same x and y objects report P's solution, not the main
                // one.
                m.SelectProblem(p);
                Assert.Equal(XPRMProblemStatus.PB_OPTIMAL, m.ProblemStatus);
                Assert.Equal(4, m.ObjectiveValue, 6);
                Assert.Equal(2, x.Solution, 6);
                Assert.Equal(1, y.Solution, 6);
                string lp = Path.Combine(TestSupport.TempDir(), "p.lp");
                m.ExportProblem("", lp);
                Assert.Contains(">= 3", File.ReadAllText(lp));
                Assert.DoesNotContain("<= 6", File.ReadAllText(lp));

                m.SelectProblem((XPRMProblem)m.FindIdentifier("Q"));
                Assert.Equal(XPRMProblemStatus.PB_INFEASIBLE, m.ProblemStatus);
                // SelectMainProblem brings back the main problem's status and its solution x = 3,
                // objective 9.
                m.SelectMainProblem();
                Assert.Equal(XPRMProblemStatus.PB_OPTIMAL, m.ProblemStatus);
                Assert.Equal(3, x.Solution, 6);
                Assert.Equal(9, m.ObjectiveValue, 6);

                string[] comps = { "mpproblem", "mpproblem.mmxprs" };
                // A problem's components are listed by name, both on the identifier and on its
                // expanded type, and the mmxprs part is itself marked as a problem type.
                Assert.Equal(comps, p.Components.Cast<XPRMNativeType>().Select(c => c.Name));
                XPRMUserType pt = (XPRMUserType)m.ExpandType(p.TypeCode);
                Assert.True(pt.IsProblem);
                Assert.Equal(comps, pt.Components.Cast<XPRMNativeType>().Select(c => c.Name));
                Assert.True(((XPRMNativeType)xprm.FindModule("mmxprs").Types["mpproblem.mmxprs"]).IsProblem);

                XPRMException e = Assert.Throws<XPRMException>(
                    () => m.SelectProblem(TestSupport.Value(m, "t").AsExternal()));
                Assert.Equal("Failed to select problem", e.Message);
            }
        }

        [Fact]
        public void ExportWithoutAProblemFails()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, "model none\nend-model\n");
                m.Run();
                XPRMException e = Assert.Throws<XPRMException>(
                    () => m.ExportProblem("", Path.Combine(TestSupport.TempDir(), "p.lp")));
                Assert.Contains("no problem", e.Message);
            }
        }
    }
}
