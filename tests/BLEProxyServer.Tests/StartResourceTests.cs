/*
 * Checks that the WPF resources compiled into the assembly holding BLEDevice list mainwindow.baml.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace BLEProxyServer.Tests
{
    /// <summary>
    /// The window App.xaml starts.
    /// </summary>
    public class StartResourceTests
    {
        [Fact]
        public void TheWindowThatStartupUriNamesIsCompiledUnderThatName()
        {
            // If the bundle is missing, GetManifestResourceStream returns null and the reader
            // constructor throws.
            using (ResourceReader reader = new ResourceReader(typeof(BLEDevice).Assembly.GetManifestResourceStream("BLEProxyServer.g.resources")))
            {
                Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
            }
        }
    }
}
