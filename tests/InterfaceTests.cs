/*
 * Checks what can be read about a compiled model and about loaded modules. For the model, this
 * means parameters after an override, overloaded procedures and their signatures, annotations,
 * dependencies, requirements, and type names. For modules, it covers constants, types and
 * procedures, reference counts that follow the models using them, manual and automatic unloading,
 * and the I/O drivers that mmdotnet provides. Unknown names raise XPRMNotFoundException, or
 * XPRMException when a load fails.
 */
using System.Collections.Generic;
using System.Linq;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class InterfaceTests
    {
        internal const string Source =
            "model iface\n" +
            " uses \"mmsystem\", \"mmxprs\"\n" +
            " !@doc.title Interface sample\n" +
            " parameters\n  N = 4\n  NAME = \"first\"\n  RATE = 0.25\n  ON = true\n end-parameters\n" +
            " requirements\n  needed: integer\n end-requirements\n" +
            " declarations\n" +
            "  !@doc.descr the total\n" +
            "  !@doc.unit kg\n" +
            "  total: integer\n" +
            " end-declarations\n" +
            " procedure show(a: integer)\n  writeln(a)\n end-procedure\n" +
            " procedure show(a: integer, s: string)\n  writeln(s, a)\n end-procedure\n" +
            " function twice(x: real): real\n  returned := 2 * x\n end-function\n" +
            " total := N\n show(total)\nend-model\n";

        [Fact]
        public void ModelInterfaceIsInspected()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Source);
                // N is overridden to 9 before the run, and the parameters list must report 9
                // instead of the default 4.
                m.SetExecParam("N", 9);
                m.Run();

                Dictionary<string, XPRMParameter> pars = m.Parameters.Cast<XPRMParameter>().ToDictionary(p => p.Name);
                Assert.Equal(9, pars["N"].Value.AsInteger());
                Assert.Equal(XPRMVarType.INT, pars["N"].TypeCode);
                Assert.Equal("first", pars["NAME"].Value.AsString());
                Assert.Equal(0.25, pars["RATE"].Value.AsReal());
                Assert.True(pars["ON"].Value.AsBoolean());
                Assert.True(pars["N"].IsReadable && pars["N"].IsWriteable);

                XPRMProcedure show = (XPRMProcedure)m.FindIdentifier("show");
                // FindIdentifier returns one overload and Next the other, in no fixed order, so
                // counts and signatures are compared after sorting. After the second overload,
                // Next gives null.
                XPRMProcedure other = show.Next();
                Assert.NotNull(other);
                Assert.Equal(new[] { 1, 2 }, new[] { show.NbParameters, other.NbParameters }.OrderBy(n => n).ToArray());
                Assert.Null(other.Next());
                // "i" is the signature of one integer argument, and "is" is integer then string.
                Assert.Equal(new[] { "i", "is" }, new[] { show.ParameterTypes, other.ParameterTypes }.OrderBy(t => t).ToArray());
                XPRMLocation at = (show.NbParameters == 1 ? show : other).FindLocation();
                Assert.Equal(19, at.Line);
                XPRMProcedure twice = (XPRMProcedure)m.FindIdentifier("twice");
                Assert.Equal(1, twice.NbParameters);
                Assert.Equal("real", twice.TypeName);
                Assert.Equal("function", twice.StructName);

                // The annotations of total whose names start with "doc."; calling with only a
                // prefix returns the model-level ones, such as doc.title.
                XPRMAnnotations forTotal = m.GetAnnotations("total", "doc.");
                Assert.Equal("the total", forTotal["doc.descr"].Value);
                Assert.Equal("kg", forTotal["doc.unit"].Value);
                Assert.Equal("Interface sample", m.GetAnnotations("doc.")["doc.title"].Value);
                Assert.Contains("total", m.AnnotatedIdentifiers.Cast<XPRMIdentifier>().Select(i => i.Name));

                Dictionary<string, XPRMDependency> deps = m.dependencies().Cast<XPRMDependency>().ToDictionary(d => d.Name);
                Assert.True(deps.ContainsKey("mmsystem") && deps.ContainsKey("mmxprs"));
                // The dependency must report the same version as the loaded mmxprs module.
                Assert.Equal(xprm.FindModule("mmxprs").Version.ToString(), deps["mmxprs"].Version.ToString());
                Assert.Contains("needed", m.requirements().Cast<XPRMNamed>().Select(r => r.Name));

                Assert.Equal("integer", m.GetTypeName(XPRMVarType.INT));
                Assert.Equal("integer", m.ExpandType(XPRMVarType.INT).TypeName);
            }
        }

        [Fact]
        public void UnknownModelParameterIsNotFound()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, Source);
                // An unknown name in the Parameters indexer throws rather than returning null.
                Assert.Throws<XPRMNotFoundException>(() => m.Parameters["nosuch"]);
            }
        }
    }

    public class ModuleTests
    {
        [Fact]
        public void ModulesAreLoadedAndInspected()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModule sys = xprm.LoadModule("mmsystem");
                Assert.Equal("mmsystem", sys.Name);
                XPRMModule xprs = xprm.LoadModule("mmxprs");
                List<string> names = xprm.Modules.Cast<XPRMModule>().Select(x => x.Name).ToList();
                Assert.Contains("mmsystem", names);
                Assert.Contains("mmxprs", names);
                // mmdotnet is loaded as well, without an explicit LoadModule here.
                Assert.Contains("mmdotnet", names);

                // M_PI must match pi to 12 decimal places.
                Assert.Equal(3.141592653589793, ((XPRMConstant)sys.Constants["M_PI"]).AsReal(), 12);
                XPRMNativeType text = (XPRMNativeType)sys.Types["text"];
                Assert.True(text.HasToString && text.HasFromString);
                Assert.False(text.IsProblem);
                XPRMProcedure strlen = (XPRMProcedure)sys.Procedures["strlen"];
                Assert.Equal(1, strlen.NbParameters);
                Assert.Equal("s", strlen.ParameterTypes);
                Assert.Equal("function", strlen.StructName);
                Assert.Contains("maximize", xprs.Procedures.Cast<XPRMProcedure>().Select(p => p.Name));

                XPRMModel m = TestSupport.Load(xprm,
                    "model fmt\n uses \"mmsystem\"\n realfmt := \"%.2f\"\n writeln(1.5)\nend-model\n");
                Assert.Equal("1.50\n", TestSupport.Run(m));
                // Reference counts follow the models that use the module: 1 for m, 2 after m2
                // loads, and back to 1 when m2 is disposed.
                Assert.Equal(1, sys.NumberOfReferences);
                XPRMModel m2 = TestSupport.Load(xprm, "model two\n uses \"mmsystem\"\nend-model\n");
                Assert.Equal(2, sys.NumberOfReferences);
                m2.Dispose();
                Assert.Equal(1, sys.NumberOfReferences);
                XPRMParameter realfmt = sys.Parameters["realfmt"];
                // A module parameter holds a value per model, so reading it needs the model. The
                // Value property without a model throws.
                Assert.Equal("%.2f", realfmt.GetValue(m).AsString());
                Assert.Throws<XPRMException>(() => realfmt.Value);

                Assert.Equal(new[] { "dotnet", "dotnetraw" },
                    xprm.FindModule("mmdotnet").IODrivers.Cast<XPRMIODriver>().Select(d => d.Name).OrderBy(n => n).ToArray());
                Assert.Contains("dotnet", xprm.IODrivers.Cast<XPRMIODriver>().Select(d => d.Name));
            }
        }

        [Fact]
        public void UnusedModulesAreUnloaded()
        {
            using (XPRM xprm = XPRM.Init())
            {
                const string source = "model used\n uses \"mmxprs\"\nend-model\n";
                xprm.SetAutoUnloadModules(false);
                TestSupport.Load(xprm, source).Dispose();
                // With auto-unload off, disposing the only user leaves mmxprs loaded with 0
                // references until FlushModules drops it.
                Assert.Equal(0, xprm.FindModule("mmxprs").NumberOfReferences);
                xprm.FlushModules();
                Assert.Throws<XPRMNotFoundException>(() => xprm.FindModule("mmxprs"));

                xprm.SetAutoUnloadModules(true);
                XPRMModel m = TestSupport.Load(xprm, source);
                xprm.FindModule("mmxprs");
                // With auto-unload on, disposing the last user unloads mmxprs at once. A later
                // load brings it back, and the model still runs.
                m.Dispose();
                Assert.Throws<XPRMNotFoundException>(() => xprm.FindModule("mmxprs"));
                m = TestSupport.Load(xprm, source);
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
            }
        }

        [Fact]
        public void UnknownModulesAreRefused()
        {
            using (XPRM xprm = XPRM.Init())
            {
                Assert.Throws<XPRMNotFoundException>(() => xprm.FindModule("nosuchmodule"));
                XPRMException e = Assert.Throws<XPRMException>(() => xprm.LoadModule("nosuchmodule"));
                // A failed load throws the general XPRMException, not the not-found subtype that
                // FindModule uses.
                Assert.IsNotType<XPRMNotFoundException>(e);
            }
        }
    }
}
