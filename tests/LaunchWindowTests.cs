/*
 * Checks that constructing the launch window, without showing or running it, sets the caption,
 * removes the border and loads an icon, then disposes it.
 */
using System.Windows.Forms;
using Xunit;

namespace Multifus.Launcher.Tests
{
    public sealed class LaunchWindowTests
    {
        [Fact]
        public void TheStartCreatesTheWindowWithItsEmbeddedIconAndLogo()
        {
            using (LaunchWindow window = new LaunchWindow())
            {
                Assert.Equal("Multifus", window.Text);
                Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
                Assert.NotNull(window.Icon);
            }
        }
    }
}
