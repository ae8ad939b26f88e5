/*
 * Checks reading model data from .NET after a run. One model declares a constant, sets, a range,
 * static and dynamic arrays, a list, records, a text and scalars. The first test reads each of
 * them back through the typed wrappers and checks values, flags and identifier classes. A second
 * test checks that bad names, indices and type names raise XPRMException. A third edits a memblk
 * from a debugger callback while the model is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The expected values come from this model: every A(k) gets getsize(S) * 1.5 = 4.5 before
        /// A("b") is overwritten with 2.25. T(k, j) = j * 10, so T("c", 3) = 30, while T("a", 2) is
        /// then set to 7. i = C + 1 = 11. D gets only "c", and E's index set Z is never filled.
        /// </summary>
        internal const string Source =
            "model data\n" +
            " uses \"mmsystem\"\n" +
            " declarations\n" +
            "  C = 10\n" +
            "  S: set of string\n" +
            "  R: range\n" +
            "  A: array(S) of real\n" +
            "  T: array(S, 1..3) of integer\n" +
            "  D: dynamic array(S) of string\n" +
            "  Z: set of string\n  E: dynamic array(Z) of real\n" +
            "  L: list of integer\n" +
            "  P = record\n   name: string\n   qty: integer\n  end-record\n" +
            "  p: P\n" +
            "  PA: array(1..2) of P\n" +
            "  t: text\n" +
            "  i: integer\n  r: real\n  s: string\n  b: boolean\n" +
            " end-declarations\n" +
            " S := {\"a\", \"b\", \"c\"}\n" +
            " R := 1..4\n finalize(R)\n" +
            " forall(k in S) A(k) := getsize(S) * 1.5\n" +
            " A(\"b\") := 2.25\n" +
            " forall(k in S, j in 1..3) T(k, j) := j * 10\n" +
            " T(\"a\", 2) := 7\n" +
            " D(\"c\") := \"only c\"\n" +
            " L += [3, 1, 2]\n" +
            " p.name := \"bolt\"\n p.qty := 12\n" +
            " PA(2).qty := 5\n" +
            " t := \"some text\"\n" +
            " i := C + 1\n r := 0.5\n s := \"str\"\n b := true\n" +
            "end-model\n";

        [Fact]
        public void ReadsEveryStructureAfterARun()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Source);
                // Every assignment in Source happens at run time, so values are read only after
                // Run.
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);

                Assert.Equal(11, TestSupport.Value(m, "i").AsInteger());
                Assert.Equal(0.5, TestSupport.Value(m, "r").AsReal());
                Assert.Equal("str", TestSupport.Value(m, "s").AsString());
                Assert.True(TestSupport.Value(m, "b").AsBoolean());
                // C is declared with "=", so it is found as an XPRMConstant, yet it still reads as
                // the integer 10.
                Assert.IsAssignableFrom<XPRMConstant>(m.FindIdentifier("C"));
                Assert.Equal(10, TestSupport.Value(m, "C").AsInteger());

                XPRMSet S = TestSupport.Value(m, "S").AsSet();
                Assert.Equal(3, S.Size);
                Assert.Equal(new[] { "a", "b", "c" }, S.GetValuesAsStrings());
                // GetIndex and GetAsString must round-trip, so the index of "b" maps back to "b".
                Assert.Equal("b", S.GetAsString(S.GetIndex("b")));
                // S is filled at run time and so counts as dynamic and not fixed, while R was
                // finalized and counts as a fixed range.
                Assert.False(S.IsRange);
                Assert.True(S.IsDynamic);
                Assert.False(S.IsFixed);
                XPRMSet R = TestSupport.Value(m, "R").AsSet();
                Assert.True(R.IsRange);
                Assert.True(R.IsFixed);
                Assert.False(R.IsDynamic);
                Assert.Equal(new[] { 1, 2, 3, 4 }, R.GetValuesAsIntegers());

                XPRMArray A = TestSupport.Value(m, "A").AsArray();
                Assert.Equal(1, A.Dim);
                Assert.False(A.IsDynamic);
                Assert.Equal(2.25, A.GetValueAsReal("b"));
                Assert.Equal(4.5, A.GetValueAsReal("c"));
                // Indices holds one tuple for each of the 3 elements of S.
                Assert.Equal(3, A.Indices.Count);

                XPRMArray T = TestSupport.Value(m, "T").AsArray();
                Assert.Equal(2, T.Dim);
                Assert.Equal(7, T.GetValueAsInteger("a", 2));
                Assert.Equal(30, T.GetValueAsInteger("c", 3));
                Assert.Equal(new[] { "a", "b", "c" }, T.IndexSets[0].GetValuesAsStrings());

                XPRMArray D = TestSupport.Value(m, "D").AsArray();
                Assert.True(D.IsDynamic);
                // TEIndices lists only entries that were assigned, which is the single "c" entry,
                // while Indices still yields all 3 tuples of S.
                Assert.Single(D.TEIndices.Cast<int[]>());
                Assert.Equal(3, D.Indices.Count);
                Assert.Equal("only c", D.GetValueAsString("c"));
                // ToString prints the name and only the defined entries.
                Assert.Equal("D=[(c)=only c]", D.ToString());
                XPRMArray E = TestSupport.Value(m, "E").AsArray();
                // Z is never filled, so E has neither index tuples nor defined entries.
                Assert.Empty(E.Indices);
                Assert.Empty(E.TEIndices);

                XPRMList L = TestSupport.Value(m, "L").AsList();
                Assert.Equal("list", m.FindIdentifier("L").StructName);
                // The list keeps insertion order, 3, 1, 2, and is not sorted.
                Assert.Equal(new[] { 3, 1, 2 }, L.Cast<XPRMValue>().Select(v => v.AsInteger()).ToArray());

                XPRMRecord p = TestSupport.Value(m, "p").AsRecord();
                // ExpandType turns the record's type code into the user type P, whose Fields give
                // the field handles the GetValueAs calls need.
                XPRMUserType P = (XPRMUserType)m.ExpandType(p.Type);
                Assert.Equal("P", P.Name);
                Assert.Equal("bolt", p.GetValueAsString(P.Fields["name"]));
                Assert.Equal(12, p.GetValueAsInteger(P.Fields["qty"]));
                // Only PA(2).qty was set. The field handle comes from the record itself, not from
                // P.
                XPRMRecord pa2 = TestSupport.Value(m, "PA").AsArray().GetValue(2).AsRecord();
                Assert.Equal(5, pa2.GetValueAsInteger(pa2.Fields["qty"]));

                Assert.Equal("t=some text", TestSupport.Value(m, "t").AsExternal().ToString());

                // Maps each identifier name to its runtime class so the loop below can check
                // presence and the asserts can check kind.
                Dictionary<string, Type> kinds = new Dictionary<string, Type>();
                foreach (XPRMIdentifier id in m.Identifiers)
                    kinds[id.Name] = id.GetType();
                foreach (string name in new[] { "C", "S", "R", "A", "T", "D", "L", "p", "PA", "t", "i", "r", "s", "b" })
                    Assert.True(kinds.ContainsKey(name), name);
                Assert.True(typeof(XPRMArray).IsAssignableFrom(kinds["T"]));
                Assert.True(typeof(XPRMSet).IsAssignableFrom(kinds["S"]));
                Assert.True(typeof(XPRMList).IsAssignableFrom(kinds["L"]));
                Assert.True(typeof(XPRMRecord).IsAssignableFrom(kinds["p"]));
                Assert.Equal(XPRMVarType.INT, m.FindTypeCode("integer"));
            }
        }

        [Fact]
        public void MistakesGiveTheLibrarysExceptions()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Source);
                m.Run();
                // An unknown name throws, with "Unknown ident" in the message, instead of
                // returning null.
                XPRMException unknown = Assert.Throws<XPRMException>(() => m.FindIdentifier("nosuch"));
                Assert.Contains("Unknown ident", unknown.Message);
                XPRMArray T = TestSupport.Value(m, "T").AsArray();
                // "z" is not in S. Giving one index to the 2-dimensional T throws, and so does an
                // index of a type that is neither string nor number.
                Assert.Throws<XPRMException>(() => T.GetValue("z", 1));
                Assert.Throws<XPRMException>(() => T.GetValue("a"));
                Assert.Throws<XPRMException>(() => T.GetValue(new object(), 1));
                Assert.Throws<XPRMException>(() => m.FindTypeCode("nosuchtype"));
            }
        }

        /// <summary>
        /// Runs the next action at each breakpoint, then continues.
        /// </summary>
        class OnBreak : XPRMDebugger
        {
            /// <summary>
            /// The queue is consumed one action per stop, in order. Dequeue on an empty queue
            /// throws InvalidOperationException, so the queue needs one action for each expected
            /// stop.
            /// </summary>
            internal Queue<Action> Actions = new Queue<Action>();

            public XPRMLocation Debug(XPRMRunResult vmstat, XPRMLocation loc)
            {
                Actions.Dequeue()();
                return XPRMLocation.DBG_CONT;
            }
        }

        [Fact]
        public void MemoryBlockIsWrittenAndRefreshedDuringARun()
        {
            const string source =
                "model mem\n" +                   // 1
                " declarations\n" +               // 2
                "  B: memblk\n" +                 // 3
                " end-declarations\n" +           // 4
                " B := \"abc\"\n" +               // 5
                " writeln(B)\n" +                 // 6
                " B := \"longer text\"\n" +       // 7
                " writeln(B)\n" +                 // 8
                "end-model\n";
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, source);
                OnBreak onBreak = new OnBreak();
                m.Debugger = onBreak;
                m.SetBreakpoint(DebugTests.At(m, 6));
                m.SetBreakpoint(DebugTests.At(m, 8));
                XPRMMemBlock B = null;
                onBreak.Actions.Enqueue(() => { B = (XPRMMemBlock)m.FindIdentifier("B"); B.Value[0] = (byte)'x'; B.Update(); });
                onBreak.Actions.Enqueue(() => B.Refresh());
                Assert.Equal("xbc\nlonger text\n", TestSupport.Run(m));
                Assert.Equal("longer text", Encoding.UTF8.GetString(B.Value));

                XPRMMemBlock after = (XPRMMemBlock)m.FindIdentifier("B");
                Assert.Equal(Encoding.UTF8.GetBytes("longer text"), after.Value);
                // The reported size is the byte length of "longer text", which is 11.
                Assert.Equal("B=Memory block - size 11 bytes.", after.ToString());
                Assert.Contains(m.Identifiers.Cast<XPRMIdentifier>(), id => id is XPRMMemBlock && id.Name == "B");
            }
        }
    }
}
