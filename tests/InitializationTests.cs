/*
 * Exercises the mmdotnet drivers for initializations blocks. Text data moves through bound
 * TextReader and TextWriter objects with "dotnet:". Values flow through XPRMInitializationFrom and
 * XPRMInitializationTo delegates, and plain .NET arrays, lists, dictionaries and object fields
 * move with "dotnetraw:". The file also checks that a binding made on a model wins over one made
 * on the environment, and that bad names, flags or shapes end the run with a message on the error
 * stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class InitializationTests
    {
        /// <summary>
        /// Shared by the first two tests, which put a different model body around these
        /// declarations.
        /// </summary>
        const string Declarations =
            " declarations\n" +
            "  S: set of string\n  A: array(S) of real\n  L: list of integer\n" +
            "  P = record\n   name: string\n   qty: integer\n  end-record\n" +
            "  p: P\n  total: real\n" +
            " end-declarations\n";

        [Fact]
        public void TextDataThroughDotNetStreams()
        {
            using (XPRM xprm = XPRM.Init())
            {
                StringWriter results = new StringWriter();
                xprm.Bind("input", new StringReader(
                    "! data\nS: [a b 'c d']\nA: [(a) 1.5 (b) 2 ('c d') 3]\nL: [4 5 6]\np: ['bolt' 12]\n"));
                xprm.Bind("output", results);
                XPRMModel m = TestSupport.Load(xprm, "model ts\n" + Declarations +
                    " initializations from \"dotnet:input\"\n  S A L p\n end-initializations\n" +
                    " total := sum(k in S) A(k) + sum(i in L) i + p.qty\n" +
                    " initializations to \"dotnet:output\"\n  total  S as \"names\"\n end-initializations\n" +
                    "end-model\n");
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.Equal(33.5, TestSupport.Value(m, "total").AsReal());
                Assert.Equal("bolt", TestSupport.Value(m, "p").AsRecord().GetValueAsString(TestSupport.Value(m, "p").AsRecord().Fields["name"]));
                string text = results.ToString();
                Assert.Contains("total: 33.5", text);
                // "as" renames the label, so S is written under "names".
                Assert.Contains("names: ['a' 'b' 'c d']", text);
            }
        }

        [Fact]
        public void DelegatesSendAndReceiveValues()
        {
            using (XPRM xprm = XPRM.Init())
            {
                List<string> labels = new List<string>();
                // Called once for each label in the "from" block. It feeds values as a stream of
                // controls and items and returns false for any label it does not handle.
                XPRMInitializationFrom from = (XPRMInitializeContext ctx, string label, XPRMTyped type) =>
                {
                    labels.Add(label);
                    switch (label)
                    {
                        case "S":
                            ctx.Send(XPRMInitializeControl.OpenList);
                            ctx.Send("x"); ctx.Send("y");
                            ctx.Send(XPRMInitializeControl.CloseList);
                            return true;
                        case "A":
                            ctx.Send(XPRMInitializeControl.OpenList);
                            // Each array entry is sent as its bracketed index followed by its
                            // value, so x gets 2.5 and y gets 4.0.
                            ctx.Send(XPRMInitializeControl.OpenIndices); ctx.Send("x"); ctx.Send(XPRMInitializeControl.CloseIndices);
                            ctx.Send(2.5);
                            ctx.Send(XPRMInitializeControl.OpenIndices); ctx.Send("y"); ctx.Send(XPRMInitializeControl.CloseIndices);
                            ctx.Send(4.0);
                            ctx.Send(XPRMInitializeControl.CloseList);
                            return true;
                        case "p":
                            ctx.Send(XPRMInitializeControl.OpenList);
                            // Skip leaves the name field alone, so the "kept" assigned before the
                            // block survives, and qty becomes 7.
                            ctx.Send(XPRMInitializeControl.Skip); ctx.Send(7);
                            ctx.Send(XPRMInitializeControl.CloseList);
                            return true;
                    }
                    return false;
                };
                Dictionary<string, XPRMValue> received = new Dictionary<string, XPRMValue>();
                // Stores each value written to "dotnet:to" under its label.
                XPRMInitializationTo to = (string label, XPRMValue value) => { received[label] = value; return true; };
                xprm.Bind("from", from);
                xprm.Bind("to", to);
                XPRMModel m = TestSupport.Load(xprm, "model dg\n" + Declarations +
                    " p.name := \"kept\"\n" +
                    " initializations from \"dotnet:from\"\n  S A p\n end-initializations\n" +
                    " total := sum(k in S) A(k) * p.qty\n" +
                    " initializations to \"dotnet:to\"\n  total A\n end-initializations\n" +
                    "end-model\n");
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.Equal(new[] { "S", "A", "p" }, labels);
                // The total is (2.5 + 4.0) * 7 = 45.5.
                Assert.Equal(45.5, received["total"].AsReal());
                Assert.Equal(4.0, received["A"].AsArray().GetValueAsReal("y"));
                XPRMRecord p = TestSupport.Value(m, "p").AsRecord();
                Assert.Equal("kept", p.GetValueAsString(p.Fields["name"]));
            }
        }

        /// <summary>
        /// The raw driver matches these fields by the names in the labels: "items(name,qty)" reads
        /// name and qty, and "cfg.limits" reads the default { 8, 9 }.
        /// </summary>
        class Item { public string name; public int qty; }
        class Config { public int[] limits = { 8, 9 }; }
        struct Pair { public double v; }
        /// <summary>
        /// Result receives total three ways: through a plain field, through a field of the struct
        /// field pair, and through a field of the struct-valued property Both.
        /// </summary>
        class Result { public double total; public Pair pair; public Pair Both { get; set; } }

        [Fact]
        public void RawDotNetDataBothWays()
        {
            using (XPRM xprm = XPRM.Init())
            {
                // These arrays are filled by the "to" block, so their lengths must match what it
                // writes.
                double[] outv = new double[3], outd = new double[2];
                Result res = new Result();
                xprm.Bind("vals", new double[] { 1.5, 2.5, 3.5 });
                xprm.Bind("nums", new List<int> { 4, 5 });
                xprm.Bind("prices", new Dictionary<string, double> { { "u", 2.0 }, { "v", 3.0 } });
                xprm.Bind("items", new List<Item> { new Item { name = "u", qty = 10 }, new Item { name = "v", qty = 20 } });
                xprm.Bind("cfg", new Config());
                xprm.Bind("outv", outv);
                xprm.Bind("outd", outd);
                xprm.Bind("res", res);
                // Empty target for the empty dynamic array N.
                xprm.Bind("none", new double[0]);
                XPRMModel m = TestSupport.Load(xprm,
                    "model raw\n declarations\n" +
                    "  V: array(1..3) of real\n  L: list of integer\n  Lim: list of integer\n" +
                    "  Names: set of string\n  Price: array(Names) of real\n  Qty: array(Names) of integer\n" +
                    "  total: real\n  D: dynamic array(Names) of real\n  N: dynamic array(Names) of real\n" +
                    " end-declarations\n" +
                    " initializations from \"dotnetraw:\"\n" +
                    "  V as \"noindex,vals\"\n  L as \"nums\"\n  Lim as \"cfg.limits\"\n" +
                    "  Price as \"prices(Key,Value)\"\n  Qty as \"items(name,qty)\"\n" +
                    " end-initializations\n" +
                    " total := sum(n in Names) Price(n) * Qty(n) + sum(i in 1..3) V(i) + sum(i in L) i + sum(i in Lim) i\n" +
                    " forall(i in 1..3) V(i) := V(i) * 2\n D(\"v\") := 4\n" +
                    " initializations to \"dotnetraw:\"\n  V as \"noindex,outv\"\n  total as \"res.total\"\n" +
                    "  D as \"noindex,all,outd\"\n  N as \"noindex,none\"\n" +
                    "  total as \"res.pair.v\"\n  total as \"res.Both.v\"\n end-initializations\n" +
                    "end-model\n");
                // Names = {u, v} is filled from the keys. The sums are Price * Qty = 2 * 10 + 3 *
                // 20 = 80, V = 7.5, L = 4 + 5 = 9 and Lim = 8 + 9 = 17, so total = 113.5.
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.Equal(80 + 7.5 + 9 + 17, res.total);
                Assert.Equal(res.total, res.pair.v);
                Assert.Equal(res.total, res.Both.v);
                // V is doubled before it is written, so 1.5, 2.5, 3.5 become 3, 5, 7.
                Assert.Equal(new[] { 3.0, 5.0, 7.0 }, outv);
                // With "all", every position of Names is written in order. u has no entry and
                // gives 0, and v gives 4.
                Assert.Equal(new[] { 0.0, 4.0 }, outd);
            }
        }

        [Fact]
        public void ModelBindingOverridesTheGlobalOne()
        {
            using (XPRM xprm = XPRM.Init())
            {
                xprm.Bind("data", new StringReader("n: 1\n"));
                XPRMModel m = TestSupport.Load(xprm,
                    "model mb\n declarations\n  n: integer\n end-declarations\n" +
                    " initializations from \"dotnet:data\"\n  n\n end-initializations\nend-model\n");
                // The model's own binding of "data" takes precedence, so n reads 2, not 1.
                m.Bind("data", new StringReader("n: 2\n"));
                m.Run();
                Assert.Equal(2, TestSupport.Value(m, "n").AsInteger());
            }
        }

        [Theory]
        [InlineData("from \"dotnet:unbound\"\n  n\n", "has not been bound")]
        [InlineData("from \"dotnet:writer\"\n  n\n", "cannot be opened for reading")]
        [InlineData("from \"dotnetraw:bogus\"\n  n as \"vals\"\n", "Unrecognised flag")]
        [InlineData("from \"dotnetraw:\"\n  T as \"noindex,vals\"\n", "1-dimensional")]
        [InlineData("from \"dotnetraw:\"\n  V as \"keys(Key,Value)\"\n", "Error adding item to index set")]
        public void DataErrorsEndTheRunWithAMessage(string block, string message)
        {
            using (XPRM xprm = XPRM.Init())
            {
                xprm.Bind("writer", new StringWriter());
                xprm.Bind("vals", new double[] { 1, 2 });
                xprm.Bind("keys", new Dictionary<int, double> { { 7, 1.0 } });
                XPRMModel m = TestSupport.Load(xprm,
                    "model bad\n declarations\n  n: integer\n  T: array(1..2, 1..2) of real\n  V: array(1..3) of real\n" +
                    " end-declarations\n" +
                    " initializations " + block + " end-initializations\nend-model\n");
                StringWriter errors = new StringWriter();
                // Errors go to this writer so that each row's message can be searched for.
                m.SetDefaultStream(XPRMStreamType.F_ERROR, errors);
                m.Run();
                Assert.NotEqual(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.Contains(message, errors.ToString());
            }
        }

        [Fact]
        public void DelegateOutsideAnInitializationsBlockIsRefused()
        {
            using (XPRM xprm = XPRM.Init())
            {
                xprm.Bind("cb", (XPRMInitializationFrom)((c, l, t) => true));
                XPRMModel m = TestSupport.Load(xprm, "model o\nend-model\n");
                // A delegate binding can only serve an initializations block, so opening it as the
                // model's input stream throws.
                Assert.Throws<XPRMException>(() => m.SetDefaultStream(XPRMStreamType.F_INPUT, "dotnet:cb"));
            }
        }
    }
}
