/*
 * Tests the console program by calling its entry point in-process and capturing what it prints to
 * the console. Each test works on copies of the sample web.config in a temporary directory. It
 * runs the program with "-web.config", a path and a connection string, then checks the exit code,
 * the printed message and the file's contents afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace TelroNo.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The config elements live in this default namespace, so XPath must map it to a prefix; an
        /// unprefixed XPath name matches only elements with no namespace.
        /// </summary>
        const string Ns = "http://schemas.microsoft.com/.NetConfiguration/v2.0";
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own directory, and Dispose
        /// deletes it with everything in it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Runs the program's own entry point and returns its exit code and what it printed.
        static (int Code, string Output) Run(params string[] args)
        {
            MethodInfo main = Assembly.Load("TelroNo").EntryPoint;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The tuple's parts are evaluated left to right, so the captured text is read only
                // after Main has returned.
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                // Restoring in finally keeps later tests printing to the real console even when
                // Main throws.
                Console.SetOut(console);
            }
        }

        static string ConnectionString(XmlDocument doc, string name)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("x", Ns);
            // If no add element has that name, SelectSingleNode returns null and reading Value
            // throws.
            return doc.SelectSingleNode("//x:add[@name='" + name + "']/@connectionString", ns).Value;
        }

        [Fact]
        public void UpdatesLocalSqlServerInReadOnlyFile()
        {
            string file = Path.Combine(dir, "web.config");
            File.Copy("web.config", file);
            // The read-only attribute lets the test check that the program clears it before
            // writing.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            XmlDocument before = new XmlDocument();
            before.Load(file);

            var (code, output) = Run("-web.config", file, "Data Source=db;Initial Catalog=app");

            Assert.Equal(0, code);
            Assert.Contains("Web.Config updated", output);
            Assert.False(new FileInfo(file).IsReadOnly);
            XmlDocument after = new XmlDocument();
            after.Load(file);
            Assert.Equal("Data Source=db;Initial Catalog=app", ConnectionString(after, "LocalSqlServer"));
            // Comparing Reports before and after shows that only the LocalSqlServer entry changes.
            Assert.Equal(ConnectionString(before, "Reports"), ConnectionString(after, "Reports"));
        }

        // Sets or clears the immutable flag, which denies writing the file even to root.
        static void Chattr(string flag, string file) => Process.Start("chattr", new[] { flag, file }).WaitForExit();

        [Fact]
        public void LeavesFileAloneWhenItCannotBeUpdated()
        {
            string missing = Path.Combine(dir, "missing.config");
            var (code, output) = Run("-web.config", missing, "x");
            Assert.Equal(0, code);
            Assert.Contains("Web.Config not updated", output);
            Assert.False(File.Exists(missing));

            (code, output) = Run("-web.config", "", "x");
            // For an empty path only the message is checked, not the exit code.
            Assert.Contains("Web.Config not updated", output);

            string locked = Path.Combine(dir, "locked.config");
            File.Copy("web.config", locked);
            Chattr("+i", locked);
            try
            {
                (code, output) = Run("-web.config", locked, "x");
            }
            finally
            {
                // The flag is cleared in finally so the file can be read and Dispose can delete
                // it.
                Chattr("-i", locked);
            }
            Assert.Contains("Web.Config not updated", output);
            Assert.Equal(File.ReadAllText("web.config"), File.ReadAllText(locked));

            string plain = Path.Combine(dir, "plain.config");
            // With the namespace declaration removed, the file must be left exactly as written.
            string text = File.ReadAllText("web.config").Replace(" xmlns=\"" + Ns + "\"", "");
            File.WriteAllText(plain, text);
            (code, output) = Run("-web.config", plain, "x");
            Assert.Equal(0, code);
            Assert.Contains("Web.Config not updated", output);
            Assert.Equal(text, File.ReadAllText(plain));
        }

        [Fact]
        public void PrintsBannerWithFewerThanThreeArguments()
        {
            var (code, output) = Run("-web.config", "web.config");
            // Fewer than three arguments give -1 and the banner, with no update message.
            Assert.Equal(-1, code);
            Assert.Contains("Copyright", output);
            Assert.DoesNotContain("Web.Config", output);
        }
    }
}
