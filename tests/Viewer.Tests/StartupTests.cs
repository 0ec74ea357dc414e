/*
 * Checks two startup paths. In the first, a later launch passes its slide path over the djyview
 * named pipe to a running instance. In the second, the colour settings round-trip through a
 * settings XML file and raise their change event.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Xml;
using d_Viewer;
using Xunit;

namespace Viewer.Tests
{
    public class StartupTests
    {
        // A second launch hands its path to the "djyview" pipe that the first instance serves (one line per connection).
        [Fact]
        public async Task SecondLaunchHandsPathToRunningInstance()
        {
            // The space in the path must arrive intact inside the single line read below.
            const string path = @"D:\slides\case 01.svs";
            // One inbound instance, opened for async use, so the wait can run on another task
            // while the send runs on this thread.
            using var server = new NamedPipeServerStream("djyview", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var received = Task.Run(async () =>
            {
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                return reader.ReadLine();
            });

            // True here means the path reached the waiting server.
            Assert.True(Global.SendPathToRunningInstance(path));
            Assert.Equal(path, await received);
        }

        // The global colour settings are written to and read from the settings XML as MainWindowViewModel does it.
        [Fact]
        public void ColorParamsSurviveTheSettingsFileAndNotifyOnce()
        {
            var saved = new ColorParamsModel { ColorMode = ColorMode.Real, GammaEnabled = true, GammaValue = 1.75 };
            var doc = new XmlDocument();
            var settings = doc.CreateElement("Settings");
            saved.XmlSetColorAttributes(settings);
            doc.AppendChild(settings);
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".settings.xml");
            doc.Save(file);

            var loadedDoc = new XmlDocument();
            loadedDoc.Load(file);
            File.Delete(file);
            var loaded = new ColorParamsModel();
            int changes = 0;
            // Counts events, so the check below shows that loading three values raises
            // ColorParamsChanged once.
            loaded.ColorParamsChanged += (_, _) => changes++;
            loaded.XmlLoadColorAttributes(loadedDoc.DocumentElement);

            Assert.Equal((ColorMode.Real, true, 1.75), (loaded.ColorMode, loaded.GammaEnabled, loaded.GammaValue));
            Assert.Equal(1, changes);

            loaded.ResetColorParams();
            Assert.Equal((ColorMode.Original, false, 1.0), (loaded.ColorMode, loaded.GammaEnabled, loaded.GammaValue));
        }
    }
}
