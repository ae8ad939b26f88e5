using System.IO;
using Mosel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mosel.Tests
{
    /// <summary>
    /// Compiles a model from source text, with its output captured in a StringWriter.
    /// </summary>
    internal static class TestSupport
    {
        internal static XPRMModel Load(XPRM xprm, string source)
        {
            return xprm.CompileAndLoad(new StringReader(source));
        }

        internal static string Run(XPRMModel model)
        {
            StringWriter output = new StringWriter();
            model.SetDefaultStream(XPRMStreamType.F_OUTPUT, output);
            model.Run();
            return output.ToString();
        }

        /// <summary>
        /// The value of a model's identifier.
        /// </summary>
        internal static XPRMValue Value(XPRMModel model, string name)
        {
            return (XPRMValue)model.FindIdentifier(name);
        }

        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "moseltests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
