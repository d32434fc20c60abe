/*
 * Checks the idle state of a newly opened main form.
 */
using System.Drawing;
using Xunit;

namespace SensorPompage.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void OpensStoppedAndReady()
        {
            using (var window = new Window())
            {
                // bStart is 1 while idle and 0 while reading, as the read and stop tests also
                // expect.
                Assert.Equal(1, window.On(f => f.bStart));
                Assert.True(window.On(f => f.StartButton.Enabled));
                Assert.Equal(Color.FromArgb(128, 128, 128), window.On(f => ((Bitmap)f.StatePicture.Image).GetPixel(8, 8)));
                Assert.Empty(window.Lines);
            }
        }
    }
}
