/*
 * Tests for compiling, loading, running and redirecting the I/O of Mosel models through the .NET
 * wrapper. Each test opens its own XPRM instance with XPRM.Init inside a using block, so every
 * model it creates belongs to an instance that is disposed when the block ends. The shared Source
 * model is compiled in CompileTests and reused by LoadTests and RunTests. With its default N of 3
 * it prints "sq=10" and ends with exit code 3. Run-time parameters, stream bindings and callbacks
 * are set on the instance or the model before Run, and checked afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class CompileTests
    {
        /// <summary>
        /// Its name, version and exit code are asserted by the other test classes. Keep sq := N * N
        /// + 1 in step with the expected outputs: N=3 gives 10 and N=5 gives 26.
        /// </summary>
        internal const string Source =
            "model \"Sample\"\n" +
            "  version 1.2.3\n" +
            "  parameters\n" +
            "    N = 3\n" +
            "  end-parameters\n" +
            "  declarations\n" +
            "    sq: integer\n" +
            "  end-declarations\n" +
            "  sq := N * N + 1\n" +
            "  writeln(\"sq=\", sq)\n" +
            "  exit(3)\n" +
            "end-model\n";

        [Fact]
        public void CompilesFromFilesReadersAndStreams()
        {
            string dir = TestSupport.TempDir();
            string src = Path.Combine(dir, "m.mos");
            File.WriteAllText(src, Source);
            using (XPRM xprm = XPRM.Init())
            {
                // The one-argument overload writes m.bim next to the source, which the next
                // assertion checks.
                xprm.Compile(src);
                Assert.True(File.Exists(Path.Combine(dir, "m.bim")));

                string dest = Path.Combine(dir, "other.bim");
                // Here the destination path and a user comment are given explicitly; a non-empty
                // file shows the compile wrote to it.
                xprm.Compile("", src, dest, "my comment");
                Assert.True(new FileInfo(dest).Length > 0);

                MemoryStream fromReader = new MemoryStream();
                // A TextReader source with a Stream destination keeps the compiled output in
                // memory, so its length is the only check.
                xprm.Compile("", new StringReader(Source), fromReader);
                Assert.True(fromReader.Length > 0);

                MemoryStream fromStream = new MemoryStream();
                // The same source as UTF-8 bytes in a Stream must compile just as the reader form
                // does.
                xprm.Compile("", new MemoryStream(Encoding.UTF8.GetBytes(Source)), fromStream);
                Assert.True(fromStream.Length > 0);

                MemoryStream fromFile = new MemoryStream();
                // A file source with a stream destination and a comment covers the remaining
                // overload.
                xprm.Compile("", src, fromFile, "c");
                Assert.True(fromFile.Length > 0);
            }
        }

        /// <summary>
        /// Every inline source places its fault on its second line, so "(2)" in the captured error
        /// text shows the line number is reported.
        /// </summary>
        [Theory]
        [InlineData("model m\n  x := := 1\nend-model\n", XPRMCompileErrorCode.PARSING_FAILED)]
        [InlineData("model m\n  writeln(undeclared)\nend-model\n", XPRMCompileErrorCode.COMPILATION_FAILED)]
        [InlineData("model m\n  uses \"nosuchmodule\"\nend-model\n", XPRMCompileErrorCode.COMPILATION_FAILED)]
        public void ErrorsGiveTheirCodeAndDetailsOnTheErrorStream(string source, XPRMCompileErrorCode code)
        {
            using (XPRM xprm = XPRM.Init())
            {
                StringWriter errors = new StringWriter();
                // Error text is captured through a StringWriter set as the instance-wide error
                // stream, since the compile fails before any model exists.
                xprm.SetDefaultStream(XPRMStreamType.F_ERROR, errors);
                XPRMCompileException e = Assert.Throws<XPRMCompileException>(
                    () => xprm.Compile("", new StringReader(source), new MemoryStream()));
                Assert.Equal(code, e.GetErrorCode());
                Assert.Contains("(2)", errors.ToString());
                // The error stream is reset while the instance is still alive, after the
                // StringWriter has been read.
                xprm.SetDefaultStream(XPRMStreamType.F_ERROR, "");
            }
        }

        [Fact]
        public void UnwritableOutputFails()
        {
            string dir = TestSupport.TempDir();
            string src = Path.Combine(dir, "m.mos");
            File.WriteAllText(src, Source);
            using (XPRM xprm = XPRM.Init())
            {
                XPRMCompileException e = Assert.Throws<XPRMCompileException>(
                    () => xprm.Compile("", src, Path.Combine(dir, "no/such/dir/m.bim")));
                Assert.Equal(XPRMCompileErrorCode.WRITING_BIM_FAILED, e.GetErrorCode());
            }
        }
    }

    public class LoadTests
    {
        [Fact]
        public void LoadedModelReportsItsProperties()
        {
            string dir = TestSupport.TempDir();
            string src = Path.Combine(dir, "m.mos");
            File.WriteAllText(src, CompileTests.Source);
            using (XPRM xprm = XPRM.Init())
            {
                // The comment "user text" is stored in the compiled file and read back below as
                // UserComment.
                xprm.Compile("", src, Path.Combine(dir, "m.bim"), "user text");
                // Name and version come from the model header in Source, "Sample" and 1.2.3.
                XPRMModel m = xprm.LoadModel(Path.Combine(dir, "m.bim"));
                Assert.Equal("Sample", m.Name);
                Assert.Equal("1.2.3", m.Version.ToString());
                Assert.Equal("user text", m.UserComment);
                // Only the calendar day is compared, because the compile happened moments earlier.
                Assert.Equal(DateTime.Now.Date, m.Date.Date);
                Assert.True(m.Size > 0);
                Assert.True(m.IsLoaded);
                XPRMModel m2 = xprm.CompileAndLoad(src);
                // Each load gets its own Number, even when it comes from the same source.
                Assert.NotEqual(m.Number, m2.Number);
                XPRMModel m3 = xprm.CompileAndLoad(new StringReader(CompileTests.Source));
                Assert.Equal("Sample", m3.Name);
                // Disposing a model unloads it, while the XPRM instance stays open.
                m.Dispose();
                Assert.False(m.IsLoaded);
            }
        }

        [Fact]
        public void TextFileIsNotAModel()
        {
            string dir = TestSupport.TempDir();
            string file = Path.Combine(dir, "notes.txt");
            File.WriteAllText(file, "just some text\n");
            using (XPRM xprm = XPRM.Init())
            {
                // A plain text file is not a compiled model, so loading it throws the general
                // XPRMException.
                Assert.Throws<XPRMException>(() => xprm.LoadModel(file));
            }
        }
    }

    public class RunTests
    {
        [Fact]
        public void RunsWithExecutionParameters()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, CompileTests.Source);
                // With N set to 5 the model prints 5*5+1 = 26, and exit(3) sets ExitCode to 3
                // while ExecStatus stays RT_OK.
                m.SetExecParam("N", 5);
                Assert.Equal("sq=26\n", TestSupport.Run(m));
                Assert.Equal(3, m.ExitCode);
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.False(m.IsRunning);
                // Reset clears the execution parameters, so the next run goes back to the default
                // N of 3 and prints 10.
                m.Reset();
                Assert.Equal("", m.ExecParams);
                Assert.Equal("sq=10\n", TestSupport.Run(m));
            }
        }

        [Fact]
        public void ParameterValuesMayHoldQuotesAndEquals()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model p\n parameters\n  A = 1\n  S = \"x\"\n  T = \"y\"\n  R = 0.0\n end-parameters\n" +
                    " writeln(A, \"|\", S, \"|\", T, \"|\", R)\nend-model\n");
                m.SetExecParam("A", 7);
                // The value "a=b" holds an equals sign and "it's" a single quote, and both must
                // reach the model unchanged.
                m.SetExecParam("S", "a=b");
                m.SetExecParam("T", "it's");
                CultureInfo culture = CultureInfo.CurrentCulture;
                // Under de-DE the current culture writes 2.5 with a comma, so the expected "2.5"
                // shows the value is formatted independently of culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    m.SetExecParam("R", 2.5);
                }
                finally
                {
                    // The culture is restored in finally, so a failing call cannot leave later
                    // code on this thread running under de-DE.
                    CultureInfo.CurrentCulture = culture;
                }
                Assert.Equal("7|a=b|it's|2.5\n", TestSupport.Run(m));
            }
        }

        /// <summary>
        /// ExecParams lists name='value' pairs joined by commas, with each value being the
        /// lower-cased name. The case "MAXN N" removing N shows that only the exact name is taken
        /// out, not a name that merely ends with it.
        /// </summary>
        [Theory]
        [InlineData("A S T", "A", "S='s',T='t'")]
        [InlineData("A S T", "S", "A='a',T='t'")]
        [InlineData("A S T", "T", "A='a',S='s'")]
        [InlineData("A", "A", "")]
        [InlineData("MAXN N", "N", "MAXN='maxn'")]
        public void ResetExecParamRemovesOneEntry(string names, string name, string rest)
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, "model p\nend-model\n");
                foreach (string n in names.Split(' '))
                    m.SetExecParam(n, n.ToLower());
                m.ResetExecParam(name);
                Assert.Equal(rest, m.ExecParams);
            }
        }

        [Fact]
        public void DivisionByZeroIsARunTimeError()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model z\n declarations\n  a: integer\n end-declarations\n a := 0\n writeln(10 div a)\nend-model\n");
                StringWriter errors = new StringWriter();
                // Here the error stream is set on the model itself, not the instance, so it
                // applies to this model's run only.
                m.SetDefaultStream(XPRMStreamType.F_ERROR, errors);
                // Division by zero does not throw from Run. The failure appears only in ExecStatus
                // and on the error stream.
                m.Run();
                Assert.NotEqual(XPRMRunResult.RT_OK, m.ExecStatus);
                Assert.NotEqual("", errors.ToString());
            }
        }

        [Fact]
        public void StopFromAnotherThreadEndsALongLoop()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model loop\n declarations\n  k: integer\n end-declarations\n" +
                    " forall(i in 1..100000000) k := k + 1\nend-model\n");
                Thread t = new Thread(() => m.Run());
                t.Start();
                // Waits up to 200 × 10 ms = 2 s for the worker thread to start the run before
                // asserting it is running.
                for (int i = 0; i < 200 && !m.IsRunning; i++) Thread.Sleep(10);
                Assert.True(m.IsRunning);
                m.Stop();
                // Join must succeed within 10 s, showing Stop ended the loop early with status
                // RT_STOP.
                Assert.True(t.Join(10000));
                Assert.Equal(XPRMRunResult.RT_STOP, m.ExecStatus);
            }
        }
    }

    public class StreamTests
    {
        [Fact]
        public void OutputAndInputGoThroughDotNet()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model io\n declarations\n  s: string\n end-declarations\n" +
                    " readln(s)\n writeln(\"got \", s)\nend-model\n");
                // The model reads only one line, so "rest" stays unread and the non-ASCII "é" must
                // come through intact.
                m.SetDefaultStream(XPRMStreamType.F_INPUT, new StringReader("héllo\nrest\n"));
                Assert.Equal("got héllo\n", TestSupport.Run(m));

                StringWriter global = new StringWriter();
                // A stream set on the instance applies to m2, which sets no output stream of its
                // own.
                xprm.SetDefaultStream(XPRMStreamType.F_OUTPUT, global);
                XPRMModel m2 = TestSupport.Load(xprm, "model g\n writeln(\"to global\")\nend-model\n");
                m2.Run();
                Assert.Equal("to global\n", global.ToString());
                xprm.SetDefaultStream(XPRMStreamType.F_OUTPUT, "");
            }
        }

        [Fact]
        public void IOCallbacksReceiveOutputAndGiveInput()
        {
            using (XPRM xprm = XPRM.Init())
            {
                StringBuilder text = new StringBuilder();
                XPRMModel seen = null;
                // The returned string names the callback and is passed to SetDefaultStream in
                // place of a file name. The output callback records the model it was given, so the
                // test can check it is the running model.
                string outcb = xprm.CreateIOCallback((XPRMModel model, object o, string line) => { seen = model; text.Append(line); });
                byte[] input = Encoding.UTF8.GetBytes("42\n");
                int pos = 0;
                // Each call hands out at most max bytes from input and moves pos forward. Once the
                // input is used up it returns an empty array.
                string incb = xprm.CreateIOCallback((XPRMModel model, object o, uint max) =>
                {
                    int n = Math.Min((int)max, input.Length - pos);
                    byte[] chunk = new byte[n];
                    Array.Copy(input, pos, chunk, 0, n);
                    pos += n;
                    return chunk;
                });
                XPRMModel m = TestSupport.Load(xprm,
                    "model cb\n declarations\n  k: integer\n end-declarations\n readln(k)\n writeln(k * 2)\nend-model\n");
                m.SetDefaultStream(XPRMStreamType.F_OUTPUT, outcb);
                m.SetDefaultStream(XPRMStreamType.F_INPUT, incb);
                m.Run();
                // The callback supplies 42, and the model writes 42 * 2 = 84 through the output
                // callback.
                Assert.Equal("84\n", text.ToString());
                Assert.Same(m, seen);
                // Both callbacks are destroyed once the run is over.
                xprm.DestroyIOCallback(outcb);
                xprm.DestroyIOCallback(incb);
            }
        }

        [Fact]
        public void BoundStreamsAreDotNetFiles()
        {
            using (XPRM xprm = XPRM.Init())
            {
                MemoryStream data = new MemoryStream();
                // Bind registers the MemoryStream under the name "out", which the model reaches as
                // the file "dotnet:out".
                xprm.Bind("out", data);
                XPRMModel m = TestSupport.Load(xprm,
                    "model b\n declarations\n  A: array(1..2) of integer\n end-declarations\n" +
                    " A(1) := 5\n A(2) := 6\n" +
                    " initializations to \"dotnet:out\"\n  A\n end-initializations\nend-model\n");
                m.Run();
                Assert.Equal(XPRMRunResult.RT_OK, m.ExecStatus);
                string written = Encoding.UTF8.GetString(data.ToArray());
                // The initializations block writes array A to the bound stream, so its label "A:"
                // appears in the bytes.
                Assert.Contains("A:", written);
                xprm.Unbind("out");
            }
        }

        [Fact]
        public void StopFromAStreamCallback()
        {
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm,
                    "model s\n forall(i in 1..1000000) writeln(i)\nend-model\n");
                int lines = 0;
                string cb = xprm.CreateIOCallback((XPRMModel model, object o, string line) =>
                {
                    // Stop is called from inside the output callback on the third line, while Run
                    // is still in progress.
                    if (++lines == 3) model.Stop();
                });
                m.SetDefaultStream(XPRMStreamType.F_OUTPUT, cb);
                m.Run();
                Assert.Equal(XPRMRunResult.RT_STOP, m.ExecStatus);
                // The loop would print a million lines, so fewer than 100 shows the run ended soon
                // after Stop.
                Assert.True(lines < 100);
            }
        }
    }
}
