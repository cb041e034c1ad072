/*
 * Copies EVDEZA.Connection.dll and App.dll into a new temporary folder and opens App.dll from
 * there through D4ApplicationManager under the name Separate. It then runs one request in it,
 * closes it and deletes the folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    public class SeparatePlayerTests
    {
        [Fact]
        public void OpenApplicationFrom_WithEvdezaConnectionBesideThePlugIn()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "EVDEZA.Connection.dll", "App.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            D4ApplicationManager manager = new D4ApplicationManager();

            // Both paths point into the copy folder. The test expects a registered domain named
            // Separate and, after CloseApplication, no loaded names.
            ID4Application app = manager.OpenApplicationFrom(Path.Combine(folder, "App.dll"), Path.Combine(folder, "EVDEZA.Connection.dll"), 0, "Separate", string.Empty);

            Assert.NotNull(manager.GetRegisteredApplicationDomain("Separate"));
            RestToken token = new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable", null);
            Assert.Equal(0, app.ExecuteUrlRequest(ref token));
            Assert.StartsWith("App in domain Separate of process", Encoding.UTF8.GetString(token.ResponseContent));
            manager.CloseApplication("Separate");
            Assert.Empty(manager.GetLoadedApplicationNames());
            Directory.Delete(folder, true);
        }
    }
}
